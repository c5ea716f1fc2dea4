/*
 * Reads both hands' controller input and the headset pose from the OpenVR runtime each frame. The
 * public constructor registers the action manifest and resolves action handles for two action
 * sets, plus one input-source handle per hand. Index 0 of every action array belongs to the base
 * set and index 1 to the capture set. Poll refreshes the override setting, activates the base set
 * and, for any captured hand, the capture set. It then reads all device poses and builds one
 * ControllerState per hand. Capture flags set through SetCaptured take effect on the next Poll,
 * and UpdateActionSets clears them.
 */
using System;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Localization;
using Valve.VR;

namespace App.Controls;

/// <summary>One-frame snapshot of one hand's input source.</summary>
internal record ControllerState(
    uint Device,
    bool Valid,
    Matrix4x4 Pose,
    bool Grip,
    bool Trigger,
    float Scroll,
    bool Bound,
    bool Secondary = false,
    float ScrollX = 0f,
    bool Middle = false,
    bool StickBound = false,
    Matrix4x4? Aim = null,
    bool AimAvailable = true,
    Matrix4x4? Palm = null,
    Matrix4x4? InteractionAim = null,
    bool RightClick = false,
    bool Menu = false,
    bool Pad = false)
{
    /// <summary>
    /// The ray follows the aim pose when one was read, and the raw device pose otherwise.
    /// </summary>
    public Matrix4x4 RayPose => Aim ?? Pose;
    /// <summary>
    /// Frame always passes null for InteractionAim, so for states built there this equals RayPose.
    /// </summary>
    public Matrix4x4 PointerPose => InteractionAim ?? RayPose;
}

/// <summary>
/// Controller input through the OpenVR action system.
/// </summary>
internal sealed class OpenVrInputSource
{
    /// <summary>
    /// Priority of the capture set entry; the base entry leaves nPriority at 0, so the capture set
    /// outranks it.
    /// </summary>
    internal const int CapturePriority = 0x01000002;
    /// <summary>
    /// Action-set handles: 0 is the base set and 1 the capture set, in the order BuildActiveSets
    /// receives them.
    /// </summary>
    private readonly ulong[] sets = new ulong[2];
    /// <summary>
    /// Action handles are indexed by set like sets; paths alone is indexed by hand (0 left, 1
    /// right) and holds input-source handles.
    /// </summary>
    private readonly ulong[] grip = new ulong[2], trigger = new ulong[2], scroll = new ulong[2],
        secondary = new ulong[2], rightClick = new ulong[2], middle = new ulong[2], paths = new ulong[2],
        aim = new ulong[2], menu = new ulong[2], pad = new ulong[2];
    /// <summary>
    /// Indexed by hand; read only through IsCaptured, which also requires the override setting.
    /// </summary>
    private readonly bool[] captured = new bool[2];
    private readonly Matrix4x4?[] handModelLocal = new Matrix4x4?[2];
    /// <summary>
    /// Starts at uint.MaxValue so the first DeviceHandModel call for each hand resets that hand's
    /// cache.
    /// </summary>
    private readonly uint[] handModelDevice = { uint.MaxValue, uint.MaxValue };
    /// <summary>
    /// Next refresh time per hand, in Environment.TickCount64 milliseconds.
    /// </summary>
    private readonly long[] nextHandModel = new long[2];
    /// <summary>
    /// Filled by Poll for every tracked device, with slot 0 being the headset; its length also
    /// bounds the controller indices checked in Frame.
    /// </summary>
    private readonly TrackedDevicePose_t[] poses = new TrackedDevicePose_t[64];

    public Matrix4x4 Head { get; private set; }
    public bool HeadValid { get; private set; }
    public bool HeadConnected { get; private set; }
    // SteamVR setting, read on construction and on every poll.
    public bool OverrideAvailable { get; private set; }
    /// <summary>
    /// A hand flagged captured still reads the base set while the override setting is off.
    /// </summary>
    public bool IsCaptured(int hand) => captured[hand] && OverrideAvailable;
    public void SetCaptured(int hand, bool value) => captured[hand] = value;

    /// <summary>
    /// Makes no OpenVR calls: it only fixes the head pose and override flag, and all handles stay
    /// zero.
    /// </summary>
    internal OpenVrInputSource(Matrix4x4 head, bool valid, bool overrideAvailable = false)
    {
        Head = head;
        HeadValid = HeadConnected = valid;
        OverrideAvailable = overrideAvailable;
    }

