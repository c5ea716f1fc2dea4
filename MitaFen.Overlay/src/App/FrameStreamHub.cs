/*
 * Captures frames on a dedicated worker thread and hands them to a consuming graphics device.
 * Callers change an immutable capture request, and each change gets a new generation number. The
 * worker reads that request, updates capture streams, copies their textures into shared slot rings
 * and swaps in a new array of published frame records. The consuming side calls ApplyPublished,
 * which drops records from older generations and copies the newest ready slot into a texture each
 * ConsumedStream owns. While the uac service reports Blocked, the worker publishes an uploaded
 * cached frame marked Secure instead of live captures.
 */
using Vortice.Mathematics;
using Vortice.Direct3D11;
using Vortice.DXGI;
using System.Diagnostics;
using System.Threading;
using Vortice.Direct3D;
using System.Text.Json;
using Launcher;
using App.Controls;

namespace App;

internal sealed class FrameStreamHub : IDisposable
{
    /// <summary>
    /// Signalled by Wake so the worker leaves its timed waits early. The worker disposes it when it
    /// exits, which is why every Set on it catches ObjectDisposedException.
    /// </summary>
    private readonly AutoResetEvent wake = new(false);
    /// <summary>
    /// Consumed streams keyed by source id. Only the caller-side methods touch this dictionary; the
    /// worker never reads it.
    /// </summary>
    private readonly Dictionary<string, ConsumedStream> frames = [];
    private readonly GraphicsDevice consumer;
    private readonly FrameSyncService? uac;
    private readonly Thread worker;
    /// <summary>
    /// Starts paused and disconnected with generation 0. It is replaced whole by Volatile.Write and
    /// never changed in place, so the worker always reads a consistent snapshot.
    /// </summary>
    private CaptureRequest request = new(0, 0, false, [], [], CaptureMode.Paused, 1, 0, .75);
    private bool stopping;
    /// <summary>
    /// Incremented for every request change. Published records and slots carry it, so data from an
    /// earlier request is never consumed.
    /// </summary>
    private long generation;
    private long totalFrames, sessionCount, workerCycles;
    /// <summary>
    /// Set by the worker to the request's DisconnectEpoch once it has dropped all producers for
    /// that disconnect. Callers compare it with the request's epoch to see that the release has
    /// finished.
    /// </summary>
    private long releasedDisconnectEpoch;
    private int activeSessionCount;
    private int stallMilliseconds;
    private string? workerError;
    private Exception? failure;
    /// <summary>
    /// Written whole by the worker and read whole by ApplyPublished; an empty array means nothing
    /// is available.
    /// </summary>
    private PublishedFrame[] published = [];
    internal double LastWorkerMilliseconds;
    internal int TestStallActive;
    internal long AcquiredFrames => Interlocked.Read(ref totalFrames);
    internal long SessionCount => Interlocked.Read(ref sessionCount);
    internal int ActiveSessionCount => Volatile.Read(ref activeSessionCount);
    internal bool VrConnected => request.VrConnected;
    internal long ReleasedDisconnectEpoch => Interlocked.Read(ref releasedDisconnectEpoch);
    internal long WorkerCycles => Interlocked.Read(ref workerCycles);
    internal bool WorkerAlive { get => worker.IsAlive; }
    internal int WorkerThreadId { get => worker.ManagedThreadId; }
    /// <summary>
    /// Snapshot for status reporting. Mode reads "backend unavailable" whenever VR is not
    /// connected.
    /// </summary>
    internal object Diagnostics => new { WorkerThreadId, WorkerAlive, VrConnected, Mode = VrConnected ? request.Mode.ToString() : "backend unavailable", SessionCount, ActiveSessionCount, request.DisconnectEpoch, ReleasedDisconnectEpoch, WorkerCycles, AcquiredFrames, LastWorkerMilliseconds, Error = Volatile.Read(ref workerError), CachedFrames = frames.Count };
    internal IEnumerable<ConsumedStream> Streams => frames.Values;

    internal enum CaptureMode { Paused, Preview, Live }

