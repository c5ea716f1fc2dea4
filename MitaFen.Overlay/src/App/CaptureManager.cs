/*
 * Keeps one GPU capture stream per source, keyed by the source's Id, and drives each stream's
 * frame acquisition and color processing from the caller's polling loop. GetStream reuses a stream
 * while the source's identity and refresh rate are unchanged and replaces it otherwise.
 * UpdateStreams advances every fully ready stream, then hands a single unfinished stream to
 * UpdateNextStream. That stream gets its preview snapshot first and its full processing on a later
 * turn. Each stream picks per frame between window or region capture, desktop duplication and a
 * CPU pixel fallback. The manager passes down the shared brightness, simulated-HDR and sharpness
 * settings and sums each stream's acquired-frame delta.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Media.Imaging;
using App.Controls;
using Launcher;
using Localization;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace App;

/// <summary>
/// Keeps one capture stream per display or window source and advances the
/// streams in a round-robin order.
/// </summary>
internal sealed class CaptureManager : IDisposable {
    private readonly GraphicsDevice gpu;
    private uint prepareIndex;
    private readonly Dictionary<string,OutputStream> streams = new();

    /// <summary>
    /// Whichever device ends up in gpu, Dispose disposes it after all streams, so every stream's
    /// textures are released before their device.
    /// </summary>
    internal CaptureManager(GraphicsDevice? ownedGpu = null) => gpu=ownedGpu??GraphicsDevice.AcquireShared();
    public Func<CaptureSource,CaptureSource> CurrentSource { get; set; } = WindowHelper.RefreshWindow;
    public double Brightness { get; set; } = 1;
    public int SimulatedHdr { get; set; }
    public double Sharpness { get; set; } = .75;
    public IEnumerable<OutputStream> Streams => streams.Values;
    public long AcquiredFrames { get; private set; }

    public OutputStream GetStream(CaptureSource source) {
        // A stream is reused only if Id, RefreshHz and StableId all match, plus Bounds for
        // displays. Window bounds are ignored because moves and resizes are handled inside the
        // stream. For example, a display switching from 60 to 144 Hz gets a fresh stream.
        if(streams.TryGetValue(source.Id,out OutputStream? existing) && (source.IsWindow||existing.Source.Bounds==source.Bounds) && existing.Source.RefreshHz==source.RefreshHz && existing.Source.StableId==source.StableId) return existing;
        existing?.Dispose();
        // The delegate is copied at creation, so a later change to the manager's CurrentSource
        // reaches only streams created afterwards.
        OutputStream replacement=new(gpu,source){CurrentSource=CurrentSource};
        streams[source.Id]=replacement;
        return replacement;
    }

    public void UpdateNextStream(IEnumerable<CaptureSource> sources,double now,double fallbackDisplayHz,Func<CaptureSource,double>? rate=null,bool snapshotOnly=false) {
        // Advance one unfinished stream per poll, picked round-robin.
        OutputStream[] candidates=[.. sources.DistinctBy(source=>source.Id).Select(GetStream).Where(capture=>snapshotOnly?!capture.PreviewReady:!capture.FullReady)];
        if(candidates.Length==0) return;
        // The unsigned counter wraps on overflow without error. With 3 candidates and prepareIndex
        // 7, candidate 1 is picked. The candidate list can change between calls, so the rotation
        // is not strictly fair.
        OutputStream capture=candidates[(int)(prepareIndex++ % (uint)candidates.Length)];
        long before=capture.AcquiredFrames;
        // The last argument requests a snapshot while the stream has no preview yet. A stream
        // therefore first gets its preview and only reaches full processing on a later turn.
        capture.Update(now,rate is null?fallbackDisplayHz:rate(capture.Source),Brightness,SimulatedHdr,Sharpness,!capture.PreviewReady);
        // Only the delta is added, because the stream's own counter is cumulative.
        AcquiredFrames+=capture.AcquiredFrames-before;
    }

    public void UpdateStreams(IEnumerable<CaptureSource> sources,double now,double fallbackDisplayHz,Func<CaptureSource,double>? rate=null) {
        CaptureSource[] distinct=[.. sources.DistinctBy(source => source.Id)];
        foreach (CaptureSource source in distinct) {
            OutputStream capture=GetStream(source);
            // Unfinished streams are skipped here and left to the single UpdateNextStream call
            // below, so at most one of them does setup work per call.
            if (!capture.FullReady)
                continue;
            long before=capture.AcquiredFrames;
            capture.Update(now, rate is null ? fallbackDisplayHz : rate(source), Brightness, SimulatedHdr, Sharpness);
            AcquiredFrames+=capture.AcquiredFrames-before;
        }
        UpdateNextStream(distinct, now, fallbackDisplayHz, rate, snapshotOnly: false);
    }

    /// <summary>True while any stream still has a frame pending.</summary>
    public bool PendingFrames => streams.Values.Any(capture => capture.PendingFrame);

    public void AdvancePendingStreams(double now,double fallbackDisplayHz) {
        // Streams that are pending but not yet FullReady are left to the round-robin path.
        foreach(var capture in streams.Values.Where(c=>c.PendingFrame&&c.FullReady)) {
            long before=capture.AcquiredFrames;
            // Each stream's own last TargetHz is passed as the fallback rate, so Begin keeps the
            // pacing it last computed.
            capture.Update(now,capture.TargetHz,Brightness,SimulatedHdr,Sharpness,false);
            AcquiredFrames+=capture.AcquiredFrames-before;
        }
    }

    public void RemoveStreamsExcept(IEnumerable<string> ids) {
        HashSet<string> retained=[.. ids];
        // Keys are copied with ToArray first because removing from a Dictionary while enumerating
        // it throws.
        foreach(string id in streams.Keys.Where(id => !retained.Contains(id)).ToArray()) { streams[id].Dispose(); streams.Remove(id); }
    }

    public void Dispose() {
        foreach(OutputStream stream in streams.Values) stream.Dispose();
        streams.Clear();
        gpu.Dispose();
    }

    /// <summary>
    /// Begin chooses the capture path for each poll: window sources and HDR displays go through
    /// region or window capture, and SDR displays use DXGI output duplication. When duplication is
    /// unavailable, a CPU pixel fallback is used. Update then reprocesses the captured texture into
    /// processedTexture whenever the frame or the settings changed.
    /// </summary>
    internal sealed class OutputStream(GraphicsDevice gpu,CaptureSource source) : IDisposable {
        internal Func<CaptureSource,CaptureSource> CurrentSource = WindowHelper.RefreshWindow;
        private readonly ScreenCapturer2 fallback=new();
        private readonly FrameRateLimiter pacing=new();
        private readonly ThrottleTimer fallbackRetry=new();

        private IDXGIOutputDuplication? duplication;
        private DesktopCapture? application;

        // Size of a captured window's last image. After a resize the window
        // capture is rebuilt only once the size has been stable for a moment.
        private Size? applicationSize;
        private double applicationResizeAt;
        private bool applicationResizePending;
        /// <summary>
        /// Region capture is used only while the window is in the foreground. regionVisible makes
        /// CaptureTexture prefer its texture, and regionRetry delays a new attempt after a failure.
        /// </summary>
        private ScreenCapturer? desktopRegion;
        private bool regionVisible;
        private double regionRetry;
        private double retry;
        /// <summary>
        /// While application exists, rawTexture is the texture it returned, so only application is
        /// disposed. Otherwise rawTexture belongs to this stream.
        /// </summary>
        private ID3D11Texture2D? rawTexture;
        private ID3D11Texture2D? processedTexture;
        private ID3D11Texture2D? openingSnapshot;
        private readonly HdrToneMapper colorProcessor=new(gpu);
        private readonly HdrToneMapper previewProcessor=new(gpu);
        private DisplayColorInfo color;
        private double nextColorPoll;
        /// <summary>
        /// The values used for the last processing. The -1 starting values force processing on the
        /// first frame.
        /// </summary>
        private long processedVersion = -1;
        private int processedEnhancement = -1;
        private int processedWidth=-1;
        private float processedBrightness=-1;
        private float processedWhite=-1;
        private float processedSharpness=-1;

        public bool Available { get; private set; }
        public bool PendingFrame { get; private set; }
        public CaptureSource Source { get; } = source;
        public string Backend { get; private set; } = UiStrings.asA();
        public ID3D11Texture2D? Texture => processedTexture??CaptureTexture;
        public bool PreviewReady { get; private set; }
        public bool FullReady { get; private set; }

        private ID3D11Texture2D? CaptureTexture =>
            regionVisible ? desktopRegion?.Texture : rawTexture;
        /// <summary>
        /// Clearing PreviewReady makes GetPreviewTexture build a new snapshot. The -1 version
        /// forces full reprocessing on the next Update.
        /// </summary>
        public void Reset() {
            PreviewReady=false;
            FullReady=false;
            processedVersion=-1;
            retry=0;
            regionRetry=0;
            application?.DrainFrames();
            desktopRegion?.DiscardPendingFrames();
            pacing.Reset(); // a progression restart is a fresh frame clock origin
        }
        public bool HdrSource => color.Hdr;
        /// <summary>
        /// Three states: HDR, known non-HDR, and unknown.
        /// </summary>
        public string ColorStatus => color.Hdr ? UiStrings.aSz() : color.Known ? UiStrings.bF() : UiStrings.aSZ();
        public BitmapSource? Bitmap { get; private set; }
        public long Version { get; private set; }
        public long AcquiredFrames { get; private set; }
        public long DesktopPresentations { get; private set; }
        public long Timeouts { get; private set; }
        /// <summary>
        /// Starts at the source's nominal rate. EnsureCapture replaces it with the duplicated
        /// output's mode rate.
        /// </summary>
        public double DisplayHz { get; private set; } = source.RefreshHz;
        public double TargetHz { get; private set; }
        public string? Error { get; private set; }

        private void EnsureCapture() {
            using IDXGIDevice dxgiDevice = gpu.Device.QueryInterface<IDXGIDevice>();
            using IDXGIAdapter adapter = dxgiDevice.GetAdapter();
            // Walks the adapter's outputs until EnumOutputs fails, disposing each one, and matches
            // the output's device name to Source.Id ignoring case.
            for(uint output=0; adapter.EnumOutputs(output,out IDXGIOutput item).Success; output++) using(item) {
                if(!string.Equals(item.Description.DeviceName,Source.Id,StringComparison.OrdinalIgnoreCase)) continue;
                ModeRotation rotation=item.Description.Rotation;
                if(rotation is ModeRotation.Rotate90 or ModeRotation.Rotate180 or ModeRotation.Rotate270)
                    throw new NotSupportedException(UiStrings.asa());
                using IDXGIOutput1 output1=item.QueryInterface<IDXGIOutput1>();
                duplication=output1.DuplicateOutput(gpu.Device);
                var rate=duplication.Description.ModeDescription.RefreshRate;
                // A rate of 59940/1000 gives 59.94 Hz. A zero numerator or denominator keeps the
                // previous DisplayHz.
                if(rate.Numerator>0&&rate.Denominator>0) DisplayHz=rate.Numerator/(double)rate.Denominator;
                Backend = UiStrings.asA();
                Error=null;
                return;
            }
            // No output matched. Begin catches this and backs off before the next attempt.
            throw new NotSupportedException(UiStrings.asB());
        }

        /// <summary>
        /// Polls the source at its paced rate and reprocesses the captured frame
        /// whenever it or the color settings changed.
        /// </summary>
        public void Update(double now,double fallbackDisplayHz,double brightness=1,int simulatedHdr=0,double sharpness=.75,bool snapshotOnly=false,int sourceWidth=0) {
            // Color info is queried at most once per 1000 units of now.
            if(now>=nextColorPoll) {
                nextColorPoll=now+1000;
                DisplayColorInfo fresh=DisplayColorInfo.QueryForWindow(Source);
                // An HDR mode change tears down the whole capture, so the next Begin rebuilds it
                // for the new format.
                if(fresh.Known&&fresh.Hdr!=color.Hdr) { // e.g. SDR/HDR output mode switch: rebuild too
                    duplication?.Dispose(); duplication=null;
                    if(application!=null) { application.Dispose(); application=null; } else rawTexture?.Dispose();
                    rawTexture=null; processedTexture=null;
                    Bitmap=null; Available=false; PendingFrame=false; retry=0;
                }
                if(fresh.Known||!color.Known) color=fresh; // transient getter glitch must not drop known HDR
            }
            Begin(now,fallbackDisplayHz);
            if(!Available) return;
            try {
                // A snapshot-only call builds the preview once and skips full processing.
                if (snapshotOnly) { GetPreviewTexture(0f,brightness); return; }
                ID3D11Texture2D? captured = CaptureTexture;
                // Reprocesses when a new frame arrived or any setting differs from the values
                // cached at the last processing.
                if (captured is not null && (processedVersion!=Version || processedBrightness!=(float)brightness || processedWhite!=color.WhiteScale || processedEnhancement!=simulatedHdr || processedSharpness!=(float)sharpness || processedWidth!=sourceWidth)) {
                    // For example, a sourceWidth of 1280 on a 2560-wide capture marks the frame as
                    // previewed at reduced width.
                    bool previewed = sourceWidth>0 && sourceWidth<(long)captured.Description.Width;
                    // Processing is skipped only for a non-float, full-width frame with brightness
                    // 1 and sharpness at or below zero. Texture then falls back to the raw
                    // capture.
                    bool needsProcessing=previewed||captured.Description.Format is Format.R16G16B16A16_Float||brightness!=1||sharpness>0;
                    processedTexture = needsProcessing ? colorProcessor.Process(captured,(float)brightness,Math.Max(1,color.WhiteScale),color.Hdr,simulatedHdr,(float)sharpness,sourceWidth,0f,0f) : null;
                    // A settings-only change keeps the same Version, so it is bumped here to let
                    // consumers see the new output. FullReady is set true on every processing
                    // pass.
                    if(processedVersion==Version) Version++; FullReady=true;
                    processedVersion=Version; processedBrightness=(float)brightness; processedWhite=color.WhiteScale;
                    processedEnhancement=simulatedHdr; processedSharpness=(float)sharpness; processedWidth=sourceWidth;
                }
            } catch(Exception error) { Available=false; Error=UiStrings.asb()+error.Message; }
        }

        private void Begin(double now,double fallbackDisplayHz) {
            // TargetHz comes from FrameRateLimiter.MinClampedRate over the requested rate and the
            // display rate.
            TargetHz=FrameRateLimiter.MinClampedRate(fallbackDisplayHz,DisplayHz);
            bool intervalElapsed=pacing.TryTick(now,TargetHz);
            // A frame left pending by an earlier timeout is retried even when the pacing interval
            // has not elapsed.
            if(!PendingFrame&&!intervalElapsed) return;
            PendingFrame=true;
            // These paths clear PendingFrame immediately, so window and HDR streams never stay
            // pending. Only duplication timeouts do.
            if(Source.IsWindow || color.Hdr) {
                PendingFrame = false;
                Backend = UiStrings.asC();
                CaptureSource? selected = null;
                if(Source.IsWindow) {
                    selected=CurrentSource(Source);
                    // A null result from CurrentSource means the window is unavailable, so the
                    // region is dropped and the stream is marked unavailable.
                    if(selected==null) { HideDesktopRegion(); Available=false; return; }
                    if(WindowHelper.IsForeground(selected.Window)) {
                        if(now>=regionRetry) try {
                            desktopRegion ??= new ScreenCapturer(gpu);
                            bool changed=desktopRegion.CaptureRegion(selected.Bounds);
                            if(desktopRegion.Texture!=null) {
                                // Version advances when the region changed or has just become
                                // visible, so consumers refresh.
                                if(changed||!regionVisible) { Version++; AcquiredFrames++; }
                                regionVisible=true; Available=true; Error=null;
                                Backend=UiStrings.asc();
                                return;
                            }
                            // The region gave no texture, so output switches back to the window
                            // capture and the stale processed texture is dropped.
                            if(regionVisible) { regionVisible=false; processedTexture=null; Version++; }
                        } catch(Exception) { HideDesktopRegion(); regionRetry=now+2000; }
                    } else { HideDesktopRegion(); regionRetry=0; }
                    // A size change starts the settle timer that the rebuild below waits on.
                    if(applicationSize is {} previous && previous!=selected.Bounds.Size) {
                        applicationResizePending=true;
                        applicationResizeAt=now;
                    }
                    applicationSize=selected.Bounds.Size;
                }
                if(now<retry) return;
                try {
                    // Rebuild the window capture only after a resize has settled.
                    if(applicationResizePending && now-applicationResizeAt>=150 && selected!=null) {
                        applicationResizePending=false;
                        // After 150 units of stable size, the window capture is rebuilt only if
                        // the last frame's size differs from the new bounds.
                        if(rawTexture==null || rawTexture.Description.Width!=selected.Bounds.Width || rawTexture.Description.Height!=selected.Bounds.Height)
                            { application?.Dispose(); application=null; rawTexture=null; processedTexture=null; Available=false; }
                    }
                    // Created lazily, for the selected window or, for an HDR display, for Source
                    // itself.
                    application ??= new DesktopCapture(gpu,selected??Source);
                    if(selected!=null) application.ResizeFramePool(selected.Bounds.Size);
                    if(application.TryGetFrame(out ID3D11Texture2D? shared)) { rawTexture=shared; Bitmap=null; Version++; AcquiredFrames++; Available=true; Error=null; }
                } catch(Exception error) {
                    // Any failure discards the window capture entirely and waits 2000 units before
                    // rebuilding it.
                    Available=false; Error=error.Message; application?.Dispose(); application=null; rawTexture=null; processedTexture=null; retry=now+2000;
                }
                return;
            }
            if(duplication==null && now>=retry) {
                // A failed duplication setup backs off 3000 units. Meanwhile the fallback path
                // below runs.
                try { EnsureCapture(); } catch(Exception error) { Error=error.Message; Backend = UiStrings.asD(); retry=now+3000; }
            }
            if(duplication is not null) {
                bool owned=false;
                try {
                    // A zero timeout polls without waiting.
                    Result result=duplication.AcquireNextFrame(0,out OutduplFrameInfo frameInfo,out IDXGIResource resource);
                    // This result code is counted as a timeout. Nothing was acquired, so no
                    // release is owed and PendingFrame stays true for AdvancePendingStreams.
                    if(result.Code == unchecked((int)0x887A0027)) { Timeouts++; return; }
                    // owned is set only after a successful acquire, so the finally block releases
                    // exactly the frames that were taken.
                    result.CheckError(); owned=true;
                    using IDXGIResource released=resource;
                    using ID3D11Texture2D sourceTexture=resource.QueryInterface<ID3D11Texture2D>();
                    // The very first frame is accepted even without a present time, because
                    // rawTexture is still null.
                    if(frameInfo.LastPresentTime==0 && rawTexture is not null) { Timeouts++; return; } // duplicated mouse movement, not new desktop pixels
                    DesktopPresentations += (long)frameInfo.AccumulatedFrames;
                    Texture2DDescription d=sourceTexture.Description;
                    // A width, height or format change forces a new copy target.
                    bool resized=rawTexture is null || rawTexture.Description.Width!=d.Width || rawTexture.Description.Height!=d.Height || rawTexture.Description.Format!=d.Format;
                    if(resized) {
                        rawTexture?.Dispose();
                        rawTexture=null;
                        // The copy target is a default-usage, shared texture bound as both shader
                        // resource and render target, so the color processor can read from it.
                        d.Usage=ResourceUsage.Default; d.CPUAccessFlags=CpuAccessFlags.None; d.BindFlags=BindFlags.ShaderResource|BindFlags.RenderTarget; d.MiscFlags=ResourceOptionFlags.Shared;
                        rawTexture=gpu.Device.CreateTexture2D(d);
                    }
                    gpu.Context.CopyResource(rawTexture,sourceTexture); gpu.Context.Flush();
                    Bitmap=null; Version++; AcquiredFrames++; Error=null; Available=true; PendingFrame=false;
                    fallbackRetry.Reset();
                    return;
                } catch(Exception error) { Error=error.Message; Backend = UiStrings.asD(); retry=now+1000; }
                finally { if(owned) try { Result release=duplication!.ReleaseFrame(); release.CheckError(); } catch { duplication!.Dispose(); duplication=null; } }
                // Reached only after an exception, because every successful or timeout path
                // returns first.
                duplication?.Dispose(); duplication=null;
            }
            PendingFrame=false;
            // fallbackRetry is started after a fallback failure and reset after a successful
            // capture.
            if(!fallbackRetry.IsElapsed(now)) return;
            try { // duplication unavailable: fallback capture
                var (pixels,width,height)=fallback.CapturePixels(Source,int.MaxValue);
                // Swaps the first and third byte of each 4-byte pixel to match the R8G8B8A8_UNorm
                // texture's channel order.
                for(int i=0;i<pixels.Length;i+=4) (pixels[i],pixels[i+2])=(pixels[i+2],pixels[i]);
                // The upload target is recreated whenever its size or format no longer matches the
                // captured pixels.
                if(rawTexture==null || rawTexture.Description.Width!=width || rawTexture.Description.Height!=height || rawTexture.Description.Format!=Format.R8G8B8A8_UNorm) { rawTexture?.Dispose(); rawTexture=gpu.CreateTexture(width,height,Format.R8G8B8A8_UNorm); }
                gpu.UploadPixels(rawTexture,pixels,width);
                Bitmap=null; Version++; AcquiredFrames++; Available=true; PendingFrame=false;
                fallbackRetry.Reset();
            } catch(Exception error) { Error=error.Message; Available=false; fallbackRetry.Start(now); }
        }

        /// <summary>Returns a one-time processed copy of the current capture, made
        /// on first use and kept until the stream is reset.</summary>
        public ID3D11Texture2D? GetPreviewTexture(float factor, double brightness) {
            // Once built, the same snapshot is returned regardless of the arguments until Reset.
            if (PreviewReady) return openingSnapshot;
            ID3D11Texture2D? captured = CaptureTexture;
            if (captured is null || !Available) return null;
            // The snapshot uses a separate processor with no enhancement, no sharpening and full
            // width, so later full processing on colorProcessor does not overwrite it.
            openingSnapshot = previewProcessor.Process(captured,(float)brightness,Math.Max(1,color.WhiteScale),color.Hdr,0,0f,0,0f,0f);
            PreviewReady = true;
            return openingSnapshot;
        }

        private void HideDesktopRegion() {
            desktopRegion?.Dispose(); desktopRegion = null;
            // Bumping Version makes consumers switch back to the raw capture texture.
            if(regionVisible) { regionVisible=false; processedTexture=null; Version++; }
        }

        public void Dispose() {
            // The region capture and both processors are disposed along with the capture sources.
            // rawTexture is disposed directly only when no window capture owns it.
            HideDesktopRegion();
            previewProcessor.Dispose();
            duplication?.Dispose();
            if(application!=null) application.Dispose(); else rawTexture?.Dispose();
            colorProcessor.Dispose();
            fallback.Dispose();
        }
    }
}
