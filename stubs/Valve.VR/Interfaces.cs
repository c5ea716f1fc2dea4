// Stand-in for the OpenVR headset runtime: compositor, input, render models, settings and
// application registry. No controller is connected, so every action reads inactive; settings and
// registrations are kept for the life of the process.
using System.Text;
using System.Text.Json;

namespace Valve.VR;

public sealed class CVRCompositor
{
    private bool mirrorVisible;

    public bool IsMirrorWindowVisible() => mirrorVisible;
    public void ShowMirrorWindow() => mirrorVisible = true;
    public void HideMirrorWindow() => mirrorVisible = false;

    /// <summary>There is no compositor image to share, so no mirror texture is handed out.</summary>
    public EVRCompositorError GetMirrorTextureD3D11(EVREye eEye, IntPtr pD3D11DeviceOrResource, ref IntPtr ppD3D11ShaderResourceView)
    {
        ppD3D11ShaderResourceView = IntPtr.Zero;
        return EVRCompositorError.RequestFailed;
    }

    public void ReleaseMirrorTextureD3D11(IntPtr pD3D11ShaderResourceView) { }

    /// <summary>No application presents frames to this runtime, so the count stays at zero.</summary>
    public void GetCumulativeStats(ref Compositor_CumulativeStats pStats, uint nStatsSizeInBytes) =>
        pStats.m_nNumFramePresents = 0;

    /// <summary>The compositor renders no frame, so there is no timing to read.</summary>
    public bool GetFrameTiming(ref Compositor_FrameTiming pTiming, uint unFramesAgo) => false;
}

public sealed class CVRInput
{
    private readonly Dictionary<string, ulong> handles = new();
    private string manifestPath = "";

    public EVRInputError SetActionManifestPath(string pchActionManifestPath)
    {
        manifestPath = pchActionManifestPath;
        return EVRInputError.None;
    }

    private EVRInputError Handle(string name, ref ulong handle)
    {
        lock (handles)
        {
            if (!handles.TryGetValue(name, out var value)) handles[name] = value = (ulong)handles.Count + 1;
            handle = value;
        }
        return EVRInputError.None;
    }

    private bool Known(ulong handle)
    {
        lock (handles) return handles.ContainsValue(handle);
    }

    public EVRInputError GetActionSetHandle(string pchActionSetName, ref ulong pHandle) => Handle(pchActionSetName, ref pHandle);
    public EVRInputError GetActionHandle(string pchActionName, ref ulong pHandle) => Handle(pchActionName, ref pHandle);
    public EVRInputError GetInputSourceHandle(string pchInputSourcePath, ref ulong pHandle) => Handle(pchInputSourcePath, ref pHandle);

    public EVRInputError UpdateActionState(VRActiveActionSet_t[] pSets, uint unSizeOfVRSelectedActionSet_t) =>
        pSets.All(set => Known(set.ulActionSet)) ? EVRInputError.None : EVRInputError.InvalidHandle;

    public EVRInputError GetDigitalActionData(ulong action, ref InputDigitalActionData_t pActionData, uint unActionDataSize, ulong ulRestrictToDevice)
    {
        pActionData = default;
        return Known(action) ? EVRInputError.None : EVRInputError.InvalidHandle;
    }

    public EVRInputError GetAnalogActionData(ulong action, ref InputAnalogActionData_t pActionData, uint unActionDataSize, ulong ulRestrictToDevice)
    {
        pActionData = default;
        return Known(action) ? EVRInputError.None : EVRInputError.InvalidHandle;
    }

    public EVRInputError GetPoseActionDataRelativeToNow(ulong action, ETrackingUniverseOrigin eOrigin, float fPredictedSecondsFromNow, ref InputPoseActionData_t pActionData, uint unActionDataSize, ulong ulRestrictToDevice)
    {
        pActionData = default;
        return Known(action) ? EVRInputError.None : EVRInputError.InvalidHandle;
    }
}

public sealed class CVRRenderModels
{
    /// <summary>No controller is connected, so no component has a state.</summary>
    public bool GetComponentStateForDevicePath(string pchRenderModelName, string pchComponentName, ulong devicePath, ref RenderModel_ControllerMode_State_t pState, ref RenderModel_ComponentState_t pComponentState) => false;
}