    internal sealed record CaptureItem(CaptureSource Source, double Rate, int OutputWidth = 0);
    /// <summary>
    /// Retained lists the source ids whose streams survive a request change. Items lists what is
    /// captured, visited in array order.
    /// </summary>
    private sealed record CaptureRequest(long Generation, long DisconnectEpoch, bool VrConnected, CaptureItem[] Items, string[] Retained, CaptureMode Mode, double Brightness, int Hdr, double Sharpness);
    /// <summary>
    /// Exchange is the slot ring the consumer imports from. Secure and SecureEpoch are set only for
    /// cached frames published while the uac service is blocked.
    /// </summary>
    private sealed record PublishedFrame(CaptureSource Source, TextureRing? Exchange, long Generation, bool Available, bool FullReady, string? Error, string Backend, string ColorStatus, bool HdrSource, double TargetHz, double DisplayHz, long AcquiredFrames, long DesktopPresentations, long Timeouts, long Session, bool Secure = false, long SecureEpoch = 0);

    /// <summary>
    /// Worker-only bookkeeping for one captured source. Session is a fresh number each time the
    /// capture stream behind a source id changes.
    /// </summary>
    private sealed class ProducerState(CaptureManager.OutputStream stream, long session)
    {
        internal CaptureManager.OutputStream Stream { get; } = stream;
        internal long Session { get; } = session;
        internal TextureRing? Exchange;
        /// <summary>
        /// -1 means nothing has been copied into the current ring yet, which forces a copy on the
        /// next cycle.
        /// </summary>
        internal long PublishedVersion = -1, PublishedGeneration = -1;
        internal bool Active;
        internal string? Failure;
        /// <summary>
        /// Stopwatch time in milliseconds before which the producer is skipped, set one second
        /// ahead after a failure.
        /// </summary>
        internal double RetryAt;
    }

    /// <summary>
    /// Consumer-side view of one source: it opens the ring's shared slot textures on the consumer
    /// device and copies the newest one into its own Texture.
    /// </summary>
    internal sealed class ConsumedStream(CaptureSource source) : IDisposable
    {
        /// <summary>
        /// Slot states shared with the ring's producer side. Only a Ready slot is copied from, and
        /// claiming it by moving it to Consuming keeps other parties off it during the copy.
        /// </summary>
        private const int SlotFree = 0, SlotReady = 1, SlotConsuming = 2;
        /// <summary>
        /// Version and generation of the last slot copied. -1 means no frame has been copied since
        /// the last ring change or Reset.
        /// </summary>
        private long consumedVersion = -1;
        private long consumedGeneration = -1;
        private TextureRing? exchange;
        private bool consumedFull;
        private readonly Dictionary<TextureRing.TextureSlot, (ID3D11Texture2D Texture, IDXGIKeyedMutex Mutex)> imports = [];

        public CaptureSource Source { get; internal set; } = source;
        public ID3D11Texture2D? Texture { get; private set; }
        public bool Available { get; internal set; }
        internal bool Secure { get; set; }
        internal long SecureEpoch { get; set; }
        public bool FullReady { get; internal set; }
        public bool PreviewReady => Texture != null;
        public long Version { get; private set; }
        public string? Error { get; internal set; }
        public string Backend { get; internal set; } = "no consumer";
        public string ColorStatus { get; internal set; } = "unknown HDR";
        public bool HdrSource { get; internal set; }
        public double TargetHz { get; internal set; }
        public double DisplayHz { get; internal set; }
        public long AcquiredFrames { get; internal set; }
        public long DesktopPresentations { get; internal set; }
        public long Timeouts { get; internal set; }
        internal long Session { get; set; }