    public OpenVrInputSource(Action<string>? log = null)
    {
        // Check throws on any input error, so construction fails if the manifest or any handle
        // cannot be resolved.
        Check(OpenVR.Input.SetActionManifestPath(Path.Combine(AppContext.BaseDirectory, UiStrings.oa(), UiStrings.oB())));
        for (int i = 0; i < 2; i++)
        {
            // The loop index picks the action set, not a physical hand; the hand input sources are
            // resolved separately below.
            string hand = i == 0 ? UiStrings.oC() : UiStrings.ob();
            Check(OpenVR.Input.GetActionSetHandle(UiStrings.oc() + hand, ref sets[i]));
            aim[i] = Action(hand, UiStrings.oD());
            grip[i] = Action(hand, UiStrings.KG());
            trigger[i] = Action(hand, UiStrings.Kg());
            scroll[i] = Action(hand, UiStrings.kt());
            secondary[i] = Action(hand, UiStrings.od());
            rightClick[i] = Action(hand, UiStrings.oE());
            middle[i] = Action(hand, UiStrings.oe());
            menu[i] = Action(hand, UiStrings.NP());
            pad[i] = Action(hand, UiStrings.oF());
        }
        Check(OpenVR.Input.GetInputSourceHandle(UiStrings.of(), ref paths[0]));
        Check(OpenVR.Input.GetInputSourceHandle(UiStrings.oG(), ref paths[1]));
        // A null log becomes a no-op delegate.
        OverrideAvailable = SteamVrSettings.EnsureSetting(log ?? (_ => { }));
    }

    private static ulong Action(string hand, string name)
    {
        ulong handle = 0;
        Check(OpenVR.Input.GetActionHandle(UiStrings.oc() + hand + UiStrings.og() + name, ref handle));
        return handle;
    }

