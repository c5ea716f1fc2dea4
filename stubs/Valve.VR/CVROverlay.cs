// Stand-in for the OpenVR headset runtime: its overlays. Each overlay keeps what is set on it and
// reports it back; rays are intersected with the overlay's quad. It has no compositor or GPU, so it
// hands out no native texture views, and no keyboard or dashboard ever shows.
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace Valve.VR;

public sealed class CVROverlay
{
    private sealed class OverlayState
    {
        internal required string Key, Name;
        internal bool Visible;
        internal float Alpha = 1, Width = 1, TexelAspect = 1;
        internal uint SortOrder;
        internal readonly HashSet<VROverlayFlags> Flags = new();
        internal VROverlayInputMethod InputMethod;
        internal HmdVector2_t MouseScale = new() { v0 = 1, v1 = 1 };
        internal VRTextureBounds_t Bounds = new() { uMax = 1, vMax = 1 };
        internal Texture_t Texture;
        internal byte[]? RawPixels;
        internal uint? RelativeDevice;
        internal ETrackingUniverseOrigin Origin;
        internal HmdMatrix34_t Transform = OpenVR.ToHmd(Matrix4x4.Identity);
    }

    private readonly object gate = new();
    private readonly Dictionary<ulong, OverlayState> overlays = new();
    private readonly long started = Environment.TickCount64;
    private ulong nextHandle;
    private string keyboardText = "";

    private EVROverlayError With(ulong handle, Action<OverlayState> action)
    {
        lock (gate)
        {
            if (!overlays.TryGetValue(handle, out var overlay)) return EVROverlayError.UnknownOverlay;
            action(overlay);
            return EVROverlayError.None;
        }
    }

    private EVROverlayError Read(ulong handle, Func<OverlayState, float> read, ref float result)
    {
        float value = 0;
        var error = With(handle, o => value = read(o));
        if (error == EVROverlayError.None) result = value;
        return error;
    }

    public EVROverlayError CreateOverlay(string pchOverlayKey, string pchOverlayName, ref ulong pOverlayHandle)
    {
        lock (gate)
        {
            if (overlays.Values.Any(o => o.Key == pchOverlayKey)) return EVROverlayError.KeyInUse;
            pOverlayHandle = ++nextHandle;
            overlays[pOverlayHandle] = new OverlayState { Key = pchOverlayKey, Name = pchOverlayName };
            return EVROverlayError.None;
        }
    }

    public EVROverlayError DestroyOverlay(ulong ulOverlayHandle)
    {
        lock (gate) return overlays.Remove(ulOverlayHandle) ? EVROverlayError.None : EVROverlayError.UnknownOverlay;
    }

    public bool IsOverlayVisible(ulong ulOverlayHandle)
    {
        lock (gate) return overlays.TryGetValue(ulOverlayHandle, out var o) && o.Visible;
    }

    public EVROverlayError ShowOverlay(ulong ulOverlayHandle) => With(ulOverlayHandle, o => o.Visible = true);
    public EVROverlayError HideOverlay(ulong ulOverlayHandle) => With(ulOverlayHandle, o => o.Visible = false);

    public EVROverlayError SetOverlayAlpha(ulong ulOverlayHandle, float fAlpha) => With(ulOverlayHandle, o => o.Alpha = fAlpha);
    public EVROverlayError GetOverlayAlpha(ulong ulOverlayHandle, ref float pfAlpha) => Read(ulOverlayHandle, o => o.Alpha, ref pfAlpha);

    public EVROverlayError SetOverlayTexelAspect(ulong ulOverlayHandle, float fTexelAspect) => With(ulOverlayHandle, o => o.TexelAspect = fTexelAspect);
    public EVROverlayError GetOverlayTexelAspect(ulong ulOverlayHandle, ref float pfTexelAspect) => Read(ulOverlayHandle, o => o.TexelAspect, ref pfTexelAspect);

    public EVROverlayError SetOverlayWidthInMeters(ulong ulOverlayHandle, float fWidthInMeters) => With(ulOverlayHandle, o => o.Width = fWidthInMeters);
    public EVROverlayError GetOverlayWidthInMeters(ulong ulOverlayHandle, ref float pfWidthInMeters) => Read(ulOverlayHandle, o => o.Width, ref pfWidthInMeters);

