namespace MitaFen.Shell;

/// <summary>Reason codes of refused host commands, in the snake_case form of the other host errors.</summary>
internal static class SourceErrors
{
    public const string Unavailable = "source_unavailable";
}

internal static class TargetErrors
{
    public const string NotFound = "target_missing";
}

internal static class TrackingErrors
{
    public const string Unavailable = "tracking_unavailable";
}

internal static class WindowErrors
{
    public const string Locked = "window_locked";

    public const string Capacity = "window_limit";

    public const string TransferFailed = "window_transfer_failed";
}
