/*
 * Reads and writes versioned sections of a configuration. Each section is stored as a JSON
 * envelope holding ConfigurationSectionVersion and Payload, under a key starting with
 * "com.mitafen.". Read checks the key and envelope, steps older payloads up one version at a time
 * through the supplied migrations, then deserializes and validates, reporting problems as a status
 * rather than throwing. Write calls Read twice: first to refuse overwriting a section that is
 * invalid or from a newer version, then to confirm the newly encoded envelope reads back as
 * Available before storing it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.Core;

/// <summary>
/// Error is set only when Read caught an exception; other Invalid results leave it null.
/// </summary>
public sealed record ConfigurationSectionRead<T>(
    ConfigurationSectionStatus Status,
    T Value,
    Exception Error = null);

public static class ConfigurationSections
{
    public static ConfigurationSectionRead<T> Read<T>(
        IReadOnlyDictionary<string, JsonElement> sections,
        string key,
        int version,
        Func<T, bool> validate,
        IReadOnlyDictionary<int, Func<JsonElement, JsonElement>> migrations = null)
    {
        try
        {
            // A bad key or version is reported as Invalid, not Missing.
            if (version < 1 || string.IsNullOrWhiteSpace(key) || !key.StartsWith("com.mitafen.",
                StringComparison.Ordinal))
                return new ConfigurationSectionRead<T>(
                    ConfigurationSectionStatus.Invalid,
                    default);
            if (sections == null || !sections.TryGetValue(key, out var envelope))
                return new ConfigurationSectionRead<T>(
                    ConfigurationSectionStatus.Missing,
                    default);
            // The envelope must be an object with an integer version of at least 1 and a Payload
            // property.
            if (envelope.ValueKind != JsonValueKind.Object ||
                !envelope.TryGetProperty("ConfigurationSectionVersion", out var value) ||
                !value.TryGetInt32(out var stored) || stored < 1 ||
                !envelope.TryGetProperty("Payload", out var payload))
                return new ConfigurationSectionRead<T>(
                    ConfigurationSectionStatus.Invalid,
                    default);
            // A section written by a newer version is not interpreted.
            if (stored > version)
                return new ConfigurationSectionRead<T>(
                    ConfigurationSectionStatus.UnsupportedVersion,
                    default);
            // Migrations are keyed by the version they convert from. With stored 1 and version 3,
            // migrations[1] and then migrations[2] run; a missing step yields UnsupportedVersion.
            while (stored < version)
            {
                if (migrations == null || !migrations.TryGetValue(stored, out var convert))
                    return new ConfigurationSectionRead<T>(
                        ConfigurationSectionStatus.UnsupportedVersion,
                        default);
                payload = convert(payload);
                stored = checked(stored + 1);
            }
            var item = payload.Deserialize<T>();
            // A null result or a failed validation both give Invalid.
            return item != null && validate(item)
                ? new ConfigurationSectionRead<T>(
                    ConfigurationSectionStatus.Available,
                    item)
                : new ConfigurationSectionRead<T>(
                    ConfigurationSectionStatus.Invalid,
                    default);
        }
        catch (Exception exception)
        {
            // Any exception, including one from a migration or from validate, becomes Invalid and
            // carries that exception.
            return new ConfigurationSectionRead<T>(
                ConfigurationSectionStatus.Invalid,
                default,
                exception);
        }
    }

    public static void Write<T>(
        IDictionary<string, JsonElement> sections,
        string key,
        int version,
        T value,
        Func<T, bool> validate,
        IReadOnlyDictionary<int, Func<JsonElement, JsonElement>> migrations = null)
    {
        if (version < 1 || string.IsNullOrWhiteSpace(key) || !key.StartsWith(
                "com.mitafen.",
                StringComparison.Ordinal) || !validate(value))
            throw new InvalidDataException(key);
        // A copy is passed because Read takes a read-only dictionary. Only Missing or Available
        // sections may then be replaced.
        var existing = Read(new Dictionary<string, JsonElement>(sections), key, version, validate, migrations);
        if (existing.Status is ConfigurationSectionStatus.Invalid or
            ConfigurationSectionStatus.UnsupportedVersion)
            throw new InvalidDataException(key, existing.Error);
        // The anonymous type's property names match the ones Read looks for.
        var encoded = JsonSerializer.SerializeToElement(new
        {
            ConfigurationSectionVersion = version,
            Payload = value
        });
        // The stored version equals the requested one, so no migrations are needed for this round
        // trip.
        var verified = Read(
            new Dictionary<string, JsonElement> { [key] = encoded },
            key,
            version,
            validate);
        if (verified.Status != ConfigurationSectionStatus.Available)
            throw new InvalidDataException(key, verified.Error);
        sections[key] = encoded;
    }
}
