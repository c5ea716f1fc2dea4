// Stand-in for the OpenVR headset runtime (a device; not the real binding). It answers as a runtime
// with one headset at rest and no controllers. Written from this project's calls. Its fixed device
// values: a 90 Hz display, a 2016 x 2240 recommended render target and graphics adapter 0; its
// compositor reports no presented frames and no frame timing.
using System.Numerics;

namespace Valve.VR;

public static class OpenVR
{
    public const uint k_unTrackedDeviceIndex_Hmd = 0;
    internal const uint k_unTrackedDeviceIndexInvalid = uint.MaxValue;
    internal const float DisplayFrequency = 90f;

    private static readonly object Gate = new();
    private static readonly CVRSettings SettingsStore = new();
    private static readonly CVRApplications ApplicationStore = new();
    private static Session? session;

    private sealed class Session
    {
        internal readonly CVRSystem System = new();
        internal readonly CVROverlay Overlay = new();
        internal readonly CVRCompositor Compositor = new();
        internal readonly CVRInput Input = new();
        internal readonly CVRRenderModels RenderModels = new();
    }

    public static CVRSystem? System => session?.System;
    public static CVROverlay? Overlay => session?.Overlay;
    public static CVRCompositor? Compositor => session?.Compositor;
    public static CVRInput? Input => session?.Input;
    public static CVRRenderModels? RenderModels => session?.RenderModels;
    public static CVRSettings? Settings => session is null ? null : SettingsStore;
    public static CVRApplications? Applications => session is null ? null : ApplicationStore;

    /// <summary>The runtime counts as installed.</summary>
    public static bool IsRuntimeInstalled() => true;

    /// <summary>The headset is always present, so every application type connects.</summary>
    public static bool IsHmdPresent() => true;

    public static CVRSystem? Init(ref EVRInitError peError, EVRApplicationType eApplicationType, string pchStartupInfo = "")
    {
        lock (Gate)
        {
            session ??= new Session();
            peError = EVRInitError.None;
            return session.System;
        }
    }

    /// <summary>Ends the session: its overlays, handles and frame clock go; settings and registered applications stay.</summary>
    public static void Shutdown()
    {
        lock (Gate) session = null;
    }

    /// <summary>The headset stands at the origin of the standing space and does not move.</summary>
    internal static Matrix4x4 HeadPose => Matrix4x4.Identity;

    internal static Matrix4x4 ToMatrix(HmdMatrix34_t m) => new(
        m.m0, m.m4, m.m8, 0,
        m.m1, m.m5, m.m9, 0,
        m.m2, m.m6, m.m10, 0,
        m.m3, m.m7, m.m11, 1);

    internal static HmdMatrix34_t ToHmd(Matrix4x4 m) => new()
    {
        m0 = m.M11, m1 = m.M21, m2 = m.M31, m3 = m.M41,
        m4 = m.M12, m5 = m.M22, m6 = m.M32, m7 = m.M42,
        m8 = m.M13, m9 = m.M23, m10 = m.M33, m11 = m.M43,
    };

    internal static void CopyTo(string value, System.Text.StringBuilder? buffer, uint bufferSize)
    {
        if (buffer is null || bufferSize == 0) return;
        buffer.Clear();
        buffer.Append(value, 0, Math.Min(value.Length, (int)bufferSize - 1));
    }
}