    public EVROverlayError SetOverlaySortOrder(ulong ulOverlayHandle, uint unSortOrder) => With(ulOverlayHandle, o => o.SortOrder = unSortOrder);
    public EVROverlayError SetOverlayFlag(ulong ulOverlayHandle, VROverlayFlags eOverlayFlag, bool bEnabled) =>
        With(ulOverlayHandle, o => { if (bEnabled) o.Flags.Add(eOverlayFlag); else o.Flags.Remove(eOverlayFlag); });
    public EVROverlayError SetOverlayInputMethod(ulong ulOverlayHandle, VROverlayInputMethod eInputMethod) => With(ulOverlayHandle, o => o.InputMethod = eInputMethod);

    public EVROverlayError SetOverlayMouseScale(ulong ulOverlayHandle, ref HmdVector2_t pvecMouseScale)
    {
        var scale = pvecMouseScale;
        return With(ulOverlayHandle, o => o.MouseScale = scale);
    }

    public EVROverlayError SetOverlayTextureBounds(ulong ulOverlayHandle, ref VRTextureBounds_t pOverlayTextureBounds)
    {
        var bounds = pOverlayTextureBounds;
        return With(ulOverlayHandle, o => o.Bounds = bounds);
    }

    public EVROverlayError SetOverlayTexture(ulong ulOverlayHandle, ref Texture_t pTexture)
    {
        var texture = pTexture;
        return With(ulOverlayHandle, o => { o.Texture = texture; o.RawPixels = null; });
    }

    /// <summary>Copies the pixels; their size also sets the mouse scale, as a texture's size would.</summary>
    public EVROverlayError SetOverlayRaw(ulong ulOverlayHandle, IntPtr pvBuffer, uint unWidth, uint unHeight, uint unBytesPerPixel)
    {
        var pixels = new byte[checked((int)(unWidth * unHeight * unBytesPerPixel))];
        Marshal.Copy(pvBuffer, pixels, 0, pixels.Length);
        return With(ulOverlayHandle, o =>
        {
            o.RawPixels = pixels;
            o.Texture = default;
            o.MouseScale = new HmdVector2_t { v0 = unWidth, v1 = unHeight };
        });
    }

    /// <summary>
    /// Reports the texture's type, colour space and bounds back, but cannot open a native view of
    /// it: with no GPU behind the stand-in the call fails after the overlay is found.
    /// </summary>
    public EVROverlayError GetOverlayTexture(ulong ulOverlayHandle, ref IntPtr pNativeTextureHandle, IntPtr pNativeTextureRef, ref uint pWidth, ref uint pHeight, ref uint pNativeFormat, ref ETextureType pAPIType, ref EColorSpace pColorSpace, ref VRTextureBounds_t pTextureBounds)
    {
        Texture_t texture = default;
        HmdVector2_t size = default;
        VRTextureBounds_t bounds = default;
        var error = With(ulOverlayHandle, o => { texture = o.Texture; size = o.MouseScale; bounds = o.Bounds; });
        if (error != EVROverlayError.None) return error;
        pWidth = (uint)size.v0;
        pHeight = (uint)size.v1;
        pAPIType = texture.eType;
        pColorSpace = texture.eColorSpace;
        pTextureBounds = bounds;
        pNativeTextureHandle = IntPtr.Zero;
        return EVROverlayError.RequestFailed;
    }

    public EVROverlayError ReleaseNativeOverlayHandle(ulong ulOverlayHandle, IntPtr pNativeTextureHandle) => With(ulOverlayHandle, _ => { });

    public EVROverlayError SetOverlayTransformAbsolute(ulong ulOverlayHandle, ETrackingUniverseOrigin eTrackingOrigin, ref HmdMatrix34_t pmatTrackingOriginToOverlayTransform)
    {
        var transform = pmatTrackingOriginToOverlayTransform;
        return With(ulOverlayHandle, o => { o.Origin = eTrackingOrigin; o.Transform = transform; o.RelativeDevice = null; });
    }

    public EVROverlayError SetOverlayTransformTrackedDeviceRelative(ulong ulOverlayHandle, uint unTrackedDevice, ref HmdMatrix34_t pmatTrackedDeviceToOverlayTransform)
    {
        var transform = pmatTrackedDeviceToOverlayTransform;
        return With(ulOverlayHandle, o => { o.Transform = transform; o.RelativeDevice = unTrackedDevice; });
    }

