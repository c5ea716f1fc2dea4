/*
 * Builds the sections of the hub's settings page inside PageBuildState and holds the small
 * handlers those controls call back into. Each Build…Section method appends rows to the given
 * StackPanel2. It reads current values from Owner, Owner.Project or Owner.SharedOptions and hands
 * each row a setter, most of them cached in fields with ??= so one delegate instance is reused on
 * every rebuild. Setters write the value back, turning slider percentages into fractions by
 * dividing by 100, then zero Owner.nextUi, clear the hint cache or reset pose followers. Several
 * sections show their finer controls only when recommended is false. The nested helper classes
 * carry per-build state for those callbacks.
 */
using System;
using System.Linq;
using System.Windows;
using App;
using App.Controls;
using Launcher;
using Panels;
using MitaFen.Core;
using MitaFen.Extensions;
using MitaFen.UpdateCore;
using Widgets;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController {
    private sealed partial class PageBuildState {
        /// <summary>
        /// Lays out a preview on one side and a read-only summary of the active preset on the
        /// other. The summary rows go through a SummaryHolder passed by ref, so every
        /// AddRectangleItem call appends to the same holder.summary panel. Only the last row passes
        /// false as its third argument.
        /// </summary>
        internal void BuildWindowSection(StackPanel2 panel) {
            SummaryHolder holder;
            var content = new StackPanel2();
            content.AddChild(new CustomElement(new Func<HudPainter, double, double>(DelegateCache.Instance.GetControlHeightB), Owner.ShowPresetNameEditor));
            holder.summary = new StackPanel2 { Gap = 10d };
            holder.summary.AddChild(new Heading(UiStrings.aym(), false));
            // Picks one of two labels from Owner.Active.StageMode.
            HubController.AddRectangleItem(UiStrings.aoS(), Owner.Active.StageMode ? UiStrings.aLz() : UiStrings.aLZ(), true, ref holder);
            string windowsLabel = UiStrings.ayN();
            HubController.AddRectangleItem(windowsLabel, $"{Owner.Active.Windows.Count}{UiStrings.ayn()}", true, ref holder);
            // The follow label comes from indexing a three-entry array with (int)Follow, so Follow
            // must convert to 0, 1 or 2 or the indexing throws.
            HubController.AddRectangleItem(UiStrings.akU(), new[] { UiStrings.akr(), UiStrings.akS(), UiStrings.akt() }[(int)Owner.SharedOptions.Follow], true, ref holder);
            string autoHideLabel = UiStrings.ait();
            // When auto-hide is off, the value shows a fixed label. Otherwise it is the seconds
            // value with a suffix, e.g. PresetHideSeconds 30 → "30" followed by the ayd() text.
            string autoHideValue = !Owner.AutoHideEnabled
                ? UiStrings.vs()
                : $"{Owner.PresetHideSeconds}{UiStrings.ayd()}";
            HubController.AddRectangleItem(autoHideLabel, autoHideValue, false, ref holder);
            content.AddChild(new PaddedBox(holder.summary));
            // OnLayout ??= PositionPanel creates the layout delegate on the first build only and
            // reuses it afterwards.
            var preview = new CustomElement(new Func<HudPainter, double, double>(DelegateCache.Instance.GetPanelBodyHeight), OnLayout ??= PositionPanel);
            panel.AddChild(new SplitPane(preview, content, 0.42, 560d));
        }

        /// <summary>
        /// Always gives LayoutPresets a fixed height of 280, whatever height the bounds have; only
        /// their X, Y and width are kept.
        /// </summary>
        internal void PositionPanel(HudPainter painter, Rect bounds) {
            Owner.LayoutPresets(painter, new Rect(bounds.X, bounds.Y, bounds.Width, 280d));
        }

        /// <summary>
        /// The master auto-hide toggle is always shown. The toolbar, delay and dim options are
        /// added only when recommended is false.
        /// </summary>
        internal void BuildAutoHideSection(StackPanel2 panel) {
            AddToggleRow(panel, UiStrings.alO(), Owner.AutoHideEnabled, Owner.ToggleAutoHide, null, true);
            if (!recommended) {
                var delayOptions = new DelayOptionsState();
                delayOptions.Owner = this;
                AddToggleRow(panel, UiStrings.alo(), Owner.Active.AutoHideToolbar, ToolbarAutoHideAction ??= ToggleToolbarAutoHide, null, true);
                // The delay choices are fixed at 5, 10, 30 and 60 seconds. Array.IndexOf gives -1
                // when the current PresetHideSeconds, e.g. 15, is not one of them, and that -1 is
                // passed on as the selected index.
                delayOptions.delays = new[] { 5, 10, 30, 60 };
                HubController.AddOptionList(panel, UiStrings.ayO(),
                    delayOptions.delays.Select(new Func<int, string>(DelegateCache.Instance.FormatSuffix)).ToArray(),
                    Array.IndexOf(delayOptions.delays, Owner.PresetHideSeconds), delayOptions.SetPresetDelay, null, true);
                AddToggleRow(panel, UiStrings.alq(), Owner.Active.DimContentOnGrab, DimContentAction ??= ToggleDimContent, null, true);
            }
        }

        internal void ToggleToolbarAutoHide() {
            Owner.Active.AutoHideToolbar = !Owner.Active.AutoHideToolbar;
            // Zeroes both nextUi and nextAccessories, while ToggleDimContent below zeroes only
            // nextUi.
            Owner.nextUi = Owner.nextAccessories = 0d;
        }

        internal void ToggleDimContent() {
            Owner.Active.DimContentOnGrab = !Owner.Active.DimContentOnGrab;
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// Hands the whole body to Owner.BuildSettingsSections, with HostContext as its context.
        /// </summary>
        internal void BuildCustomContent(StackPanel2 panel) {
            panel.AddChild(Owner.BuildSettingsSections(HostContext));
        }

        /// <summary>
        /// The heading, edge choice and preview-scale slider appear only in stage mode.
        /// Owner.BuildSettingsPage is appended in both modes.
        /// </summary>
        internal void BuildStageSection(StackPanel2 panel) {
            if (Owner.Active.StageMode) {
                panel.AddChild(new Heading(UiStrings.ayo(), false));
                AddChoiceRow(panel, UiStrings.ayP(), UiStrings.We(), HubController.GetStageEdgeName(Owner.StageEdge), null, true);
                // The slider works in percent over 50–200 in steps of 10, so a stored scale of 1.0
                // shows as 100.
                AddSliderRow(panel, UiStrings.ayp(), Owner.Active.StagePreviewScale * 100d, StagePreviewScaleAction ??= ApplyStagePreviewScale, 50d, 200d, 100d, 10d, UiStrings.Kx(), null, false);
            }
            panel.AddChild(Owner.BuildSettingsPage(HostContext));
        }

        /// <summary>
        /// Converts the slider's percent back to a factor, e.g. 150 → 1.5, before handing it to
        /// SetStagePreviewScale.
        /// </summary>
        internal void ApplyStagePreviewScale(double percent) {
            Owner.SetStagePreviewScale(percent / 100d);
        }

        /// <summary>
        /// BodyHolder carries the target panel so that AddPlacementSlider can append to it through
        /// a ref parameter.
        /// </summary>
        internal void BuildFollowSection(StackPanel2 panel) {
            BodyHolder holder;
            holder.Value2 = panel;
            HubController.AddOptionList(holder.Value2, UiStrings.akU(), new[] { UiStrings.akr(), UiStrings.akS(), UiStrings.akt() }, (int)Owner.SharedOptions.Follow, FollowTargetAction ??= SetFollowTarget, null, true);
            AddToggleRow(holder.Value2, LocalizationManager.Lookup(UiStrings.aLY()), Owner.SharedOptions.AdaptivePosition, Owner.ToggleAdaptivePosition, null, true);
            if (!recommended) {
                var binding = new PlacementBinding();
                binding.Builder = this;
                holder.Value2.AddChild(new Heading(UiStrings.ayQ(), false));
                // The offset sliders below edit this one PlacementBinding.Placement value, read
                // once per build from Owner.GetBindingPlacement().
                binding.Placement = Owner.GetBindingPlacement();
                // Distance is shown in percent from 0.5 to 500, which maps to 0.005–5.0 through
                // PlacementBinding.SetDistance.
                AddPlacementSlider(UiStrings.alx(), binding.Placement.Distance * 100d, binding.SetDistance, 0.5, 500d, 100d, UiStrings.Kx(), ref holder);
                // X and Y share a range of -200 to 200 percent, i.e. -2.0 to 2.0 once divided by
                // 100, with 0 as the default.
                AddPlacementSlider(UiStrings.alc(), binding.Placement.X * 100d, binding.SetX, -200d, 200d, 0d, UiStrings.Kx(), ref holder);
                AddPlacementSlider(UiStrings.ald(), binding.Placement.Y * 100d, binding.SetY, -200d, 200d, 0d, UiStrings.Kx(), ref holder);
                // Tilt uses plain degrees from -70 to 70, with no percent scaling.
                AddPlacementSlider(UiStrings.alF(), binding.Placement.Tilt, binding.SetTilt, -70d, 70d, 0d, UiStrings.arR(), ref holder);
                // The reset item's last-but-one argument is true only when PlacementOffsets holds
                // an entry for the current Follow target, the same key ResetPlacementOffsets
                // removes.
                HubController.AddActionItem(holder.Value2, UiStrings.aMC(), PlacementResetAction ??= ResetPlacementOffsets,
                    Owner.SharedOptions.PlacementOffsets.ContainsKey(Owner.SharedOptions.Follow), false);
            }
        }

        /// <summary>
        /// Casts the option index straight to FollowTarget, so index 0, 1 or 2 maps to the matching
        /// enum value, and then applies the change.
        /// </summary>
        internal void SetFollowTarget(int index) {
            Owner.SharedOptions.Follow = (FollowTarget)index;
            Owner.ApplyPlacementChange();
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// Every placement slider uses a step of 5. The setter is wrapped so that each change also
        /// calls Owner.ApplyPlacementChange().
        /// </summary>
        internal void AddPlacementSlider(string label, double value, Action<double> set, double min, double max, double defaultValue, string unit, ref BodyHolder holder) {
            // SliderValueSaver pairs the given setter with ApplyPlacementChange, so the placement
            // is applied after each slider move.
            var saver = new SliderValueSaver();
            saver.Builder = this;
            saver.set = set;
            AddSliderRow(holder.Value2, label, value, saver.InvokeAndRefresh, min, max, defaultValue, 5d, unit, null, true);
        }

        /// <summary>
        /// Removes only the current Follow target's entry from PlacementOffsets, leaving the
        /// entries for other targets in place. Removing a key that is absent leaves the dictionary
        /// unchanged.
        /// </summary>
        internal void ResetPlacementOffsets() {
            Owner.SharedOptions.PlacementOffsets.Remove(Owner.SharedOptions.Follow);
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// The choice row shows one of two labels picked by DesktopTouchMode. The speed slider
        /// appears only when recommended is false.
        /// </summary>
        internal void BuildScrollSection(StackPanel2 panel) {
            AddChoiceRow(panel, UiStrings.akW(), UiStrings.aRw(), Owner.Project.DesktopTouchMode ? UiStrings.akv() : UiStrings.akV(), null, true);
            if (!recommended) {
                // Speed is stored as the raw slider value, 0.5 to 10 in steps of 0.5 with a
                // default of 3; no percent conversion applies.
                AddSliderRow(panel, UiStrings.alf(), Owner.Project.DesktopScrollSpeed, ScrollSpeedAction ??= SetDesktopScrollSpeed, 0.5, 10d, 3d, 0.5, UiStrings.FO(), null, true);
            }
        }

        internal void SetDesktopScrollSpeed(double speed) {
            Owner.Project.DesktopScrollSpeed = speed;
        }

        /// <summary>
        /// Brightness is always shown. Performance, sharpness and simulated HDR appear only when
        /// recommended is false.
        /// </summary>
        internal void BuildCaptureSection(StackPanel2 panel) {
            AddSliderRow(panel, UiStrings.alG(), Owner.Project.CaptureBrightness * 100d, CaptureBrightnessAction ??= SetCaptureBrightness, 25d, 200d, 100d, 5d, UiStrings.Kx(), null, true);
            if (!recommended) {
                // The selected performance index comes from Owner.ResolveProviderSlot with the
                // jV() key, the same key SetCapturePerformance notifies after a change.
                HubController.AddOptionList(panel, UiStrings.ayq(), new[] { UiStrings.ayR(), UiStrings.alZ(), UiStrings.ayr() },
                    Owner.ResolveProviderSlot(UiStrings.jV(), Owner.Project.CapturePerformance),
                    CapturePerformanceAction ??= SetCapturePerformance, UiStrings.ayS(), true);
                // Sharpness is stored as a fraction, so the default slider value 75 corresponds to
                // 0.75.
                AddSliderRow(panel, UiStrings.alh(), Owner.Project.CaptureSharpness * 100d, CaptureSharpnessAction ??= SetCaptureSharpness, 0d, 100d, 75d, 5d, UiStrings.Kx(), null, true);
                HubController.AddOptionList(panel, UiStrings.ays(), new[] { UiStrings.vs(), UiStrings.ayT(), UiStrings.alY() },
                    Owner.Project.SimulatedHdr, SimulatedHdrAction ??= SetSimulatedHdr, UiStrings.ayt(), false);
            }
        }

        /// <summary>
        /// Percent to fraction, e.g. 25 → 0.25 at the bottom of the 25–200 range.
        /// </summary>
        internal void SetCaptureBrightness(double percent) {
            Owner.Project.CaptureBrightness = percent / 100d;
        }

        /// <summary>
        /// Writes the level before calling NotifyProviderSlotChanged, so the notified slot can
        /// already read the new value.
        /// </summary>
        internal void SetCapturePerformance(int level) {
            Owner.Project.CapturePerformance = level;
            Owner.NotifyProviderSlotChanged(UiStrings.jV());
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// Percent to fraction over 0–100, e.g. 75 → 0.75.
        /// </summary>
        internal void SetCaptureSharpness(double percent) {
            Owner.Project.CaptureSharpness = percent / 100d;
        }

        internal void SetSimulatedHdr(int level) {
            Owner.Project.SimulatedHdr = level;
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// The font-scale slider is the same one BuildFontScaleSection adds: 80–125 percent, stored
        /// through Owner.SetInterfaceFontScalePercent.
        /// </summary>
        internal void BuildInterfaceSection(StackPanel2 panel) {
            AddSliderRow(panel, UiStrings.akQ(), Owner.Project.InterfaceFontScale * 100d, Owner.SetInterfaceFontScalePercent, 80d, 125d, 100d, 5d, UiStrings.Kx(), null, true);
            AddToggleRow(panel, UiStrings.akL(), Owner.ReducedMotion, ReduceMotionAction ??= ToggleReduceMotion, null, true);
            AddToggleRow(panel, UiStrings.Xw(), Owner.Project.KeyboardAutoPopup, KeyboardPopupAction ??= ToggleKeyboardAutoPopup, null, true);
            // Any RightHand value other than false selects index 1, and SetRightHandMode maps
            // index 1 back to true.
            HubController.AddOptionList(panel, UiStrings.aks(), new[] { UiStrings.akr(), UiStrings.akS() },
                Owner.Project.Wrist.RightHand != false ? 1 : 0, WristHandAction ??= SetRightHandMode, null, true);
        }

        /// <summary>
        /// Flips the effective Owner.ReducedMotion value rather than Project.ReduceMotion, then
        /// notifies the jU() slot.
        /// </summary>
        internal void ToggleReduceMotion() {
            Owner.Project.ReduceMotion = !Owner.ReducedMotion;
            Owner.NotifyProviderSlotChanged(UiStrings.jU());
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// When KeyboardAutoHide has no value yet, it is first set to the current popup value,
        /// before the popup flag flips. E.g. with KeyboardAutoHide null and popup true,
        /// KeyboardAutoHide becomes true and the popup becomes false.
        /// </summary>
        internal void ToggleKeyboardAutoPopup() {
            var project = Owner.Project;
            project.KeyboardAutoHide ??= Owner.Project.KeyboardAutoPopup;
            Owner.Project.KeyboardAutoPopup = !Owner.Project.KeyboardAutoPopup;
            // autoKeyboard.Refresh() runs after the flag is written, so it sees the new popup
            // state.
            Owner.autoKeyboard.Refresh();
            Owner.nextUi = 0d;
        }

        internal void SetRightHandMode(int index) {
            Owner.SetWristHand(index == 1);
        }

        /// <summary>
        /// The keyboard layout list takes Owner's setter directly; no cached delegate is needed.
        /// </summary>
        internal void BuildVoiceSection(StackPanel2 panel) {
            HubController.AddOptionList(panel, UiStrings.XV(), new[] { UiStrings.XT(), UiStrings.Xt(), UiStrings.XU() }, Owner.KeyboardLayout, Owner.SetKeyboardLayout, null, true);
            AddToggleRow(panel, UiStrings.aMH(), Owner.Project.ShowVoiceInputButton, VoiceInputAction ??= ToggleVoiceInputButton, null, true);
        }

        internal void ToggleVoiceInputButton() {
            Owner.Project.ShowVoiceInputButton = !Owner.Project.ShowVoiceInputButton;
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// The auto-hide toggle shows its extra text only while auto-hide is off. The seconds
        /// slider exists only while it is on, and that slider carries the same text.
        /// </summary>
        internal void BuildKeyboardSection(StackPanel2 panel) {
            AddToggleRow(panel, UiStrings.Xw(), Owner.Project.KeyboardAutoPopup, KeyboardAutoPopupAction ??= ToggleKeyboardPopupDefault, null, true);
            AddToggleRow(panel, UiStrings.aMD(), Owner.Project.KeyboardAutoHideEnabled, KeyboardAutoHideAction ??= ToggleKeyboardAutoHide,
                Owner.Project.KeyboardAutoHideEnabled ? null : UiStrings.ayU(), true);
            if (Owner.Project.KeyboardAutoHideEnabled) {
                // The slider runs from 5 to ModifierDoubleTapMs in steps of 5, with a default of
                // 30.
                AddSliderRow(panel, UiStrings.aME(), Owner.Project.KeyboardHideSeconds, KeyboardHideSecondsAction ??= SetKeyboardHideSeconds,
                    5d, ModifierDoubleTapMs, 30d, 5d, UiStrings.ayu(), UiStrings.ayU(), true);
            }
        }

        /// <summary>
        /// Same steps in the same order as ToggleKeyboardAutoPopup: fill KeyboardAutoHide from the
        /// popup value if it is unset, flip the popup, refresh autoKeyboard.
        /// </summary>
        internal void ToggleKeyboardPopupDefault() {
            var project = Owner.Project;
            project.KeyboardAutoHide ??= Owner.Project.KeyboardAutoPopup;
            Owner.Project.KeyboardAutoPopup = !Owner.Project.KeyboardAutoPopup;
            Owner.autoKeyboard.Refresh();
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// Writes the inverse of the effective KeyboardAutoHideEnabled value into KeyboardAutoHide,
        /// so an unset value also becomes a definite one. It then marks keyboard activity at the
        /// current frame time.
        /// </summary>
        internal void ToggleKeyboardAutoHide() {
            Owner.Project.KeyboardAutoHide = !Owner.Project.KeyboardAutoHideEnabled;
            Owner.keyboardIdle.MarkActivity(Owner.FrameTime);
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// The cast to int drops any fraction; with a step of 5 the slider values are already whole
        /// numbers. Activity is marked at the current frame time, as in ToggleKeyboardAutoHide.
        /// </summary>
        internal void SetKeyboardHideSeconds(double seconds) {
            Owner.Project.KeyboardHideSeconds = (int)seconds;
            Owner.keyboardIdle.MarkActivity(Owner.FrameTime);
        }

        internal void ToggleWristFollowView() {
            Owner.Project.WristFollowView = !Owner.Project.WristFollowView;
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// The clock format setters zero nextProjection as well as nextUi.
        /// </summary>
        internal void ToggleClock12Hour() {
            Owner.Project.Clock12Hour = !Owner.Project.Clock12Hour;
            Owner.nextProjection = Owner.nextUi = 0d;
        }

        internal void SetClockDateFormat(int format) {
            Owner.Project.ClockDateFormat = format;
            Owner.nextProjection = Owner.nextUi = 0d;
        }

        internal void BuildClockSection(StackPanel2 panel) {
            panel.AddChild(Owner.BuildActionMenu(UiStrings.WristWindow()));
        }

        internal void BuildWristSection(StackPanel2 panel) {
            // Shows the wrist panel count as text, then the page content from
            // Owner.WristPageContent, then the media toggle.
            AddChoiceRow(panel, LocalizationManager.Lookup(UiStrings.ayV()), UiStrings.aRv(), Owner.WristPanelCount.ToString(), LocalizationManager.Lookup(UiStrings.ayv()), true);
            panel.AddChild(Owner.WristPageContent(HostContext));
            AddToggleRow(panel, UiStrings.alL(), Owner.Project.WristMediaEnabled, WristMediaAction ??= ToggleWristMedia, UiStrings.ayW(), true);
        }

        internal void ToggleWristMedia() {
            Owner.Project.WristMediaEnabled = !Owner.Project.WristMediaEnabled;
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// Adds one choice row for each of the three metric slots. The row id is the aRW() prefix
        /// plus the index, and Project.WristMetrics must hold at least three entries. Only the last
        /// row, index 2, gets extra text.
        /// </summary>
        internal void BuildWristMetricsSection(StackPanel2 panel) {
            for (var index = 0; index < 3; index++) {
                AddChoiceRow(panel, new[] { UiStrings.alD(), UiStrings.all(), UiStrings.alM() }[index],
                    UiStrings.aRW() + index.ToString(), HubController.MetricTitle(Owner.Project.WristMetrics[index]),
                    index == 2 ? UiStrings.ayw() : null, true);
            }
        }

        internal void BuildWristVisibilitySection(StackPanel2 panel) {
            // Three visibility levels, 0–2, stored as the raw index by SetWristVisibilityLevel.
            HubController.AddOptionList(panel, UiStrings.ayX(), new[] { UiStrings.aMA(), UiStrings.alt(), UiStrings.aMa() },
                Owner.Project.WristVisibilityLevel, WristVisibilityAction ??= SetWristVisibilityLevel, UiStrings.ayx(), true);
        }

        internal void SetWristVisibilityLevel(int level) {
            Owner.Project.WristVisibilityLevel = level;
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// Index 1 means right hand, as in SetRightHandMode.
        /// </summary>
        internal void SetHandednessFromIndex(int index) {
            Owner.SetWristHand(index == 1);
        }

        internal void BuildOperationHintsSection(StackPanel2 panel) {
            AddToggleRow(panel, UiStrings.aMK(), Owner.Project.ShowOperationHints, OperationHintsAction ??= ToggleOperationHints, UiStrings.ayY(), true);
        }

        /// <summary>
        /// The hint setters call ClearHintCache instead of zeroing nextUi.
        /// </summary>
        internal void ToggleOperationHints() {
            Owner.Project.ShowOperationHints = !Owner.Project.ShowOperationHints;
            Owner.ClearHintCache();
        }

        internal void BuildOperationHintScaleSection(StackPanel2 panel) {
            // The scale is shown as a percent over 40–150, with a default of 70 (0.7 once divided
            // by 100).
            AddSliderRow(panel, UiStrings.alg(), Owner.OperationHintScale * 100f, OperationHintScaleAction ??= SetOperationHintScale, 40d, 150d, 70d, 5d, UiStrings.Kx(), null, true);
        }

        internal void SetOperationHintScale(double percent) {
            Owner.Project.OperationHintScale = percent / 100d;
            Owner.ClearHintCache();
        }

        /// <summary>
        /// The toggle's text starts with Owner.notificationPermissionMessage when that string is
        /// non-empty, otherwise with the looked-up ayy() text. The separator and the ayZ() text
        /// always follow it.
        /// </summary>
        internal void BuildNotificationsSection(StackPanel2 panel) {
            AddToggleRow(panel, UiStrings.aMp(), Owner.Project.SystemNotificationsEnabled, NotificationsAction ??= ToggleSystemNotifications,
                string.Concat(
                    Owner.notificationPermissionMessage.Length > 0 ? Owner.notificationPermissionMessage : LocalizationManager.Lookup(UiStrings.ayy()),
                    UiStrings.fN(),
                    LocalizationManager.Lookup(UiStrings.ayZ())), true);
            // The slider shows NoticeDuration divided by 1000, e.g. 10000 → 10, over a range of
            // 3–60 seconds. The setter stores the slider value unchanged as
            // NotificationDurationSeconds.
            AddSliderRow(panel, LocalizationManager.Lookup(UiStrings.ayz()), Owner.NoticeDuration / 1000d, NoticeDurationAction ??= SetNotificationDuration, 3d, 60d, 10d, 1d, UiStrings.ayu(), null, true);
        }

        internal void ToggleSystemNotifications() {
            // Only disabling writes the flag here. Enabling is handed to
            // Owner.RequestNotificationPermission(), and this method does not set the flag itself.
            if (Owner.Project.SystemNotificationsEnabled) {
                Owner.Project.SystemNotificationsEnabled = false;
                Owner.nextUi = 0d;
                return;
            }
            Owner.RequestNotificationPermission();
        }

        internal void SetNotificationDuration(double seconds) {
            Owner.Project.NotificationDurationSeconds = seconds;
        }

        /// <summary>
        /// The hover delay is in milliseconds, 100–2000 in steps of 50. Transparency and vertical
        /// angle are passed through ClampFinite with the same range and default their sliders use.
        /// </summary>
        internal void BuildHintSection(StackPanel2 panel) {
            AddSliderRow(panel, UiStrings.aMF(), Owner.HintHoverDelay, HintHoverDelayAction ??= SetHintHoverDelay, 100d, 2000d, 550d, 50d, UiStrings.aZA(), null, true);
            AddSliderRow(panel, UiStrings.aMM(), HubController.ClampFinite(Owner.Project.HintBackgroundTransparency, 0d, 90d, 15d),
                HintTransparencyAction ??= SetHintTransparency, 0d, 90d, 15d, 5d, UiStrings.Kx(), null, true);
            // Distance is shown in percent, 30–150, and SetHintDistance stores it divided by 100.
            AddSliderRow(panel, UiStrings.alH(), Owner.OperationHintDistance * 100f, HintDistanceAction ??= SetHintDistance, 30d, 150d, 50d, 5d, UiStrings.aZa(), null, true);
            // The vertical slider's default of -15.5 is not a multiple of its step of 2 from -35.
            AddSliderRow(panel, UiStrings.alE(), HubController.ClampFinite(Owner.Project.HintVerticalDegrees, -35d, 10d, -15.5),
                HintVerticalAction ??= SetHintVerticalDegrees, -35d, 10d, -15.5, 2d, UiStrings.arR(), null, false);
            HubController.AddActionItem(panel, UiStrings.aMi(), Owner.ResetOperationHints, true, false);
        }

        internal void SetHintHoverDelay(double milliseconds) {
            Owner.Project.HintHoverDelayMs = milliseconds;
            Owner.ClearHintCache();
        }

        internal void SetHintTransparency(double transparency) {
            Owner.Project.HintBackgroundTransparency = transparency;
            Owner.ClearHintCache();
        }

        internal void SetHintDistance(double percent) {
            Owner.Project.OperationHintDistance = percent / 100d;
            Owner.ClearHintCache();
        }

        /// <summary>
        /// Instead of clearing the hint cache, this resets the hint, tooltip and notice pose
        /// followers after storing the angle.
        /// </summary>
        internal void SetHintVerticalDegrees(double degrees) {
            Owner.Project.HintVerticalDegrees = degrees;
            Owner.hintPoseFollower.Reset();
            Owner.tooltipPoseFollower.Reset();
            Owner.noticeFollower.Reset();
        }

        internal void BuildElementSection(StackPanel2 panel) {
            panel.AddChild(Owner.BuildHintPanel(HostContext, 1));
        }

        /// <summary>
        /// The language row displays LocalizationManager.CurrentLabel, and the error-report action
        /// is added after it.
        /// </summary>
        internal void BuildAdvancedSection(StackPanel2 panel) {
            AddChoiceRow(panel, LocalizationManager.Lookup(UiStrings.aki()), UiStrings.ch(), LocalizationManager.CurrentLabel, null, false);
            HubController.AddActionItem(panel, LocalizationManager.Lookup(UiStrings.aZB()), Owner.ReportWorkspaceErrors, true, true);
        }

        internal void BuildFontScaleSection(StackPanel2 panel) {
            AddSliderRow(panel, UiStrings.akQ(), Owner.Project.InterfaceFontScale * 100d, Owner.SetInterfaceFontScalePercent, 80d, 125d, 100d, 5d, UiStrings.Kx(), null, true);
        }

        /// <summary>
        /// Shares the motion toggle's label and effect with BuildInterfaceSection but caches its
        /// delegate in a separate field.
        /// </summary>
        internal void BuildBackgroundSection(StackPanel2 panel) {
            AddToggleRow(panel, UiStrings.akL(), Owner.ReducedMotion, InterfaceMotionAction ??= ToggleMotionReduction, null, true);
            AddSliderRow(panel, UiStrings.aMj(), HubController.ClampFinite(Owner.Project.InterfaceBackgroundTransparency, 0d, 90d, 15d),
                InterfaceTransparencyAction ??= SetInterfaceTransparency, 0d, 90d, 15d, 5d, UiStrings.Kx(), null, true);
            // Settings transparency is read without ClampFinite, unlike the interface transparency
            // above it, and defaults to 10 rather than 15.
            AddSliderRow(panel, UiStrings.als(), Owner.Project.SettingsBackgroundTransparency,
                SettingsTransparencyAction ??= SetSettingsTransparency, 0d, 90d, 10d, 5d, UiStrings.Kx(), null, false);
        }

        /// <summary>
        /// Same steps as ToggleReduceMotion: flip the effective value and notify the jU() slot.
        /// </summary>
        internal void ToggleMotionReduction() {
            Owner.Project.ReduceMotion = !Owner.ReducedMotion;
            Owner.NotifyProviderSlotChanged(UiStrings.jU());
            Owner.nextUi = 0d;
        }

        internal void SetInterfaceTransparency(double transparency) {
            Owner.Project.InterfaceBackgroundTransparency = transparency;
            Owner.ClearHintCache();
        }

        internal void SetSettingsTransparency(double transparency) {
            Owner.Project.SettingsBackgroundTransparency = transparency;
            Owner.ClearHintCache();
        }

        /// <summary>
        /// Each list stores its selected index directly, 0–3, through its setter. The two lists use
        /// different label sets.
        /// </summary>
        internal void BuildStabilizationSection(StackPanel2 panel) {
            HubController.AddOptionList(panel, UiStrings.alm(), new[] { UiStrings.alT(), UiStrings.alt(), UiStrings.alU(), UiStrings.alu() },
                Owner.Project.PointerStabilizationLevel, PointerStabilizationAction ??= SetPointerStabilization, null, true);
            HubController.AddOptionList(panel, UiStrings.alN(), new[] { UiStrings.vs(), UiStrings.alT(), UiStrings.alt(), UiStrings.alU() },
                Owner.Project.GrabStabilizationLevel, GrabStabilizationAction ??= SetGrabStabilization, null, true);
            AddToggleRow(panel, UiStrings.aMc(), Owner.Project.HapticFeedback, HapticAction ??= ToggleHapticFeedback, null, false);
        }

        internal void SetPointerStabilization(int level) {
            Owner.Project.PointerStabilizationLevel = level;
            Owner.nextUi = 0d;
        }

        internal void SetGrabStabilization(int level) {
            Owner.Project.GrabStabilizationLevel = level;
            Owner.nextUi = 0d;
        }

        internal void ToggleHapticFeedback() {
            Owner.Project.HapticFeedback = !Owner.Project.HapticFeedback;
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// Adds a single action item that starts the backup configuration.
        /// </summary>
        internal void BuildSteamVrSection(StackPanel2 panel) {
            panel.AddChild(new LabeledField(UiStrings.aZb(),
                new ActionGrid(new[] { new ActionItem(UiStrings.dU(), Owner.StartBackupConfiguration, false, true, false, UiStrings.Bx()) }, int.MaxValue, true),
                true, 440d, 0.45, false, UiStrings.aZC()));
        }

        /// <summary>
        /// Fills an ExtensionSettingsClosure with the launch mode and the label and description
        /// that depend on it. The closure's methods then draw the mode label and build the folded
        /// extension settings.
        /// </summary>
        internal void BuildExtensionsSection(StackPanel2 panel) {
            var extension = new ExtensionSettingsClosure();
            extension.Owner = this;
            extension.isCompat = ProcessLaunchMode.Compatibility;
            extension.currentModeName = extension.isCompat ? UiStrings.EC() : UiStrings.Eb();
            string description = extension.isCompat ? UiStrings.aZD() : UiStrings.aZc();
            panel.AddChild(new LabeledField(UiStrings.aZd(),
                new CustomElement(new Func<HudPainter, double, double>(DelegateCache.Instance.GetControlHeightC), extension.DrawModeLabel),
                true, 440d, 0.45, false, description));
            HubController.AddActionItem(panel, UiStrings.aZE(), SteamVrAction ??= ApplyVrTargetCompatibility, true, true);
            // Finds the first package in the snapshot that matches DelegateCache's HasStatusIdB
            // predicate; it is null when none matches.
            extension.steamvrPackage = Owner.extensionSnapshot.Management.Packages
                .FirstOrDefault(new Func<ExtensionStatus, bool>(DelegateCache.Instance.HasStatusIdB));
            var packageActive = false;
            if (extension.steamvrPackage is not null) {
                var state = extension.steamvrPackage.State;
                // The package counts as active only when its State equals one of two specific
                // strings.
                packageActive = state == UiStrings.jm() || state == UiStrings.gz();
            }
            // The activate item needs both an active package and a matching instance; if either is
            // missing, no item is added.
            if (packageActive) {
                extension.steamvrInstance = Owner.extensionSnapshot.Management.Instances
                    .FirstOrDefault(new Func<ExtensionInstance, bool>(extension.MatchesSteamVrInstance));
                if (extension.steamvrInstance is not null) {
                    HubController.AddActionItem(panel, UiStrings.aZe(), extension.ActivateSteamVr, true, true);
                }
            }
            AddFoldedSection(panel, UiStrings.aZF(), extension.BuildExtensionSettings);
        }

        /// <summary>
        /// Passes the stored vrTargetCompatibility flag to SetSteamVrAutoStart.
        /// </summary>
        internal void ApplyVrTargetCompatibility() {
            Owner.SetSteamVrAutoStart(Owner.vrTargetCompatibility);
        }

        /// <summary>
        /// Index 1 sets the flag to true; any other index sets it to false.
        /// </summary>
        internal void SetVrTargetCompatibility(int index) {
            Owner.vrTargetCompatibility = index == 1;
            Owner.nextUi = 0d;
        }

        /// <summary>
        /// The button's label switches between two texts on Owner.resetDefaultsPending, which is
        /// also passed as the item's third argument.
        /// </summary>
        internal void BuildResetSection(StackPanel2 panel) {
            panel.AddChild(new LabeledField(UiStrings.vw(),
                new ActionGrid(new[] {
                    new ActionItem(Owner.resetDefaultsPending ? UiStrings.vX() : UiStrings.vw(), Owner.ResetDefaults,
                        Owner.resetDefaultsPending, true, false, UiStrings.Bx())
                }, int.MaxValue, true),
                true, 440d, 0.45, false, UiStrings.aZf()));
        }
    }

    /// <summary>
    /// Adapts a body panel for a custom element: one method reports its size and the other arranges
    /// it.
    /// </summary>
    private sealed class BodyLayoutAdapter {
        public StackPanel2 body;
        public PageBuildState Owner;

        /// <summary>
        /// Returns the body's size for the given width; despite the name, no scale is computed
        /// here.
        /// </summary>
        internal double ScaleAt(HudPainter painter, double width) {
            return body.GetSize(painter, width);
        }

        /// <summary>
        /// Records whether these bounds overlap settingsContentViewport before arranging the body
        /// into them.
        /// </summary>
        internal void UpdateSettingsVisibility(HudPainter painter, Rect bounds) {
            Owner.Owner.settingsPositionVisible = bounds.IntersectsWith(Owner.Owner.settingsContentViewport);
            body.ArrangeItem(painter, bounds);
        }
    }

    /// <summary>
    /// Holds the placement read during BuildFollowSection and converts each slider value before
    /// writing it in. Distance, X and Y arrive as percents and are divided by 100; tilt arrives in
    /// degrees.
    /// </summary>
    private sealed class PlacementBinding {
        public BindingPlacement Placement;
        public PageBuildState Builder;

        internal void SetDistance(double percent) {
            Placement.Distance = percent / 100d;
        }

        internal void SetX(double percent) {
            // E.g. a slider value of -150 stores X = -1.5.
            Placement.X = percent / 100d;
        }

        internal void SetY(double percent) {
            Placement.Y = percent / 100d;
        }

        internal void SetTilt(double degrees) {
            Placement.Tilt = degrees;
        }
    }

    /// <summary>
    /// Runs the wrapped setter first, then calls Owner.ApplyPlacementChange(), so it always sees the
    /// new value.
    /// </summary>
    private sealed class SliderValueSaver {
        /// <summary>
        /// The setter to wrap, e.g. one of PlacementBinding's converters.
        /// </summary>
        public Action<double> set;
        public PageBuildState Builder;

        internal void InvokeAndRefresh(double value) {
            set(value);
            Builder.Owner.ApplyPlacementChange();
        }
    }

    private sealed partial class LayoutChangeChecker {
        public HandWristLayoutPreferences handLayout;
        public WristPreferences ordinaryWrist;
        public PageBuildState Builder;
        public Action<int> FlatWristChanged;
        public Action<double> ScaleAction;
        public Action ResetAction;

        /// <summary>
        /// Compares by reference only, so it returns true only while both the current hand layout
        /// and Project.Wrist are the very instances captured. A replaced object counts as changed
        /// even if its contents are equal.
        /// </summary>
        internal bool IsUnchanged() {
            return ReferenceEquals(handLayout, Builder.Owner.CurrentHandWristLayout)
                && ReferenceEquals(ordinaryWrist, Builder.Owner.Project.Wrist);
        }
    }
}
