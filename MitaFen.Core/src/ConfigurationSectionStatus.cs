/*
 * Declares four states for a configuration section; Missing is zero, the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.Core;

public enum ConfigurationSectionStatus
{
    Missing,
    Available,
    UnsupportedVersion,
    Invalid
}
