namespace App.Host;

/// <summary>
/// Record equality compares all five fields, so any changed field makes two states unequal.
/// </summary>
internal sealed record SessionState(bool Connected, bool WorkspaceShown, string Name, int SourceCount, string Status);
