using Localization;

namespace App.Host;

/// <summary>
/// Kinds of the system events the wrist UI sends to the activity monitor. Choosing the next media
/// app sends the select kind with the app's id.
/// </summary>
internal static class SessionCommandKinds
{
    internal static string SelectApp => UiStrings.uZ();
    internal static string Play => UiStrings.PlaybackHint();
    internal static string Previous => UiStrings.PreviousHint();
    internal static string Next => UiStrings.NextHint();
    internal const string Seek = "seek";
    internal const string NotificationDismiss = "notification-dismiss";
}
