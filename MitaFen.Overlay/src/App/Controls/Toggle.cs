using Valve.VR;

namespace App.Controls;

/// <summary>Tracks the held state of each hand.</summary>
internal sealed class HeldStateTracker
{
    /// <summary>
    /// Scroll under 0.2 either way counts as idle.
    /// </summary>
    internal static bool IsIdle(ControllerState s) => !s.Grip && !s.Trigger && !s.Secondary && !s.RightClick
        && !s.Middle && !s.Menu && !s.Pad && Math.Abs(s.Scroll) < .2f && Math.Abs(s.ScrollX) < .2f;
    /// <summary>
    /// Only a primary press makes a hand held. After that it stays held while any other control is
    /// active. Losing capture, validity or binding drops it. Returns true on a change. hand must be
    /// 0 or 1.
    /// </summary>
    public bool UpdateHeld(int hand, bool primary, ControllerState state, bool captured)
    {
        bool was = Held[hand];
        Held[hand] = captured && state.Valid && state.Bound && (primary || (was && !IsIdle(state)));
        return Held[hand] != was;
    }
    public void ClearHeld() => Held[0] = Held[1] = false;
    public readonly bool[] Held = new bool[2];
}

/// <summary>Makes sure a SteamVR boolean setting is enabled.</summary>
internal static class SteamVrSettings
{
    /// <summary>Writes the setting only when it is not already enabled, then reads it back.</summary>
    internal static bool VerifySetting(Func<(bool value, EVRSettingsError error)> read, Func<EVRSettingsError> write, Action<string> report)
    {
        var present = read();
        // Already on: reports and returns without writing.
        if (present.error == EVRSettingsError.None && present.value) { report(Localization.UiStrings.oL()); return true; }
        var error = write();
        if (error != EVRSettingsError.None) { report(Localization.UiStrings.ol() + error); return false; }
        // The read-back makes a write that reported no error but did not take effect return false.
        var verified = read();
        bool ok = verified.error == EVRSettingsError.None && verified.value;
        report(ok ? Localization.UiStrings.om() : Localization.UiStrings.oM() + verified.error);
        return ok;
    }
    internal static bool EnsureSetting(Action<string> report) => VerifySetting(ReadSetting, () => {
        var error = EVRSettingsError.None;
        OpenVR.Settings.SetBool(Localization.UiStrings.oH(), Localization.UiStrings.oh(), true, ref error);
        return error;
    }, report);
    private static (bool value, EVRSettingsError error) ReadSetting()
    {
        var error = EVRSettingsError.None;
        return (OpenVR.Settings.GetBool(Localization.UiStrings.oH(), Localization.UiStrings.oh(), ref error), error);
    }
}

/// <summary>
/// Tracks which hand holds the lease and for which window.
/// </summary>
internal sealed class HandLease
{

    public void Release()
    {
        Hand = -1;
        Window = null;
    }
    public int Hand { get; private set; } = -1;
    public Guid? Window { get; private set; }
    public bool Busy => Hand >= 0;
    /// <summary>
    /// Fails while any hand holds the lease, the same hand included, so Release must come first.
    /// </summary>
    public bool TryAcquire(int hand, Guid? window)
    {
        if (Busy) return false;
        Hand = hand;
        Window = window;
        return true;
    }
    /// <summary>
    /// Both must match, and a null window matches only a null window.
    /// </summary>
    public bool IsOwnedBy(int hand, Guid? window) => Hand == hand && Window == window;
    public void UpdateWindow(int hand, Guid window) { if (Hand == hand) Window = window; }
}

/// <summary>Smooths a controller pose and holds it steady around button presses.</summary>
internal sealed class PoseSmoother
{
    private readonly Queue<(double time, System.Numerics.Matrix4x4 pose)> aimHistory = new();

    private bool ready, pressed;
    private uint device;
    private double previousTime, squeezeUntil = double.NegativeInfinity;
    private System.Numerics.Matrix4x4 filtered = System.Numerics.Matrix4x4.Identity;
    private System.Numerics.Matrix4x4 previous = System.Numerics.Matrix4x4.Identity;