        /// <summary>
        /// Returns true only when a newer slot was copied into Texture. Example: Ready slots at
        /// versions 4 and 6 of this generation, with 6 already consumed, give false. A Ready slot
        /// at version 7 would be copied.
        /// </summary>
        internal bool ConsumeFrame(GraphicsDevice importer, TextureRing exchange, long generation)
        {
            // A different ring means the cached imports belong to other textures, so they are
            // released and the version history restarts.
            if (!ReferenceEquals(this.exchange, exchange)) { ReleaseImports(); this.exchange = exchange; consumedVersion = -1; }
            TextureRing.TextureSlot? best = null;
            var bestVersion = -1L;
            foreach (var slot in exchange.Slots)
                if (Volatile.Read(ref slot.State) == SlotReady && slot.Generation == generation && slot.Version > bestVersion)
                {
                    best = slot;
                    bestVersion = slot.Version;
                }

            // The compare-exchange claims the slot. If another party changed its state since the
            // scan, nothing is copied.
            if (best is null || consumedGeneration == generation && bestVersion <= consumedVersion || Interlocked.CompareExchange(ref best.State, SlotConsuming, SlotReady) != SlotReady)
                return false;
            var success = false;
            try
            {
                // Re-checked after the claim, since the slot could have been rewritten between the
                // scan and the compare-exchange.
                if (best.Generation != generation || consumedGeneration == generation && best.Version <= consumedVersion) return false;
                // Each slot's shared handle is opened once and cached together with its keyed
                // mutex. If the mutex query fails, the opened texture is disposed before the
                // exception propagates.
                if (!imports.TryGetValue(best, out var imported))
                {
                    var texture = importer.Device.OpenSharedResource<ID3D11Texture2D>(best.Handle);
                    try { imports.Add(best, imported = (texture, texture.QueryInterface<IDXGIKeyedMutex>())); } catch { texture.Dispose(); throw; }
                }
                // The copy runs only while the slot's keyed mutex is held; if it cannot be
                // acquired, the slot returns to Ready for a later attempt.
                if (!TextureRing.Acquire(imported.Mutex)) return false;
                try
                {
                    var description = exchange.Description;
                    // Texture is recreated only when the ring's width, height or format differs,
                    // and the old texture is disposed after its replacement exists.
                    if (Texture is null || Texture.Description.Width != description.Width || Texture.Description.Height != description.Height || Texture.Description.Format != description.Format)
                    { var previous = Texture; Texture = importer.CreateTexture((int)description.Width, (int)description.Height, description.Format); previous?.Dispose(); }
                    importer.Context.CopyResource(Texture, imported.Texture);
                    // Flush submits the copy before the mutex is released, so the producer cannot
                    // overwrite the slot while the copy is still queued.
                    importer.Context.Flush();
                }
                finally
                {
                    imported.Mutex.ReleaseSync(0);
                }
                // A successful copy frees the slot in the finally block; any early exit or
                // exception puts it back to Ready so it stays consumable. Version counts consumed
                // frames on this stream.
                consumedGeneration = generation; consumedVersion = best.Version; FullReady = consumedFull = best.Full; Version++; success = true;
                return true;
            }
            finally { Volatile.Write(ref best.State, success ? SlotFree : SlotReady); }
        }

        /// <summary>
        /// True only when this stream already holds a full-quality frame from this ring and
        /// generation.
        /// </summary>
        internal bool IsCurrent(TextureRing exchange, long generation) => ReferenceEquals(this.exchange, exchange) && consumedGeneration == generation && consumedVersion >= 0 && consumedFull && Texture != null;
        private void ReleaseImports() { foreach (var value in imports.Values) { value.Mutex.Dispose(); value.Texture.Dispose(); } imports.Clear(); }
        /// <summary>
        /// Keeps Texture, so the last image remains while availability is cleared and a new ring is
        /// awaited.
        /// </summary>
        internal void Reset() { ReleaseImports(); exchange = null; consumedVersion = -1; Available = false; FullReady = false; Error = null; }
        public void Dispose() { ReleaseImports(); Texture?.Dispose(); Texture = null; }
        /// <summary>
        /// GPU memory of the consumed texture: width times height times the format's bytes per
        /// pixel, 0 before the first frame.
        /// </summary>
        public long Bytes => Texture is { } texture ? (long)texture.Description.Width * texture.Description.Height * texture.Description.Format.GetBitsPerPixel() / 8 : 0;
        public int CaptureWidth => (int)(Texture?.Description.Width ?? 0);
        public int CaptureHeight => (int)(Texture?.Description.Height ?? 0);
        /// <summary>
        /// "none" before the first frame, "native" while the frame has the source's pixel size and
        /// "scaled" when it differs, for example a preview or a narrowed output width.
        /// </summary>
        public string CaptureGeometryStatus => Texture is null ? "none" : CaptureWidth == Source.Bounds.Width && CaptureHeight == Source.Bounds.Height ? "native" : "scaled";
        /// <summary>
        /// Desktop presentations that were never acquired, as duplication coalesces frames. Window
        /// captures count no presentations, so they report 0.
        /// </summary>
        public long DroppedFrames => Math.Max(0, DesktopPresentations - AcquiredFrames);
    }

    /// <summary>
    /// Without an explicit device the shared one is used. The worker starts at once as a background
    /// MTA thread, so it does not keep the process alive.
    /// </summary>
    internal FrameStreamHub(GraphicsDevice? ownedConsumer = null, FrameSyncService? uac = null)
    {
        this.uac = uac;
        consumer = ownedConsumer ?? GraphicsDevice.AcquireShared();
        worker = new Thread(WorkerLoop) { IsBackground = true, Name = "MitaFen WGC frame producer" };
        worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
    }

