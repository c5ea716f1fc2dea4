// Stand-in for the OpenVR headset runtime: the tracking system. One headset (device 0) sits at rest
// at the origin of the standing space; no controller, tracker or base station is connected, and no
// system event (quit, device change) ever arrives.
using System.Text;

namespace Valve.VR;

public sealed class CVRSystem
{
    // The headset's own properties; anything else it does not report.
    private static readonly Dictionary<ETrackedDeviceProperty, object> HeadsetProperties = new()
    {
        [ETrackedDeviceProperty.Prop_DisplayFrequency_Float] = OpenVR.DisplayFrequency,
        [ETrackedDeviceProperty.Prop_DeviceProvidesBatteryStatus_Bool] = false,
    };

    // Render target and per-eye projection (tangents of the half angles) of the headset's panels.
    private const uint TargetWidth = 2016, TargetHeight = 2240;
    private const float Tangent = 1f;

    public bool IsTrackedDeviceConnected(uint unDeviceIndex) => unDeviceIndex == OpenVR.k_unTrackedDeviceIndex_Hmd;

    public ETrackedDeviceClass GetTrackedDeviceClass(uint unDeviceIndex) =>
        IsTrackedDeviceConnected(unDeviceIndex) ? ETrackedDeviceClass.HMD : ETrackedDeviceClass.Invalid;

    public uint GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole unDeviceType) => OpenVR.k_unTrackedDeviceIndexInvalid;

    public ETrackedControllerRole GetControllerRoleForTrackedDeviceIndex(uint unDeviceIndex) => ETrackedControllerRole.Invalid;

    /// <summary>Fills slot 0 with the headset's pose; every other slot holds no device.</summary>
    public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin, float fPredictedSecondsToPhotonsFromNow, TrackedDevicePose_t[] pTrackedDevicePoseArray)
    {
        for (int i = 0; i < pTrackedDevicePoseArray.Length; i++)
        {
            bool head = i == OpenVR.k_unTrackedDeviceIndex_Hmd;
            pTrackedDevicePoseArray[i] = new TrackedDevicePose_t
            {
                mDeviceToAbsoluteTracking = OpenVR.ToHmd(head ? OpenVR.HeadPose : default),
                bPoseIsValid = head,
                bDeviceIsConnected = head,
            };
        }
    }

    private T Property<T>(uint device, ETrackedDeviceProperty prop, ref ETrackedPropertyError error, T fallback)
    {
        if (!IsTrackedDeviceConnected(device)) { error = ETrackedPropertyError.TrackedProp_InvalidDevice; return fallback; }
        if (!HeadsetProperties.TryGetValue(prop, out var value) || value is not T typed) { error = ETrackedPropertyError.TrackedProp_UnknownProperty; return fallback; }
        error = ETrackedPropertyError.TrackedProp_Success;
        return typed;
    }

    public bool GetBoolTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError) =>
        Property(unDeviceIndex, prop, ref pError, false);

    public float GetFloatTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError) =>
        Property(unDeviceIndex, prop, ref pError, 0f);

    public uint GetStringTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, StringBuilder pchValue, uint unBufferSize, ref ETrackedPropertyError pError)
    {
        string value = Property(unDeviceIndex, prop, ref pError, "");
        OpenVR.CopyTo(value, pchValue, unBufferSize);
        return pError == ETrackedPropertyError.TrackedProp_Success ? (uint)value.Length + 1 : 0;
    }

    public void GetRecommendedRenderTargetSize(ref uint pnWidth, ref uint pnHeight)
    {
        pnWidth = TargetWidth;
        pnHeight = TargetHeight;
    }

    public void GetProjectionRaw(EVREye eEye, ref float pfLeft, ref float pfRight, ref float pfTop, ref float pfBottom)
    {
        pfLeft = pfTop = -Tangent;
        pfRight = pfBottom = Tangent;
    }

    /// <summary>The headset hangs off the first graphics adapter.</summary>
    public void GetDXGIOutputInfo(ref int pnAdapterIndex) => pnAdapterIndex = 0;

    public bool PollNextEvent(ref VREvent_t pEvent, uint uncbVREvent) => false;

    public void AcknowledgeQuit_Exiting() { }

    /// <summary>Only controllers vibrate, and none is connected.</summary>
    public void TriggerHapticPulse(uint unControllerDeviceIndex, uint unAxisId, ushort usDurationMicroSec) { }
}
