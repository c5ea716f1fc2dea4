using System.Text.Json;
namespace MitaFen.ExtensionContracts;
/// <summary>A complete shortcut action exposed by an extension.</summary>
public sealed record HostActionDescriptor(string Id,string Permission,string[] TargetKinds,JsonElement ParameterSchema,UiText Label,IconReference? Icon=null);
/// <summary>Source-aware action state for a concrete target.</summary>
public sealed record HostActionState(string Id,HostTarget Target,bool Available,bool Enabled,bool Checked=false,bool Busy=false,string? Reason=null);
/// <summary>Request sent to an extension action.</summary>
public sealed record HostCommandRequest(Guid OperationId,string ActionId,HostTarget Target,JsonElement Arguments,string? ExpectedRevision=null);
/// <summary>Batch action-state request.</summary>
public sealed record HostActionQuery(HostTarget Target,string[] ActionIds);
/// <summary>Typed global setting exposed by an extension.</summary>
public sealed record HostSettingDescriptor(string Key,string Type,string[] TargetKinds,JsonElement DefaultValue,bool Writable,string ReadPermission,string WritePermission,double? Minimum=null,double? Maximum=null,double? Step=null,string? Unit=null,string[]? Choices=null,string ApplyMode="immediate");