    public (ControllerState Left, ControllerState Right) Poll()
    {
        EVRSettingsError settingsError = EVRSettingsError.None;
        // True only when the read succeeds and the stored value is true; any settings error turns
        // override off.
        OverrideAvailable = OpenVR.Settings.GetBool(UiStrings.oH(), UiStrings.oh(), ref settingsError) && settingsError == EVRSettingsError.None;
        // The base set is always active; the capture set is added only for hands where IsCaptured
        // holds.
        Check(OpenVR.Input.UpdateActionState(BuildActiveSets(sets[0], sets[1], paths[0], paths[1], IsCaptured(0), IsCaptured(1)), (uint)Marshal.SizeOf<VRActiveActionSet_t>()));
        // Zero seconds of prediction, so these are the current poses.
        OpenVR.System.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseStanding, 0f, poses);
        HeadConnected = poses[0].bDeviceIsConnected;
        // A pose flagged valid still counts as invalid when the headset is disconnected.
        HeadValid = poses[0].bPoseIsValid && HeadConnected;
        Head = MatrixMath.FromHmdMatrix(poses[0].mDeviceToAbsoluteTracking);
        return (Frame(ETrackedControllerRole.LeftHand, 0), Frame(ETrackedControllerRole.RightHand, 1));
    }

    // Adds the capture set at a higher priority, restricted to the captured hand unless both are captured.
    internal static VRActiveActionSet_t[] BuildActiveSets(ulong refSet, ulong capSet, ulong left, ulong right, bool leftCaptured, bool rightCaptured)
    {
        VRActiveActionSet_t reference = new() { ulActionSet = refSet };
        if (leftCaptured is false && rightCaptured is false)
        {
            return new[] { reference };
        }

        return new[] { reference, new VRActiveActionSet_t
        {
            ulActionSet = capSet,
            ulRestrictedToDevice = leftCaptured && rightCaptured ? 0ul :
                leftCaptured ? left : right,
            nPriority = CapturePriority
        } };
    }

    private ControllerState Frame(ETrackedControllerRole role, int hand)
    {
        // A role with no device yields an index outside poses, which the next check rejects.
        uint dev = OpenVR.System.GetTrackedDeviceIndexForControllerRole(role);
        if (dev >= poses.Length || poses[(int)dev].bPoseIsValid is false || poses[(int)dev].bDeviceIsConnected is false)
        {
            // Every input is false or zero, so a missing or untracked controller cannot fire
            // actions.
            return new(dev, false, Matrix4x4.Identity, false, false, 0f, false);
        }

        // A captured hand reads the capture set's actions; pathCache still limits every query to
        // this hand's input source.
        int owner = IsCaptured(hand) is false ? 0 : 1;
        ActionSource pathCache = new() { Value = paths[hand] };
        InputDigitalActionData_t grab = Digital(grip[owner], ref pathCache);
        InputDigitalActionData_t tap = Digital(trigger[owner], ref pathCache);
        InputDigitalActionData_t sec = Digital(secondary[owner], ref pathCache);
        InputDigitalActionData_t rc = Digital(rightClick[owner], ref pathCache);
        InputDigitalActionData_t mid = Digital(middle[owner], ref pathCache);
        InputDigitalActionData_t appMenu = Digital(menu[owner], ref pathCache);
        InputDigitalActionData_t trackpad = Digital(pad[owner], ref pathCache);
        InputAnalogActionData_t analog = default;
        int analogSize = Marshal.SizeOf<InputAnalogActionData_t>();
        Check(OpenVR.Input.GetAnalogActionData(scroll[owner], ref analog, (uint)analogSize, pathCache.Value));
        InputPoseActionData_t aimData = default;
        // The aim counts only when the query succeeds and the action is active with a valid pose
        // from a connected device.
        bool hasAim = OpenVR.Input.GetPoseActionDataRelativeToNow(aim[owner], ETrackingUniverseOrigin.TrackingUniverseStanding, 0f, ref aimData,
            (uint)Marshal.SizeOf<InputPoseActionData_t>(), pathCache.Value) == EVRInputError.None &&
            aimData.bActive && aimData.pose.bPoseIsValid && aimData.pose.bDeviceIsConnected;
        Matrix4x4 devicePose = MatrixMath.FromHmdMatrix(poses[(int)dev].mDeviceToAbsoluteTracking);
        Matrix4x4 interactionAim = hasAim ? MatrixMath.FromHmdMatrix(aimData.pose.mDeviceToAbsoluteTracking) : default;
        // Bound is set when grip and trigger are both active. StickBound is set when the scroll
        // action is active, and scroll axes read 0 while it is inactive.
        return new(
            dev,
            true,
            devicePose,
            grab.bActive && grab.bState,
            tap.bActive && tap.bState,
            analog.bActive ? analog.y : 0f,
            grab.bActive && tap.bActive,
            sec.bActive && sec.bState,
            analog.bActive ? analog.x : 0f,
            mid.bActive && mid.bState,
            analog.bActive,
            hasAim ? interactionAim : null,
            hasAim,
            DeviceHandModel(dev, hand, devicePose),
            null,
            rc.bActive && rc.bState,
            appMenu.bActive && appMenu.bState,
            trackpad.bActive && trackpad.bState);
    }

    // Caches the render model component's local transform per device, refreshed at most once a second,
    // and applies it to the device pose.
    private Matrix4x4? DeviceHandModel(uint device, int hand, Matrix4x4 pose)
    {
        // A new device at this hand discards the cached transform and sets the refresh time to 0,
        // so the next check refreshes at once.
        if (handModelDevice[hand] != device)
        {
            handModelDevice[hand] = device;
            handModelLocal[hand] = null;
            nextHandModel[hand] = 0;
        }
        // A failed property or component read leaves the previous cached transform in place until
        // the next refresh a second later.
        if (Environment.TickCount64 >= nextHandModel[hand])
        {
            nextHandModel[hand] = Environment.TickCount64 + 1000;
            StringBuilder model = new(256);
            ETrackedPropertyError err = ETrackedPropertyError.TrackedProp_Success;
            OpenVR.System.GetStringTrackedDeviceProperty(device, ETrackedDeviceProperty.Prop_RenderModelName_String,
                model, 256u, ref err);
            RenderModel_ControllerMode_State_t mode = default;
            RenderModel_ComponentState_t state = default;
            if (err == ETrackedPropertyError.TrackedProp_Success &&
                OpenVR.RenderModels.GetComponentStateForDevicePath(model.ToString(),
                    UiStrings.oA(), paths[hand], ref mode, ref state))
            {
                handModelLocal[hand] = MatrixMath.FromHmdMatrix(state.mTrackingToComponentLocal);
            }
        }
        // With System.Numerics row vectors, localPose * pose applies the component transform first
        // and then the device pose.
        return handModelLocal[hand] is { } localPose ? localPose * pose : null;
    }

    /// <summary>Releases both hands' captures and reactivates only the base action set.</summary>
    public void UpdateActionSets()
    {
        captured[0] = captured[1] = false;
        Check(OpenVR.Input.UpdateActionState(new[] { new VRActiveActionSet_t { ulActionSet = sets[0] } }, (uint)Marshal.SizeOf<VRActiveActionSet_t>()));
    }

    /// <summary>
    /// Converts any non-None input error into an exception carrying the error value.
    /// </summary>
    private static void Check(EVRInputError error)
    {
        if (error is not EVRInputError.None)
        {
            throw new InvalidOperationException(UiStrings.oI() + error);
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ActionSource
    {
        public ulong Value;
    }

    /// <summary>
    /// Reads one digital action restricted to the given input source; Check throws if the read
    /// fails.
    /// </summary>
    private static InputDigitalActionData_t Digital(ulong action, ref ActionSource path)
    {
        InputDigitalActionData_t r = default;
        Check(OpenVR.Input.GetDigitalActionData(action, ref r, (uint)Marshal.SizeOf<InputDigitalActionData_t>(), path.Value));
        return r;
    }
}
