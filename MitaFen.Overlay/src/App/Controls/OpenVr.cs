using System;
using System.Threading;
using Valve.VR;

namespace App.Controls;

/// <summary>Whether the OpenVR runtime can take a headset session.</summary>
internal static class OpenVr
{
    /// <summary>The runtime is installed and a headset is present.</summary>
    internal static bool Available => OpenVR.IsRuntimeInstalled() && OpenVR.IsHmdPresent();

    /// <summary>
    /// Waits up to <paramref name="timeout"/> milliseconds for the runtime to take a background
    /// connection, which never starts the runtime itself. The connection is closed again at once.
    /// </summary>
    internal static bool WaitForServices(int timeout)
    {
        long deadline = Environment.TickCount64 + timeout;
        while (true)
        {
            EVRInitError error = EVRInitError.None;
            OpenVR.Init(ref error, EVRApplicationType.VRApplication_Background);
            if (error == EVRInitError.None)
            {
                OpenVR.Shutdown();
                return true;
            }

            if (Environment.TickCount64 >= deadline)
            {
                return false;
            }

            Thread.Sleep(100);
        }
    }
}
