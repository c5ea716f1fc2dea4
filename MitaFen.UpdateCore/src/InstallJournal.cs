/*
 * Immutable records holding an install's build, token, phase, error and per-file before/after
 * states.
 */
namespace MitaFen.UpdateCore;

public sealed record InstallJournal(
    string Installation,
    string BuildId,
    string Token,
    string Phase,
    string Error = "",
    InstallFile[]? Files = null);

public sealed record InstallFile(string Path, PackageFile Before, PackageFile After);
