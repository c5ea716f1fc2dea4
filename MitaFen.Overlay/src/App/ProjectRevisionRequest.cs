namespace App;

/// <summary>
/// Asks to restore the configuration revision Revision. CurrentId is the hash of the configuration
/// the sender last saw; a different current hash refuses the restore.
/// </summary>
internal sealed record ProjectRevisionRequest(string Revision, string CurrentId);