    /// <summary>
    /// Creates a stream the first time an id is seen. Later calls only replace its Source, keeping
    /// the texture and imports.
    /// </summary>
    internal ConsumedStream UpsertStream(CaptureSource source)
    {
        if (!frames.TryGetValue(source.Id, out var value)) frames[source.Id] = value = new ConsumedStream(source);
        value.Source = source;
        return value;
    }
    /// <summary>
    /// Clears the items but keeps the retained ids and image settings, so consumed streams survive
    /// the pause.
    /// </summary>
    internal void Pause() { var current = request; ApplyRequest([], current.Retained, CaptureMode.Paused, current.Brightness, current.Hdr, current.Sharpness); }
    /// <summary>
    /// Does nothing when the state is unchanged. A disconnect raises DisconnectEpoch by one, which
    /// makes the worker drop every producer; connecting leaves the epoch unchanged.
    /// </summary>
    internal void SetVrConnected(bool connected)
    {
        var current = request;
        if (current.VrConnected == connected) return;
        var copy = current with { Generation = ++generation, VrConnected = connected, DisconnectEpoch = current.DisconnectEpoch + (!connected ? 1 : 0) };
        // Resetting forces every stream to re-import from whatever ring the worker publishes next.
        foreach (var frame in frames.Values) frame.Reset();
        Volatile.Write(ref request, copy); Wake();
    }
    /// <summary>
    /// Replaces the capture request and wakes the worker. Streams whose ids are not retained are
    /// disposed and removed here.
    /// </summary>
    internal void ApplyRequest(CaptureItem[] items, IEnumerable<string> retainedIds, CaptureMode mode, double brightness, int hdr, double sharpness)
    {
        // Sorting and removing duplicates makes the comparison below independent of the order in
        // which ids arrive.
        var ids = retainedIds.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        var current = request;
        // Returns without a new generation when nothing, including output widths, has changed.
        if (current.Mode == mode && current.Brightness == brightness && current.Hdr == hdr && current.Sharpness == sharpness && ItemsMatch(current.Items, items) && current.Retained.SequenceEqual(ids)) return;
        var copy = new CaptureRequest(++generation, current.DisconnectEpoch, current.VrConnected, items, ids, mode, brightness, hdr, sharpness);
        // FullReady is kept when only output widths changed, because ItemsMatch then runs with
        // ignoreWidth. Any other change clears it until a frame of the new generation arrives.
        if (current.Mode != mode || current.Brightness != brightness || current.Hdr != hdr || current.Sharpness != sharpness || !ItemsMatch(current.Items, items, true) || !current.Retained.SequenceEqual(ids)) foreach (var frame in frames.Values) frame.FullReady = false;
        Volatile.Write(ref request, copy); Wake();
        var keep = ids.ToHashSet();
        foreach (var remove in frames.Keys.Where(id => !keep.Contains(id)).ToArray()) { frames[remove].Dispose(); frames.Remove(remove); }
    }
    /// <summary>
    /// Items are compared pairwise by position, so reordering counts as a change. Bounds are
    /// compared only for non-window sources.
    /// </summary>
    private static bool ItemsMatch(CaptureItem[] left, CaptureItem[] right, bool ignoreWidth = false) => left.Length == right.Length && left.Zip(right).All(p => p.First.Rate == p.Second.Rate && (ignoreWidth || p.First.OutputWidth == p.Second.OutputWidth) && p.First.Source.Id == p.Second.Source.Id && p.First.Source.StableId == p.Second.Source.StableId && p.First.Source.RefreshHz == p.Second.Source.RefreshHz && p.First.Source.Window == p.Second.Source.Window && (p.First.Source.IsWindow || p.First.Source.Bounds == p.Second.Source.Bounds));
    private void Wake() { try { wake.Set(); } catch (ObjectDisposedException) { } }

    /// <summary>
    /// Rethrows a worker failure wrapped in InvalidOperationException, except while disposing.
    /// </summary>
    internal void ThrowIfFailed() { if (!Volatile.Read(ref stopping) && Volatile.Read(ref failure) is { } exception) throw new InvalidOperationException("The DirectX worker stopped. " + exception.Message, exception); }

