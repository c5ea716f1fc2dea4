/*
 * Keeps the main window's navigation sidebar in one of two layouts: a 220-wide expanded form with
 * text labels and a 64-wide collapsed form that shows only icons. ApplySidebarState records the
 * new state in isSidebarCollapsed and sets the width, either at once or through a short
 * timer-driven animation. It then reflows the toggle button, every nav row in desktopNavItems, the
 * status badges and the two footer buttons. In the collapsed form, hidden text moves into
 * tooltips. Automation names are set in both forms, so assistive tools always get a label.
 * RefreshSidebarState re-applies the stored state without animation.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using App.Controls;
using Launcher;
using Localization;
using MitaFen.UpdateCore;

namespace App;

sealed partial class MainWindow
{
    void ApplySidebarState(bool collapsed, bool animate = false)
    {
        // This must be read before isSidebarCollapsed is overwritten; it is what stops a repeated
        // call with the same state from starting a new animation.
        var layoutChanged = isSidebarCollapsed != collapsed;
        isSidebarCollapsed = collapsed;
        var targetWidth = collapsed ? 64 : 220;

        // The width animates only when the caller asks for it, the state really changes,
        // diagnostic is off, the window is loaded and the system allows client-area animation. In
        // every other case the width jumps straight to the target in the else branch.
        if (animate && layoutChanged && !diagnostic && IsLoaded && SystemParameters.ClientAreaAnimation) {
            // Before the first layout pass ActualWidth is 0. In that case the start is taken as
            // the opposite width, so collapsing still runs from 220 down to 64.
            var fromWidth = sidebarBg.ActualWidth > 0 ? sidebarBg.ActualWidth : (collapsed ? 220 : 64);
            // Any running animation is stopped first, so two timers never write the width at the
            // same time.
            sidebarAnimTimer?.Stop();
            var sw = Stopwatch.StartNew();
            sidebarAnimTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(14) };
            sidebarAnimTimer.Tick += (_, _) => {
                // Progress is elapsed time over 260 ms, clamped to 1. At 14 ms ticks that is about
                // 19 frames.
                var p = Math.Min(sw.Elapsed.TotalMilliseconds / 260.0, 1);
                var eased = MitaFen.Shell.HubController.EaseOutCubic(p);
                // Linear interpolation on the eased value. When collapsing from 220 to 64 with
                // eased at 0.5, the width is 220 + (64 − 220) × 0.5 = 142.
                var w = fromWidth + ((targetWidth - fromWidth) * eased);
                sidebarBg.Width = w;
                sidebarCol.Width = new GridLength(w);
                // On the last tick the timer stops and both widths are set to the exact target.
                // This leaves no fractional remainder from the interpolation.
                if (p >= 1) { sidebarAnimTimer!.Stop(); sidebarBg.Width = targetWidth; sidebarCol.Width = new GridLength(targetWidth); }
            };
            sidebarAnimTimer.Start();
            // The panel content slides 8 units right when collapsing and 8 units left when
            // expanding, alongside the width change.
            var drift = collapsed ? 8d : -8d;
            ThemeHelper.SlideInHorizontal(sidebarPanel, drift, 160);
        }
        else {
            sidebarAnimTimer?.Stop();
            sidebarBg.Width = targetWidth;
            sidebarCol.Width = new GridLength(targetWidth);
        }

        // The panel margins, labels and alignments below are set on every call, whether or not the
        // width animated, so text and layout always match the stored state.
        sidebarPanel.Margin = collapsed
            ? new Thickness(8, 6, 8, 14)
            : new Thickness(12, 6, 12, 14);

        // One translated string serves as label, tooltip and automation name, so all three stay in
        // step.
        var toggleLabel = Localizer.Translate(collapsed ? UiStrings.NavExpand() : UiStrings.NavCollapse());
        navToggleLabel.Text = toggleLabel;
        navToggleLabel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        navToggleIcon.Margin = collapsed
            ? new Thickness(0)
            : new Thickness(0, 0, 12, 0);
        if (navToggleIcon.Parent is StackPanel toggleLayout) {
            toggleLayout.Margin = collapsed
                ? new Thickness(0)
                : new Thickness(12, 0, 12, 0);
            toggleLayout.HorizontalAlignment = collapsed
                ? HorizontalAlignment.Center
                : HorizontalAlignment.Left;
        }
        navToggleBtn.ToolTip = toggleLabel;
        AutomationProperties.SetName(navToggleBtn, toggleLabel);

        foreach (var (key, value) in desktopNavItems) {
            var iconBadge = value.Item2;
            var textBlock = value.Item3;
            var label = Localizer.Translate(key);
            textBlock.Text = label;
            textBlock.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;

            // With the text hidden, the label moves into the tooltip. The row is centred and the
            // icon's right gap is removed, so the icon sits in the middle of the narrow column.
            if (collapsed) {
                iconBadge.Margin = new Thickness(0);
                if (iconBadge.Parent is StackPanel sp) {
                    sp.Margin = new Thickness(0);
                    sp.HorizontalAlignment = HorizontalAlignment.Center;
                }

                if (desktopNavigation.TryGetValue((string)key, out var navButton)) {
                    navButton.ToolTip = label;
                    AutomationProperties.SetName(navButton, label);
                }
            }
            else {
                iconBadge.Margin = new Thickness(0, 0, 12, 0);
                if (iconBadge.Parent is StackPanel sp) {
                    sp.Margin = new Thickness(12, 0, 12, 0);
                    sp.HorizontalAlignment = HorizontalAlignment.Left;
                }

                // When expanded, the text is visible, so the tooltip is cleared. The automation
                // name is still set so the button keeps an accessible name.
                if (desktopNavigation.TryGetValue((string)key, out var expandedNavButton)) {
                    expandedNavButton.ToolTip = null;
                    AutomationProperties.SetName(expandedNavButton, label);
                }
            }
        }

        // The badge row is reflowed only if all five badge elements exist. Otherwise the step is
        // skipped without error.
        if (statusBadgesRow is not null && identityBadge is not null &&
            identityBadgeText is not null && modeBadge is not null && modeBadgeText is not null) {
            var compatibility = ProcessLaunchMode.Compatibility;
            var identityTitle = Localizer.Translate(ElevationHelper.IsAdministrator
                ? UiStrings.OverlayAdministratorBadge()
                : UiStrings.OverlayStandardBadge());
            var modeTitle = Localizer.Translate(compatibility
                ? UiStrings.ModeCompatibilityBadge()
                : UiStrings.ModeStandardBadge());

            if (collapsed) {
                statusBadgesRow.Orientation = Orientation.Vertical;
                statusBadgesRow.HorizontalAlignment = HorizontalAlignment.Center;
                statusBadgesRow.Margin = new Thickness(0, 0, 0, 6);

                // Assigning Text replaces the current content. The icon inline is then added after
                // the symbol, so the collapsed badge is a symbol plus a 14×14 icon, and the full
                // title moves into the tooltip.
                identityBadgeText.Text = UiStrings.BranchForkSymbol();
                identityBadgeText.Inlines.Add(new InlineUIContainer(new IconControl
                    {
                        Icon = ElevationHelper.IsAdministrator
                            ? UiStrings.AdministratorBadgeIcon()
                            : UiStrings.StandardBadgeIcon(),
                        Width = 14,
                        Height = 14
                    }) { BaselineAlignment = BaselineAlignment.Center });
                identityBadge.HorizontalAlignment = HorizontalAlignment.Center;
                identityBadge.Margin = new Thickness(0, 0, 0, 4);
                identityBadge.Padding = new Thickness(5, 3, 5, 3);
                identityBadge.ToolTip = identityTitle;
                AutomationProperties.SetName(identityBadge, identityTitle);

                modeBadgeText.Text = UiStrings.BranchForkSymbol();
                modeBadgeText.Inlines.Add(new InlineUIContainer(new IconControl
                    {
                        Icon = compatibility
                            ? UiStrings.CompatibilityModeIcon()
                            : UiStrings.StandardModeIcon(),
                        Width = 14,
                        Height = 14
                    }) { BaselineAlignment = BaselineAlignment.Center });
                modeBadge.HorizontalAlignment = HorizontalAlignment.Center;
                modeBadge.Margin = new Thickness(0);
                modeBadge.Padding = new Thickness(5, 3, 5, 3);
                modeBadge.ToolTip = modeTitle;
                AutomationProperties.SetName(modeBadge, modeTitle);
            } else {
                statusBadgesRow.Orientation = Orientation.Horizontal;
                statusBadgesRow.HorizontalAlignment = HorizontalAlignment.Left;
                statusBadgesRow.Margin = new Thickness(10, 0, 0, 8);

                // Removes any local font family set on the badge text, so the full title renders
                // in the inherited font.
                identityBadgeText.ClearValue(TextBlock.FontFamilyProperty);
                identityBadgeText.Text = identityTitle;
                identityBadge.HorizontalAlignment = HorizontalAlignment.Left;
                identityBadge.Margin = new Thickness(0, 0, 6, 0);
                identityBadge.Padding = new Thickness(7, 2, 7, 2);
                identityBadge.ToolTip = null;
                AutomationProperties.SetName(identityBadge, identityTitle);

                modeBadgeText.ClearValue(TextBlock.FontFamilyProperty);
                modeBadgeText.Text = modeTitle;
                modeBadge.HorizontalAlignment = HorizontalAlignment.Left;
                modeBadge.Margin = new Thickness(0);
                modeBadge.Padding = new Thickness(7, 2, 7, 2);
                modeBadge.ToolTip = null;
                AutomationProperties.SetName(modeBadge, modeTitle);
            }
        }

        // Footer actions share the same Button+Icon+Text shape as the
        // nav rows so they read as one pattern.
        ApplyFooterButton(hideBtn, hideBtnIcon, hideBtnLabel, UiStrings.NavHideOverlay(), collapsed);
        ApplyFooterButton(exitBtn, exitBtnIcon, exitBtnLabel, UiStrings.NavExitMitaFen(), collapsed);

        // Lets the startup-entry UI re-sync after the sidebar changes, if a handler has been
        // assigned.
        updateStartupEntryUi?.Invoke();
    }

    /// <summary>Reflows one sidebar footer action between icon + text (the
    /// nav-row shape) and icon-only centered. These two are owned manually
    /// and built outside the desktopNavigation dictionary that the generic
    /// loop in ApplySidebarState reflows.</summary>
    void ApplyFooterButton(Wpf.Ui.Controls.Button? button, TextBlock? icon, TextBlock? label, string key, bool collapsed)
    {
        // If any of the three controls is missing, the footer action is left as it is.
        if (button is null || icon is null || label is null) return;
        var text = Localizer.Translate(key);
        label.Text = text;
        label.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        if (collapsed) {
            icon.Margin = new Thickness(0);
            if (icon.Parent is StackPanel iconRow) {
                iconRow.Margin = new Thickness(0);
                iconRow.HorizontalAlignment = HorizontalAlignment.Center;
            }

            button.ToolTip = text;
            AutomationProperties.SetName(button, text);
        }
        else {
            // The expanded icon gap here is 10, while the nav rows above use 12.
            icon.Margin = new Thickness(0, 0, 10, 0);
            if (icon.Parent is StackPanel iconRow2) {
                iconRow2.Margin = new Thickness(12, 0, 12, 0);
                iconRow2.HorizontalAlignment = HorizontalAlignment.Left;
            }

            button.ToolTip = null;
            AutomationProperties.SetName(button, text);
        }
    }

    /// <summary>
    /// Re-applies the current state with no animation. Because layoutChanged is false, this pass
    /// only refreshes text, tooltips, names and layout from Localizer.
    /// </summary>
    void RefreshSidebarState()
    {
        // navToggleBtn is null until the sidebar controls exist. Without this guard the reflow
        // could run against controls that are not built yet.
        if (navToggleBtn is not null) {
            ApplySidebarState(isSidebarCollapsed);
        }
    }

}
