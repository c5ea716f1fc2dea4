// Diagnostic snapshot entries of the host (App.HubController) and of HudClient. Each is an
// anonymous object's shape: its type parameters are the types of the values it carries and its
// properties are named after the members they are read from, so it serializes the same way.

internal sealed record WindowPayload<TId, TName, TSourceId, TSourceKind, TVisible, TLocked, TX, TY, TWidth, THeight, TAttachedTo, TAttachedSide, TEdgeSlide>(
    TId Id, TName Name, TSourceId SourceId, TSourceKind SourceKind, TVisible Visible, TLocked Locked, TX X, TY Y, TWidth Width, THeight Height, TAttachedTo AttachedTo, TAttachedSide AttachedSide, TEdgeSlide EdgeSlide);

internal sealed record WorkspacePayload<TId, TName, TStageMode, THash, TWindows>(
    TId Id, TName Name, TStageMode StageMode, THash Hash, TWindows Windows);

internal sealed record ExtensionStatusPayload<TId, TName, TVersion, TState, TEnabled, THasCode, TCodeAllowed, THasUpdate, TProcessId, TIsBundled, TError, TGrantedCapabilities>(
    TId Id, TName Name, TVersion Version, TState State, TEnabled Enabled, THasCode HasCode, TCodeAllowed CodeAllowed, THasUpdate HasUpdate, TProcessId ProcessId, TIsBundled IsBundled, TError Error, TGrantedCapabilities GrantedCapabilities);

internal sealed record SourceErrorPayload<TPath, TMessage, TExtensionId>(
    TPath Path, TMessage Message, TExtensionId ExtensionId);

internal sealed record ProviderPayload<TSlot, TKey, TExtensionId, TTitle, TAvailable, TSelected>(
    TSlot Slot, TKey Key, TExtensionId ExtensionId, TTitle Title, TAvailable Available, TSelected Selected);

internal sealed record ProcessMemoryResource<TProcessId>(TProcessId ProcessId);
