namespace MitaFen.ExtensionContracts;

/// <summary>
/// Kind is "builtin" for an icon the host draws itself, or "asset" for an image in the
/// extension's package; Id names the icon within that kind.
/// </summary>
public sealed record IconReference(string Kind, string Id);

public static class IconKinds
{
    public const string System = "builtin";
}

public static class ResourceTypes
{
    public const string Symbol = IconKinds.System;
}