public sealed class CVRSettings
{
    private readonly Dictionary<(string Section, string Key), bool> values = new();

    /// <summary>An unset key reads false.</summary>
    public bool GetBool(string pchSection, string pchSettingsKey, ref EVRSettingsError peError)
    {
        peError = EVRSettingsError.None;
        lock (values) return values.TryGetValue((pchSection, pchSettingsKey), out var value) && value;
    }

    public void SetBool(string pchSection, string pchSettingsKey, bool bValue, ref EVRSettingsError peError)
    {
        lock (values) values[(pchSection, pchSettingsKey)] = bValue;
        peError = EVRSettingsError.None;
    }
}

/// <summary>
/// Registers the applications a manifest lists (the "applications" array of the project's own
/// manifest writer, each with "app_key" and "binary_path_windows").
/// </summary>
public sealed class CVRApplications
{
    private sealed record Application(string Manifest, string BinaryPath);

    private readonly object gate = new();
    private readonly Dictionary<string, Application> installed = new();
    private readonly Dictionary<string, bool> autoLaunch = new();
    private readonly Dictionary<uint, string> processes = new();

    public EVRApplicationError AddApplicationManifest(string pchApplicationManifestFullPath, bool bTemporary)
    {
        List<(string Key, string Binary)> applications = [];
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(pchApplicationManifestFullPath));
            foreach (var application in document.RootElement.GetProperty("applications").EnumerateArray())
                applications.Add((application.GetProperty("app_key").GetString()!, application.TryGetProperty("binary_path_windows", out var binary) ? binary.GetString() ?? "" : ""));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return EVRApplicationError.InvalidManifest;
        }
        // bTemporary is ignored: every manifest lasts only for this process, while OpenVR keeps a
        // non-temporary one registered across restarts.
        string manifest = Path.GetFullPath(pchApplicationManifestFullPath);
        lock (gate)
            foreach (var (key, binary) in applications)
                installed[key] = new Application(manifest, binary);
        return EVRApplicationError.None;
    }

    public EVRApplicationError RemoveApplicationManifest(string pchApplicationManifestFullPath)
    {
        string manifest = Path.GetFullPath(pchApplicationManifestFullPath);
        lock (gate)
            foreach (var key in installed.Where(entry => string.Equals(entry.Value.Manifest, manifest, StringComparison.OrdinalIgnoreCase)).Select(entry => entry.Key).ToList())
                installed.Remove(key);
        return EVRApplicationError.None;
    }

    public bool IsApplicationInstalled(string pchAppKey)
    {
        lock (gate) return installed.ContainsKey(pchAppKey);
    }

    public EVRApplicationError SetApplicationAutoLaunch(string pchAppKey, bool bAutoLaunch)
    {
        lock (gate)
        {
            if (!installed.ContainsKey(pchAppKey)) return EVRApplicationError.UnknownApplication;
            autoLaunch[pchAppKey] = bAutoLaunch;
            return EVRApplicationError.None;
        }
    }

    public bool GetApplicationAutoLaunch(string pchAppKey)
    {
        lock (gate) return autoLaunch.TryGetValue(pchAppKey, out var value) && value;
    }

    public uint GetApplicationPropertyString(string pchAppKey, EVRApplicationProperty eProperty, StringBuilder pchPropertyValueBuffer, uint unPropertyValueBufferLen, ref EVRApplicationError peError)
    {
        Application? application;
        lock (gate) installed.TryGetValue(pchAppKey, out application);
        if (application is null)
        {
            peError = EVRApplicationError.UnknownApplication;
            return 0;
        }
        peError = EVRApplicationError.None;
        // The property asked for is ignored and every one reads as the binary path, whereas OpenVR
        // returns the named property, such as the application's name or working directory.
        OpenVR.CopyTo(application.BinaryPath, pchPropertyValueBuffer, unPropertyValueBufferLen);
        return (uint)application.BinaryPath.Length + 1;
    }

    public EVRApplicationError IdentifyApplication(uint unProcessId, string pchAppKey)
    {
        lock (gate)
        {
            if (!installed.ContainsKey(pchAppKey)) return EVRApplicationError.UnknownApplication;
            processes[unProcessId] = pchAppKey;
            return EVRApplicationError.None;
        }
    }
}
