/*
 * Wraps one OpenVR overlay and caches what it last submitted (sort order, pose, width, alpha, crop
 * bounds, mouse scale, texel aspect, visibility), so repeated per-frame calls reach OpenVR only on
 * change. Content arrives three ways: incremental UI frames patched into a GPU texture, whole WPF
 * bitmaps copied through the CPU, or an external D3D11 texture; each updates pixel and logical
 * sizes, then reapplies geometry. SetPlacement eases over 240 ms after BeginPlacement, and
 * UpdateFade then scales width and alpha from that placed state. The constructor registers with
 * the thread's current group, and Dispose unregisters.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using Launcher;
using Valve.VR;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MitaFen.Core;

namespace App.Controls;

/// <summary>
/// One OpenVR overlay bound to a WPF surface.
/// </summary>
internal sealed class OverlaySurface : IDisposable
{
    public const uint SpatialSortOrder = 60;
    public const uint HintSortOrder = 60;
    public ulong Handle { get; private set; }
    private ID3D11Texture2D? externalTexture, texture, retiredUiTexture;
    private GraphicsDevice? gpu;
    /// <summary>
    /// Null until the first SetSortOrder, so the first call always reaches OpenVR.
    /// </summary>
    private uint? appliedSortOrder;
    public void SetSortOrder(uint order)
    {
        if (appliedSortOrder == order) return;
        CheckOverlayError(OpenVR.Overlay.SetOverlaySortOrder(Handle, order));
        appliedSortOrder = order;
    }
    /// <summary>
    /// The submitted panel pose in tracking space. A placed pose is always a
    /// complete rotation+translation transform.
    /// </summary>
    public Matrix4x4 Pose { get; private set; } = Matrix4x4.Identity;
    public float Width { get; private set; }
    /// <summary>Opposite-side edges of the uploaded framebuffer that belong to its logical view.</summary>
    private float cropTop, cropLeft, cropBottom = 1, cropRight = 1, texelAspect = 1;
    /// <summary>Visible extent of the normalized UV crop.</summary>
    internal float CaptureCropWidth => cropRight - cropLeft;
    internal float CaptureCropHeight => cropBottom - cropTop;
    /// <summary>Physical ray-panel height, including any source content ratio.</summary>
    public float Height =>
        Width * PixelHeight / PixelWidth / texelAspect * (cropBottom - cropTop) / Math.Max(0.0001f, cropRight - cropLeft);
    /// <summary>
    /// Null means no source aspect was set, and ApplyGeometryState then uses a texel aspect of 1.
    /// </summary>
    private float? contentAspect;
    /// <summary>
    /// Framebuffer size last sent as the mouse scale; it starts at 0, so the first geometry pass
    /// always sends it.
    /// </summary>
    private int inputPixelWidth, inputPixelHeight;
    /// <summary>
    /// Source content aspect, applied through OpenVR's texel aspect so
    /// non-square content keeps its proportions.
    /// </summary>
    public void SetContentAspect(float aspect)
    {
        // Rejects NaN, infinity, zero and negatives before they reach the texel-aspect math.
        if (!float.IsFinite(aspect) || aspect <= 0) throw new ArgumentOutOfRangeException(nameof(aspect));
        contentAspect = aspect;
        ApplyGeometryState();
    }
    /// <summary>
    /// Runs after every content-size or aspect change and pushes the mouse scale and texel aspect
    /// only when they differ from what was last sent.
    /// </summary>
    private void ApplyGeometryState()
    {
        if (inputPixelWidth != PixelWidth || inputPixelHeight != PixelHeight)
        {
            var scale = new HmdVector2_t { v0 = PixelWidth, v1 = PixelHeight };
            CheckOverlayError(OpenVR.Overlay.SetOverlayMouseScale(Handle, ref scale));
            inputPixelWidth = PixelWidth;
            inputPixelHeight = PixelHeight;
        }
        // Texel aspect is the content aspect divided by the framebuffer's own aspect: 16:9 content
        // (1.778) on a 1000x1000 buffer gives 1.778, while on a 1920x1080 buffer it gives
        // 1.778*1080/1920 = 1.0, so texels stay square.
        var aspect = contentAspect is { } content ? content * PixelHeight / PixelWidth : 1f;
        // A tolerance avoids resubmitting tiny float differences.
        if (Math.Abs(aspect - texelAspect) < 1e-06f) return;
        CheckOverlayError(OpenVR.Overlay.SetOverlayTexelAspect(Handle, aspect));
        texelAspect = aspect;
    }
    /// <summary>
    /// Keeps the full horizontal range and sets only the vertical bounds.
    /// </summary>
    public void SetHorizontalCrop(float top = 0, float bottom = 1) => SetCropBounds(0, 1, top, bottom);
    public void SetCropBounds(float left = 0, float right = 1, float top = 0, float bottom = 1)
    {
        // Exact comparison with the cached bounds skips redundant calls; the cache is written only
        // after OpenVR accepts the bounds, because CheckOverlayError throws first.
        if (left == cropLeft && right == cropRight && top == cropTop && bottom == cropBottom) return;
        var bounds = new VRTextureBounds_t { uMin = left, uMax = right, vMin = top, vMax = bottom };
        CheckOverlayError(OpenVR.Overlay.SetOverlayTextureBounds(Handle, ref bounds));
        cropLeft = left;
        cropRight = right;
        cropTop = top;
        cropBottom = bottom;
    }
    /// <summary>Logical pixels rendered by the current framebuffer.</summary>
    public int PixelWidth { get; private set; } = 1;
    public int PixelHeight { get; private set; } = 1;
    /// <summary>Logical size of the current content.</summary>
    public int LogicalWidth { get; private set; } = 1;
    public int LogicalHeight { get; private set; } = 1;
    public bool Visible { get; private set; }
    /// <summary>Gates pointer mapping; faded-out / not-yet-shown panels stop intersecting.</summary>
    public bool Interactive { get; set; } = true;
    /// <summary>
    /// Counts texture submissions made by the upload paths.
    /// </summary>
    public long Frames { get; private set; }
    /// <summary>
    /// Alpha from the last placement, already multiplied by the grab opacity; UpdateFade scales it
    /// further.
    /// </summary>
    private float placedAlpha = 1;
    private readonly FadeMotion grabFade = new();
    private float grabOpacity = 1;
    /// <summary>
    /// grabOpacity = 1 - 0.55 * fade value, so a value of 1 gives 0.45 and 0 gives 1. The result
    /// takes effect on the next SetPlacement or SetPlacedAlpha.
    /// </summary>
    internal void UpdateGrabFade(bool grabbed, double high, bool snap)
    {
        if (snap) grabFade.Snap(grabbed);
        grabOpacity = 1 - .55f * grabFade.Update(high, grabbed, 80, 120);
    }
    /// <summary>
    /// True for 240 ms after BeginPlacement starts a slide; a zero timestamp means no slide.
    /// </summary>
    internal bool PlacementMoving => placementStarted != 0 && Stopwatch.GetElapsedTime(placementStarted).TotalMilliseconds < 240;
    private Matrix4x4 placementFrom;
    private float placementFromWidth;
    private long placementStarted;
    private bool placementFadeOnly;
    /// <summary>Skips the slide when hidden, otherwise starts the fixed 240 ms slide/size path.</summary>
    internal void BeginPlacement(bool hidden)
    {
        placementFadeOnly = false;
        // No slide starts when the panel is hidden, not yet shown, or has never had a pose
        // submitted, since there is no visible start pose to move from.
        if (hidden || !Visible || !poseSubmitted) { placementStarted = 0; return; }
        placementFrom = Pose;
        placementFromWidth = Width;
        placementStarted = Stopwatch.GetTimestamp();
        // Input stays off during the slide; UpdateFade turns it back on once PlacementMoving is
        // false.
        Interactive = false;
    }
    internal void CancelPlacement() => placementStarted = 0;
    internal void HideAndReset() { fade.Reset(); SetVisible(false); Interactive = false; }
    /// <summary>
    /// Marks the next fade as fade-only, so UpdateFade keeps full width instead of the scale pulse,
    /// then hides at once; BeginPlacement clears the flag.
    /// </summary>
    internal void EndPlacementFadeOnly()
    {
        CancelPlacement();
        placementFadeOnly = true;
        HideAndReset();
    }
    /// <summary>Submits width changes only.</summary>
    private void ApplyWidth(float width)
    {
        if (submittedWidth == width) return;
        CheckOverlayError(OpenVR.Overlay.SetOverlayWidthInMeters(Handle, width));
        submittedWidth = width;
    }
    /// <summary>
    /// NaN never equals itself, so the first ApplyWidth and ApplyAlpha always reach OpenVR.
    /// </summary>
    private float submittedWidth = float.NaN, submittedAlpha = float.NaN;
    private void ApplyAlpha(float alpha)
    {
        if (submittedAlpha == alpha) return;
        CheckOverlayError(OpenVR.Overlay.SetOverlayAlpha(Handle, alpha));
        submittedAlpha = alpha;
    }

    /// <summary>
    /// Changes alpha without touching pose or width, folding in the current grab opacity.
    /// </summary>
    internal void SetPlacedAlpha(float opacity) { placedAlpha = opacity * grabOpacity; ApplyAlpha(placedAlpha); }

    private readonly OverlayGroup? owner;
    private readonly FadeMotion fade = new();
    private byte[] uploadPixels = Array.Empty<byte>();
    private BitmapSource? uploadedUi;
    private ID3D11Texture2D? uiScrollScratch;
    internal static double ConversionMilliseconds, UploadMilliseconds;
    public OverlaySurface(string suffix, uint order = SpatialSortOrder)
    {
        // The group is captured now so Dispose unregisters from the same group even if Current has
        // changed since.
        this.owner = OverlayGroup.Current;
        ulong h = 0;
        // The overlay key combines the key prefix, the process id and the group-prefixed suffix,
        // so separate processes and isolated groups get distinct keys; the display name uses only
        // the suffix.
        CheckOverlayError(OpenVR.Overlay.CreateOverlay(HubIdentity.KeyPrefix + Environment.ProcessId + "/" + (OverlayGroup.Current?.PrefixName(suffix) ?? suffix), HubIdentity.DisplayPrefix + suffix, ref h));
        Handle = h;
        OverlayGroup.Current?.Register(this);
        // If the sort order fails, the overlay already exists and is registered, so Dispose
        // destroys and unregisters it before rethrowing.
        try { SetSortOrder(order); }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// During a slide, blends from the captured start pose to the target with the eased fraction of
    /// 240 ms: rotation by quaternion slerp, translation and width linearly. At 120 ms the fraction
    /// is Ease(0.5); once it reaches 1 the target is returned unchanged.
    /// </summary>
    internal (Matrix4x4 Pose, float Width) InterpolatePlacement(Matrix4x4 targetPose, float targetWidth)
    {
        if (placementStarted != 0)
        {
            var raw = (float)ValueAnimator.Ease(Stopwatch.GetElapsedTime(placementStarted).TotalMilliseconds / 240);
            if (raw < 1)
            {
                var target = targetPose;
                // Rebuilds a rotation-only matrix and then sets translation, keeping the
                // rotation+translation form a placed pose must have.
                targetPose = Matrix4x4.CreateFromQuaternion(Quaternion.Slerp(Quaternion.CreateFromRotationMatrix(placementFrom), Quaternion.CreateFromRotationMatrix(target), raw)); targetPose.Translation = Vector3.Lerp(placementFrom.Translation, target.Translation, raw);
                targetWidth = placementFromWidth + (targetWidth - placementFromWidth) * raw;
            }
        }

        return (targetPose, targetWidth);
    }

    /// <summary>
    /// Submits the placed pose. Width and alpha stay independently diffed.
    /// </summary>
    public void SetPlacement(Matrix4x4 pose, float width, float alpha = 1)
    {
        (pose, width) = InterpolatePlacement(pose, width);

        // Clears the timestamp once the slide time has passed, so later calls skip interpolation.
        if (!PlacementMoving) placementStarted = 0;
        alpha *= grabOpacity;
        Pose = pose;
        Width = width;
        // placedWidth keeps the unscaled width that UpdateFade multiplies, since Width may be
        // overwritten by the fade scale.
        placedWidth = width;
        placedAlpha = alpha;
        var m = MatrixMath.ToHmdMatrix(pose);
        // The pose is sent in standing tracking space only when it changed or was never sent.
        if (!poseSubmitted || submittedPose != pose)
        {
            CheckOverlayError(OpenVR.Overlay.SetOverlayTransformAbsolute(Handle, ETrackingUniverseOrigin.TrackingUniverseStanding, ref m));
            submittedPose = pose;
            poseSubmitted = true;
        }

        ApplyWidth(width);
        ApplyAlpha(alpha);
    }

    private float placedWidth;
    /// <summary>
    /// False until the first pose is sent; BeginPlacement will not slide before that.
    /// </summary>
    private bool poseSubmitted;
    private Matrix4x4 submittedPose;

    /// <summary>
    /// Eases panel scale and alpha toward the visibility target from the
    /// placed pose.
    /// </summary>
    public void UpdateFade(bool shown, double high, bool snap = false, bool scale = true)
    {
        if (snap) fade.Snap(shown);
        var s = fade.Update(high, shown, 160, 120);
        var p = s;
        // Input is allowed only when shown, faded in above 0.9 and not sliding.
        Interactive = shown && s > .9f && !PlacementMoving;
        // Once fully hidden the method stops calling OpenVR, so idle hidden panels cost no calls.
        if (!shown && !Visible && s <= .001f) return;
        // Width grows from 97% at fade 0 to 100% at fade 1; a fade of 0.5 gives 0.985 of the
        // placed width. Fade-only ends and scale=false keep full width.
        Width = placedWidth * ((scale && !placementFadeOnly) ? .97f + .03f * p : 1);
        ApplyWidth(Width);
        p = s;
        ApplyAlpha(placedAlpha * p);
        // Visibility flips at a fade of 0.001, so a nearly transparent panel is hidden rather than
        // drawn.
        SetVisible(p > .001f);
    }

    public void SetVisible(bool visible)
    {
        if (Visible == visible) return;
        CheckOverlayError(visible ? OpenVR.Overlay.ShowOverlay(Handle) : OpenVR.Overlay.HideOverlay(Handle));
        Visible = visible;
    }

    /// <summary>
    /// Version of the incremental UI frame now in the texture; 0 after a whole-bitmap upload, so
    /// only frames based on 0 apply next.
    /// </summary>
    internal long UiVersion { get; private set; }
    internal bool UploadUiUpdate(StaRenderer.RenderResult frame)
    {
        FrameUpdate pendingFrame = frame.Frame;
        // A frame without incremental data falls back to a full bitmap upload.
        if (pendingFrame is null) { UploadPreparedBitmap(frame.Bitmap, frame.Pixels); return true; }
        // Patches apply only on top of the exact version they were diffed against; a mismatch
        // returns false and leaves the texture untouched.
        if (pendingFrame.BaseVersion != UiVersion) return false;
        gpu ??= GraphicsDevice.AcquireShared();
        // Texture size is the logical scene size times density; 400x300 at density 2 gives
        // 800x600.
        var width = pendingFrame.Scene.Width * pendingFrame.Scene.Density;
        var height = pendingFrame.Scene.Height * pendingFrame.Scene.Density;
        // A size change allocates a new texture; otherwise patches are written in place into the
        // current one.
        var created = texture is null || texture.Description.Width != width || texture.Description.Height != height;
        var next = created ? gpu.CreateTexture(width, height, Format.B8G8R8A8_UNorm) : texture!;
        try
        {
            var patchTiming = Stopwatch.StartNew();
            if (pendingFrame.Scroll is { } scrollCopy)
            {
                if (uiScrollScratch is null || uiScrollScratch.Description.Width != width || uiScrollScratch.Description.Height != height)
                {
                    uiScrollScratch?.Dispose();
                    uiScrollScratch = gpu.CreateTexture(width, height, Format.B8G8R8A8_UNorm);
                }
                // The scroll uses a scratch texture of the same size, recreated only when the size
                // changes.
                gpu.ScrollTexture(next, uiScrollScratch, scrollCopy);
            }
            foreach (var patch in pendingFrame.Patches) gpu.UploadRegion(next, patch);
            // OpenVR is re-pointed only when the texture is new or something was written to it.
            if (created || pendingFrame.Scroll is not null || pendingFrame.Patches.Count > 0)
            {
                // The texture must be complete on the GPU timeline before OpenVR reads it.
                gpu.Context.Flush();
                var t = new Texture_t { handle = next.NativePointer, eType = ETextureType.DirectX, eColorSpace = EColorSpace.Gamma };
                CheckOverlayError(OpenVR.Overlay.SetOverlayTexture(Handle, ref t));
                Frames++;
            }

            UploadMilliseconds += patchTiming.Elapsed.TotalMilliseconds;
        }
        catch
        {
            // Only a newly created texture is released on failure; the texture in use is kept.
            if (created) next.Dispose();
            throw;
        }
        // The replaced texture stays alive until the next upload rather than being released at
        // once, in line with the rule that submitted textures must outlive compositor queueing.
        retiredUiTexture?.Dispose();
        retiredUiTexture = created ? texture : null;
        texture = next;
        externalTexture?.Dispose(); externalTexture = null;
        // Clears the bitmap identity so a later upload of the same frozen bitmap is not skipped.
        uploadedUi = null;
        PixelWidth = width;
        PixelHeight = height;
        LogicalWidth = pendingFrame.Scene.Width;
        LogicalHeight = pendingFrame.Scene.Height;
        ApplyGeometryState();
        UiVersion = pendingFrame.Version;
        return true;
    }

    /// <summary>Uploads a WPF bitmap; prepared callers pass its BGRA pixels.</summary>
    public void UploadBitmap(BitmapSource bitmap) => UploadPreparedBitmap(bitmap, null);
    internal void UploadPreparedBitmap(BitmapSource bitmap, byte[]? prepared)
    {
        // A frozen bitmap cannot change, so the same one is not uploaded again; an external
        // texture in use forces the upload.
        if (bitmap.IsFrozen && ReferenceEquals(bitmap, uploadedUi) && externalTexture is null) return;
        gpu ??= GraphicsDevice.AcquireShared();
        var created = texture is null || texture.Description.Width != bitmap.PixelWidth || texture.Description.Height != bitmap.PixelHeight;
        var next = created ? gpu.CreateTexture(bitmap.PixelWidth, bitmap.PixelHeight, Format.B8G8R8A8_UNorm) : texture!;
        try
        {
            var size = bitmap.PixelWidth * bitmap.PixelHeight * 4;
            // The reusable buffer is reallocated only when the byte count changes; 800x600 needs
            // 1,920,000 bytes.
            if (prepared is null && uploadPixels.Length != size) uploadPixels = new byte[size];
            var timing = Stopwatch.StartNew();
            // Callers that pass prepared BGRA bytes skip the CPU conversion.
            if (prepared is null) PixelCopy.CopyBgraPixels(bitmap, uploadPixels);
            ConversionMilliseconds += timing.Elapsed.TotalMilliseconds;
            timing.Restart();
            gpu.UploadPixels(next, prepared ?? uploadPixels, bitmap.PixelWidth);
            UploadMilliseconds += timing.Elapsed.TotalMilliseconds;
            var t = new Texture_t { handle = next.NativePointer, eType = ETextureType.DirectX, eColorSpace = EColorSpace.Gamma };
            CheckOverlayError(OpenVR.Overlay.SetOverlayTexture(Handle, ref t));
        }
        catch
        {
            if (created) next.Dispose();
            throw;
        }
        retiredUiTexture?.Dispose();
        retiredUiTexture = created ? texture : null;
        texture = next;
        externalTexture?.Dispose(); externalTexture = null;
        // Resets the incremental version so only frames based on version 0 apply next.
        UiVersion = 0;
        PixelWidth = bitmap.PixelWidth;
        PixelHeight = bitmap.PixelHeight;
        // Logical size is the bitmap's device-independent size, rounded; a 300-pixel bitmap at 144
        // DPI is 200 units.
        LogicalWidth = (int)Math.Round(bitmap.Width);
        LogicalHeight = (int)Math.Round(bitmap.Height);
        ApplyGeometryState();
        uploadedUi = bitmap;
        Frames++;
    }

    /// <summary>
    /// Presents an existing D3D11 texture without a CPU round trip. The texture
    /// must outlive OpenVR's compositor queueing, so this overlay keeps a
    /// reference to it.
    /// </summary>
    public void SetExternalTexture(ID3D11Texture2D texture)
    {
        // Clears the bitmap identity so a later bitmap upload is not skipped.
        uploadedUi = null;
        gpu ??= GraphicsDevice.AcquireShared();
        var t = new Texture_t { handle = texture.NativePointer, eType = ETextureType.DirectX, eColorSpace = EColorSpace.Gamma };
        CheckOverlayError(OpenVR.Overlay.SetOverlayTexture(Handle, ref t));
        ID3D11Texture2D? current = externalTexture;
        // QueryInterface adds this overlay's own COM reference, so the texture stays alive after
        // the caller releases theirs; resubmitting the same texture keeps the existing reference.
        if (current?.NativePointer != texture.NativePointer)
        {
            externalTexture?.Dispose();
            externalTexture = texture.QueryInterface<ID3D11Texture2D>();
        }
        PixelWidth = (int)texture.Description.Width;
        PixelHeight = (int)texture.Description.Height;
        // External textures have no separate logical size, so it equals the pixel size.
        LogicalWidth = PixelWidth;
        LogicalHeight = PixelHeight;
        ApplyGeometryState();
        Frames++;
    }

    internal byte[] ReadOverlayPixels()
    {
        IntPtr handle = IntPtr.Zero;
        uint width = 0, height = 0, format = 0;
        ETextureType type = ETextureType.DirectX;
        EColorSpace colorSpace = EColorSpace.Auto;
        VRTextureBounds_t bounds = default;

        // Asks OpenVR for a native handle to the submitted texture, passing the current texture's
        // pointer as the native reference.
        CheckOverlayError(OpenVR.Overlay.GetOverlayTexture(Handle, ref handle, (externalTexture ?? texture)!.NativePointer, ref width, ref height, ref format, ref type, ref colorSpace, ref bounds));
        try
        {
            // The view wrapper releases one reference when disposed, so one is added first.
            Marshal.AddRef(handle);

            using var shaderResource = new ID3D11ShaderResourceView(handle);
            using var resource = shaderResource.Resource;
            using var readback = resource.QueryInterface<ID3D11Texture2D>();
            var pixels = gpu!.ReadPixels(readback);
            if (externalTexture is null)
                for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
            return pixels;
        }
        finally
        {
            // The handle goes back to OpenVR even if the readback throws.
            OpenVR.Overlay.ReleaseNativeOverlayHandle(Handle, handle);
        }
    }
    public void Dispose()
    {
        // Safe to repeat: the handle is zeroed and each texture is nulled after release.
        owner?.Unregister(this);
        if (Handle != 0)
        {
            OpenVR.Overlay.DestroyOverlay(Handle);
            Handle = 0;
        }
        texture?.Dispose();
        texture = null;
        uiScrollScratch?.Dispose();
        uiScrollScratch = null;
        retiredUiTexture?.Dispose();
        retiredUiTexture = null;
        externalTexture?.Dispose();
        externalTexture = null;
        // Releases the device obtained through AcquireShared on the first upload.
        gpu?.Dispose();
        gpu = null;
    }

    /// <summary>
    /// Turns any non-None overlay result into an exception; callers write their caches after the
    /// call, so a failed call leaves cached state unchanged.
    /// </summary>
    public static void CheckOverlayError(EVROverlayError error)
    {
        if (error != EVROverlayError.None)
            throw new InvalidOperationException("Overlay error: " + error);
    }
}
