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
    /// Only extension bindings are handled here. A binding without an extension id does nothing.
    /// </summary>
    internal void TriggerBinding(ControllerBinding fa)
    {
        ControllerBinding fb = fa;
        if (fb.ExtensionId != null)
        {
            ExtensionLive? fc = extensionSnapshot.Live.FirstOrDefault(fe => string.Equals(fe.Package.Manifest.Id, fb.ExtensionId, StringComparison.Ordinal));
            ActionContribution? fd = fc?.Package.Manifest.Contributes.Actions.FirstOrDefault(ff => string.Equals(ff.Id, fb.ActionId, StringComparison.Ordinal));
            // Any failed lookup or permission check drops the input silently.
            if (fc == null || fd == null || !CanInvokeAction(fc, fb.ActionId, fb.InstanceId))
            {
                return;
            }
            // Instance-targeted actions need the bound instance to still exist.
            if (fd.Target == ContributionTarget.Instance && !extensionSnapshot.Management.Instances.Any(fe => fe.Id == fb.InstanceId))
            {
                return;
            }
            // Actions not marked for input binding cannot be fired from a controller.
            if (!fd.InputBinding)
            {
                return;
            }

            InvokeExtension(fc, fb.ActionId, fb.InstanceId, ExtensionJson.Empty, ExtensionInvocationSource.Input, Active.Id, null, null);
        }
    }

    private ControllerInputMapping[] GetInputActionRegistry()
    {
        (long, Guid, int) fa = (extensionSnapshot.StructureRevision, Active.Id, LocalizationManager.Current.Revision);
        (long, Guid, int) fb = inputActionRegistryKey;
        (long, Guid, int) fc = fa;
        // Rebuilt when the extension structure, the active workspace or the language changes,
        // since the labels are localized.
        if (fb.Item1 != fc.Item1 || fb.Item2 != fc.Item2 || fb.Item3 != fc.Item3)
        {
            inputActionRegistry = ExtensionBindingBuilder.BuildBindings(extensionSnapshot, ExtensionLanguage);
            inputActionRegistryKey = fa;
        }
        return inputActionRegistry;
    }

    // Profile equality includes extension instance identity.
    private static bool AreBindingsEqual(ControllerBinding fa, ControllerBinding fb) => fa.ActionId == fb.ActionId && fa.ExtensionId == fb.ExtensionId && fa.InstanceId == fb.InstanceId;

    /// <summary>
    /// BuildOptions strips the prefix and splits the rest on '-' into exactly three numbers: hand,
    /// button and gesture. Change both formats together.
    /// </summary>
    private static string BuildBindingKey(int fa, ControllerButton fb, ControllerGesture fc) => $"{UiStrings.ajG()}{fa}{UiStrings.YJ()}{(int)fb}{UiStrings.YJ()}{(int)fc}";

    private static string BuildChordKey(int fa) => $"{UiStrings.ajg()}{fa}";

    private static string SummonBindingLabel => LocalizationManager.Lookup(UiStrings.ajH());

    // Runs the action only while the workspace, bindings and extensions are unchanged.
    private Action ApplyToOwners(Action fa)
    {
        Workspace workspace = Active;
        long revision = controllerBindingRevision;
        long structure = extensionSnapshot.StructureRevision;
        return () =>
        {
            // Workspace identity is compared by reference, so a reloaded workspace with the same
            // id still drops a stale option. Any saved binding also bumps the revision and drops
            // it.
            if (ReferenceEquals(Active, workspace) && controllerBindingRevision == revision && extensionSnapshot.StructureRevision == structure)
            {
                fa();
            }
        };
    }

    private void SaveBinding(ControllerBinding fa)
    {
        int fb = fa.Hand;
        ControllerButton fc = fa.Button;
        ControllerGesture fd = fa.Gesture;
        // Replaces any binding on the same hand, button and gesture, so each slot holds at most
        // one binding.
        List<ControllerBinding> fe = Active.ControllerBindings.Where(fg => fg.Hand != fb || fg.Button != fc || fg.Gesture != fd).Append(fa).ToList();
        // The candidate list is validated before anything is changed, so the workspace is only
        // touched after validation.
        ControllerBindingDefaults.Validate(fe);

        if (fa.ExtensionId != null)
        {
            // Single throws when the extension is not live or matches more than once.
            ExtensionLive fg = extensionSnapshot.Live.Single(fh => string.Equals(fh.Package.Manifest.Id, fa.ExtensionId, StringComparison.Ordinal));
            if (!fg.Package.Manifest.Contributes.Actions.Any(fh => string.Equals(fh.Id, fa.ActionId, StringComparison.Ordinal)))
            {
                // Unknown actions return silently without saving.
                return;
            }

            fg.Package.ValidateArguments(fa.ActionId, ExtensionJson.Empty);
        }

        ResetWorkspace();
        Active.ControllerBindings = fe;
        // The revision bump makes every option built before this save a no-op.
        controllerBindingRevision++;
        bindingAwaitNeutral = true;
        ClearLayoutCaches();
        nextUi = 0;
        TrySaveProject();
    }

    private void BuildOptions(string fa, List<(string Value, bool Current, Action Action)> options)
    {
        SyncSummonProjectState();
        if (fa == UiStrings.ajh())
        {
            options.Add((LocalizationManager.Lookup(UiStrings.ajI()), !twoHandSummonEnabled, ApplyToOwners(new Action(() => SetTwoHandSummonEnabled(false)))));
            options.Add((SummonBindingLabel, twoHandSummonEnabled, ApplyToOwners(new Action(() => SetTwoHandSummonEnabled(true)))));
            return;
        }
        if (fa.StartsWith(UiStrings.ajg(), StringComparison.Ordinal))
        {
            bool fh;
            // Only hands 0 and 1 are valid. Any other key yields no options.
            if (!int.TryParse(fa.Substring(UiStrings.ajg().Length), out int chordHand) || chordHand is < 0 or > 1)
            {
                return;
            }
            fh = GetHandSummonMode(chordHand) == 1;
            options.Add((LocalizationManager.Lookup(UiStrings.ajI()), !fh, ApplyToOwners(new Action(() => SetHandSummonMode(chordHand, 0)))));
            options.Add((SummonBindingLabel, fh, ApplyToOwners(new Action(() => SetHandSummonMode(chordHand, 1)))));
            return;
        }

        string[] fc = fa[UiStrings.ajG().Length..].Split('-');
        // Malformed keys or undefined enum values yield no options.
        if (fc.Length != 3 || !int.TryParse(fc[0], out int fb) || fb is < 0 or > 1 || !int.TryParse(fc[1], out int fd) || !Enum.IsDefined((ControllerButton)fd) || !int.TryParse(fc[2], out int fe) || !Enum.IsDefined((ControllerGesture)fe))
        {
            return;
        }

        ControllerBinding fg = GetControllerBinding(fb, (ControllerButton)fd, (ControllerGesture)fe);
        bool fh2 = fd == (int)ControllerButton.Grip && fe == (int)ControllerGesture.DoublePress;
        // Summon shows as current only in mode 2 and only while the slot holds no action.
        bool fi = fh2 && GetHandSummonMode(fb) == 2 && fg.ActionId.Length == 0;
        options.Add((LocalizationManager.Lookup(UiStrings.ajI()), fg.ActionId.Length == 0 && !fi, ApplyToOwners(new Action(() => SolicitActionAssignment(fb, (ControllerButton)fd, (ControllerGesture)fe, null)))));
        if (fh2)
        {
            options.Add((SummonBindingLabel, fi, ApplyToOwners(new Action(() => SetHandSummonMode(fb, 2)))));
        }

        foreach (ControllerInputMapping fj in GetInputActionRegistry())
        {
            // Gestures other than value 0 are offered only built-in actions whose id has the ajF
            // prefix. Gesture 0 is offered every entry.
            if (fe != 0 && !(fj.Binding.ExtensionId == null && fj.Binding.ActionId.StartsWith(UiStrings.ajF(), StringComparison.Ordinal)))
            {
                continue;
            }

            // Re-targets the registry entry to this slot. AreBindingsEqual ignores the slot, so
            // the current mark depends only on action, extension and instance.
            ControllerBinding fk = fj.Binding with { Hand = fb, Button = (ControllerButton)fd, Gesture = (ControllerGesture)fe };
            options.Add((fj.Label, AreBindingsEqual(fg, fk), ApplyToOwners(new Action(() => SolicitActionAssignment(fb, (ControllerButton)fd, (ControllerGesture)fe, fk)))));
        }
    }

    private void AddCloseButton(StackPanel2 fa) => fa.AddChild(new ActionGrid(new SingleItemList<ActionItem>(new ActionItem(LocalizationManager.Lookup(UiStrings.aji()), ApplyToOwners(new Action(ResetControllerBindings)), false, true, true, UiStrings.Bx())), int.MaxValue, true));

    // Value cell shown beside a setting label.
    private static CustomElement ValueCell(string? value, string? hintKey) =>
        new CustomElement(static (painter, width) => painter.Metrics.ControlHeight, (painter, rect) =>
        {
            if (value != null)
            {
                painter.DrawSingleLineText(value, rect, 16, hintKey, false);
            }
        });

    private void AddBindingGrid(StackPanel2 fa, int fb, ControllerInputMapping[] fc)
    {
        // Indexed by the enum value, so the order must match ControllerButton; the next array must
        // likewise match ControllerGesture.
        string[] fd = [UiStrings.Kg(), UiStrings.KG(), UiStrings.LM(), UiStrings.od(), UiStrings.KI(), UiStrings.NP(), UiStrings.oF()];
        string[] fe = [UiStrings.TK(), UiStrings.TL(), UiStrings.Tk()];
        foreach (ControllerButton fh in Enum.GetValues<ControllerButton>())
        {
            foreach (ControllerGesture fk in Enum.GetValues<ControllerGesture>())
            {
                if (!Enum.IsDefined(fk))
                {
                    continue;
                }

                ControllerBinding fl = GetControllerBinding(fb, fh, fk);
                ControllerInputMapping? fm = fc.FirstOrDefault(fn => fn.Binding == fl);
                bool fn = fh == ControllerButton.Grip && fk == ControllerGesture.DoublePress && GetHandSummonMode(fb) == 2 && fl.ActionId.Length == 0;
                // Summon mode 2 on a slot that already holds an action shows the conflict hint.
                bool fv = fh == ControllerButton.Grip && fk == ControllerGesture.DoublePress && GetHandSummonMode(fb) == 2 && fl.ActionId.Length > 0;
                ControllerInputMapping[] fo = ExtensionBindingBuilder.FilterBySlot(fc, fb, fh, fk);
                // More than one mapping for a slot lists every label in the hint.
                string? fp = fv ? UiStrings.ajj() : fo.Length > 1 ? UiStrings.ajJ() + string.Join(UiStrings.vq(), fo.Select(fr => fr.Label)) : null;
                // An action with no registry entry, such as one whose extension is gone, shows the
                // fallback label.
                string fg = fn ? SummonBindingLabel : fl.ActionId.Length != 0 ? fm?.Label ?? LocalizationManager.Lookup(UiStrings.ajK()) : LocalizationManager.Lookup(UiStrings.ajI());
                string fq = LocalizationManager.Lookup(UiStrings.Tj() + fd[(int)fh]) + UiStrings.ajk() + LocalizationManager.Lookup(UiStrings.Tj() + fe[(int)fk]) + UiStrings.ajL();
                string fr = BuildBindingKey(fb, fh, fk);
                bool fs = fh == ControllerButton.Trigger && fk == ControllerGesture.LongPress;
                // For a trigger long press, the third argument is not set on this row; the chord
                // row added after it takes it instead.
                fa.AddChild(new LabeledField(fq, ValueCell(fg, fr), fk == ControllerGesture.LongPress && !fs, 440, 0.45, true, fp));
                if (fs)
                {
                    string ft = LocalizationManager.Lookup(UiStrings.ajl()) + UiStrings.io() + LocalizationManager.Lookup(UiStrings.ajM()) + UiStrings.ajk() + LocalizationManager.Lookup(UiStrings.ajm()) + UiStrings.ajL();
                    string fv2 = GetHandSummonMode(fb) == 1 ? SummonBindingLabel : LocalizationManager.Lookup(UiStrings.ajI());
                    string fw = BuildChordKey(fb);
                    fa.AddChild(new LabeledField(ft, ValueCell(fv2, fw), true, 440, 0.45, true, null));
                }
            }
        }
    }

    private StackPanel2 BuildHintPanel(HudPainter fa, int fb = 1)
    {
        SyncSummonProjectState();
        StackPanel2 fc = new StackPanel2();
        ControllerInputMapping[] fd = GetInputActionRegistry();
        if (fb == 0)
        {
            fc.AddChild(new LabeledField(LocalizationManager.Lookup(UiStrings.ajN()), ValueCell(SummonPresetLabel, null), false, 440, 0.45, true, LocalizationManager.Lookup(UiStrings.ajn())));
            AddCloseButton(fc);
            return fc;
        }

        if (fb == 3)
        {
            fc.AddChild(new Heading(BothHandsPageTitle, true));
            string ft = LocalizationManager.Lookup(UiStrings.ajM()) + UiStrings.ajk() + LocalizationManager.Lookup(UiStrings.ajm()) + UiStrings.ajL();
            string fv = twoHandSummonEnabled ? SummonBindingLabel : LocalizationManager.Lookup(UiStrings.ajI());
            fc.AddChild(new LabeledField(ft, ValueCell(fv, null), false, 440, 0.45, true, LocalizationManager.Lookup(UiStrings.ajn())));
            AddCloseButton(fc);
            return fc;
        }

        // Page 2 shows hand 1. Page 1 and any other value show hand 0.
        int fe = fb == 2 ? 1 : 0;
        string ff = LocalizationManager.Lookup(fe == 0 ? UiStrings.ajo() : UiStrings.ajO());
        fc.AddChild(new LabeledField(ff, ValueCell(null, null), false, 440, 0.45, true, LocalizationManager.Lookup(UiStrings.ajP())));
        AddCloseButton(fc);

        fc.AddChild(new Divider());
        AddBindingGrid(fc, fe, fd);
        return fc;
    }

    // Clamp preferences without allowing non-finite values into startup or rendering.
    private static double ClampFinite(double fa, double fb, double fc, double fd)
    {
        if (!double.IsFinite(fa))
        {
            return fd;
        }

        return Math.Clamp(fa, fb, fc);
    }

    /// <summary>
    /// Converts a transparency percentage to an alpha byte: 0 gives 255, 15 gives round(216.75) =
    /// 217, and 90 gives 26.
    /// </summary>
    private static string ToPanelColor(double fa) => UiStrings.ajp() + ((int)Math.Round(255d * (1d - fa / 100d))).ToString(UiStrings.ajQ()) + UiStrings.ajq();

    private string HintBackground => ToPanelColor(ClampFinite(Project.HintBackgroundTransparency, 0, 90, 15));

    /// <summary>
    /// Vertical offset is tan(angle) times the hint distance. The defaults give tan(-15.5°) * 0.5 ≈
    /// -0.139.
    /// </summary>
    private float HintVerticalOffset => (float)(Math.Tan(ClampFinite(Project.HintVerticalDegrees, -35, 10, -15.5) * Math.PI / 180) * OperationHintDistance);

    private double HintHoverDelay => ClampFinite(Project.HintHoverDelayMs, 100, 2000, 550);

    private ThemeDefinition InterfaceTheme
    {
        get
        {
            double fa = ClampFinite(Project.InterfaceBackgroundTransparency, 0, 90, 15);
            // Section opacity is 0.44/0.65 of panel opacity. At 15% transparency the panel alpha
            // is 217 and the section alpha is round(255 * 0.85 * 0.677) = 147.
            return theme with { Palette = theme.Palette with { Panel = ToPanelColor(fa), Section = ToPanelColor(100 - ((100 - fa) * 0.44 / 0.65)) } };
        }
    }

    private ThemeDefinition SettingsTheme => theme with { Palette = theme.Palette with { Panel = ToPanelColor(ClampFinite(Project.SettingsBackgroundTransparency, 0, 90, 10)), Section = ToPanelColor(80) } };

    private void ClearHintCache()
    {
        cachedKeyboard = null;
        hintPublished.Clear();
        nextUi = nextAccessories = 0;
    }

    private double GetCaptureRate(CaptureSource fa)
    {
        bool fb = Active.Windows.Any(fc => FindSourceWithFrame(fc)?.Id == fa.Id);
        return CustomizationPolicy.CaptureRate(ResolveProviderSlot<int>(UiStrings.jV(), Project.CapturePerformance), fb, HeadsetHz);
    }

    // Returns interface presentation preferences to their default values.
    private void ResetOperationHints()
    {
        // These values match the fallbacks used by ClampFinite and the scale and distance
        // properties; keep them in step.
        Project.OperationHintScale = 0.7;
        Project.OperationHintDistance = 0.5;
        Project.HintBackgroundTransparency = 15;
        Project.NotificationDurationSeconds = 10;
        Project.HintHoverDelayMs = 550;
        Project.HintVerticalDegrees = -15.5;
        Project.ShowOperationHints = true;
        hintPoseFollower.Reset();
        tooltipPoseFollower.Reset();
        noticeFollower.Reset();
        ClearHintCache();
    }

    // Pulses a feedback interaction.
    private void PulseHaptic(int fa)
    {
        if (!Project.HapticFeedback || !connected || !hands[fa].Valid)
        {
            return;
        }

        // Axis 0 with a 500 microsecond pulse.
        OpenVR.System.TriggerHapticPulse(hands[fa].Device, 0, 500);
    }

    // Desktop pointing is passive so dragging, summon capture, edit mode, and blocking dialogs have priority.
    private void UpdateHover(Func<ControllerState, PointerHit?> hitTest, bool fa)
    {
        HitTestContext context = default;
        context.Owner = this;
        context.synthetic = fa;
        context.hitTest = hitTest;
        // While the pointer is busy the hovering hand is kept, so that hand resumes when the
        // pointer is free.
        if (pointer.Busy || dragHand >= 0 || edit || gesture.LayoutHeld || !desktopInput.Enabled)
        {
            hoverPosition = null;
            if (!pointer.Busy)
            {
                desktopHoverHand = -1;
            }
            return;
        }
        int fb = desktopHoverHand;
        // The hand already hovering keeps priority; otherwise hand 1 is tried before hand 0.
        PointerHit? fc = fb >= 0 ? ResolveHandHit(fb, ref context) : null;
        if (fc == null)
        {
            fb = 1;
            fc = ResolveHandHit(fb, ref context);
            if (fc == null)
            {
                fb = 0;
                fc = ResolveHandHit(fb, ref context);
            }
        }
        HubWindow? fd = fc?.Window;
        if (fd == null)
        {
            desktopHoverHand = -1;
            hoverPosition = null;
            return;
        }

        fc = ApplyDoubleClick(fc!, fb, FrameTime);
        CaptureSource? fe = FindSourceWithFrame(fd);
        if (fe == null)
        {
            desktopHoverHand = -1;
            hoverPosition = null;
            return;
        }
        (string, int, int) ff = (fe.Id, (int)Math.Round((double)(fc.Uv.X * (fe.Bounds.Width - 1))), (int)Math.Round((double)(fc.Uv.Y * (fe.Bounds.Height - 1))));
        // After a rejection, that source is skipped for 1000 FrameTime units.
        if (rejectedHoverSource == fe.Id && FrameTime < hoverRetryAt)
        {
            return;
        }

        try
        {
            SyncTouchMode(fc);
            // The cursor moves only when the pixel or the hand changes.
            if (hoverPosition != ff || desktopHoverHand != fb)
            {
                desktopInput.MoveTo(fe, fc.Uv.X, fc.Uv.Y, false, false, false);
            }
            rejectedHoverSource = null;
        }
        catch (PauseRequestException fg) when (!fg.PauseAll)
        {
            rejectedHoverSource = fe.Id;
            hoverRetryAt = FrameTime + 1000;
            hoverPosition = null;
            desktopHoverHand = -1;
            return;
        }

        hoverPosition = ff;
        desktopHoverHand = fb;
    }

    // Reusable local action dialog.
    private void ShowDialog(Func<MessageRecord> fa)
    {
        CloseWindow(UiStrings.Dialog());
        // The content is a factory, called again at each measure and render, so text follows the
        // current language.
        dialogContent = fa;
        // Clearing the key forces a fresh measure even when width, language, font scale and theme
        // are unchanged.
        dialogMeasureKey = null;
        dialogView.Scale = 1;
        dialogView.Opacity = 1;
        MeasureDialog();
        ShowWindow(UiStrings.Dialog(), dialogView, 0f);
    }

    private StackPanel2 BuildDialogContent()
    {
        MessageRecord fa = dialogContent!();
        StackPanel2 fb = new StackPanel2();
        fb.AddChild(new TextLayer(fa.Title, 24, TextAlignment.Center));
        fb.AddChild(new TextLayer(fa.Body, HelpTitleSize, TextAlignment.Center));
        fb.AddChild(new ActionGrid(fa.Actions.Select(BindAction).ToArray(), int.MaxValue, false));
        return fb;
    }

    private void MeasureDialog()
    {
        (int, int, double, ThemeDefinition) fa = (dialogView.LayoutWidth, LocalizationManager.Current.Revision, Project.InterfaceFontScale, theme);
        if (dialogMeasureKey == fa)
        {
            return;
        }

        dialogMeasureKey = fa;
        HudPainter fb = new HudPainter(dialogView.LayoutWidth, 100, false, null, false, 2, null, null, UiStrings.Bx(), 0, theme);
        SettingsLayout fc = SettingsLayout.Fit(dialogView.LayoutWidth, 100, fb.Metrics);
        // Height is the content plus 32, rounded up to a multiple of HelpGap. For example, 250
        // with a gap of 16 gives ceil(282 / 16) * 16 = 288.
        int fd = (int)Math.Ceiling((BuildDialogContent().GetSize(fb, fc.Content.Width) + 32) / HelpGap) * HelpGap;
        fb.CloseDrawing();
        // Generation and Dirty change only when the height changes, so an unchanged measure does
        // not force a redraw.
        if (dialogView.LayoutHeight != fd)
        {
            dialogView.LayoutHeight = fd;
            dialogView.Generation++;
            dialogView.Dirty = true;
        }
    }

    private BitmapSource RenderDialog()
    {
        MeasureDialog();
        HelpView fa = dialogView;
        HudPainter fb = BuildRenderContext(UiStrings.Dialog(), fa.LayoutWidth, fa.LayoutHeight);
        SettingsLayout fc = SettingsLayout.Fit(fa.LayoutWidth, fa.LayoutHeight, fb.Metrics);
        BuildDialogContent().ArrangeItem(fb, fc.Content);
        fa.Hits = fb.Hits;
        // Dialogs have no scroll regions, so any left from an earlier render are dropped.
        fa.Regions = new Dictionary<int, ScrollRegion>();
        return fb.RenderBitmap();
    }

    // Confines double-click detection to the same hand, window, source, local point, and time.
    private void CaptureDesktopClick(bool fa)
    {
        if (fa)
        {
            lastDesktopClick = null;
            return;
        }

        // Only a press of button 2 that did not drag, outside touch mode, on a window is recorded
        // as a first click.
        if (mouseHand < 0 || mouseButton != 2 || mouseDragStarted || desktopInput.TouchMode || mousePressHit is not PointerHit fb || fb.Window is not HubWindow fc)
        {
            lastDesktopClick = null;
            return;
        }

        CaptureSource? fd = FindSourceWithFrame(fc);
        if (fd == null)
        {
            lastDesktopClick = null;
            return;
        }

        lastDesktopClick = fb;
        lastDesktopClickHand = mouseHand;
        lastDesktopClickDown = mousePressedAt;
        lastDesktopClickBounds = fd.Bounds;
        lastDesktopClickSource = fd.StableId + fd.Id;
    }

    private PointerHit ApplyDoubleClick(PointerHit fa, int fb, double fc)
    {
        if (GetWindowCapture(fa) || lastDesktopClick is not PointerHit fd)
        {
            return fa;
        }

        // An expired time window clears the record.
        if (fc - lastDesktopClickDown > GetDoubleClickTime())
        {
            lastDesktopClick = null;
            return fa;
        }
        // A different hand or window skips snapping but keeps the record, so the original hand can
        // still finish the double click.
        if (fb != lastDesktopClickHand || !ReferenceEquals(fa.Window, fd.Window) || fa.Window is not HubWindow fe)
        {
            return fa;
        }

        CaptureSource? fc2 = FindSourceWithFrame(fe);
        // A changed or resized capture source drops the record, because the stored UV would map to
        // a different pixel.
        if (fc2 == null || fc2.Bounds != lastDesktopClickBounds || fc2.StableId + fc2.Id != lastDesktopClickSource)
        {
            lastDesktopClick = null;
            return fa;
        }

        Vector2 fg = fa.Uv - fd.Uv;
        // Two tolerances must both hold: distance on the panel surface (0.6 by 0.4 when the hit
        // has no surface) within 0.012, and distance in source pixels within 24. For example, a UV
        // step of 0.01 across a 1920-wide source with a 0.6-wide surface gives 19.2 pixels and
        // 0.006, so it still counts.
        float fr = new Vector2(fg.X * (fa.Surface?.Width ?? .6f), fg.Y * (fa.Surface?.Height ?? .4f)).Length();
        float fh = new Vector2(fg.X * fc2.Bounds.Width, fg.Y * fc2.Bounds.Height).Length();
        if (fr > .012f || fh > 24f)
        {
            lastDesktopClick = null;
            return fa;
        }

        // The second click is snapped to the first click's UV on a copy of the hit, so both clicks
        // reach the same pixel and the incoming hit is left unchanged.
        PointerHit ff = fa with { Uv = fd.Uv };
        return ff;
    }

    private float OperationHintScale => (float)(double.IsFinite(Project.OperationHintScale) ? Math.Clamp(Project.OperationHintScale, 0.4, 1.5) : 0.7);

    private float OperationHintDistance => (float)(double.IsFinite(Project.OperationHintDistance) ? Math.Clamp(Project.OperationHintDistance, 0.3, 1.5) : 0.5);

    // Cancellation prompt aligned with the placing hand.
    private CancelCue PlacementCancelCue
    {
        get
        {
            // Any hand other than 0 or 1 uses the neutral prompt.
            string fa = PlacementCancelHand switch
            {
                0 => UiStrings.Kl(),
                1 => UiStrings.KL(),
                _ => UiStrings.KK(),
            };
            string fb = PlacementCancelHand switch
            {
                0 => UiStrings.KM(),
                1 => UiStrings.Km(),
                _ => UiStrings.ajR(),
            };
            return new CancelCue(fa, fb, UiStrings.ajr());
        }
    }

    private CancelCue[] GetCancelCues()
    {
        // Candidates are tried true first, which fixes the cue order. True uses the same prompt as
        // hand 0.
        return new[] { true, false }
            .Where(CanGrabWithStick)
            .Select(BuildGrabStickSlot)
            .Where(CreateLabeledItem)
            .Select(fa => new CancelCue(fa.Item1 ? UiStrings.Kl() : UiStrings.KL(), GetGrabStickLabel(fa.Item2), UiStrings.ajr()))
            .ToArray();
    }
}
