/*
 * Runs a background MTA worker thread that polls Windows media sessions and toast notifications,
 * then publishes the results as one immutable MediaState that other threads read through Volatile.
 * SetOptions, EnqueueCommand and the WinRT event handlers never do the Windows work themselves.
 * They only set dirty flags or queue a command, and most also signal the wake event so the loop
 * runs before its 250 ms timeout. Each pass drains queued commands first, then polls media and
 * notifications when flagged or when their timers expire, and swaps in a new snapshot only if
 * something visible changed. Dispose sets stopping and wakes the worker, which unsubscribes its
 * handlers and disposes the wake event on the way out.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Windows.UI.Notifications.Management;

namespace App.Host;

/// <summary>
/// Bounded session-media state with a Windows notification listener.
/// Snapshots hold immutable rows and references; WinRT calls stay off the overlay loop.
/// </summary>
internal sealed class ActivityMonitor : IDisposable
{
    /// <summary>
    /// Signalled by RequestPoll and waited on by the worker with a 250 ms timeout; the worker
    /// disposes it when it exits.
    /// </summary>
    private readonly AutoResetEvent wake = new(false);
    private readonly Thread worker;
    /// <summary>
    /// Holds at most 8 pending commands, a limit checked by EnqueueCommand; only the worker
    /// dequeues them.
    /// </summary>
    private readonly ConcurrentQueue<SystemEvent> commands = new();
    private volatile bool stopping;
    private volatile bool mediaEnabled;
    private volatile bool notificationsEnabled;
    private volatile bool visible;
    /// <summary>
    /// Replaced as a whole and never mutated, so a reader always sees one consistent revision.
    /// </summary>
    private MediaState snapshot = MediaState.Empty;
    /// <summary>
    /// Starts at 1 so the first pass polls media at once; notificationsDirty does the same for
    /// notifications.
    /// </summary>
    private int dirty = 1;
    private int notificationsDirty = 1;
    private long polls;
    private double notificationMs;
    private double mediaMs;
    private int busy;
    /// <summary>
    /// Set by MediaPropertiesChanged; the worker clears coverKey when it sees this, which forces
    /// the thumbnail to reload.
    /// </summary>
    private int metadataDirty;
    private Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager? manager;
    private Windows.Media.Control.GlobalSystemMediaTransportControlsSession? session;
    private System.Windows.Media.Imaging.BitmapSource? cover;
    /// <summary>
    /// App id chosen through a SelectApp command; PollMedia prefers a session with this id over the
    /// system's current session.
    /// </summary>
    private string selectedApp = "";
    /// <summary>
    /// Identifies the art now held in cover; clearing it makes the next PollMedia decode the
    /// thumbnail again.
    /// </summary>
    private string coverKey = "";
    /// <summary>
    /// Latches after AppInfo throws NotImplementedException, so later notifications skip that
    /// lookup.
    /// </summary>
    private bool appInfoUnsupported;
    /// <summary>
    /// Due times in milliseconds of clock, for the next scheduled media and notification polls.
    /// </summary>
    private double nextMedia;
    private double nextNotifications;
    /// <summary>
    /// Caches a display name per notification id; it is pruned after each poll to the ids in the
    /// latest feed.
    /// </summary>
    private readonly Dictionary<uint, string> sourceNames = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private Windows.UI.Notifications.Management.UserNotificationListener? notificationListener;
    /// <summary>
    /// Latches once NotificationChanged subscription throws; notifications are then found only by
    /// timed polling.
    /// </summary>
    private bool notificationEventsUnavailable;
    private string feedback = "";
    private double feedbackUntil;

    /// <summary>
    /// Starts the worker immediately, so the first poll runs without any call to SetOptions.
    /// </summary>
    public ActivityMonitor()
    {
        // No WinForms UI here; multithreaded WinRT activated as MTA avoids main-thread contention.
        worker = new Thread(Run) { IsBackground = true, Name = "MitaFen session information" };
        worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
    }

    public MediaState Snapshot => Volatile.Read(ref snapshot);
    public long PollCount => Interlocked.Read(ref polls);
    public double LastNotificationMs => Volatile.Read(ref notificationMs);
    public double LastMediaMs => Volatile.Read(ref mediaMs);
    public bool Busy => Volatile.Read(ref busy) != 0;

    /// <summary>
    /// Only a change to the media or notification switch forces a poll. A change to isVisible alone
    /// takes effect when the next interval is scheduled.
    /// </summary>
    public void SetOptions(bool media, bool notifications, bool isVisible)
    {
        if (stopping) return;
        bool changed = mediaEnabled != media || notificationsEnabled != notifications;
        mediaEnabled = media;
        notificationsEnabled = notifications;
        visible = isVisible;
        if (changed)
        {
            Interlocked.Exchange(ref dirty, 1);
            Interlocked.Exchange(ref notificationsDirty, 1);
            RequestPoll();
        }
    }

    /// <summary>
    /// Returns false when stopping or when 8 commands are already waiting, so callers can see the
    /// command was dropped.
    /// </summary>
    public bool EnqueueCommand(SystemEvent command)
    {
        if (stopping || commands.Count >= 8) return false;
        commands.Enqueue(command);
        RequestPoll();
        return true;
    }

    private void RequestPoll()
    {
        // Calls can arrive after the worker has disposed the event on exit; ignoring the exception
        // makes such calls a no-op.
        try { wake.Set(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Blocks the worker until the WinRT operation finishes; GetResult rethrows the operation's own
    /// exception, which the callers' catch blocks handle.
    /// </summary>
    private static T AsyncResult<T>(Windows.Foundation.IAsyncOperation<T> operation)
        => operation.AsTask().GetAwaiter().GetResult();

    private void Run()
    {
        try
        {
            while (!stopping)
            {
                // Busy stays 1 for the whole pass, so readers can tell a poll is in progress.
                Volatile.Write(ref busy, 1);
                MediaState current = Snapshot;
                NowPlaying media = current.Media;
                NotificationFeed info = current.Notifications;
                // Exchange reads and clears each flag in one step, so a handler that fires
                // mid-pass sets it again for the next pass.
                bool poll = Interlocked.Exchange(ref dirty, 0) != 0;
                bool pollNotifications = Interlocked.Exchange(ref notificationsDirty, 0) != 0;
                if (Interlocked.Exchange(ref metadataDirty, 0) != 0) coverKey = "";
                // Commands run before polling so the published state reflects their effect: a
                // dismiss forces a notification poll, and any other kind forces a media poll.
                while (!stopping && commands.TryDequeue(out SystemEvent? command))
                {
                    ControlMedia(command);
                    if (command.Kind == SessionCommandKinds.NotificationDismiss) pollNotifications = true;
                    else poll = true;
                }
                double now = clock.Elapsed.TotalMilliseconds;
                if (feedback.Length > 0 && now >= feedbackUntil) feedback = "";
                // Turning media off drops the session, manager and art; turning it back on
                // requests a fresh manager.
                if (!mediaEnabled)
                {
                    DisposeSession();
                    manager = null;
                    cover = null;
                    coverKey = "";
                    media = NowPlaying.Empty;
                }
                else if (poll || now >= nextMedia)
                {
                    // Media refreshes every 3 s while visible and every 10 s while hidden; a
                    // failure below moves the retry to 5 s.
                    nextMedia = now + (visible ? 3000 : 10000);
                    Stopwatch mediaClock = Stopwatch.StartNew();
                    try { media = PollMedia(); }
                    catch
                    {
                        // RequestAsync can fail before its COM manager exists. Drop that wrapper and retry.
                        DisposeSession();
                        manager = null;
                        media = NowPlaying.Empty with { Message = "Media service unavailable" };
                        nextMedia = now + 5000;
                    }
                    Volatile.Write(ref mediaMs, mediaClock.Elapsed.TotalMilliseconds);
                }
                if (!notificationsEnabled)
                {
                    info = NotificationFeed.Off;
                    sourceNames.Clear();
                    DisposeNotificationListener();
                }
                else if (pollNotifications || now >= nextNotifications)
                {
                    // Notifications refresh every 2 s while visible and 5 s while hidden, and 10 s
                    // after a failure.
                    nextNotifications = now + (visible ? 2000 : 5000);
                    Stopwatch notifyClock = Stopwatch.StartNew();
                    try { info = PollNotifications(); }
                    catch { info = new NotificationFeed(System.Array.Empty<SystemNotification>(), "Unavailable", "Notification access unavailable"); nextNotifications = now + 10000; }
                    Volatile.Write(ref notificationMs, notifyClock.Elapsed.TotalMilliseconds);
                    // Counts notification poll attempts, failed ones included; media polls are not
                    // counted.
                    Interlocked.Increment(ref polls);
                }
                // Publishes only on change and bumps Revision, for example from 4 to 5, so readers
                // can detect a new state cheaply.
                if (!SameMedia(media, current.Media) || !SameNotifications(info, current.Notifications) || feedback != current.Feedback)
                    Volatile.Write(ref snapshot, new MediaState(current.Revision + 1, media, info, feedback));
                Volatile.Write(ref busy, 0);
                // The timeout lets scheduled polls and feedback expiry run even when nothing
                // signals the event.
                wake.WaitOne(250);
            }
        }
        catch
        {
            // Any exception that escapes the loop ends the worker; it leaves a final empty state
            // marked unavailable.
            MediaState current = Snapshot;
            Volatile.Write(ref snapshot, new MediaState(current.Revision + 1, NowPlaying.Empty,
                new NotificationFeed(System.Array.Empty<SystemNotification>(), "Unavailable", "Notification service unavailable"), ""));
        }
        finally { stopping = true; Volatile.Write(ref busy, 0); DisposeNotificationListener(); DisposeSession(); manager = null; cover = null; wake.Dispose(); }
    }

    /// <summary>
    /// SampledAt changes on every poll and record equality compares the Apps array by reference.
    /// Copying both from right neutralises them in ==, and SequenceEqual then compares Apps element
    /// by element.
    /// </summary>
    private static bool SameMedia(NowPlaying left, NowPlaying right)
    {
        NowPlaying comparable = left with { SampledAt = right.SampledAt, Apps = right.Apps };
        return comparable == right && left.Apps.AsSpan().SequenceEqual(right.Apps);
    }

    /// <summary>
    /// Items is compared element by element because the feed holds a fresh array after every poll.
    /// </summary>
    private static bool SameNotifications(NotificationFeed left, NotificationFeed right)
        => left.Status == right.Status && left.Message == right.Message && left.Items.AsSpan().SequenceEqual(right.Items);

    /// <summary>
    /// Only sets the flag and does not signal wake, so the change is picked up within one 250 ms
    /// wait.
    /// </summary>
    private void Session_PlaybackInfoChanged(Windows.Media.Control.GlobalSystemMediaTransportControlsSession _, Windows.Media.Control.PlaybackInfoChangedEventArgs __)
        => Interlocked.Exchange(ref dirty, 1);
    private void Session_MediaPropertiesChanged(Windows.Media.Control.GlobalSystemMediaTransportControlsSession _, Windows.Media.Control.MediaPropertiesChangedEventArgs __)
    {
        Interlocked.Exchange(ref metadataDirty, 1);
        Interlocked.Exchange(ref dirty, 1);
    }
    /// <summary>
    /// Unsubscribes before dropping the reference; failures while removing handlers are ignored so
    /// teardown always finishes.
    /// </summary>
    private void DisposeSession()
    {
        if (session is null) return;
        try
        {
            session.PlaybackInfoChanged -= Session_PlaybackInfoChanged;
            session.MediaPropertiesChanged -= Session_MediaPropertiesChanged;
        }
        catch { }
        session = null;
    }

    private NowPlaying PollMedia()
    {
        // The manager is requested once and reused until a failure or disabling media sets it back
        // to null.
        manager ??= AsyncResult(Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager.RequestAsync());
        Windows.Media.Control.GlobalSystemMediaTransportControlsSession[] sessions = manager.GetSessions().Take(12).ToArray();
        // Preference order: the session matching selectedApp, then the system's current session,
        // then the first of at most 12 sessions.
        Windows.Media.Control.GlobalSystemMediaTransportControlsSession? next = sessions.FirstOrDefault(t => t.SourceAppUserModelId == selectedApp)
            ?? manager.GetCurrentSession() ?? sessions.FirstOrDefault();
        if (next is null)
        {
            DisposeSession();
            cover = null;
            coverKey = "";
            return NowPlaying.Empty;
        }
        string appId = next.SourceAppUserModelId;
        // Handlers are re-subscribed only when the chosen app changes, so an unchanged session
        // keeps its single subscription.
        if (session is null || session.SourceAppUserModelId != appId)
        {
            DisposeSession();
            session = next;
            coverKey = "";
            // Event handlers only mark the worker dirty; they never perform SMTC work.
            try
            {
                session.PlaybackInfoChanged += Session_PlaybackInfoChanged;
                session.MediaPropertiesChanged += Session_MediaPropertiesChanged;
            }
            catch { }
        }
        Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackInfo playback = session.GetPlaybackInfo();
        Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackControls controls = playback.Controls;
        Windows.Media.Control.GlobalSystemMediaTransportControlsSessionMediaProperties properties = AsyncResult(session.TryGetMediaPropertiesAsync());
        Windows.Media.Control.GlobalSystemMediaTransportControlsSessionTimelineProperties timeline = session.GetTimelineProperties();
        // A change in app, clipped title, artist or album changes the key and triggers a cover
        // reload.
        string title = Clip(properties.Title, 160), artist = Clip(properties.Artist, 120), key = appId + '\n' + title + '\n' + artist + '\n' + properties.AlbumTitle;
        if (coverKey != key)
        {
            // Empty or oversized thumbnails omit art. A valid image caps at 1 MiB,
            // decodes at 128 px width, and is frozen before publication.
            coverKey = key;
            cover = null;
            try
            {
                Windows.Storage.Streams.IRandomAccessStreamReference? thumbnail = properties.Thumbnail;
                if (thumbnail is not null)
                {
                    using Windows.Storage.Streams.IRandomAccessStreamWithContentType stream = AsyncResult(thumbnail.OpenReadAsync());
                    // Art is skipped at size 0 or above 1,048,576 bytes.
                    if (stream.Size > 0 && stream.Size <= 1024 * 1024)
                    {
                        using Windows.Storage.Streams.DataReader reader = new(stream.GetInputStreamAt(0));
                        // The array is sized from the byte count LoadAsync actually reports as
                        // loaded.
                        byte[] bytes = new byte[(int)AsyncResult(reader.LoadAsync((uint)stream.Size))];
                        reader.ReadBytes(bytes);
                        using MemoryStream memory = new(bytes);
                        System.Windows.Media.Imaging.BitmapImage image = new();
                        image.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so disposing the
                        // MemoryStream afterwards is fine. Freeze makes the image readable from
                        // other threads.
                        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        image.DecodePixelWidth = 128;
                        image.StreamSource = memory;
                        image.EndInit();
                        image.Freeze();
                        cover = image;
                    }
                }
            }
            catch { cover = null; }
        }
        // For example, a start of 0 s and an end of 215 s give 215. Position is also measured from
        // StartTime, and seeking is offered only when the duration is above zero.
        double duration = Math.Max(0, (timeline.EndTime - timeline.StartTime).TotalSeconds);
        return new NowPlaying(appId, AppLabel(appId), title.Length == 0 ? "Untitled" : title, artist,
            playback.PlaybackStatus == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
            controls.IsPlayEnabled, controls.IsPauseEnabled, controls.IsPreviousEnabled, controls.IsNextEnabled,
            controls.IsPlaybackPositionEnabled && duration > 0, Math.Max(0, (timeline.Position - timeline.StartTime).TotalSeconds), duration,
            DateTime.UtcNow, cover, sessions.Select(t => new MediaApp(t.SourceAppUserModelId, AppLabel(t.SourceAppUserModelId))).ToArray(), "");
    }

    /// <summary>
    /// Unlike the media handlers, this also wakes the loop so notification changes appear promptly.
    /// </summary>
    private void Listener_NotificationChanged(Windows.UI.Notifications.Management.UserNotificationListener _, Windows.UI.Notifications.UserNotificationChangedEventArgs __)
    {
        Interlocked.Exchange(ref notificationsDirty, 1);
        RequestPoll();
    }
    private void DisposeNotificationListener()
    {
        if (notificationListener is null) return;
        try { notificationListener.NotificationChanged -= Listener_NotificationChanged; } catch { }
        notificationListener = null;
    }

    private NotificationFeed PollNotifications()
    {
        var listener = UserNotificationListener.Current;
        // Without access the feed shows "Needs permission", and no event subscription is
        // attempted.
        if (listener.GetAccessStatus() != Windows.UI.Notifications.Management.UserNotificationListenerAccessStatus.Allowed)
            return new NotificationFeed(System.Array.Empty<SystemNotification>(), "Needs permission", "Notification access is off");
        if (notificationListener is null && !notificationEventsUnavailable)
        {
            // If event registration fails, notification data stays available by polling only.
            try { listener.NotificationChanged += Listener_NotificationChanged; notificationListener = listener; }
            catch { notificationEventsUnavailable = true; }
        }
        // Only toasts are read, and only the 30 newest by creation time become rows.
        var all = AsyncResult(listener.GetNotificationsAsync(Windows.UI.Notifications.NotificationKinds.Toast));
        List<SystemNotification> rows = new();
        foreach (Windows.UI.Notifications.UserNotification item in all.OrderByDescending(t => t.CreationTime).Take(30))
        {
            try
            {
                // The first text element becomes the title, clipped to 180 characters. The rest
                // are joined with newlines and clipped to 4096. Toasts without text are skipped.
                string[]? lines = item.Notification.Visual.GetBinding(Windows.UI.Notifications.KnownNotificationBindings.ToastGeneric)?.GetTextElements().Select(t => t.Text).ToArray();
                if (lines is null || lines.Length == 0) continue;
                // A name is resolved once per id; it falls back to "Notification" when blank, when
                // it equals the app id, or when the lookup throws.
                if (!sourceNames.TryGetValue(item.Id, out string? source))
                {
                    source = "Notification";
                    if (!appInfoUnsupported)
                        try { var info = item.AppInfo; source = info.DisplayInfo.DisplayName; if (string.IsNullOrWhiteSpace(source) || source == info.AppUserModelId) source = "Notification"; }
                        catch (NotImplementedException) { appInfoUnsupported = true; source = "Notification"; }
                        catch { source = "Notification"; }
                    sourceNames[item.Id] = string.IsNullOrWhiteSpace(source) ? "Notification" : Clip(source, 60);
                }
                rows.Add(new SystemNotification(item.Id, sourceNames[item.Id], Clip(lines[0], 180), Clip(string.Join('\n', lines.Skip(1)), 4096), item.CreationTime));
            }
            catch { }
        }
        // Prunes cached names for ids no longer shown, so the cache stays bounded by the rows.
        var ids = rows.Select(t => t.Id).ToHashSet();
        foreach (uint id in sourceNames.Keys.Where(t => !ids.Contains(t)).ToArray()) sourceNames.Remove(id);
        return new NotificationFeed(rows.ToArray(), "OK", rows.Count == 0 ? "No Windows toasts" : "");
    }

    /// <summary>
    /// Runs on the worker thread; a failed or unsupported command sets feedback instead of
    /// throwing.
    /// </summary>
    private void ControlMedia(SystemEvent command)
    {
        try
        {
            if (command.Kind == SessionCommandKinds.SelectApp)
            {
                // Only stores the id; the media poll that this command forces does the actual
                // switch of session.
                selectedApp = command.Target;
                return;
            }
            if (command.Kind == SessionCommandKinds.NotificationDismiss && notificationsEnabled && uint.TryParse(command.Target, out uint id))
            {
                // Only ids present in the current snapshot are removed.
                if (Snapshot.Notifications.Items.Any(item => item.Id == id))
                    UserNotificationListener.Current.RemoveNotification(id);
                return;
            }
            // A media command must name the current session's app, so a command aimed at a
            // replaced session is ignored without feedback.
            if (!mediaEnabled || session is null || session.SourceAppUserModelId != command.Target) return;
            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackInfo playback = session.GetPlaybackInfo();
            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackControls controls = playback.Controls;
            // Play acts as a toggle: it pauses when playing and pause is enabled, otherwise it
            // plays. Seek targets StartTime plus Value seconds, with negative values clamped to 0;
            // for example, 90.5 adds 905,000,000 ticks. Any other kind yields false.
            bool success = command.Kind == SessionCommandKinds.Play
                    ? (playback.PlaybackStatus == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing && controls.IsPauseEnabled ? AsyncResult(session.TryPauseAsync())
                        : controls.IsPlayEnabled && AsyncResult(session.TryPlayAsync()))
                : command.Kind == SessionCommandKinds.Previous ? controls.IsPreviousEnabled && AsyncResult(session.TrySkipPreviousAsync())
                : command.Kind == SessionCommandKinds.Next ? controls.IsNextEnabled && AsyncResult(session.TrySkipNextAsync())
                : command.Kind == SessionCommandKinds.Seek && controls.IsPlaybackPositionEnabled && AsyncResult(session.TryChangePlaybackPositionAsync(session.GetTimelineProperties().StartTime.Ticks + (long)(Math.Max(0, command.Value) * TimeSpan.TicksPerSecond)));
            if (!success)
                ShowFeedback("Command unavailable");
        }
        catch { ShowFeedback("Command unavailable"); }
    }

    private void ShowFeedback(string message)
    {
        feedback = message;
        // The message lasts 5 s; the worker clears it once clock passes feedbackUntil and
        // publishes the change.
        feedbackUntil = clock.Elapsed.TotalMilliseconds + 5000;
    }

    /// <summary>
    /// Null becomes "", and longer text is cut at the limit; for example, "abcdef" with a limit of
    /// 4 gives "abcd".
    /// </summary>
    private static string Clip(string? text, int limit)
        => text is not null && text.Length > limit ? text[..limit] : text ?? "";
    /// <summary>
    /// Apart from the one special case, the label is the id without its last extension; for
    /// example, "player.exe" gives "player".
    /// </summary>
    private static string AppLabel(string id)
    {
        return id.Equals("Microsoft.Xbox.TCUI",
            StringComparison.OrdinalIgnoreCase) ? "Xbox"
            : Path.GetFileNameWithoutExtension(id);
    }

    /// <summary>
    /// Does not wait for the worker. The worker finishes its current pass, then exits and cleans
    /// up; repeat calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (stopping) return;
        stopping = true;
        RequestPoll();
    }
}