    /// <summary>A device-relative overlay reports its place in tracking space through the device's pose.</summary>
    public EVROverlayError GetOverlayTransformAbsolute(ulong ulOverlayHandle, ref ETrackingUniverseOrigin peTrackingOrigin, ref HmdMatrix34_t pmatTrackingOriginToOverlayTransform)
    {
        Matrix4x4 pose = default;
        ETrackingUniverseOrigin origin = default;
        var error = With(ulOverlayHandle, o => { pose = WorldPose(o); origin = o.Origin; });
        if (error != EVROverlayError.None) return error;
        peTrackingOrigin = origin;
        pmatTrackingOriginToOverlayTransform = OpenVR.ToHmd(pose);
        return error;
    }

    private static Matrix4x4 WorldPose(OverlayState o) =>
        o.RelativeDevice is { } device ? OpenVR.ToMatrix(o.Transform) * (device == OpenVR.k_unTrackedDeviceIndex_Hmd ? OpenVR.HeadPose : default) : OpenVR.ToMatrix(o.Transform);

    /// <summary>
    /// Intersects the ray with the overlay's quad: width in meters, height from the pixel size, the
    /// texel aspect and the texture bounds. UVs run from the left and from the bottom edge.
    /// </summary>
    public bool ComputeOverlayIntersection(ulong ulOverlayHandle, ref VROverlayIntersectionParams_t pParams, ref VROverlayIntersectionResults_t pResults)
    {
        Matrix4x4 pose = default;
        float width = 0, height = 0;
        if (With(ulOverlayHandle, o =>
            {
                pose = WorldPose(o);
                width = o.Width;
                height = o.Width * o.MouseScale.v1 / o.MouseScale.v0 / o.TexelAspect * (o.Bounds.vMax - o.Bounds.vMin) / (o.Bounds.uMax - o.Bounds.uMin);
            }) != EVROverlayError.None) return false;
        if (!Matrix4x4.Invert(pose, out var toLocal) || !float.IsFinite(height) || width <= 0) return false;
        var source = Vector3.Transform(new Vector3(pParams.vSource.v0, pParams.vSource.v1, pParams.vSource.v2), toLocal);
        var direction = Vector3.TransformNormal(new Vector3(pParams.vDirection.v0, pParams.vDirection.v1, pParams.vDirection.v2), toLocal);
        if (Math.Abs(direction.Z) < 1e-9f) return false;
        float distance = -source.Z / direction.Z;
        if (distance < 0) return false;
        var point = source + direction * distance;
        if (Math.Abs(point.X) > width / 2 || Math.Abs(point.Y) > Math.Abs(height) / 2) return false;
        // Only the UVs are filled in; the point, normal and distance in the results keep what the
        // caller passed, while OpenVR fills them all.
        pResults.vUVs = new HmdVector2_t { v0 = point.X / width + .5f, v1 = point.Y / Math.Abs(height) + .5f };
        return true;
    }

    /// <summary>The stand-in has no user input, so no overlay event ever arrives.</summary>
    public bool PollNextOverlayEvent(ulong ulOverlayHandle, ref VREvent_t pEvent, uint uncbVREvent) => false;

    public bool IsDashboardVisible() => false;

    /// <summary>Opens the keyboard with the given text; nobody types, so that text is what it reports.</summary>
    public EVROverlayError ShowKeyboardForOverlay(ulong ulOverlayHandle, int eInputMode, int eLineInputMode, uint unFlags, string pchDescription, uint unCharMax, string pchExistingText, ulong uUserValue)
    {
        var text = pchExistingText.Length > unCharMax ? pchExistingText[..(int)unCharMax] : pchExistingText;
        return With(ulOverlayHandle, _ => keyboardText = text);
    }

    public uint GetKeyboardText(StringBuilder pchText, uint cchText)
    {
        string text;
        lock (gate) text = keyboardText;
        OpenVR.CopyTo(text, pchText, cchText);
        return (uint)text.Length + 1;
    }

    /// <summary>Blocks until the next frame of the headset's display, or the timeout.</summary>
    public EVROverlayError WaitFrameSync(uint nTimeoutMs)
    {
        double frameMs = 1000d / OpenVR.DisplayFrequency;
        double elapsed = Environment.TickCount64 - started;
        double wait = frameMs - elapsed % frameMs;
        Thread.Sleep((int)Math.Ceiling(Math.Min(wait, nTimeoutMs)));
        return EVROverlayError.None;
    }
}
