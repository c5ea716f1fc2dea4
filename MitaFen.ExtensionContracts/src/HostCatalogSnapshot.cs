/*
 * Groups the host's action, setting and toolbar-slot descriptors and its icon names into one
 * record.
 */
namespace MitaFen.ExtensionContracts;

public sealed record HostCatalogSnapshot(
    HostActionDescriptor[] Actions,
    HostSettingDescriptor[] Settings,
    ToolbarSlotDescriptor[] ToolbarSlots,
    string[] Icons);