    /// <summary>
    /// Must be called on the side that owns the consumer device. It moves every published record of
    /// the current generation into its ConsumedStream and copies the newest frames.
    /// </summary>
    internal void ApplyPublished()
    {
        ThrowIfFailed();
        // While disconnected or paused nothing is updated, so streams keep their last state.
        var current = request; if (!current.VrConnected || current.Mode == CaptureMode.Paused) return;
        foreach (var frame in frames.Values)
        {
            // Streams whose Secure flag differs from the uac service's Blocked state are
            // invalidated. Secure streams are also invalidated while blocked unless the service is
            // Ready and their epoch matches its current frame.
            if (frame.Secure == (uac?.Blocked ?? false))
            {
                if (uac?.Blocked != true) continue;
                if (uac.Ready && frame.SecureEpoch == uac.Current?.Frame.Epoch) continue;
            }
            frame.Available = false; frame.FullReady = false;
        }
        // Records from older generations are skipped, as are those from the other secure mode and
        // secure records whose epoch is no longer current.
        foreach (var value in Volatile.Read(ref published))
        {
            if (value.Generation != current.Generation) continue;
            if (value.Secure != (uac?.Blocked ?? false)) continue;
            if (value.Secure && (uac?.Ready != true || value.SecureEpoch != uac.Current?.Frame.Epoch)) continue;
            var frame = UpsertStream(value.Source);
            frame.Available = value.Available; frame.Error = value.Error; frame.Backend = value.Backend; frame.ColorStatus = value.ColorStatus;
            frame.HdrSource = value.HdrSource; frame.TargetHz = value.TargetHz; frame.DisplayHz = value.DisplayHz;
            frame.AcquiredFrames = value.AcquiredFrames; frame.DesktopPresentations = value.DesktopPresentations; frame.Timeouts = value.Timeouts;
            frame.Session = value.Session;
            // An unavailable record still updates the metadata above, so errors and counters show
            // even without a frame.
            if (!value.Available) { frame.FullReady = false; continue; }
            var exchange = value.Exchange;
            if (exchange is null) continue;
            try
            {
                // When nothing newer is available but a secure stream already holds this ring's
                // full frame, FullReady is restored after the first loop or ApplyRequest cleared
                // it.
                if (frame.ConsumeFrame(consumer, exchange, current.Generation)) { frame.Secure = value.Secure; frame.SecureEpoch = value.SecureEpoch; }
                else if (value.Secure && frame.Secure && frame.SecureEpoch == value.SecureEpoch && value.FullReady && frame.IsCurrent(exchange, current.Generation)) frame.FullReady = true;
            }
            catch (Exception innerException)
            {
                // Marks the ring faulted, and the worker retires it and builds a new one on its
                // next visit to that producer.
                Volatile.Write(ref exchange.Faulted, 1);
                frame.Error = innerException.Message; frame.Available = false; frame.FullReady = false;
            }
        }
        // A worker error overrides everything published and marks every stream unavailable.
        if (Volatile.Read(ref workerError) is { } error) foreach (var frame in frames.Values) { frame.Error = error; frame.Available = false; frame.FullReady = false; }
    }
    /// <summary>
    /// Makes the worker sleep once for the given time at the start of its next cycle, with
    /// TestStallActive set while it sleeps.
    /// </summary>
    internal void SetStallMilliseconds(int milliseconds) { Interlocked.Exchange(ref stallMilliseconds, milliseconds); Wake(); }
    internal bool WaitForWorker(int milliseconds) => worker.Join(milliseconds);

