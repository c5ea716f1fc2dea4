namespace MitaFen.ExtensionContracts;

/// <summary>
/// Physical key arrangement for a VR keyboard extension. Labels are legend text; key IDs are
/// interpreted by the registered host injection provider.
/// </summary>
public sealed record KeyboardLayoutDefinition(KeyboardRowDefinition[] Rows);

/// <summary>One horizontal keyboard row.</summary>
public sealed record KeyboardRowDefinition(KeyboardKeyDefinition[] Keys);

/// <summary>
/// One physical key. Units are relative key widths so providers can scale abstractly.
/// </summary>
public sealed record KeyboardKeyDefinition(
    string Label,
    ushort Key,
    double Units = 1.0,
    bool Extended = false);
