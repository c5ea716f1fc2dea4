namespace MitaFen.Shell;

// The headset session's diagnostic and capability entries. Each is an anonymous object's shape: its
// type parameters are the types of the values it carries and its properties are named after the
// members they are read from, so it serializes the same way.

internal sealed record CaptureEntry<TId, TReady>(TId Id, TReady Ready);

internal sealed record CaptureStreamInfo<TBackend, TColorStatus, THdrSource, TTargetHz, TDisplayHz, TAcquiredFrames, TTimeouts, TError, TWidth, THeight>(
    TBackend Backend, TColorStatus ColorStatus, THdrSource HdrSource, TTargetHz TargetHz, TDisplayHz DisplayHz, TAcquiredFrames AcquiredFrames, TTimeouts Timeouts, TError Error, TWidth Width, THeight Height);

internal sealed record HandPanelInfo<THand, TTarget, TCollapsed, TAutoHide, TRevealInView, TDesktopTouchMode, TScale>(
    THand Hand, TTarget Target, TCollapsed Collapsed, TAutoHide AutoHide, TRevealInView RevealInView, TDesktopTouchMode DesktopTouchMode, TScale Scale);

internal sealed record HandStatus<TIndex, TValid, TBound, TAimAvailable, TCaptured>(
    TIndex Index, TValid Valid, TBound Bound, TAimAvailable AimAvailable, TCaptured Captured);

internal sealed record InstanceLivePair<TInstance, TLive>(TInstance instance, TLive live);

internal sealed record InstanceWidgetSet<TPair, TWidgets>(TPair pair, TWidgets widgets);

internal sealed record WindowSnapshot<TId, TX, TY, TWidth, THeight, TVisible>(TId Id, TX X, TY Y, TWidth Width, THeight Height, TVisible Visible);

internal sealed record WindowSourceRecord<TId, TName, TIsWindow, TWidth, THeight>(TId Id, TName Name, TIsWindow IsWindow, TWidth Width, THeight Height);
