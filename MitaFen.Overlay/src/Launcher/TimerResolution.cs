/*
 * Requests a 1 ms Windows timer resolution through winmm for an instance's lifetime and releases
 * it in Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace Launcher;

internal sealed class TimerResolution : IDisposable
{
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint TimeBeginPeriod(uint period);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint TimeEndPeriod(uint period);

    /// <summary>
    /// Holds true only if timeBeginPeriod returned 0, so Dispose ends the period just once and only
    /// after a successful request.
    /// </summary>
    private bool active = TimeBeginPeriod(1u) == 0;

    public void Dispose()
    {
        if (active)
        {
            TimeEndPeriod(1u);
            active = false;
        }
    }
}