    internal void ResetSqueeze() => squeezeUntil = Double.NegativeInfinity;
    internal void Reset() { ready = false; aimHistory.Clear(); squeezeUntil = double.NegativeInfinity; }
    /// <summary>
    /// Times are in milliseconds. With intercept off, state resets and raw passes through.
    /// </summary>
    internal System.Numerics.Matrix4x4 Filter(System.Numerics.Matrix4x4 raw, uint device, double time, bool pressed, bool intercept, double recallMilliseconds = 120) {
        if (!intercept) { this.Reset(); return raw; }
        double elapsedMilliseconds = time - previousTime;
        // A new device, a gap over 150 ms or time going backwards restarts from raw.
        if (!ready || device != this.device || elapsedMilliseconds > 150 || elapsedMilliseconds < 0) {
            ready = true; this.device = device; previousTime = time; this.pressed = pressed;
            squeezeUntil = double.NegativeInfinity;
            aimHistory.Clear(); if (!pressed) aimHistory.Enqueue((time, raw));
            return filtered = previous = raw;
        }
        // A repeated timestamp returns the last output unchanged.
        if (elapsedMilliseconds <= 0) return filtered;
        var rawRotation = System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.CreateFromRotationMatrix(raw));
        var filteredRotation = System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.CreateFromRotationMatrix(filtered));
        var previousRotation = System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.CreateFromRotationMatrix(previous));
        double seconds = elapsedMilliseconds / 1000;
        // Translation speed counts three times as much as angular speed in radians per second.
        double speed = Math.Max(AngleBetween(previousRotation, rawRotation) / seconds,
            System.Numerics.Vector3.Distance(previous.Translation, raw.Translation) / seconds * 3);
        // The time constant falls from 0.045 s at rest to 0.004 s at speed 2 or more. Example: an
        // 11 ms frame gives a fraction of 1 - e^(-0.011/0.045) ≈ 0.22 at rest and ≈ 0.94 when
        // fast.
        double timeConstant = .045 - .041 * Math.Clamp(speed / 2, 0, 1);
        float fraction = (float)(1 - Math.Exp(-seconds / timeConstant));
        if (pressed && !this.pressed) {
            // Snap to the oldest pre-press sample when it is close to the filtered pose.
            if (aimHistory.Count > 0) {
                var historic = aimHistory.Peek().pose;
                var historicRotation = System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.CreateFromRotationMatrix(historic));
                if (AngleBetween(filteredRotation, historicRotation) < .015f &&
                    System.Numerics.Vector3.Distance(filtered.Translation, historic.Translation) < .004f)
                    filtered = historic;
            }
            // Hold the pose briefly after the press.
            squeezeUntil = time + recallMilliseconds;
        }
        bool releasing = !pressed && this.pressed;
        if (!pressed) squeezeUntil = double.NegativeInfinity;
        previous = raw; previousTime = time; this.pressed = pressed;
        // The release frame and the hold window return the held pose unchanged.
        if (releasing || time < squeezeUntil) return filtered;
        // Differences under 0.0005 units or 0.0007 rad are ignored, so a still controller does not
        // creep.
        var position = System.Numerics.Vector3.Distance(filtered.Translation, raw.Translation) < .0005f
            ? filtered.Translation : System.Numerics.Vector3.Lerp(filtered.Translation, raw.Translation, fraction);
        var rotation = AngleBetween(filteredRotation, rawRotation) < .0007f ? filteredRotation
            : System.Numerics.Quaternion.Slerp(filteredRotation, rawRotation, fraction);
        filtered = System.Numerics.Matrix4x4.CreateFromQuaternion(rotation);
        filtered.Translation = position;
        if (!pressed) {
            // History takes only unpressed frames and drops those older than 45 ms, always keeping
            // at least one.
            aimHistory.Enqueue((time, filtered));
            while (aimHistory.Count > 1 && aimHistory.Peek().time < time - 45) aimHistory.Dequeue();
        }
        return filtered;
    }
    internal static float AngleBetween(System.Numerics.Quaternion a, System.Numerics.Quaternion b) =>
        2 * MathF.Acos(Math.Clamp(MathF.Abs(System.Numerics.Quaternion.Dot(a, b)), 0, 1));
}
