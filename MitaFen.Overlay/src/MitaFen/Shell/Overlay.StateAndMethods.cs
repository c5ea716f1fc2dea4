/*
 * Maps controller buttons to extension actions, builds the binding options and hint panels, drives
 * desktop hover and double-click handling, and derives presentation settings from clamped project
 * preferences. Binding state is versioned by controllerBindingRevision, the active workspace and
 * extensionSnapshot.StructureRevision, and ApplyToOwners captures all three so menu callbacks
 * built before a change do nothing afterwards. GetInputActionRegistry caches the built mapping
 * list and feeds both BuildOptions and AddBindingGrid. BuildBindingKey and BuildChordKey produce
 * the option keys that BuildOptions parses back. CaptureDesktopClick records a first click that
 * ApplyDoubleClick, called from UpdateHover, later reads. RenderDialog calls MeasureDialog itself,
 * so a dialog shown through ShowDialog is measured before it is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using Launcher;
using Localization;
using Panels;
using Valve.VR;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Widgets;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// Handles only extension bindings; a binding with a null ExtensionId returns without doing
    /// anything. The extension and its action are looked up by ordinal id in the current snapshot,
    /// and each check below silently drops the request.
    /// </summary>
    internal void TriggerBinding(ControllerBinding controllerBinding)
    {
        ControllerBinding request = controllerBinding;
        if (request.ExtensionId != null)
        {
            ExtensionLive? live = extensionSnapshot.Live.FirstOrDefault(candidate => string.Equals(candidate.Package.Manifest.Id, request.ExtensionId, StringComparison.Ordinal));
            ActionContribution? action = live?.Package.Manifest.Contributes.Actions.FirstOrDefault(contribution => string.Equals(contribution.Id, request.ActionId, StringComparison.Ordinal));
            // Covers an extension that is no longer live, an action it no longer contributes, or
            // an invocation CanInvokeAction refuses for this instance.
            if (live == null || action == null || !CanInvokeAction(live, request.ActionId, request.InstanceId))
            {
                return;
            }
            // An instance-targeted action also needs its instance to still exist in the management
            // snapshot, because a saved binding can outlive the instance it names.
            if (action.Target == ContributionTarget.Instance && !extensionSnapshot.Management.Instances.Any(existing => existing.Id == request.InstanceId))
            {
                return;
            }
            // Only actions whose manifest sets InputBinding may be triggered from a controller.
            if (!action.InputBinding)
            {
                return;
            }

            // Input actions take no arguments, so ExtensionJson.Empty is passed, tagged as an
            // Input invocation from the active workspace.
            InvokeExtension(live, request.ActionId, request.InstanceId, ExtensionJson.Empty, ExtensionInvocationSource.Input, Active.Id, null, null);
        }
    }

    /// <summary>
    /// Rebuilds the registry only when the structure revision, the active workspace id or the
    /// localization revision differs from the stored key. For example, a language change bumps
    /// Revision and rebuilds the labels, while repeated calls in one frame reuse the cached array.
    /// </summary>
    private ControllerInputMapping[] GetInputActionRegistry()
    {
        (long, Guid, int) key = (extensionSnapshot.StructureRevision, Active.Id, LocalizationManager.Current.Revision);
        (long, Guid, int) previous = inputActionRegistryKey;
        (long, Guid, int) current = key;
        if (previous.Item1 != current.Item1 || previous.Item2 != current.Item2 || previous.Item3 != current.Item3)
        {
            inputActionRegistry = ExtensionBindingBuilder.BuildBindings(extensionSnapshot, ExtensionLanguage);
            inputActionRegistryKey = key;
        }
        return inputActionRegistry;
    }

    // Profile equality includes extension instance identity.
    private static bool AreBindingsEqual(ControllerBinding left, ControllerBinding right) => left.ActionId == right.ActionId && left.ExtensionId == right.ExtensionId && left.InstanceId == right.InstanceId;

    /// <summary>
    /// BuildOptions reverses this key by stripping the UiStrings.ajG() prefix and splitting the
    /// rest on '-' into hand, button value and gesture value, so the two must stay in step.
    /// </summary>
    private static string BuildBindingKey(int hand, ControllerButton button, ControllerGesture gesture) => $"{UiStrings.ajG()}{hand}{UiStrings.YJ()}{(int)button}{UiStrings.YJ()}{(int)gesture}";

    /// <summary>
    /// BuildOptions tests for the UiStrings.ajg() prefix before it tries to parse a slot key, so
    /// chord keys never reach the three-part parsing.
    /// </summary>
    private static string BuildChordKey(int hand) => $"{UiStrings.ajg()}{hand}";

    private static string SummonBindingLabel => LocalizationManager.Lookup(UiStrings.ajH());

    // Runs the action only while the workspace, bindings and extensions are unchanged.
    private Action ApplyToOwners(Action action)
    {
        Workspace workspace = Active;
        long revision = controllerBindingRevision;
        long structure = extensionSnapshot.StructureRevision;
        // A menu built before SaveBinding, a workspace switch or an extension reload would
        // otherwise apply its choice to bindings that have since changed. The closure quietly does
        // nothing instead.
        return () =>
        {
            if (ReferenceEquals(Active, workspace) && controllerBindingRevision == revision && extensionSnapshot.StructureRevision == structure)
            {
                action();
            }
        };
    }

    /// <summary>
    /// Replaces whatever occupies the same hand, button and gesture slot and appends the new
    /// binding. The whole list is checked before anything is mutated, so a check that fails leaves
    /// the workspace as it was.
    /// </summary>
    private void SaveBinding(ControllerBinding newBinding)
    {
        int slotHand = newBinding.Hand;
        ControllerButton slotButton = newBinding.Button;
        ControllerGesture slotGesture = newBinding.Gesture;
        List<ControllerBinding> bindings = Active.ControllerBindings.Where(existing => existing.Hand != slotHand || existing.Button != slotButton || existing.Gesture != slotGesture).Append(newBinding).ToList();
        ControllerBindingDefaults.Validate(bindings);

        if (newBinding.ExtensionId != null)
        {
            // Single requires exactly one live package with this id. A binding for an absent or
            // duplicated extension therefore fails here rather than being saved.
            ExtensionLive liveExtension = extensionSnapshot.Live.Single(entry => string.Equals(entry.Package.Manifest.Id, newBinding.ExtensionId, StringComparison.Ordinal));
            if (!liveExtension.Package.Manifest.Contributes.Actions.Any(contribution => string.Equals(contribution.Id, newBinding.ActionId, StringComparison.Ordinal)))
            {
                // An action the extension no longer contributes is dropped without saving
                // anything.
                return;
            }

            // Input invocations always pass empty arguments, so the action must accept
            // ExtensionJson.Empty.
            liveExtension.Package.ValidateArguments(newBinding.ActionId, ExtensionJson.Empty);
        }

        ResetWorkspace();
        Active.ControllerBindings = bindings;
        // Bumping the revision invalidates every closure made by ApplyToOwners before this save.
        controllerBindingRevision++;
        bindingAwaitNeutral = true;
        ClearLayoutCaches();
        nextUi = 0;
        TrySaveProject();
    }

    /// <summary>
    /// Fills options for one of three key shapes: the UiStrings.ajh() two-hand summon toggle, a
    /// chord key for one hand, or a slot key. Any key that fails to parse adds nothing.
    /// </summary>
    private void BuildOptions(string optionKey, List<(string Value, bool Current, Action Action)> options)
    {
        // Syncs first so twoHandSummonEnabled and the per-hand summon modes reflect the project
        // before they are read.
        SyncSummonProjectState();
        if (optionKey == UiStrings.ajh())
        {
            options.Add((LocalizationManager.Lookup(UiStrings.ajI()), !twoHandSummonEnabled, ApplyToOwners(new Action(() => SetTwoHandSummonEnabled(false)))));
            options.Add((SummonBindingLabel, twoHandSummonEnabled, ApplyToOwners(new Action(() => SetTwoHandSummonEnabled(true)))));
            return;
        }
        if (optionKey.StartsWith(UiStrings.ajg(), StringComparison.Ordinal))
        {
            bool chordSummon;
            if (!int.TryParse(optionKey.Substring(UiStrings.ajg().Length), out int chordHand) || chordHand is < 0 or > 1)
            {
                return;
            }
            // Hand summon mode 1 is the chord summon; slot-level summon on grip double-press uses
            // mode 2.
            chordSummon = GetHandSummonMode(chordHand) == 1;
            options.Add((LocalizationManager.Lookup(UiStrings.ajI()), !chordSummon, ApplyToOwners(new Action(() => SetHandSummonMode(chordHand, 0)))));
            options.Add((SummonBindingLabel, chordSummon, ApplyToOwners(new Action(() => SetHandSummonMode(chordHand, 1)))));
            return;
        }

        string[] parts = optionKey[UiStrings.ajG().Length..].Split('-');
        // For slot parts ["1","2","0"] this yields hand 1, button value 2 and gesture value 0. A
        // hand outside 0–1 or an undefined enum value stops here.
        if (parts.Length != 3 || !int.TryParse(parts[0], out int hand) || hand is < 0 or > 1 || !int.TryParse(parts[1], out int buttonValue) || !Enum.IsDefined((ControllerButton)buttonValue) || !int.TryParse(parts[2], out int gestureValue) || !Enum.IsDefined((ControllerGesture)gestureValue))
        {
            return;
        }

        ControllerBinding currentBinding = GetControllerBinding(hand, (ControllerButton)buttonValue, (ControllerGesture)gestureValue);
        bool gripDoublePress = buttonValue == (int)ControllerButton.Grip && gestureValue == (int)ControllerGesture.DoublePress;
        // Summon counts as current only in mode 2 when the slot holds no action; an assigned
        // action wins over summon.
        bool summonCurrent = gripDoublePress && GetHandSummonMode(hand) == 2 && currentBinding.ActionId.Length == 0;
        // Passes null as the binding for the UiStrings.ajI() choice. That choice is marked current
        // only when the slot is empty and summon is not shown for it.
        options.Add((LocalizationManager.Lookup(UiStrings.ajI()), currentBinding.ActionId.Length == 0 && !summonCurrent, ApplyToOwners(new Action(() => SolicitActionAssignment(hand, (ControllerButton)buttonValue, (ControllerGesture)gestureValue, null)))));
        if (gripDoublePress)
        {
            options.Add((SummonBindingLabel, summonCurrent, ApplyToOwners(new Action(() => SetHandSummonMode(hand, 2)))));
        }

        foreach (ControllerInputMapping mapping in GetInputActionRegistry())
        {
            // For any gesture other than value 0, only built-in actions (no ExtensionId) whose
            // ActionId starts with the UiStrings.ajF() prefix are offered. For example, an
            // extension mapping is skipped on a double-press slot.
            if (gestureValue != 0 && !(mapping.Binding.ExtensionId == null && mapping.Binding.ActionId.StartsWith(UiStrings.ajF(), StringComparison.Ordinal)))
            {
                continue;
            }

            // The registry binding carries its own slot, so it is moved to this slot before being
            // offered or compared.
            ControllerBinding retargeted = mapping.Binding with { Hand = hand, Button = (ControllerButton)buttonValue, Gesture = (ControllerGesture)gestureValue };
            options.Add((mapping.Label, AreBindingsEqual(currentBinding, retargeted), ApplyToOwners(new Action(() => SolicitActionAssignment(hand, (ControllerButton)buttonValue, (ControllerGesture)gestureValue, retargeted)))));
        }
    }

    /// <summary>
    /// Adds a one-item action grid whose item runs ResetControllerBindings through ApplyToOwners,
    /// so a stale panel cannot reset the bindings.
    /// </summary>
    private void AddCloseButton(StackPanel2 panel) => panel.AddChild(new ActionGrid(new SingleItemList<ActionItem>(new ActionItem(LocalizationManager.Lookup(UiStrings.aji()), ApplyToOwners(new Action(ResetControllerBindings)), false, true, true, UiStrings.Bx())), int.MaxValue, true));

    // Value cell shown beside a setting label.
    private static CustomElement ValueCell(string? value, string? hintKey) =>
        new CustomElement(static (painter, width) => painter.Metrics.ControlHeight, (painter, rect) =>
        {
            // A null value leaves an empty cell of control height; the title row in BuildHintPanel
            // uses this.
            if (value != null)
            {
                painter.DrawSingleLineText(value, rect, 16, hintKey, false);
            }
        });

    /// <summary>
    /// Adds one row per button and gesture. Label lookup indexes the name arrays by enum value, so
    /// button values must stay within 0–6 and gesture values within 0–2.
    /// </summary>
    private void AddBindingGrid(StackPanel2 panel, int hand, ControllerInputMapping[] mappings)
    {
        string[] buttonNames = [UiStrings.Kg(), UiStrings.KG(), UiStrings.LM(), UiStrings.od(), UiStrings.KI(), UiStrings.NP(), UiStrings.oF()];
        string[] gestureNames = [UiStrings.TK(), UiStrings.TL(), UiStrings.Tk()];
        foreach (ControllerButton button in Enum.GetValues<ControllerButton>())
        {
            foreach (ControllerGesture gesture in Enum.GetValues<ControllerGesture>())
            {
                if (!Enum.IsDefined(gesture))
                {
                    continue;
                }

                ControllerBinding binding = GetControllerBinding(hand, button, gesture);
                // Compares with the record's ==, so hand, button and gesture must match as well as
                // the action. If nothing matches, the UiStrings.ajK() text is shown for an
                // assigned slot.
                ControllerInputMapping? match = mappings.FirstOrDefault(candidate => candidate.Binding == binding);
                bool showSummon = button == ControllerButton.Grip && gesture == ControllerGesture.DoublePress && GetHandSummonMode(hand) == 2 && binding.ActionId.Length == 0;
                // A grip double-press slot in summon mode 2 that also holds an action is flagged
                // with a conflict hint instead of showing summon.
                bool summonConflict = button == ControllerButton.Grip && gesture == ControllerGesture.DoublePress && GetHandSummonMode(hand) == 2 && binding.ActionId.Length > 0;
                ControllerInputMapping[] slotMappings = ExtensionBindingBuilder.FilterBySlot(mappings, hand, button, gesture);
                // If no conflict exists but more than one mapping claims this slot, the hint lists
                // all of their labels.
                string? hintText = summonConflict ? UiStrings.ajj() : slotMappings.Length > 1 ? UiStrings.ajJ() + string.Join(UiStrings.vq(), slotMappings.Select(item => item.Label)) : null;
                string valueLabel = showSummon ? SummonBindingLabel : binding.ActionId.Length != 0 ? match?.Label ?? LocalizationManager.Lookup(UiStrings.ajK()) : LocalizationManager.Lookup(UiStrings.ajI());
                string rowLabel = LocalizationManager.Lookup(UiStrings.Tj() + buttonNames[(int)button]) + UiStrings.ajk() + LocalizationManager.Lookup(UiStrings.Tj() + gestureNames[(int)gesture]) + UiStrings.ajL();
                string slotKey = BuildBindingKey(hand, button, gesture);
                bool triggerLongPress = button == ControllerButton.Trigger && gesture == ControllerGesture.LongPress;
                // The flag passed to LabeledField is set on long-press rows except the trigger's;
                // the chord row added after the trigger long-press takes the set flag instead.
                panel.AddChild(new LabeledField(rowLabel, ValueCell(valueLabel, slotKey), gesture == ControllerGesture.LongPress && !triggerLongPress, 440, 0.45, true, hintText));
                if (triggerLongPress)
                {
                    // The chord row uses BuildChordKey, so selecting it routes BuildOptions to the
                    // chord branch, and it shows summon when the hand's mode is 1.
                    string chordLabel = LocalizationManager.Lookup(UiStrings.ajl()) + UiStrings.io() + LocalizationManager.Lookup(UiStrings.ajM()) + UiStrings.ajk() + LocalizationManager.Lookup(UiStrings.ajm()) + UiStrings.ajL();
                    string chordValue = GetHandSummonMode(hand) == 1 ? SummonBindingLabel : LocalizationManager.Lookup(UiStrings.ajI());
                    string chordKey = BuildChordKey(hand);
                    panel.AddChild(new LabeledField(chordLabel, ValueCell(chordValue, chordKey), true, 440, 0.45, true, null));
                }
            }
        }
    }

    /// <summary>
    /// Page 0 shows the summon preset and page 3 the both-hands chord. Page 2 is the second hand,
    /// and every other page value falls back to hand 0; for example, page 5 builds hand 0's grid.
    /// </summary>
    private StackPanel2 BuildHintPanel(HudPainter painter, int page = 1)
    {
        SyncSummonProjectState();
        StackPanel2 panel = new StackPanel2();
        ControllerInputMapping[] mappings = GetInputActionRegistry();
        if (page == 0)
        {
            panel.AddChild(new LabeledField(LocalizationManager.Lookup(UiStrings.ajN()), ValueCell(SummonPresetLabel, null), false, 440, 0.45, true, LocalizationManager.Lookup(UiStrings.ajn())));
            AddCloseButton(panel);
            return panel;
        }

        if (page == 3)
        {
            panel.AddChild(new Heading(BothHandsPageTitle, true));
            string chordLabel = LocalizationManager.Lookup(UiStrings.ajM()) + UiStrings.ajk() + LocalizationManager.Lookup(UiStrings.ajm()) + UiStrings.ajL();
            string summonValue = twoHandSummonEnabled ? SummonBindingLabel : LocalizationManager.Lookup(UiStrings.ajI());
            panel.AddChild(new LabeledField(chordLabel, ValueCell(summonValue, null), false, 440, 0.45, true, LocalizationManager.Lookup(UiStrings.ajn())));
            AddCloseButton(panel);
            return panel;
        }

        int hand = page == 2 ? 1 : 0;
        string title = LocalizationManager.Lookup(hand == 0 ? UiStrings.ajo() : UiStrings.ajO());
        panel.AddChild(new LabeledField(title, ValueCell(null, null), false, 440, 0.45, true, LocalizationManager.Lookup(UiStrings.ajP())));
        AddCloseButton(panel);

        panel.AddChild(new Divider());
        AddBindingGrid(panel, hand, mappings);
        return panel;
    }

    // Clamp preferences without allowing non-finite values into startup or rendering.
    private static double ClampFinite(double input, double min, double max, double fallback)
    {
        // NaN and infinities return the fallback as given, without clamping it. Examples: (NaN, 0,
        // 90, 15) gives 15 and (120, 0, 90, 15) gives 90.
        if (!double.IsFinite(input))
        {
            return fallback;
        }

        return Math.Clamp(input, min, max);
    }

    /// <summary>
    /// Turns a transparency percent into an alpha byte, 255 × (1 − t/100), which is then formatted
    /// with UiStrings.ajQ(). For example, 15 gives 216.75, rounded to 217, and 100 gives 0.
    /// </summary>
    private static string ToPanelColor(double transparency) => UiStrings.ajp() + ((int)Math.Round(255d * (1d - transparency / 100d))).ToString(UiStrings.ajQ()) + UiStrings.ajq();

    private string HintBackground => ToPanelColor(ClampFinite(Project.HintBackgroundTransparency, 0, 90, 15));

    /// <summary>
    /// The tangent of the pitch angle times the hint distance gives a vertical offset at that
    /// distance. With the defaults, tan(−15.5°) ≈ −0.277 × 0.5 ≈ −0.139.
    /// </summary>
    private float HintVerticalOffset => (float)(Math.Tan(ClampFinite(Project.HintVerticalDegrees, -35, 10, -15.5) * Math.PI / 180) * OperationHintDistance);

    private double HintHoverDelay => ClampFinite(Project.HintHoverDelayMs, 100, 2000, 550);

    private ThemeDefinition InterfaceTheme
    {
        get
        {
            double transparencyPercent = ClampFinite(Project.InterfaceBackgroundTransparency, 0, 90, 15);
            // Section opacity is the panel's opacity scaled by 0.44/0.65. At 15% panel
            // transparency, section transparency is 100 − 85 × 0.677 ≈ 42.5, giving alpha ≈ 147
            // against the panel's 217.
            return theme with { Palette = theme.Palette with { Panel = ToPanelColor(transparencyPercent), Section = ToPanelColor(100 - ((100 - transparencyPercent) * 0.44 / 0.65)) } };
        }
    }

    /// <summary>
    /// Only the panel follows the settings preference, clamped to 0–90 with a fallback of 10; the
    /// section stays fixed at 80% transparency.
    /// </summary>
    private ThemeDefinition SettingsTheme => theme with { Palette = theme.Palette with { Panel = ToPanelColor(ClampFinite(Project.SettingsBackgroundTransparency, 0, 90, 10)), Section = ToPanelColor(80) } };

    private void ClearHintCache()
    {
        cachedKeyboard = null;
        hintPublished.Clear();
        nextUi = nextAccessories = 0;
    }

    private double GetCaptureRate(CaptureSource source)
    {
        bool shown = Active.Windows.Any(window => FindSourceWithFrame(window)?.Id == source.Id);
        // A source counts as shown when any window in the active workspace displays it, matched by
        // Id.
        return CustomizationPolicy.CaptureRate(ResolveProviderSlot<int>(UiStrings.jV(), Project.CapturePerformance), shown, HeadsetHz);
    }

    // Returns interface presentation preferences to their default values.
    private void ResetOperationHints()
    {
        Project.OperationHintScale = 0.7;
        Project.OperationHintDistance = 0.5;
        Project.HintBackgroundTransparency = 15;
        Project.NotificationDurationSeconds = 10;
        Project.HintHoverDelayMs = 550;
        Project.HintVerticalDegrees = -15.5;
        Project.ShowOperationHints = true;
        // These values match the fallbacks used by ClampFinite and the OperationHint properties.
        // The followers and hint cache are reset so the hints move to the new placement at once.
        hintPoseFollower.Reset();
        tooltipPoseFollower.Reset();
        noticeFollower.Reset();
        ClearHintCache();
    }

    // Pulses a feedback interaction.
    private void PulseHaptic(int hand)
    {
        // No pulse is sent when haptics are disabled, the runtime is disconnected or the hand's
        // device is invalid.
        if (!Project.HapticFeedback || !connected || !hands[hand].Valid)
        {
            return;
        }

        // OpenVR takes the duration in microseconds, so this is a 500 µs pulse on axis 0.
        OpenVR.System.TriggerHapticPulse(hands[hand].Device, 0, 500);
    }

    // Desktop pointing is passive so dragging, summon capture, edit mode, and blocking dialogs have priority.
    private void UpdateHover(Func<ControllerState, PointerHit?> hitTest, bool isSynthetic)
    {
        HitTestContext context = default;
        context.Owner = this;
        context.synthetic = isSynthetic;
        context.hitTest = hitTest;
        if (pointer.Busy || dragHand >= 0 || edit || gesture.LayoutHeld || !desktopInput.Enabled)
        {
            hoverPosition = null;
            // A busy pointer keeps desktopHoverHand, so hovering resumes with the same hand once
            // the pointer is free.
            if (!pointer.Busy)
            {
                desktopHoverHand = -1;
            }
            return;
        }
        // Tries the previous hover hand first, then hand 1, then hand 0. For example, with no
        // previous hand (−1), hand 1 is tried before hand 0.
        int hoverHand = desktopHoverHand;
        PointerHit? hit = hoverHand >= 0 ? ResolveHandHit(hoverHand, ref context) : null;
        if (hit == null)
        {
            hoverHand = 1;
            hit = ResolveHandHit(hoverHand, ref context);
            if (hit == null)
            {
                hoverHand = 0;
                hit = ResolveHandHit(hoverHand, ref context);
            }
        }
        HubWindow? window = hit?.Window;
        if (window == null)
        {
            desktopHoverHand = -1;
            hoverPosition = null;
            return;
        }

        // A nearby second click may be snapped to the first click's UV here, before the pixel
        // position is computed.
        hit = ApplyDoubleClick(hit!, hoverHand, FrameTime);
        CaptureSource? captureSource = FindSourceWithFrame(window);
        if (captureSource == null)
        {
            desktopHoverHand = -1;
            hoverPosition = null;
            return;
        }
        (string, int, int) position = (captureSource.Id, (int)Math.Round((double)(hit.Uv.X * (captureSource.Bounds.Width - 1))), (int)Math.Round((double)(hit.Uv.Y * (captureSource.Bounds.Height - 1))));
        // A source that just requested a pause is left alone for 1000 FrameTime units, and hover
        // state is kept unchanged until then.
        if (rejectedHoverSource == captureSource.Id && FrameTime < hoverRetryAt)
        {
            return;
        }

        try
        {
            SyncTouchMode(hit);
            // MoveTo is sent only when the pixel position or the hand changes, so a steady pointer
            // does not resend the same move every frame.
            if (hoverPosition != position || desktopHoverHand != hoverHand)
            {
                desktopInput.MoveTo(captureSource, hit.Uv.X, hit.Uv.Y, false, false, false);
            }
            rejectedHoverSource = null;
        }
        catch (PauseRequestException pause) when (!pause.PauseAll)
        {
            rejectedHoverSource = captureSource.Id;
            hoverRetryAt = FrameTime + 1000;
            hoverPosition = null;
            desktopHoverHand = -1;
            return;
        }

        hoverPosition = position;
        desktopHoverHand = hoverHand;
    }

    // Reusable local action dialog.
    private void ShowDialog(Func<MessageRecord> contentFactory)
    {
        // Closes any open dialog first and clears the measure key, so the new content is always
        // measured even when its inputs look unchanged.
        CloseWindow(UiStrings.Dialog());
        dialogContent = contentFactory;
        dialogMeasureKey = null;
        dialogView.Scale = 1;
        dialogView.Opacity = 1;
        MeasureDialog();
        ShowWindow(UiStrings.Dialog(), dialogView, 0f);
    }

    private StackPanel2 BuildDialogContent()
    {
        // Requires ShowDialog to have set dialogContent; the factory runs on every build, so the
        // text and actions are rebuilt each time.
        MessageRecord message = dialogContent!();
        StackPanel2 panel = new StackPanel2();
        panel.AddChild(new TextLayer(message.Title, 24, TextAlignment.Center));
        panel.AddChild(new TextLayer(message.Body, HelpTitleSize, TextAlignment.Center));
        panel.AddChild(new ActionGrid(message.Actions.Select(BindAction).ToArray(), int.MaxValue, false));
        return panel;
    }

    /// <summary>
    /// Remeasures only when the layout width, localization revision, font scale or theme changes.
    /// </summary>
    private void MeasureDialog()
    {
        (int, int, double, ThemeDefinition) key = (dialogView.LayoutWidth, LocalizationManager.Current.Revision, Project.InterfaceFontScale, theme);
        if (dialogMeasureKey == key)
        {
            return;
        }

        dialogMeasureKey = key;
        HudPainter painter = new HudPainter(dialogView.LayoutWidth, 100, false, null, false, 2, null, null, UiStrings.Bx(), 0, theme);
        SettingsLayout layout = SettingsLayout.Fit(dialogView.LayoutWidth, 100, painter.Metrics);
        // The content height is padded by 32 and fitted to a multiple of HelpGap.
        int contentHeight = (int)Math.Ceiling((BuildDialogContent().GetSize(painter, layout.Content.Width) + 32) / HelpGap) * HelpGap;
        painter.CloseDrawing();
        // Generation and Dirty change only when the height actually differs, so an unchanged
        // remeasure does not force a redraw.
        if (dialogView.LayoutHeight != contentHeight)
        {
            dialogView.LayoutHeight = contentHeight;
            dialogView.Generation++;
            dialogView.Dirty = true;
        }
    }

    private BitmapSource RenderDialog()
    {
        // Measures first, so the bitmap height matches the current content.
        MeasureDialog();
        HelpView view = dialogView;
        HudPainter painter = BuildRenderContext(UiStrings.Dialog(), view.LayoutWidth, view.LayoutHeight);
        SettingsLayout layout = SettingsLayout.Fit(view.LayoutWidth, view.LayoutHeight, painter.Metrics);
        BuildDialogContent().ArrangeItem(painter, layout.Content);
        // Hits from this render are stored for pointer routing; a fresh empty region map means the
        // dialog has no scroll regions.
        view.Hits = painter.Hits;
        view.Regions = new Dictionary<int, ScrollRegion>();
        return painter.RenderBitmap();
    }

    // Confines double-click detection to the same hand, window, source, local point, and time.
    private void CaptureDesktopClick(bool clear)
    {
        if (clear)
        {
            lastDesktopClick = null;
            return;
        }

        // Records a first click only for mouse button 2 with no drag, outside touch mode, and on a
        // hub window.
        if (mouseHand < 0 || mouseButton != 2 || mouseDragStarted || desktopInput.TouchMode || mousePressHit is not PointerHit hit || hit.Window is not HubWindow hubWindow)
        {
            lastDesktopClick = null;
            return;
        }

        CaptureSource? source = FindSourceWithFrame(hubWindow);
        if (source == null)
        {
            lastDesktopClick = null;
            return;
        }

        lastDesktopClick = hit;
        lastDesktopClickHand = mouseHand;
        lastDesktopClickDown = mousePressedAt;
        lastDesktopClickBounds = source.Bounds;
        // Concatenating StableId and Id gives the identity that ApplyDoubleClick checks against.
        lastDesktopClickSource = source.StableId + source.Id;
    }

    /// <summary>
    /// Returns the hit unchanged unless a recent first click exists on the same hand, window and
    /// source. An expired click or a changed source clears the record; a different hand or window
    /// keeps it.
    /// </summary>
    private PointerHit ApplyDoubleClick(PointerHit currentHit, int clickHand, double now)
    {
        if (GetWindowCapture(currentHit) || lastDesktopClick is not PointerHit firstClick)
        {
            return currentHit;
        }

        if (now - lastDesktopClickDown > GetDoubleClickTime())
        {
            lastDesktopClick = null;
            return currentHit;
        }
        if (clickHand != lastDesktopClickHand || !ReferenceEquals(currentHit.Window, firstClick.Window) || currentHit.Window is not HubWindow hubWindow)
        {
            return currentHit;
        }

        CaptureSource? captureSource = FindSourceWithFrame(hubWindow);
        if (captureSource == null || captureSource.Bounds != lastDesktopClickBounds || captureSource.StableId + captureSource.Id != lastDesktopClickSource)
        {
            lastDesktopClick = null;
            return currentHit;
        }

        Vector2 uvDelta = currentHit.Uv - firstClick.Uv;
        // Without surface data, a 0.6 × 0.4 surface is assumed. Example: a UV delta of (0.005,
        // 0.005) gives 0.0036 on the surface and about 11 px on 1920 × 1080, both within limits,
        // so the click is snapped.
        float surfaceDistance = new Vector2(uvDelta.X * (currentHit.Surface?.Width ?? .6f), uvDelta.Y * (currentHit.Surface?.Height ?? .4f)).Length();
        float pixelDistance = new Vector2(uvDelta.X * captureSource.Bounds.Width, uvDelta.Y * captureSource.Bounds.Height).Length();
        if (surfaceDistance > .012f || pixelDistance > 24f)
        {
            lastDesktopClick = null;
            return currentHit;
        }

        // The second click reuses the first click's UV, so the desktop sees both presses at the
        // same point.
        PointerHit snappedHit = currentHit with { Uv = firstClick.Uv };
        return snappedHit;
    }

    private float OperationHintScale => (float)(double.IsFinite(Project.OperationHintScale) ? Math.Clamp(Project.OperationHintScale, 0.4, 1.5) : 0.7);

    /// <summary>
    /// Clamped to 0.3–1.5, with a fallback of 0.5 for non-finite values; HintVerticalOffset scales
    /// by this value.
    /// </summary>
    private float OperationHintDistance => (float)(double.IsFinite(Project.OperationHintDistance) ? Math.Clamp(Project.OperationHintDistance, 0.3, 1.5) : 0.5);

    // Cancellation prompt aligned with the placing hand.
    private CancelCue PlacementCancelCue
    {
        get
        {
            // Hand 0 and hand 1 each get their own icon and key, and any other hand value, such as
            // −1, gets the third pair.
            string icon = PlacementCancelHand switch
            {
                0 => UiStrings.Kl(),
                1 => UiStrings.KL(),
                _ => UiStrings.KK(),
            };
            string key = PlacementCancelHand switch
            {
                0 => UiStrings.KM(),
                1 => UiStrings.Km(),
                _ => UiStrings.ajR(),
            };
            return new CancelCue(icon, key, UiStrings.ajr());
        }
    }

    private CancelCue[] GetCancelCues()
    {
        // Checks true before false, so at most two cues are returned in that order. A slot's Item1
        // selects the same icons as hands 0 and 1 in PlacementCancelCue.
        return new[] { true, false }
            .Where(CanGrabWithStick)
            .Select(BuildGrabStickSlot)
            .Where(CreateLabeledItem)
            .Select(slot => new CancelCue(slot.Item1 ? UiStrings.Kl() : UiStrings.KL(), GetGrabStickLabel(slot.Item2), UiStrings.ajr()))
            .ToArray();
    }
}
