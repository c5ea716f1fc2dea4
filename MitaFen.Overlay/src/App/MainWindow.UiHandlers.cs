/*
 * Drives the main window's user interface through small handler objects, each holding the controls
 * and owner reference one event or action needs. A startup smoke test shows an off-screen window,
 * expects the first exit request to be refused with an error, saves a PNG of the window, then
 * allows exit and checks that the window closed. The other classes handle the log expander, timed
 * dispatcher frames, remote preset calls, gated action buttons, sidebar animation, dashboard and
 * settings layout, switching compatibility mode through a helper process, and hiding to tray when
 * idle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Host;
using Desktop;
using Launcher;
using Localization;
using MitaFen.UpdateCore;
using UiControls = Wpf.Ui.Controls;

namespace App;

sealed partial class MainWindow : UiControls.FluentWindow
{
  private sealed partial class ApplicationStartup
  {
    internal async void OnStartup(object sender, StartupEventArgs e)
    {
      try
      {
        // The window is placed far off-screen, not activated and kept out of the taskbar, so the
        // test can render it without showing it to the user.
        window = new MainWindow(true, null, false, null, host.process, host.session)
        {
          WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
          Left = -10000,
          Top = -10000,
          ShowActivated = false,
          ShowInTaskbar = false
        };
        window.Show();
        await Task.Delay(400);
        // The first exit request is expected to be refused. The check below passes only if the
        // window stays visible, is not exiting, has cleared its exitRequested flag and has a
        // non-empty exitError.
        window.RequestExit();

        long deadline = Environment.TickCount64 + 3000;
        // Polls every 20 ms for up to 3000 ms for the request to be handled. If it is still
        // pending at the deadline, exitRequested stays true and the check below throws.
        while (window.exitRequested && Environment.TickCount64 < deadline)
          await Task.Delay(20);
        if (!window.IsVisible || window.exiting || window.exitRequested ||
            window.exitError.Length == 0)
          throw new InvalidOperationException("Shell did not finish initialization before exit.");

        // Forces a layout pass and waits so ActualWidth and ActualHeight are current before
        // rendering. The sizes are truncated to whole pixels at 96 DPI.
        window.UpdateLayout();
        await Task.Delay(300);
        var bitmap = new RenderTargetBitmap(
          (int)window.ActualWidth, (int)window.ActualHeight,
          96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var file = File.Create(Path.Combine(host.directory, "desktop-hub-smoke.png")))
          encoder.Save(file);
        // Only after allowExit is the second request expected to close the window. The result is
        // true only if the window is hidden and marked as exiting within 3000 ms.
        host.allowExit();
        window.RequestExit();
        deadline = Environment.TickCount64 + 3000;
        while (window.IsVisible && Environment.TickCount64 < deadline)
          await Task.Delay(20);
        host.result.TrySetResult(!window.IsVisible && window.exiting);
      }
      catch (Exception exception)
      {
        host.result.TrySetException(exception);
      }
      finally
      {
        // Runs on success and on failure. It closes a window left open and always shuts the
        // application down, so a failed test cannot leave the process running.
        if (window != null && !window.exiting)
        {
          window.exiting = true;
          window.Close();
        }
        app.Shutdown();
      }
    }
  }

  private sealed class LogExpanderContext
  {
    public MainWindow window;
    public Border panel;

    /// <summary>
    /// Expanded only when the template part found by name exists and is 170 high, within 0.01. A
    /// height between 0 and 170, as seen during an animation, counts as neither expanded nor
    /// collapsed.
    /// </summary>
    internal bool IsExpanded()
    {
      Border border = window.logExpander.Template.FindName(UiStrings.FB(), window.logExpander) as Border;
      return border != null && Math.Abs(border.Height - 170) < 0.01;
    }

    internal bool IsCollapsed()
    {
      return Math.Abs(panel.Height) < 0.01;
    }
  }

  private sealed class Pump30MsState
  {
    public DispatcherTimer timer;
    public DispatcherFrame frame;

    /// <summary>
    /// Stops the timer so it fires once, then ends the dispatcher frame, which makes the matching
    /// Dispatcher.PushFrame call return.
    /// </summary>
    internal void OnTimerTick(object sender, EventArgs e)
    {
      timer.Stop();
      frame.Continue = false;
    }
  }

  private sealed class Pump300MsState
  {
    public DispatcherTimer timer;
    public DispatcherFrame frame;

    internal void OnTimerTick(object sender, EventArgs e)
    {
      timer.Stop();
      frame.Continue = false;
    }
  }

  private sealed class ButtonLabelMatcher
  {
    public bool development;

    internal bool IsMatchingLabel(Button button)
    {
      // Content that is not a string, or is null, never matches. Otherwise the text must equal
      // exactly the translated label, chosen by the development flag.
      string text = button.Content as string;
      if (text != null)
        return text == Localizer.Translate(development ? UiStrings.Fn() : UiStrings.FN());
      return false;
    }
  }

  private sealed class PresetRemoteClient
  {
    public HudClient remote;
    public MainWindow Owner;

    internal async Task<Preset[]> LoadPresetsAsync()
    {
      OperationResult response = await remote.SendAsync(UiStrings.GetPresetsCommand(), UiStrings.Bx(), 0);
      // A response whose data deserializes to null, such as JSON null, gives an empty array
      // instead of null.
      return JsonSerializer.Deserialize<Preset[]>(response.Data) ?? Array.Empty<Preset>();
    }

    internal async Task<Preset[]> SendCommandAsync(WorkspaceCommand command)
    {
      // Logs the operation and expected name before sending, so the attempt is recorded even if
      // the call throws.
      Owner.debugLogs.LogText(UiStrings.BAy(), command.Operation + UiStrings.Ke() + command.ExpectedName);
      OperationResult response = await remote.SendAsync(UiStrings.ApplyWorkspaceCommand(), JsonSerializer.Serialize(command), 0);
      return JsonSerializer.Deserialize<Preset[]>(response.Data) ?? Array.Empty<Preset>();
    }

    internal int GetPresetRevision()
    {
      return remote.Snapshot.PresetRevision;
    }
  }

  private sealed class ActionButtonState
  {
    public IntervalGate cooldown;
    public MainWindow Owner;
    public string label;
    public Action action;

    internal void OnClick(object sender, RoutedEventArgs e)
    {
      // Clicks inside the cooldown interval, measured in milliseconds on the connection clock, are
      // dropped without any feedback.
      if (!cooldown.TryAcquire(Owner.connectionClock.Elapsed.TotalMilliseconds))
        return;
      // Exceptions from the action are logged instead of escaping the click handler. In that case
      // RefreshStatus is skipped.
      try
      {
        Owner.debugLogs.LogText(UiStrings.asN(), label);
        action();
        Owner.RefreshStatus();
      }
      catch (Exception exception)
      {
        Owner.AppendLog(exception.ToString());
      }
    }
  }

  private sealed class NavButtonState
  {
    public string name;
    public MainWindow Owner;

    internal void OnClick(object sender, RoutedEventArgs e)
    {
      // One name opens the widgets view. Every other name is treated as a page key.
      if (name == UiStrings.Er())
      {
        Owner.OpenWidgets();
        return;
      }
      Owner.NavigatePage(name);
    }
  }

  private sealed class SidebarAnimState
  {
    public double width;
    public MainWindow Owner;
    public Stopwatch sw;
    public double fromWidth;

    internal void OnFrame(object sender, EventArgs e)
    {
      // Runs for 180 ms with cubic ease-out. Example: at 90 ms progress is 0.5 and eased is 1 -
      // 0.5³ = 0.875, so moving from 200 to 60 gives 200 - 140 × 0.875 = 77.5.
      double progress = Math.Clamp(sw.Elapsed.TotalMilliseconds / 180, 0, 1);
      double eased = 1 - Math.Pow(1 - progress, 3);
      double current = fromWidth + (width - fromWidth) * eased;
      Owner.sidebarBg.Width = current;
      Owner.sidebarCol.Width = new GridLength(current);
      // The last frame stops the timer and sets the exact target width, so rounding in the easing
      // cannot leave the background and the column off by a fraction.
      if (progress >= 1)
      {
        Owner.sidebarAnimTimer.Stop();
        Owner.sidebarBg.Width = width;
        Owner.sidebarCol.Width = new GridLength(width);
      }
    }
  }

  private sealed class LayoutController
  {
    public MainWindow Owner;
    public Grid pages;
    public Grid dashboard;
    public Border wsCard;
    public Border wgCard;
    public Grid catHost;
    public WrapPanel catBar;

    internal void HideToTrayOrMinimize()
    {
      // With a tray present, hiding keeps the window reachable from the tray. Without one,
      // minimizing keeps it in the taskbar.
      if (Owner.tray != null)
      {
        Owner.Hide();
        return;
      }
      Owner.WindowState = System.Windows.WindowState.Minimized;
    }

    internal void OnSidebarToggleClick(object sender, RoutedEventArgs e)
    {
      Owner.ApplySidebarState(!Owner.isSidebarCollapsed, true);
    }

    internal StackPanel AddDesktopPage(string key)
    {
      StackPanel panel = new StackPanel();
      ScrollViewer viewer = new ScrollViewer
      {
        Content = panel,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(0, 0, 8, 0)
      };
      pages.Children.Add(viewer);
      // The scroll viewer, not the inner panel, is registered under the key, so page switching
      // acts on the viewer. The panel is returned so callers can fill it.
      Owner.desktopPages[key] = viewer;
      return panel;
    }

    internal void StartService()
    {
      Owner.service.Start();
    }

    internal void StopService()
    {
      Owner.service.Pause();
    }

    internal void UpdateDashboardLayout()
    {
      // At 1000 or more wide, the two cards sit side by side in equal columns with a 6 + 6 gap.
      // Below that, column 1 gets zero width and the second card moves to row 1, with a 12 bottom
      // margin on the first card.
      bool wide = Owner.ActualWidth >= 1000;
      dashboard.ColumnDefinitions[0].Width = new GridLength(wide ? 1 : 2, GridUnitType.Star);
      dashboard.ColumnDefinitions[1].Width = new GridLength(wide ? 1 : 0, GridUnitType.Star);
      wsCard.Margin = new Thickness(0, 0, wide ? 6 : 0, wide ? 0 : 12);
      wgCard.Margin = new Thickness(wide ? 6 : 0, 0, 0, 0);
      Grid.SetColumn(wgCard, wide ? 1 : 0);
      Grid.SetRow(wgCard, wide ? 0 : 1);
    }

    internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
      UpdateDashboardLayout();
    }

    internal void StopServiceOnHide()
    {
      Owner.service.Pause();
    }

    internal void StartServiceOnShow()
    {
      Owner.service.Start();
    }

    /// <summary>
    /// Each category gets a section that starts collapsed, plus a tab button whose click shows that
    /// section. The key serves as the section's dictionary key and as the button's text.
    /// </summary>
    internal StackPanel AddSettingsCategory(string key, string icon)
    {
      CategorySelectHandler handler = new CategorySelectHandler { Owner = this, key = key };
      StackPanel section = new StackPanel { Visibility = System.Windows.Visibility.Collapsed };
      catHost.Children.Add(section);
      Owner.settingsCategories[handler.key] = section;
      UiControls.Button button = ThemeHelper.CreateButton(handler.key, false);
      button.Appearance = UiControls.ControlAppearance.Transparent;
      button.MinHeight = 32;
      button.Padding = new Thickness(14, 5, 14, 5);
      button.Margin = new Thickness(0, 0, 4, 0);
      button.CornerRadius = new CornerRadius(5);
      StackPanel content = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = System.Windows.VerticalAlignment.Center
      };
      TextBlock iconText = ThemeHelper.CreateIconText(icon, 14, UiStrings.dF());
      iconText.Margin = new Thickness(0, 0, 8, 0);
      TextBlock labelText = ThemeHelper.CreateTextBlock(handler.key, 13, false);
      content.Children.Add(iconText);
      content.Children.Add(labelText);
      button.Content = content;
      button.Click += handler.OnClick;
      // The button and its icon and label parts are kept by key so later caption and tab-style
      // updates can reach them.
      Owner.dynamicDesktopCaptions.Add(button);
      Owner.settingsCategoryTabs[handler.key] = (button, iconText, labelText);
      catBar.Children.Add(button);
      return section;
    }

    internal void OpenPreferencesFolder()
    {
      string directory = Path.GetDirectoryName(Owner.hostPreferencesPath);
      // Creates the folder if it does not exist, so opening it in the shell does not fail on a
      // first run.
      Directory.CreateDirectory(directory);
      Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
    }

    internal void OnCategoryBroughtIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
      // Switches categories only when a different one is showing, so repeated bring-into-view
      // requests do not re-show the current category.
      if (Owner.settingsCategory != UiStrings.dY())
        Owner.ShowSettingsCategory(UiStrings.dY(), false);
    }

    internal void OpenHostPreferencesFolder()
    {
      string directory = Path.GetDirectoryName(Owner.hostPreferencesPath);
      Directory.CreateDirectory(directory);
      Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
    }
  }

  private sealed class CategorySelectHandler
  {
    public string key;
    public LayoutController Owner;

    internal void OnClick(object sender, RoutedEventArgs e)
    {
      Owner.Owner.ShowSettingsCategory(key, true);
    }
  }

  private sealed class SummaryRowContext
  {
    public Border itemBorder;
    public int targetIndex;
    public MainWindow Owner;

    internal void OnMouseEnter(object sender, MouseEventArgs e)
    {
      itemBorder.Background = ThemeHelper.CreateFrozenBrush(UiStrings.dp());
      itemBorder.BorderBrush = ThemeHelper.CreateFrozenBrush(UiStrings.eY());
    }

    internal void OnMouseLeave(object sender, MouseEventArgs e)
    {
      itemBorder.Background = ThemeHelper.CreateFrozenBrush(UiStrings.dh());
      itemBorder.BorderBrush = ThemeHelper.CreateFrozenBrush(UiStrings.dD());
    }

    internal void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
      Owner.OpenWidgets();
      // A negative index just opens the widgets view without changing the selection. The selection
      // is also skipped while widgetManager is null.
      if (targetIndex >= 0)
        Owner.widgetManager?.OnSelectionIndexChanged(targetIndex);
    }
  }

  private sealed class CompatModeController
  {
    public TextBlock currentEntryText;
    public bool selectedCompat;
    public UiControls.Button defaultBtn;
    public UiControls.Button compatBtn;
    public TextBlock statusMsg;
    public MainWindow Owner;

    internal void RefreshLabels()
    {
      currentEntryText.Text = Localizer.Translate(selectedCompat ? UiStrings.asZ() : UiStrings.asy());
      MainWindow.ApplyButtonStyle(defaultBtn, !selectedCompat);
      MainWindow.ApplyButtonStyle(compatBtn, selectedCompat);
    }

    internal async void SwitchCompatModeAsync(bool targetCompat)
    {
      // Both buttons are disabled while a switch runs, so this check drops clicks that arrive
      // before the helper process has finished.
      if (!defaultBtn.IsEnabled || !compatBtn.IsEnabled)
        return;
      defaultBtn.IsEnabled = false;
      compatBtn.IsEnabled = false;
      statusMsg.Text = Localizer.Translate(UiStrings.BAZ());
      try
      {
        string target = Path.Combine(AppContext.BaseDirectory, targetCompat ? UiStrings.pv() : UiStrings.DashboardExecutable());
        if (!File.Exists(target))
          throw new FileNotFoundException(UiStrings.BAz(), target);
        // The helper is launched through the dashboard executable when that file exists, otherwise
        // through the target itself. The target must exist in either case.
        string launcher = ProcessLaunchMode.Executable(Path.Combine(AppContext.BaseDirectory, UiStrings.DashboardExecutable()));
        if (!File.Exists(launcher))
          launcher = target;
        // The boolean is appended as text, so the argument ends in "True" or "False".
        var startInfo = new ProcessStartInfo(launcher, UiStrings.BaA() + targetCompat)
        {
          UseShellExecute = false,
          CreateNoWindow = true,
          WorkingDirectory = AppContext.BaseDirectory
        };
        using (Process process = Process.Start(startInfo))
        {
          if (process == null)
            throw new InvalidOperationException(UiStrings.Baa());
          await process.WaitForExitAsync();
          // Only exit code 0 changes selectedCompat. A nonzero code is reported and leaves the
          // current mode as it was.
          if (process.ExitCode == 0)
          {
            selectedCompat = targetCompat;
            RefreshLabels();
            statusMsg.Text = Localizer.Translate(targetCompat ? UiStrings.Bab() : UiStrings.BaB());
            Owner.AppendLog(statusMsg.Text);
          }
          else
          {
            statusMsg.Text = Localizer.Format(UiStrings.BaC(), new object[] { process.ExitCode });
            Owner.AppendLog(statusMsg.Text);
          }
        }
      }
      catch (Exception exception)
      {
        statusMsg.Text = Localizer.Format(UiStrings.Bac(), new object[] { exception.Message });
        Owner.AppendLog(statusMsg.Text);
      }
      finally
      {
        // Re-enables both buttons and refreshes the labels whatever happened, so the highlight
        // always matches selectedCompat.
        defaultBtn.IsEnabled = true;
        compatBtn.IsEnabled = true;
        RefreshLabels();
      }
    }

    internal void OnDefaultClick(object sender, RoutedEventArgs e)
    {
      SwitchCompatModeAsync(false);
    }

    internal void OnCompatClick(object sender, RoutedEventArgs e)
    {
      SwitchCompatModeAsync(true);
    }
  }

  private sealed partial class SleepRequestHandler
  {
    public MainWindow Owner;
    public HudClient remote;
    public Action TrayAction;

    /// <summary>
    /// The property-change, timer and click entries all lead to the same HibernateAsync call.
    /// </summary>
    internal void OnPropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      HibernateAsync();
    }

    internal void OnTimerElapsed(object sender, EventArgs e)
    {
      HibernateAsync();
    }

    internal void OnClick(object sender, RoutedEventArgs e)
    {
      HibernateAsync();
    }

    internal void ScheduleHide()
    {
      // Skips queuing once the dispatcher is shutting down. The delegate is created once and
      // cached in TrayAction, then reused on later calls.
      if (Owner.Dispatcher.HasShutdownStarted)
        return;
      Owner.Dispatcher.BeginInvoke(TrayAction ??= HideIfIdle);
    }

    internal void HideIfIdle()
    {
      // Hides only a window that is already hidden, enabled, allowed to start in tray, not opening
      // widgets and not already sleeping or exiting.
      if (Owner.exiting || Owner.desktopSleeping || Owner.IsVisible || !Owner.CanStartInTray ||
          !Owner.IsEnabled || Owner.openingWidgets)
        return;
      // A panel that exists can veto sleep through CanHibernate. A panel that is null does not
      // block it.
      ExtensionManagerPanel widgets = Owner.widgetManager;
      if (widgets != null && !widgets.CanHibernate)
        return;
      PresetListPanel presets = Owner.presetManager;
      if (presets != null && !presets.CanHibernate)
        return;
      ExtensionListPanel extensions = Owner.extensionManager;
      if (extensions != null && !extensions.CanHibernate)
        return;
      // Both flags are set before Close, so they are already true while the window's closing
      // handlers run.
      Owner.desktopSleeping = true;
      Owner.exiting = true;
      Owner.Close();
    }
  }
}
