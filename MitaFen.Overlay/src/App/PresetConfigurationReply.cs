using MitaFen.Core;

namespace App;

/// <summary>
/// The configuration history reply: CurrentId is the hash of the current configuration, which a
/// restore request must send back.
/// </summary>
internal sealed record PresetConfigurationReply(string CurrentId, ConfigurationRevision[] Revisions, string Error, bool HasCurrent);
