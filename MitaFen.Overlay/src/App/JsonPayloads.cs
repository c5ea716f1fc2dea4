// Request and reply bodies written as anonymous objects. Each is the object's shape: its type
// parameters are the types of the values it carries, and its properties carry the names the
// readers look up (ExtensionJson.Options writes them in camel case).

/// <summary>A toggle's new state, read by extensions as "desiredValue".</summary>
internal sealed record JsonValue<TDesiredValue>(TDesiredValue DesiredValue);

/// <summary>A number's or a choice's new value, read by extensions as "value".</summary>
internal sealed record JsonScalar<TValue>(TValue Value);

/// <summary>The id of an instance the host has just created.</summary>
internal sealed record JsonEnvelope<TInstanceId>(TInstanceId InstanceId);

/// <summary>A request that carries no arguments; it serializes as {}.</summary>
internal sealed record EmptyRequest;

/// <summary>The SteamVR registration status file ManifestManager writes.</summary>
internal sealed record SettingsSnapshot<TRegisteredPath, TAutoLaunch, TUpdatedAt>(TRegisteredPath RegisteredPath, TAutoLaunch AutoLaunch, TUpdatedAt UpdatedAt);

/// <summary>The saved language choice, read back as "Language".</summary>
internal sealed record LanguagePreference<TLanguage>(TLanguage Language);