    /// <summary>
    /// Worker thread body: repeats until Dispose sets stopping or an exception ends it. On exit it
    /// waits for all rings to be released before disposing the capture resources and the wake
    /// event.
    /// </summary>
    private void WorkerLoop()
    {
        CaptureManager? capture = null;
        var producers = new Dictionary<string, ProducerState>();
        // Rings taken out of use but possibly still held by the consumer. Each is retried with
        // TryReleaseAll until it succeeds.
        var disposables = new List<TextureRing>();
        ID3D11Texture2D? cachedImport = null;
        var cachedImportVersion = -1L;
        var publishedCachedImport = false;
        try
        {
            using var timerResolution = new TimerResolution();
            // The worker gets its own device on the consumer's adapter index. The shared textures
            // it publishes are opened by the consumer device.
            var importer = GraphicsDevice.CreateForAdapter(consumer.AdapterIndex);
            capture = new CaptureManager(importer);
            var stopwatch = Stopwatch.StartNew();
            var lastGeneration = -1L;
            long publishedConnectionDisconnectEpoch = 0;
            uint sequence = 0;
            for (var lastPublication = 0d; !Volatile.Read(ref stopping);)
            {
                // The exchange resets the requested stall to 0, so each stall request runs once.
                var stall = Interlocked.Exchange(ref stallMilliseconds, 0);
                if (stall > 0)
                {
                    Volatile.Write(ref TestStallActive, 1);
                    Thread.Sleep(stall);
                    Volatile.Write(ref TestStallActive, 0);
                }
                if (Volatile.Read(ref stopping)) break;
                var state = Volatile.Read(ref request);
                var cycleStarted = Stopwatch.GetTimestamp();
                var blocked = uac?.Blocked ?? false;
                // On every change of the blocked state, all rings are retired, streams reset and
                // published frames cleared, so frames from one mode are never shown in the other.
                if (blocked != publishedCachedImport)
                {
                    foreach(var producer in producers.Values){
                        var stale = producer.Exchange;
                        if (stale is not null){disposables.Add(stale);}
                        producer.Exchange = null; producer.PublishedVersion = -1; producer.Active = false; producer.Stream.Reset();}
                    publishedCachedImport = blocked; cachedImportVersion = -1; cachedImport?.Dispose(); cachedImport = null;
                    Volatile.Write(ref published, []);
                }
                // Request changes are applied once per generation. Setting lastPublication to 0
                // makes the next cycle publish at once.
                if (state.Generation != lastGeneration)
                {
                    // A new disconnect epoch drops every producer and capture stream before
                    // releasedDisconnectEpoch reports the release as done.
                    if (state.DisconnectEpoch != publishedConnectionDisconnectEpoch)
                    {
                        foreach (var producer in producers.Values) { var stale = producer.Exchange; if (stale is not null) disposables.Add(stale); }
                        producers.Clear(); capture.RemoveStreamsExcept([]); Volatile.Write(ref published, []); Volatile.Write(ref activeSessionCount, 0); publishedConnectionDisconnectEpoch = state.DisconnectEpoch;
                        Interlocked.Exchange(ref releasedDisconnectEpoch, publishedConnectionDisconnectEpoch);
                    }
                    // When disconnected the retained set is empty, so all producers and streams
                    // are removed.
                    var retained = state.VrConnected ? state.Retained.ToHashSet() : [];
                    foreach (var id in producers.Keys.Where(id => !retained.Contains(id)).ToArray()){var stale = producers[id].Exchange; if (stale is not null) disposables.Add(stale); producers.Remove(id);}
                    capture.RemoveStreamsExcept(retained); Volatile.Write(ref activeSessionCount, producers.Count);
                    var active = !state.VrConnected || state.Mode == CaptureMode.Paused ? [] : state.Items.Select(i => i.Source.Id).ToHashSet();
                    // Producers marked inactive are reset the next time they are scheduled. In
                    // Preview mode that applies to every producer.
                    foreach (var (id, value) in producers) if (!active.Contains(id) || state.Mode == CaptureMode.Preview) value.Active = false;
                    lastGeneration = state.Generation; lastPublication = 0;
                }
                foreach (var old in disposables.ToArray()) if (old.TryReleaseAll()) disposables.Remove(old);
                // With nothing to capture, the worker idles for up to 100 ms per cycle or until
                // woken.
                if (!state.VrConnected || state.Mode == CaptureMode.Paused || state.Items.Length == 0)
                {
                    _ = Interlocked.Increment(ref workerCycles); wake.WaitOne(100); continue;
                }
                // Blocked mode: the uac service's current pixels are uploaded once per version
                // into a B8G8R8A8 texture, and that texture is published for every item.
                if (publishedCachedImport)
                {
                    var cached = uac!.Current;
                    if (cached?.Frame is { Ready: true } cachedFrame)
                    {
                        if (cachedImport is null || cachedImport.Description.Width != cachedFrame.Width || cachedImport.Description.Height != cachedFrame.Height) { cachedImport?.Dispose(); cachedImport = importer.CreateTexture((int)cachedFrame.Width, (int)cachedFrame.Height, Vortice.DXGI.Format.B8G8R8A8_UNorm); cachedImportVersion = -1; }
                        // An upload happens only when the cached version changed or the texture
                        // was just recreated, which resets cachedImportVersion to -1.
                        if (cachedImportVersion != cached.Version) { importer.UploadPixels(cachedImport, cached.Pixels, cachedFrame.Width); cachedImportVersion = cached.Version; }
                        var next = new List<PublishedFrame>();
                        foreach (var item in state.Items)
                        {
                            try
                            {
                                if (!producers.TryGetValue(item.Source.Id, out var producer)) producers[item.Source.Id] = producer = new ProducerState(capture.GetStream(item.Source), Interlocked.Increment(ref sessionCount));
                                if (producer.Exchange is null || !producer.Exchange.MatchesDescription(cachedImport)) { var stale = producer.Exchange; if (stale is not null) disposables.Add(stale); producer.Exchange = null; producer.Exchange = new TextureRing(importer, cachedImport); }
                                // A slot is copied again only for a new cached version or a new
                                // generation. If the copy fails, the versions stay unchanged and
                                // the copy is retried next cycle.
                                if (producer.PublishedVersion != cachedImportVersion || producer.PublishedGeneration != state.Generation)
                                    if (producer.Exchange.TryCopyIntoSlot(importer, cachedImport, cachedImportVersion, state.Generation, true)) { producer.PublishedVersion = cachedImportVersion; producer.PublishedGeneration = state.Generation; }
                                next.Add(new PublishedFrame(item.Source, producer.Exchange, state.Generation, true, true, null, "Last verified frame", "Dimmed last frame", false, 30, 30, cachedImportVersion, 0, 0, producer.Session, true, cachedFrame.Epoch));
                            }
                            catch (Exception)
                            {
                                // The item is left unpublished this cycle and retried on the next.
                            }
                        }
                        Volatile.Write(ref published, next.ToArray());
                    }
                    else Volatile.Write(ref published, []);
                    wake.WaitOne(10); continue;
                }
                // Items are served round-robin, one per cycle. With 3 items, sequence values 0, 1
                // and 2 pick items 0, 1 and 2, and 3 starts over at item 0.
                var scheduled = state.Items[sequence++ % (uint)state.Items.Length];
                CaptureManager.OutputStream stream;
                // A failure to get a stream becomes the worker error shown on every consumed
                // stream. The error clears on the next success.
                try { stream = capture.GetStream(scheduled.Source); Volatile.Write(ref workerError, null); }
                catch (Exception innerException) { Volatile.Write(ref workerError, "Capture source failed: " + innerException.Message); wake.WaitOne(100); continue; }
                // A different stream object for the same id gets a new producer and session
                // number, and the old ring is retired.
                if (!producers.TryGetValue(scheduled.Source.Id, out var scheduledProducer) || !ReferenceEquals(scheduledProducer.Stream, stream)) { var stale = scheduledProducer?.Exchange; if (stale is not null) disposables.Add(stale); producers[scheduled.Source.Id] = scheduledProducer = new ProducerState(stream, Interlocked.Increment(ref sessionCount)); }
                Volatile.Write(ref activeSessionCount, producers.Count);
                try {
                    // A producer still inside its one-second retry delay is skipped for this
                    // cycle.
                    if (stopwatch.Elapsed.TotalMilliseconds < scheduledProducer.RetryAt) { wake.WaitOne(2); continue; }
                    if (!scheduledProducer.Active) { stream.Reset(); scheduledProducer.Active = true; }
                    // A ring the consumer marked faulted is retired. PublishedVersion -1 then
                    // forces a copy into its replacement.
                    if (scheduledProducer.Exchange is { } exchange && Volatile.Read(ref exchange.Faulted) != 0) { disposables.Add(exchange); scheduledProducer.Exchange = null; scheduledProducer.PublishedVersion = -1; }
                    var acquired = stream.AcquiredFrames;
                    // In Preview mode a stream is updated only until its first preview exists.
                    // Live mode updates it every time it is scheduled.
                    if (state.Mode == CaptureMode.Live || !stream.PreviewReady) stream.Update(stopwatch.Elapsed.TotalMilliseconds, scheduled.Rate, state.Brightness, state.Hdr, state.Sharpness, state.Mode == CaptureMode.Preview || !stream.PreviewReady, scheduled.OutputWidth);
                    _ = Interlocked.Add(ref totalFrames, stream.AcquiredFrames - acquired);
                    var sharedFull = state.Mode == CaptureMode.Live && stream.FullReady;
                    var sharedTexture = sharedFull ? stream.Texture : stream.GetPreviewTexture(0, state.Brightness);
                    // Doubling the stream version and adding the full bit orders a preview before
                    // the full frame of the same version. Version 7 gives 14 as a preview and 15
                    // as full, so the full frame counts as newer to the consumer.
                    var sharedVersion = stream.Version * 2 + (sharedFull ? 1 : 0);
                    if (stream.Available && sharedTexture is not null)
                    {
                        if (scheduledProducer.PublishedVersion != sharedVersion || scheduledProducer.PublishedGeneration != state.Generation)
                        {
                            // The ring is rebuilt whenever the source texture's description no
                            // longer matches it, for example after a size change.
                            if (scheduledProducer.Exchange is null || !scheduledProducer.Exchange.MatchesDescription(sharedTexture))
                            {
                                { var stale = scheduledProducer.Exchange; if (stale is not null) disposables.Add(stale); } scheduledProducer.Exchange = new TextureRing(importer, sharedTexture);
                            }
                            if (scheduledProducer.Exchange.TryCopyIntoSlot(importer, sharedTexture, sharedVersion, state.Generation, sharedFull)) { scheduledProducer.PublishedVersion = sharedVersion; scheduledProducer.PublishedGeneration = state.Generation; }
                        }
                    }
                    scheduledProducer.Failure = null;
                }
                catch (Exception innerException){ scheduledProducer.Failure = innerException.Message; scheduledProducer.RetryAt = stopwatch.Elapsed.TotalMilliseconds + 1000; {var stale=scheduledProducer.Exchange; if (stale is not null){disposables.Add(stale); scheduledProducer.Exchange=null;}} scheduledProducer.PublishedVersion = -1; lastPublication = 0; }
                // Publishes only if the request did not change during this cycle, and at most once
                // every 8 ms. Records are made only for items that have a producer.
                if (Volatile.Read(ref request) == state && stopwatch.Elapsed.TotalMilliseconds >= lastPublication) { Volatile.Write(ref published, state.Items.Where(value => producers.ContainsKey(value.Source.Id)).Select(value => { var entry = producers[value.Source.Id]; var entryStream = entry.Stream; return new PublishedFrame(entryStream.Source, entry.Exchange, state.Generation, entryStream.Available && entry.Failure == null, entryStream.FullReady, entry.Failure ?? entryStream.Error, entryStream.Backend, entryStream.ColorStatus, entryStream.HdrSource, entryStream.TargetHz, entryStream.DisplayHz, entryStream.AcquiredFrames, entryStream.DesktopPresentations, entryStream.Timeouts, entry.Session); }).ToArray()); lastPublication = stopwatch.Elapsed.TotalMilliseconds + 8; }
                LastWorkerMilliseconds = Stopwatch.GetElapsedTime(cycleStarted).TotalMilliseconds;
                Interlocked.Increment(ref workerCycles);
                // The worker waits briefly only after each full round over the items, not after
                // every item.
                if (sequence % (uint)state.Items.Length == 0) wake.WaitOne(2);
            }
        }
        catch (Exception innerException) { Volatile.Write(ref failure, innerException); Volatile.Write(ref workerError, "The DirectX worker stopped. " + innerException.Message); }
        finally
        {
            // All rings in use are retired, then released in a loop that sleeps 1 ms between
            // attempts until every one succeeds.
            foreach (var producer in producers.Values) { var stale = producer.Exchange; if (stale is not null) disposables.Add(stale); }
            while (disposables.Count > 0) { foreach (var old in disposables.ToArray()) if (old.TryReleaseAll()) disposables.Remove(old); if (disposables.Count > 0) Thread.Sleep(1); }
            cachedImport?.Dispose(); capture?.Dispose(); Volatile.Write(ref activeSessionCount, 0); wake.Dispose();
        }
    }
    /// <summary>
    /// Stops the worker and frees the consumer-side resources. The worker is not joined here;
    /// WaitForWorker does that.
    /// </summary>
    public void Dispose()
    {
        // The stopping flag makes repeated calls return at once.
        if (Volatile.Read(ref stopping)) return;
        Volatile.Write(ref stopping, true);
        try { wake.Set(); } catch (ObjectDisposedException) { }
        foreach (var frame in frames.Values) frame.Dispose();
        frames.Clear();
        consumer.Dispose();
    }
}
