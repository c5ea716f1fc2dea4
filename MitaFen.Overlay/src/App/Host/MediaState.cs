using System.Windows.Media.Imaging;

namespace App.Host;

/// <summary>
/// One published ActivityMonitor snapshot. Revision grows by one with each change.
/// </summary>
internal sealed record MediaState(long Revision, NowPlaying Media, NotificationFeed Notifications, string Feedback)
{
    public static MediaState Empty { get; } = new(0, NowPlaying.Empty, NotificationFeed.Off, "");
}

/// <summary>
/// The chosen media session: Id is the app's user model id and App its label. Apps lists every
/// session's app; Message explains why there is no media.
/// </summary>
internal sealed record NowPlaying(
    string Id,
    string App,
    string Title,
    string Artist,
    bool Playing,
    bool CanPlay,
    bool CanPause,
    bool CanPrevious,
    bool CanNext,
    bool CanSeek,
    double Position,
    double Duration,
    DateTime SampledAt,
    BitmapSource? Cover,
    MediaApp[] Apps,
    string Message)
{
    public static NowPlaying Empty { get; } = new("", "", "", "", false, false, false, false, false, false, 0, 0, default, null, [], "");
}

internal sealed record MediaApp(string Id, string Label);

internal sealed record NotificationFeed(SystemNotification[] Items, string Status, string Message)
{
    public static NotificationFeed Off { get; } = new([], "Off", "");
}

internal sealed record SystemNotification(uint Id, string Source, string Title, string Body, DateTimeOffset Created);

/// <summary>
/// A command for ActivityMonitor: Kind is one of SessionCommandKinds, Target the app id or the
/// notification id, Value the seek position in seconds.
/// </summary>
internal sealed record SystemEvent(string Kind, string Target, double Value);
