/*
 * Checks extension requests against a host catalog and checks provider contributions against a
 * fixed set of host slots. HostInteractionCatalog indexes a snapshot's actions by id and settings
 * by key, using ordinal comparison. Its Validate overloads check a command or a settings batch and
 * throw InvalidDataException or UnauthorizedAccessException on the first failure. Permission is
 * decided by a predicate the caller passes in. HostProviderSlots validates each provider's value
 * for its slot and resolves a slot to the selected available provider's value, or to a built-in
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MitaFen.ExtensionContracts;
namespace MitaFen.Extensions; public sealed class HostInteractionCatalog{private readonly Dictionary<string,HostActionDescriptor> actions;private readonly Dictionary<string,HostSettingDescriptor> settings;private readonly HostCatalogSnapshot snapshot;public HostInteractionCatalog(HostCatalogSnapshot snapshot){this.snapshot=ExtensionJson.Read<HostCatalogSnapshot>(ExtensionJson.Value(snapshot));actions=this.snapshot.Actions.ToDictionary(a=>a.Id,StringComparer.Ordinal);settings=this.snapshot.Settings.ToDictionary(s=>s.Key,StringComparer.Ordinal);foreach(var d in actions.Values){if(d.TargetKinds.Length==0||string.IsNullOrWhiteSpace(d.Permission))throw new InvalidDataException("invalid_action_descriptor");ExtensionArgumentSchema.ValidateDefinition(d.ParameterSchema);}}
/// <summary>
/// Returns the stored snapshot after passing it through ExtensionJson.Value and Read, not the
/// stored instance itself.
/// </summary>
public HostCatalogSnapshot Describe()=>ExtensionJson.Read<HostCatalogSnapshot>(ExtensionJson.Value(snapshot));
/// <summary>
/// The checks run in a set order: operation id, known action, target, permission, then arguments. A
/// caller without the permission gets permission_denied before any argument-schema error.
/// </summary>
public HostActionDescriptor Validate(HostCommandRequest command,Func<string,bool> granted){if(command.OperationId==Guid.Empty)throw new InvalidDataException("operation_id_required");if(!actions.TryGetValue(command.ActionId,out var d))throw new InvalidDataException("unknown_action");ValidateTarget(command.Target,d.TargetKinds);if(!granted(d.Permission))throw new UnauthorizedAccessException("permission_denied");ExtensionArgumentSchema.Validate(d.ParameterSchema,command.Arguments);return d;}
/// <summary>
/// The whole batch fails on the first bad change. Otherwise it returns the descriptors in change
/// order. A batch needs 1 to 64 changes, and the setting keys must be distinct. For "integer", a
/// value of 3.5 fails because Math.Truncate(3.5) is 3. A type name outside the switch is always
/// invalid. A writable setting with no WritePermission is denied.
/// </summary>
public HostSettingDescriptor[] Validate(HostSettingsWrite write,Func<string,bool> granted){if(string.IsNullOrEmpty(write.ExpectedRevision))throw new InvalidDataException("revision_required");if(write.Changes.Length is 0 or > 64)throw new InvalidDataException("invalid_setting_batch");var keys=new HashSet<string>(StringComparer.Ordinal);var selected=new List<HostSettingDescriptor>();foreach(var change in write.Changes){if(!keys.Add(change.Key))throw new InvalidDataException("duplicate_setting_change");if(!settings.TryGetValue(change.Key,out var descriptor))throw new InvalidDataException("unknown_setting");ValidateTarget(write.Target,descriptor.TargetKinds);if(!descriptor.Writable)throw new InvalidDataException("setting_read_only");if(descriptor.WritePermission is not {}p||!granted(p))throw new UnauthorizedAccessException("permission_denied");var v=change.Value;bool valid=descriptor.Type switch{"boolean"=>v.ValueKind is JsonValueKind.True or JsonValueKind.False,"string"=>v.ValueKind==JsonValueKind.String&&v.GetString()!.Length<=4096,"enum"=>v.ValueKind==JsonValueKind.String&&descriptor.Choices is {} choices&&choices.Contains(v.GetString()!,StringComparer.Ordinal),"number" or "integer"=>v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out var n)&&double.IsFinite(n)&&(descriptor.Type!="integer"||n==Math.Truncate(n))&&(descriptor.Minimum is not {} min||n>=min)&&(descriptor.Maximum is not {} max||n<=max),_=>false};if(!valid)throw new InvalidDataException("invalid_setting_value");selected.Add(descriptor);}return selected.ToArray();}
/// <summary>
/// The target kind must appear in the descriptor's kinds, compared ordinally. The id must be
/// non-blank and at most 256 characters.
/// </summary>
static void ValidateTarget(HostTarget target,string[] kinds){if(!kinds.Contains(target.Kind,StringComparer.Ordinal)||string.IsNullOrWhiteSpace(target.Id)||target.Id.Length>256)throw new InvalidDataException("invalid_target");}
}
/// <summary>
/// Resolve only considers a provider that has both Available and Selected set.
/// </summary>
public sealed record HostProviderState(string Key,string ExtensionId,string Slot,string Title,JsonElement Value,bool Available,bool Selected);
public sealed record RegisteredToolbar(string ExtensionId,ToolbarContribution Definition);
public sealed record ToolbarConflict(string TargetId,string WinnerEntryId,string[] ConflictingEntryIds);

public static class HostProviderSlots
{
    public const int KeyboardMaximumRows = 6;
    public const int KeyboardMaximumKeysPerRow = 24;
    public const int KeyboardMaximumRowUnits = 24;
    /// <summary>
    /// Takes the first provider whose slot matches and that is both selected and available, and
    /// deserializes its Value. With no such provider it returns builtin.
    /// </summary>
    public static T Resolve<T>(HostProviderState[] providers, string slot, T builtin)
    {
        var selected=providers.FirstOrDefault(p=>p.Slot==slot&&p.Selected&&p.Available);
        return selected==null?builtin:JsonSerializer.Deserialize<T>(selected.Value);
    }
    /// <summary>
    /// Maps a known slot to its display title. Any other slot throws, so Validate also uses this as
    /// a slot-name check.
    /// </summary>
    public static string Title(string slot)=>slot switch{"keyboard.layout"=>"键盘类型","keyboard.keys"=>"自定义键盘按键","vr.accent"=>"VR 强调色","ui.reduceMotion"=>"界面动画","capture.performance"=>"捕获性能","layout.snapDistance"=>"布局吸附策略","workspace.defaultStage"=>"新工作区默认布局",_=>throw new InvalidDataException("未知宿主插槽："+slot)};
    public static void Validate(HostProviderContribution provider)
    {
        Title(provider.Slot);
        // Only version 1 contributions are accepted.
        if(provider.Version!=1)throw new InvalidDataException("不支持的提供者版本。");var value=provider.Value;
        // Layout and capture values must be integers 0 to 2. The accent must match a pattern such
        // as "#1A2b3C". A snap distance must fall within 0.002 to 0.100 inclusive.
        bool valid=provider.Slot switch{
            "keyboard.layout" or "capture.performance"=>value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out var enumeration)&&enumeration is>=0 and <=2,
            "keyboard.keys"=>Keyboard(value),
            "vr.accent"=>value.ValueKind==JsonValueKind.String&&Regex.IsMatch(value.GetString()!,"^#[0-9a-fA-F]{6}$"),
            "ui.reduceMotion" or "workspace.defaultStage"=>value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "layout.snapDistance"=>value.ValueKind==JsonValueKind.Number&&value.TryGetDouble(out var distance)&&double.IsFinite(distance)&&distance is>=0.002 and <=0.100,
            _=>false};
        if(!valid)throw new InvalidDataException("提供者数据无效："+provider.Slot);
    }
    static bool Keyboard(JsonElement value)
    {
        try
        {
            // Only JsonException is turned into false. Other exception types are not caught here.
            var layout=JsonSerializer.Deserialize<KeyboardLayoutDefinition>(value,ExtensionJson.Options);
            // Allows 1 to 6 rows of 1 to 24 keys each. A label must be non-blank and at most 32
            // characters, a key code must be 1 to 254, and key units must be finite and between
            // 0.5 and 8. A row's units must total at most 24, so three 8-unit keys pass and four
            // fail.
            return layout?.Rows is {Length:>=1 and <=6} rows&&rows.All(row=>row.Keys is {Length:>=1 and <=24}&&row.Keys.All(key=>!string.IsNullOrWhiteSpace(key.Label)&&key.Label.Length<=32&&key.Key is>0 and <255&&
                double.IsFinite(key.Units)&&key.Units is >=0.5 and <=8)&&row.Keys.Sum(k=>k.Units)<=24);
        }
        catch(JsonException){return false;}
    }
}
