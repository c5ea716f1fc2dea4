// Stand-in for the OpenVR headset runtime: the structs and enums this project passes to it, with
// the fields and members it uses.
using System.Runtime.InteropServices;

namespace Valve.VR;

[StructLayout(LayoutKind.Sequential)]
public struct HmdMatrix34_t { public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11; }

[StructLayout(LayoutKind.Sequential)]
public struct HmdVector3_t { public float v0, v1, v2; }

[StructLayout(LayoutKind.Sequential)]
public struct HmdVector2_t { public float v0, v1; }

/// <summary>
/// Holds only the fields this project reads, so its layout differs from the real struct, which also
/// carries velocities and a tracking result before the two flags.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TrackedDevicePose_t
{
    public HmdMatrix34_t mDeviceToAbsoluteTracking;
    [MarshalAs(UnmanagedType.I1)] public bool bPoseIsValid;
    [MarshalAs(UnmanagedType.I1)] public bool bDeviceIsConnected;
}

[StructLayout(LayoutKind.Sequential)]
public struct InputDigitalActionData_t
{
    [MarshalAs(UnmanagedType.I1)] public bool bActive;
    [MarshalAs(UnmanagedType.I1)] public bool bState;
}

[StructLayout(LayoutKind.Sequential)]
public struct InputAnalogActionData_t
{
    [MarshalAs(UnmanagedType.I1)] public bool bActive;
    public float x, y;
}

[StructLayout(LayoutKind.Sequential)]
public struct InputPoseActionData_t
{
    [MarshalAs(UnmanagedType.I1)] public bool bActive;
    public TrackedDevicePose_t pose;
}

[StructLayout(LayoutKind.Sequential)]
public struct VRActiveActionSet_t
{
    public ulong ulActionSet;
    public ulong ulRestrictedToDevice;
    public int nPriority;
}

[StructLayout(LayoutKind.Sequential)]
public struct VROverlayIntersectionParams_t
{
    public HmdVector3_t vSource;
    public HmdVector3_t vDirection;
    public ETrackingUniverseOrigin eOrigin;
}

[StructLayout(LayoutKind.Sequential)]
public struct VROverlayIntersectionResults_t { public HmdVector2_t vUVs; }

[StructLayout(LayoutKind.Sequential)]
public struct Texture_t
{
    public IntPtr handle;
    public ETextureType eType;
    public EColorSpace eColorSpace;
}

[StructLayout(LayoutKind.Sequential)]
public struct VRTextureBounds_t { public float uMin, vMin, uMax, vMax; }

[StructLayout(LayoutKind.Sequential)]
public struct VREvent_t
{
    public uint eventType;
    public uint trackedDeviceIndex;
}

[StructLayout(LayoutKind.Sequential)]
public struct Compositor_FrameTiming { public uint m_nSize; public float m_flTotalRenderGpuMs, m_flCompositorRenderCpuMs; }

[StructLayout(LayoutKind.Sequential)]
public struct Compositor_CumulativeStats { public uint m_nNumFramePresents; }

[StructLayout(LayoutKind.Sequential)]
public struct RenderModel_ComponentState_t { public HmdMatrix34_t mTrackingToComponentLocal; }

[StructLayout(LayoutKind.Sequential)]
public struct RenderModel_ControllerMode_State_t { }

/// <summary>
/// These members number from zero in order, unlike the real OpenVR enums, whose values differ
/// (Prop_SerialNumber_String there is 1002).
/// </summary>
public enum EVRInitError { None }
public enum EVRApplicationType { VRApplication_Background, VRApplication_Overlay, VRApplication_Utility }
public enum ETrackingUniverseOrigin { TrackingUniverseStanding }
public enum ETrackedPropertyError { TrackedProp_Success, TrackedProp_InvalidDevice, TrackedProp_UnknownProperty }
public enum ETrackedDeviceClass { Invalid, HMD, Controller, GenericTracker, TrackingReference }
public enum ETrackedControllerRole { Invalid, LeftHand, RightHand }
public enum ETrackedDeviceProperty
{
    Prop_SerialNumber_String,
    Prop_RenderModelName_String,
    Prop_DeviceProvidesBatteryStatus_Bool,
    Prop_DeviceBatteryPercentage_Float,
    Prop_DeviceIsCharging_Bool,
    Prop_DisplayFrequency_Float,
}
public enum EVREventType { VREvent_TrackedDeviceDeactivated, VREvent_Quit, VREvent_KeyboardClosed, VREvent_KeyboardDone }
public enum EVREye { Eye_Left, Eye_Right }
public enum ETextureType { DirectX }
public enum EColorSpace { Auto, Gamma }
public enum EVROverlayError { None, UnknownOverlay, KeyInUse, RequestFailed }
public enum VROverlayInputMethod { None }
public enum VROverlayFlags { VisibleInDashboard }
public enum EVRCompositorError { None, RequestFailed }
public enum EVRInputError { None, InvalidHandle }
public enum EVRSettingsError { None }
public enum EVRApplicationError { None, UnknownApplication, InvalidManifest }
public enum EVRApplicationProperty { BinaryPath_String }
