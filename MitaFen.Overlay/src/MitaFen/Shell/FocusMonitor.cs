using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Automation;

namespace MitaFen.Shell;

/// <summary>
/// One reading of the desktop's keyboard focus. Identity names the focused element (null when
/// nothing is focused), Editable tells whether it takes text, and Time is the Environment.TickCount64
/// of the reading.
/// </summary>
internal readonly record struct FocusSample(string? Identity, bool Editable, long Time);

/// <summary>
/// Samples the focused desktop element through UI Automation on a background thread, every 200 ms
/// while Enabled. Elements of this process are skipped unless the monitor was made for a probe.
/// </summary>
internal sealed class FocusMonitor : IDisposable
{
    private readonly bool probe;
    private readonly ManualResetEventSlim wake = new(false);
    private readonly Thread thread;
    private volatile bool disposed;
    private FocusSample latest;

    internal FocusMonitor(bool probe)
    {
        this.probe = probe;
        thread = new Thread(Run) { IsBackground = true, Name = nameof(FocusMonitor) };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    internal bool Enabled
    {
        set
        {
            if (value) wake.Set();
            else wake.Reset();
        }
    }

    internal FocusSample Latest => latest;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        wake.Set();
        thread.Join(1000);
    }

    private void Run()
    {
        int self = Environment.ProcessId;
        while (!disposed)
        {
            wake.Wait();
            if (disposed) return;
            latest = Read(self);
            Thread.Sleep(200);
        }
    }

    private FocusSample Read(int self)
    {
        try
        {
            var element = AutomationElement.FocusedElement;
            if (element is null) return new FocusSample(null, false, Environment.TickCount64);
            var current = element.Current;
            if (!probe && current.ProcessId == self) return new FocusSample(null, false, Environment.TickCount64);
            var identity = current.ProcessId + ":" + string.Join('.', element.GetRuntimeId());
            return new FocusSample(identity, IsEditable(element, current), Environment.TickCount64);
        }
        catch (Exception error) when (error is ElementNotAvailableException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // The element went away while it was read; the reading counts as no focus.
            return new FocusSample(null, false, Environment.TickCount64);
        }
    }

    /// <summary>
    /// Edit and document controls take text unless their value is read-only; any other control
    /// takes text only when it exposes a writable value.
    /// </summary>
    private static bool IsEditable(AutomationElement element, AutomationElement.AutomationElementInformation current)
    {
        if (!current.IsEnabled || !current.IsKeyboardFocusable) return false;
        bool textControl = current.ControlType == ControlType.Edit || current.ControlType == ControlType.Document;
        if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) && pattern is ValuePattern value)
            return !value.Current.IsReadOnly;
        return textControl && !current.IsPassword;
    }
}
