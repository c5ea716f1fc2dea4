/*
 * Partial code for a WPF Fluent window: it tracks captions, animates a log panel and starts update
 * checks, plus static helpers that drive the dispatcher for waits, tree searches, offscreen
 * display and PNG capture. The WaitUntil and WaitForTask helpers block the calling thread but push
 * nested dispatcher frames, so layout, bindings and UI-thread continuations keep running
 * meanwhile; they throw TimeoutException after 15 seconds. The tree searches walk logical and
 * visual children breadth-first with a visited set. Shutdown and startup work is marshalled onto
 * the window's Dispatcher.
 */
#nullable enable

using App.Host;
using Launcher;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MitaFen.ExtensionContracts;
using MitaFen.UpdateCore;
using WpfButton = System.Windows.Controls.Button;

#pragma warning disable CA1416

namespace App;

internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Remembers one string dependency property on an element, the source text it was built from,
    /// and the last value seen.
    /// </summary>
    private sealed class HostCaption
    {
        public DependencyObject Target;
        public DependencyProperty Property;
        public string Source;
        public string Last;

        public HostCaption(DependencyObject target, DependencyProperty property, string source)
        {
            Target = target;
            Property = property;
            Source = source;
            // If the property holds null or a non-string, Last starts as the source text.
            Last = target.GetValue(property) as string ?? source;
        }
    }

    /// <summary>
    /// Skips roots listed in dynamicDesktopCaptions and properties whose value is not a string; a
    /// non-empty SourceRecord.Source in the element's Tag wins over the current text, e.g. Text "X"
    /// with Tag Source "Y" records Source "Y" and Last "X".
    /// </summary>
    private void TrackCaption(DependencyProperty property, ref CaptionContext scope)
    {
        if (dynamicDesktopCaptions.Contains(scope.root) || scope.root.GetValue(property) is not string source) return;
        hostCaptions.Add(new HostCaption(
            scope.root,
            property,
            scope.root is FrameworkElement { Tag: SourceRecord { Source.Length: > 0 } data } ? data.Source : source));
    }

    /// <summary>
    /// Passing null to BeginAnimation removes the opacity animation so the property falls back to
    /// its base value; recursion follows the logical tree only, so template-only visuals are not
    /// reached.
    /// </summary>
    internal static void StopAnimations(DependencyObject root)
    {
        if (root is UIElement element) element.BeginAnimation(UIElement.OpacityProperty, null);
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) StopAnimations(child);
    }

    private void UpdateLogPanel()
    {
        // ApplyTemplate makes template parts exist before FindName; without a Border named
        // ExpanderContent the method does nothing.
        logExpander!.ApplyTemplate();
        if (logExpander.Template.FindName("ExpanderContent", logExpander) is not Border content) return;

        var expanded = logExpander.IsExpanded;
        // Hit testing is turned off while collapsed so the shrinking content cannot catch clicks.
        content.IsHitTestVisible = expanded;
        // Starting from ActualHeight lets a toggle during a running animation continue from the
        // current height instead of jumping.
        var from = content.ActualHeight;
        var to = expanded ? 170.0 : 0.0;
        // The local Height is set to the target as the base value; expanding animates to 170 over
        // 180 ms, collapsing to 0 over 130 ms.
        content.Height = to;
        content.BeginAnimation(
            FrameworkElement.HeightProperty,
            CreateFadeAnimation(from, to, expanded ? 180 : 130));

        if (expanded)
        {
            RefreshStatus();
            FadeIn(log, 0.35, 160);
        }
    }

    private void OnLogExpanded(object sender, RoutedEventArgs e) => UpdateLogPanel();
    private void OnLogCollapsed(object sender, RoutedEventArgs e) => UpdateLogPanel();

    /// <summary>
    /// ExpandLog and OnHideClicked both start CheckForUpdatesAsync and differ only in the flag
    /// passed.
    /// </summary>
    private void ExpandLog() => CheckForUpdatesAsync(true);

    private void CollapseLog() => LaunchUpdater(false);

    private void OnHideClicked(object sender, RoutedEventArgs e) => CheckForUpdatesAsync(false);

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Runs only when the window becomes visible, not when it is hidden.
        if (IsVisible) CheckForUpdatesAsync(false);
    }

    /// <summary>
    /// InvokeAsync on an async method yields a task of a task; Unwrap gives a task that completes
    /// when the shutdown reply itself is ready, not merely when the call was dispatched.
    /// </summary>
    private Task<ShutdownReply> InvokeShutdownAsync() => Dispatcher.InvokeAsync(RequestShutdownAsync).Task.Unwrap();

    /// <summary>
    /// BeginInvoke queues the work so it runs after the dispatcher finishes what it is currently
    /// processing.
    /// </summary>
    private void QueueStartup() => Dispatcher.BeginInvoke(new Action(RunUpdatesAsync));

    private async void RunUpdatesAsync()
    {
        RefreshSidebarState();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Cancels the update token first, then disposes the server only if one was created.
        updateStop.Cancel();
        desktopUpdateServer?.Dispose();
    }

    /// <summary>
    /// Busy loop: each Invoke at ApplicationIdle priority returns only after higher-priority queued
    /// work has run, with a 3 ms sleep between passes; default length 30 ms.
    /// </summary>
    internal static void PumpUntilElapsed(int t = 30)
    {
        var end = Environment.TickCount64 + t;
        while (Environment.TickCount64 < end)
        {
            Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            Thread.Sleep(3);
        }
    }

    /// <summary>
    /// Pumps in 30 ms slices until the task completes or 15 s pass; GetResult rethrows the task's
    /// own exception rather than an AggregateException.
    /// </summary>
    internal static void WaitForTask(Task task)
    {
        var deadline = Environment.TickCount64 + 15000;
        while (!task.IsCompleted && Environment.TickCount64 < deadline) PumpUntilElapsed();
        if (!task.IsCompleted) throw new TimeoutException();
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs a nested message loop for 60 ms: the one-shot timer stops itself and ends the frame, so
    /// PushFrame returns while queued UI work still gets processed.
    /// </summary>
    internal static void PumpFrames60Ms()
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Same nested-frame pump with a 180 ms default.
    /// </summary>
    internal static void PumpFramesFor(int t = 180)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(t) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Lazy breadth-first walk over logical and visual children; an element can be both, so the
    /// visited set stops it being yielded twice, and the root itself is never yielded.
    /// </summary>
    internal static IEnumerable<T> FindDescendants<T>(DependencyObject parent) where T : DependencyObject
    {
        var visited = new HashSet<DependencyObject>();
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(parent);
        while (queue.TryDequeue(out var node))
        {
            if (!visited.Add(node)) continue;
            if (node != parent && node is T match) yield return match;
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) queue.Enqueue(child);
            if (node is not Visual) continue;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
    }

    /// <summary>
    /// Shows the window at x = -10000, away from the usual screen area, without taking focus, then
    /// pumps 180 ms and forces layout so ActualWidth, ActualHeight and templates are ready.
    /// </summary>
    internal static void ShowWindowOffscreen(Window W)
    {
        W.WindowStartupLocation = WindowStartupLocation.Manual;
        W.Left = -10000;
        W.Top = 0;
        W.ShowActivated = false;
        W.Show();
        PumpFramesFor();
        W.UpdateLayout();
    }

    /// <summary>
    /// Same nested-frame pump lasting 20 ms.
    /// </summary>
    internal static void PumpFrames20Ms()
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// The condition is checked before any pumping, so an already-true condition returns at once;
    /// the deadline is tested only after a failed check.
    /// </summary>
    internal static void WaitUntilTrue(Func<bool> ready)
    {
        var deadline = Environment.TickCount64 + 15000;
        while (!ready())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException();
            PumpFrames20Ms();
        }
    }

    /// <summary>
    /// Generic form: waits through WaitUntilTrue, then returns the result or rethrows the task's
    /// exception.
    /// </summary>
    internal static T WaitForTask<T>(Task<T> task)
    {
        WaitUntilTrue(() => task.IsCompleted);
        return task.GetAwaiter().GetResult();
    }

    internal static IEnumerable<T> FindLogicalDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        var visited = new HashSet<DependencyObject>();
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.TryDequeue(out var node))
        {
            if (!visited.Add(node)) continue;
            if (node != root && node is T match) yield return match;
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) queue.Enqueue(child);
            if (node is not Visual) continue;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
    }

    /// <summary>
    /// Same nested-frame pump with a 30 ms default.
    /// </summary>
    internal static void PumpFramesEvery(int t = 30)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(t) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    internal static void WaitUntilTruePumped(Func<bool> ready)
    {
        var deadline = Environment.TickCount64 + 15000;
        while (!ready())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException();
            PumpFramesEvery();
        }
    }

    /// <summary>
    /// Waits in 30 ms frames, then returns the result or rethrows.
    /// </summary>
    internal static T WaitForTaskResultPumped<T>(Task<T> task)
    {
        WaitUntilTruePumped(() => task.IsCompleted);
        return task.GetAwaiter().GetResult();
    }

    internal static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var visited = new HashSet<DependencyObject>();
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(parent);
        while (queue.TryDequeue(out var node))
        {
            if (!visited.Add(node)) continue;
            if (node != parent && node is T match) yield return match;
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) queue.Enqueue(child);
            if (node is not Visual) continue;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
    }

    /// <summary>
    /// Same nested-frame pump lasting 25 ms.
    /// </summary>
    internal static void PumpFrames25Ms()
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Like WaitUntilTrue but with 25 ms frames and a timeout message naming the scene step.
    /// </summary>
    internal static void WaitUntilTrueWithMessage(Func<bool> ready)
    {
        var deadline = Environment.TickCount64 + 15000;
        while (!ready())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException("Scene adaptation did not publish the measured scene.");
            PumpFrames25Ms();
        }
    }

    internal static T WaitForTaskResultWithMessage<T>(Task<T> task)
    {
        WaitUntilTrueWithMessage(() => task.IsCompleted);
        return task.GetAwaiter().GetResult();
    }

    internal static IEnumerable<T> FindAncestors<T>(DependencyObject root) where T : DependencyObject
    {
        var visited = new HashSet<DependencyObject>();
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.TryDequeue(out var node))
        {
            if (!visited.Add(node)) continue;
            if (node != root && node is T match) yield return match;
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) queue.Enqueue(child);
            if (node is not Visual) continue;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
    }

    /// <summary>
    /// Same nested-frame pump lasting 15 ms.
    /// </summary>
    internal static void PumpFrames15Ms()
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    internal static void WaitUntilTrueOrTimeout(Func<bool> ready)
    {
        var deadline = Environment.TickCount64 + 15000;
        while (!ready())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException();
            PumpFrames15Ms();
        }
    }

    /// <summary>
    /// Waits in 15 ms frames, then returns the result or rethrows.
    /// </summary>
    internal static T WaitForTaskResultOrTimeout<T>(Task<T> task)
    {
        WaitUntilTrueOrTimeout(() => task.IsCompleted);
        return task.GetAwaiter().GetResult();
    }

    internal static IEnumerable<T> FindTypedChildren<T>(DependencyObject root) where T : DependencyObject
    {
        var visited = new HashSet<DependencyObject>();
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.TryDequeue(out var node))
        {
            if (!visited.Add(node)) continue;
            if (node != root && node is T match) yield return match;
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) queue.Enqueue(child);
            if (node is not Visual) continue;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
    }

    /// <summary>
    /// Pre-order depth-first flattening that treats null Children as empty; for A with children B
    /// (holding C) and D it yields A, B, C, D.
    /// </summary>
    internal static IEnumerable<UiNode> FlattenUiTree(UiNode n) => new[] { n }.Concat((n.Children ?? []).SelectMany(FlattenUiTree));

    /// <summary>
    /// Always pumps at least one 30 ms frame; with no condition it returns after that frame,
    /// otherwise it repeats until the condition holds or the timeout elapses, and it never throws.
    /// </summary>
    internal static void PumpUntilConditionOrTimeout(Func<bool>? ready = null, int timeout = 800)
    {
        var started = Environment.TickCount64;
        do
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
        while (ready != null && !ready() && Environment.TickCount64 - started < timeout);
    }

    /// <summary>
    /// Appends the name with a PASS or FAIL prefix to the shared checks list.
    /// </summary>
    private static void AddCheck(bool ok, string name, ref DirectoryCheckState s) => s.checks.Add((ok ? "[PASS] " : "[FAIL] ") + name);

    internal static void PumpFrames300Ms()
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Layout plus a 300 ms pump lets pending rendering settle before capture; the size is
    /// truncated to whole pixels at 96 DPI, and File.Create overwrites an existing PNG of the same
    /// name.
    /// </summary>
    private static void CaptureWindowToPng(string name, ref DirectoryCheckState s)
    {
        s.window.UpdateLayout();
        PumpFrames300Ms();
        var bitmap = new RenderTargetBitmap((int)s.window.ActualWidth, (int)s.window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(s.window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(s.directory, name + ".png"));
        encoder.Save(stream);
    }

    /// <summary>
    /// Depth-first over logical children only, unlike the breadth-first searches above, so buttons
    /// that exist only in templates are not found; the parent itself is never yielded.
    /// </summary>
    internal static IEnumerable<WpfButton> FindButtons(DependencyObject parent)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if (child is WpfButton button) yield return button;
            foreach (var nested in FindButtons(child)) yield return nested;
        }
    }

    /// <summary>
    /// Returns an already-completed task holding two presets whose labels join the translated
    /// bundle text with a fixed suffix.
    /// </summary>
    internal static Task<Preset[]> GetOfflinePresets() => Task.FromResult(new Preset[]
    {
        new(OfflinePresetPrimary, Localizer.Translate("Bundled with Overlay") + " / Default", 2, true),
        new(OfflinePresetSecondary, Localizer.Translate("Bundled with Overlay") + " / Secondary", 1, false)
    });
}
