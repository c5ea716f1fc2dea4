/*
 * Holds the small capture classes that HubController hands out as predicates, draw callbacks and
 * menu actions, plus three async or iterator helpers. The matcher classes each store one or two
 * values and compare windows, capture sources, workspaces or extension instances against them for
 * LINQ-style lookups. The onboarding, help header and chapter classes come in measure and draw
 * pairs that repeat the same layout arithmetic, so a measured height agrees with what is painted.
 * The option action classes each build one delegate on first dispatch and reuse it, and send it to
 * Owner.ApplyToOwners for every controller to apply.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Valve.VR;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Matches needs two things: the key built from UiStrings.Wk() plus the window id text must
    /// equal the stored key, and the active workspace must present the window; because of
    /// &amp;&amp;, Presents is only called once the key matches.
    /// </summary>
    private sealed class DockSearch
    {
        public string key;
        public HubController Owner;
        public Func<HubWindow, bool> Predicate;
        public bool Matches(HubWindow window)
        {
            return string.Concat(Localization.UiStrings.Wk(), window.Id.ToString()) == key && Owner.Active.Presents(window);
        }
    }
    /// <summary>
    /// Lets a deferred action run only if the active workspace, the wrist target key and the hand
    /// panel binding are all still the ones captured when the guard was made, so a callback that
    /// fires late after a workspace or panel switch does nothing.
    /// </summary>
    private sealed class PanelBindingGuard
    {
        public HubController Owner;
        public Guid workspace;
        public string key;
        public HandPanelBinding binding;
        public Action CachedCallback;
        public void RunIfCurrent(Action action)
        {
            // Casting both sides to object forces a reference comparison, so a binding that
            // compares equal but is a different instance still blocks the action.
            if (Owner.Active.Id == workspace && Owner.HandWristTarget == key && (object)binding == (object)Owner.FindHandPanel(key)) action();
        }
        public void RunRefresh()
        {
            RunIfCurrent(Owner.ToggleWristExpanded);
        }
        public void RunReload()
        {
            RunIfCurrent(Owner.ToggleSingleHandMode);
        }
        public void RunWithCachedCallback()
        {
            // The ShowPanel delegate is created on the first call and kept in CachedCallback, so
            // later calls pass the same delegate instance.
            RunIfCurrent(CachedCallback ?? (CachedCallback = ShowPanel));
        }
        public void ShowPanel()
        {
            Owner.HideAllPanels();
        }
    }
    private sealed class SourceWindowMatcher
    {
        public HubWindow window;
        public bool MatchesSourceId(CaptureSource target)
        {
            return target.Id == window.SourceId;
        }
        /// <summary>
        /// Stable ids compare ordinally and ignore case here, unlike StableIdMatcher further down,
        /// which uses case-sensitive ==.
        /// </summary>
        public bool MatchesSourceStableId(CaptureSource target)
        {
            return string.Equals(target.StableId, window.SourceStableId, StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// MeasureHeight and Draw must stay in step: each computes labelW, actionW and titleW the same
    /// way, and any change to spacing in Draw needs a matching change to the measured height.
    /// </summary>
    private sealed class OnboardingState
    {
        public PromptCard[] steps;
        public string prompt;
        public string welcomeBtnLabel;
        public HubController Owner;
        public int current;
        public double MeasureHeight(HudPainter bitmap, double width)
        {
            // Example at width 400: labelW = 376, labelW * 0.32 = 120.32 lies within [96, 136] so
            // actionW = 120.32, and titleW = 376 - 120.32 - 10 = 245.68; at width 600 actionW
            // clamps to 136 and titleW = 576 - 136 - 10 = 430.
            double labelW = Math.Max(1, width - 24), actionW = Math.Min(136, Math.Max(96, labelW * .32)), titleW = Math.Max(1, labelW - actionW - 10);
            // At 420 or wider the step area is a fixed 108 whatever the step count; narrower, it
            // is steps.Length * WristDetailRowHeight + 8, so five steps need 5 *
            // WristDetailRowHeight + 8.
            double titleH = Math.Max(34, bitmap.MeasureTextHeight(GetHintTitle(), titleW, 15, true)), stepsH = width >= 420 ? 108 : steps.Length * WristDetailRowHeight + 8;
            // An empty prompt adds nothing; otherwise at least 22 plus 6 spacing, the same amounts
            // Draw advances by.
            double promptH = prompt.Length > 0 ? Math.Max(22, bitmap.MeasureTextHeight(prompt, labelW, 12, true)) + 6 : 0, hintH = bitmap.MeasureTextHeight(GetHintSubtitle(), labelW, 13, true);
            // The constant 38 covers the fixed padding and gaps around the sections that the
            // measured parts leave out.
            return titleH + stepsH + promptH + hintH + 38;
        }
        public void Draw(HudPainter bitmap, Rect target)
        {
            bitmap.DrawControlBackground(target);
            double left = target.X + 12, top = target.Y + 10, labelW = Math.Max(1, target.Width - 24), actionW = Math.Min(136, Math.Max(96, labelW * .32)), titleW = Math.Max(1, labelW - actionW - 10);
            double titleH = Math.Max(34, bitmap.MeasureTextHeight(GetHintTitle(), titleW, 15, true));
            bitmap.DrawAttentionRow(GetHintTitle(), new Rect(left, top + 4, titleW, titleH - 4), true);
            // The welcome button sits right-aligned in the title row, actionW wide and 32 high,
            // and opens the settings root.
            bitmap.DrawButton(welcomeBtnLabel, new Rect(left + labelW - actionW, top, actionW, 32), Owner.OpenSettingsRoot, false, true, false, true, 12, true, true, false, false, null);
            top += titleH + 8;
            // The wide layout puts at most three steps in the first row and all remaining steps in
            // a second row, with column widths computed separately for each row.
            if (target.Width >= 420)
            {
                const double gap = 8;
                int firstColumnCount = Math.Min(3, steps.Length);
                // Example with labelW 576 and five steps: the first row gets three columns of (576
                // - 16) / 3 ≈ 186.7, and the second row two columns of (576 - 8) / 2 = 284.
                double columnW = Math.Max(1, (labelW - gap * (firstColumnCount - 1)) / firstColumnCount);
                // Tiles are numbered from 1, take their done flag from Owner.practiceStepDone at
                // the same index, and are highlighted when current equals that index;
                // practiceStepDone must have at least steps.Length entries.
                for (int i = 0; i < firstColumnCount; i++) DrawWindowTile(bitmap, new Rect(left + i * (columnW + gap), top, columnW, 46), i + 1, steps[i].Title, steps[i].Subtitle, Owner.practiceStepDone[i], current == i);
                top += 52;
                int secondColumnCount = steps.Length - firstColumnCount;
                if (secondColumnCount > 0)
                {
                    columnW = Math.Max(1, (labelW - gap * (secondColumnCount - 1)) / secondColumnCount);
                    for (int i = 0; i < secondColumnCount; i++)
                    {
                        int index = firstColumnCount + i;
                        DrawWindowTile(bitmap, new Rect(left + i * (columnW + gap), top, columnW, 46), index + 1, steps[index].Title, steps[index].Subtitle, Owner.practiceStepDone[index], current == index);
                    }
                    top += 52;
                }
            }
            else
            {
                // Narrow layout: one full-width tile 32 high per step, advancing 36 per step, then
                // 4 extra after the list.
                for (int i = 0; i < steps.Length; i++)
                {
                    DrawWindowTile(bitmap, new Rect(left, top, labelW, 32), i + 1, steps[i].Title, steps[i].Subtitle, Owner.practiceStepDone[i], current == i);
                    top += 36;
                }
                top += 4;
            }
            if (prompt.Length > 0)
            {
                double promptH = Math.Max(22, bitmap.MeasureTextHeight(prompt, labelW, 12, true));
                bitmap.DrawText(prompt, new Rect(left, top, labelW, promptH), 12, true, false);
                top += promptH + 6;
            }
            double hintH = bitmap.MeasureTextHeight(GetHintSubtitle(), labelW, 13, true);
            bitmap.DrawText(GetHintSubtitle(), new Rect(left, top, labelW, hintH), 13, true, true);
        }
    }
    /// <summary>
    /// Supplies the intro text and builds the items for language, font scale and follow target;
    /// each Select method sends a shared delegate from DelegateCache.Instance through
    /// Owner.ApplyToOwners.
    /// </summary>
    private sealed class FontOptionsMenu
    {
        public string intro;
        public HubController Owner;
        public string[] fontLabels;
        public int currentFont;
        public Func<LanguagePack, ActionItem> ItemFactory;
        public double MeasureIntro(HudPainter bitmap, double width)
        {
            return bitmap.MeasureTextHeight(intro, Math.Max(1, width - 8), 15, true) + 6;
        }
        public void DrawIntro(HudPainter bitmap, Rect target)
        {
            bitmap.DrawText(intro, new Rect(target.X + 4, target.Y, Math.Max(1, target.Width - 8), target.Height), 15, true, true);
        }
        public ActionItem CreateLanguageItem(LanguagePack language)
        {
            ApplyCodeAction action = new ApplyCodeAction { Owner = this, code = language.Code };
            // Each item gets its own ApplyCodeAction that holds the pack code, and it shows as
            // selected when that code equals the current localization code.
            return new ActionItem(language.NativeName, action.Dispatch, LocalizationManager.Current.Code == action.code, true, true, Localization.UiStrings.Bx());
        }
        public void SelectFirstOption()
        {
            Owner.ApplyToOwners(DelegateCache.Instance.EnableReduceMotion);
        }
        public void SelectSecondOption()
        {
            Owner.ApplyToOwners(DelegateCache.Instance.DisableReduceMotion);
        }
        public ActionItem CreateFontItem(int value, int index)
        {
            FontSizeAction action = new FontSizeAction { Owner = this, Percent = value };
            // An option counts as selected within 4 percentage points: with currentFont 102, the
            // 100 option matches (difference 2) and 110 does not (difference 8). Options less than
            // 4 apart could both show as selected.
            return new ActionItem(fontLabels[index], action.Dispatch, Math.Abs(currentFont - action.Percent) <= 4, true, true, Localization.UiStrings.Bx());
        }
        public void SelectThirdOption()
        {
            Owner.ApplyToOwners(DelegateCache.Instance.SetWristHandOff);
        }
        public void SelectFourthOption()
        {
            Owner.ApplyToOwners(DelegateCache.Instance.SetWristHandOn);
        }
        public ActionItem CreateFollowItem(string text, int index)
        {
            FollowTargetAction action = new FollowTargetAction { Owner = this, idx = index };
            // Selection compares the enum's integer value with the item index, so item order must
            // follow the FollowTarget values.
            return new ActionItem(text, action.Dispatch, (int)Owner.SharedOptions.Follow == action.idx, true, true, Localization.UiStrings.Bx());
        }
        public void SelectFifthOption()
        {
            Owner.ApplyToOwners(DelegateCache.Instance.ShowTouchModeHint);
        }
        public void SelectSixthOption()
        {
            Owner.ApplyToOwners(DelegateCache.Instance.HideTouchModeHint);
        }
        public void SelectSeventhOption()
        {
            Owner.ApplyToOwners(DelegateCache.Instance.DisableSingleHandMode);
        }
        public void SelectEighthOption()
        {
            Owner.ApplyToOwners(DelegateCache.Instance.EnableSingleHandMode);
        }
    }
    /// <summary>
    /// Dispatch builds the ApplyCode delegate once per instance and hands it to ApplyToOwners,
    /// which calls LoadWorkspaceSelection with the stored code on each controller it is applied to.
    /// </summary>
    private sealed class ApplyCodeAction
    {
        public string code;
        public FontOptionsMenu Owner;
        public Action<HubController> CachedAction;
        public void Dispatch()
        {
            Owner.Owner.ApplyToOwners(CachedAction ?? (CachedAction = ApplyCode));
        }
        public void ApplyCode(HubController controller)
        {
            controller.LoadWorkspaceSelection(code);
        }
    }
    private sealed class FontSizeAction
    {
        public int Percent;
        public FontOptionsMenu Owner;
        public Action<HubController> CachedAction;
        public void Dispatch()
        {
            // Same lazy caching as ApplyCodeAction; each controller is set to the stored Percent.
            Owner.Owner.ApplyToOwners(CachedAction ?? (CachedAction = ApplyPercent));
        }
        public void ApplyPercent(HubController controller)
        {
            controller.SetInterfaceFontScalePercent(Percent);
        }
    }
    private sealed class FollowTargetAction
    {
        public int idx;
        public FontOptionsMenu Owner;
        public Action<HubController> CachedAction;
        public void Dispatch()
        {
            Owner.Owner.ApplyToOwners(CachedAction ?? (CachedAction = ApplyFollowTarget));
        }
        public void ApplyFollowTarget(HubController controller)
        {
            // The index is cast straight to FollowTarget, then ApplyPlacementChange runs so
            // placement uses the new target; setting the value after the call would leave
            // placement stale.
            controller.SharedOptions.Follow = (FollowTarget)idx;
            controller.ApplyPlacementChange();
        }
    }
    /// <summary>
    /// Holds the help view's selected index and the callbacks for its navigation and topic items.
    /// </summary>
    private sealed class HelpBuildContext
    {
        public HubController Owner;
        public int selectedIndex;
        public Func<HelpTopic, HudPainter.MenuItem> ItemFactory;
        public void GoToHome()
        {
            Owner.CloseWindow(Localization.UiStrings.Help());
        }
        public void ReturnToHome()
        {
            Owner.CloseWindow(Localization.UiStrings.Help());
        }
        public bool IsCurrentTopic(HelpTopic candidate)
        {
            return candidate.Id == Owner.helpTopic;
        }
        /// <summary>
        /// Indexes HelpTopics at selectedIndex - 1, so it may only be offered when selectedIndex is
        /// at least 1.
        /// </summary>
        public void SelectPrevious()
        {
            Owner.OpenHelpTopic(HelpTopics[selectedIndex - 1].Id);
        }
        /// <summary>
        /// Indexes HelpTopics at selectedIndex + 1, so it may only be offered when a following
        /// topic exists.
        /// </summary>
        public void SelectNext()
        {
            Owner.OpenHelpTopic(HelpTopics[selectedIndex + 1].Id);
        }
        public HudPainter.MenuItem CreateTopicItem(HelpTopic topic)
        {
            SelectTopicAction action = new SelectTopicAction { Owner = this, topic = topic };
            // The label is a localization lookup of a key built from the aLc() prefix, the topic
            // id and the aLD() suffix; the item is marked when the topic is the open one.
            return new HudPainter.MenuItem(LocalizationManager.Lookup(Localization.UiStrings.aLc() + action.topic.Id + Localization.UiStrings.aLD()), action.SelectTopic, action.topic.Id == Owner.helpTopic, Localization.UiStrings.Bx(), true, false, null);
        }
    }
    private sealed class HelpTopicHeader
    {
        public string topicTitle;
        public string stepBadge;
        public HelpBuildContext Owner;
        /// <summary>
        /// The title is measured 64 narrower than the row, leaving room for the step badge, with a
        /// minimum of 28 plus 10 for the divider gap; DrawHeader takes the same 10 back off the row
        /// height.
        /// </summary>
        public double MeasureHeader(HudPainter bitmap, double width)
        {
            return Math.Max(28, bitmap.MeasureTextHeight(topicTitle, Math.Max(1, width - 64), 28, true)) + 10;
        }
        public void DrawHeader(HudPainter bitmap, Rect target)
        {
            double titleH = Math.Max(24, target.Height - 10);
            bitmap.DrawText(topicTitle, new Rect(target.X, target.Y, Math.Max(1, target.Width - 64), titleH), 28, true, false);
            // The badge is drawn across the full width starting 4 below the top, so it shares the
            // title's row, in the muted palette colour.
            bitmap.DrawSingleLineText(stepBadge, new Rect(target.X, target.Y + 4, target.Width, 20), 13, Palette.Muted, true);
            bitmap.DrawFadeDivider(target.X, target.Bottom - 1, target.Width);
        }
    }
    private sealed class ChapterGroupContext
    {
        public string chapterTitle;
        public int idx;
        public HudPainter.MenuItem[] items;
        public double rowHeight;
        public HelpTopicHeader Owner;
        /// <summary>
        /// Every chapter header after the first gets 6 extra above it to separate it from the group
        /// before; the first gets 2. Example: text height 14 gives max(24, 20) = 24, plus 6 for idx
        /// 1 makes 30.
        /// </summary>
        public double MeasureChapterHeader(HudPainter bitmap, double width)
        {
            return Math.Max(24, bitmap.MeasureTextHeight(chapterTitle, Math.Max(1, width - 18), 13, true) + 6) + (idx > 0 ? 6 : 2);
        }
        public void DrawChapterHeader(HudPainter bitmap, Rect target)
        {
            double top = target.Y + (idx > 0 ? 6 : 2), height = Math.Max(18, target.Height - (idx > 0 ? 6 : 2));
            bitmap.DrawAttentionRow(chapterTitle, new Rect(target.X + 6, top, Math.Max(1, target.Width - 10), height), true);
        }
        public double MeasureItems(HudPainter bitmap, double width)
        {
            // Height is fixed per row, not measured: rowHeight per item plus 4, the same rowHeight
            // DrawItemList is given.
            return items.Length * rowHeight + 4;
        }
        public void DrawItems(HudPainter bitmap, Rect target)
        {
            bitmap.DrawItemList(target, items, 0, rowHeight, false, Localization.UiStrings.Bx(), false, false);
        }
    }
    private sealed class SelectTopicAction
    {
        public HelpTopic topic;
        public HelpBuildContext Owner;
        public void SelectTopic()
        {
            Owner.Owner.OpenHelpTopic(topic.Id);
        }
    }
    private sealed class IllustrationPainter
    {
        public string illustrationKind;
        /// <summary>
        /// Draws the state panel named by illustrationKind into the target rect.
        /// </summary>
        public void DrawIllustration(HudPainter bitmap, Rect target)
        {
            bitmap.DrawStatePanel(illustrationKind, target);
        }
    }
    private sealed class LearningClickContext
    {
        public Point point;
        /// <summary>
        /// A click counts for a scroll region if it lands in the viewport or in the track.
        /// </summary>
        public bool HitsScrollbar(KeyValuePair<int, ScrollRegion> candidate)
        {
            return candidate.Value.Viewport.Contains(point) || candidate.Value.Track.Contains(point);
        }
        public bool HitsButton(HitRegion hit)
        {
            return hit.Bounds.Contains(point);
        }
    }
    private sealed class PressedButtonMatcher
    {
        public HitRegion pressed;
        public bool MatchesPressed(HitRegion candidate)
        {
            // Matches by label and bounds together, so a button rebuilt between press and release
            // with the same label and position still counts as the pressed one.
            return candidate.Label == pressed.Label && candidate.Bounds == pressed.Bounds;
        }
    }
    private sealed class HoverContext
    {
        public Point pointer;
        public bool HitsButtonBounds(HitRegion hit)
        {
            return hit.Bounds.Contains(pointer);
        }
        public bool HitsScrollTrack(ScrollRegion view)
        {
            // A track is only hit when Max is above zero, so regions with nothing to scroll ignore
            // the pointer.
            return view.Max > 0 && view.Track.Contains(pointer);
        }
    }
    private sealed class RasterPreviewSource
    {
        public HelpView view;
        public string key;
        /// <summary>
        /// Creates the StaRenderer on first use, starts RenderScene for the key with the surface's
        /// UiVersion, keeps the job on the view, and returns emptySettingsRaster right away.
        /// </summary>
        public BitmapSource GetRaster(LayeredSurface size)
        {
            HelpView renderedView = view;
            renderedView.Raster ??= new StaRenderer();
            view.Job = view.Raster.RenderScene(key, size, view.Surface.UiVersion, false);
            return emptySettingsRaster;
        }
    }
    private sealed class TopicIdMatcher
    {
        public string id;
        public bool MatchesTopicId(HelpTopic topic)
        {
            return topic.Id == id;
        }
    }
    private sealed class WindowSourceMatcher
    {
        public HubWindow Window9;
        public string title;
        public bool MatchesWindowSource(CaptureSource target)
        {
            // When the window has no stored application path, any window source matches; otherwise
            // the paths must match, ignoring case.
            return target.IsWindow && (string.IsNullOrEmpty(Window9.SourceApplicationPath) || string.Equals(target.ApplicationPath, Window9.SourceApplicationPath, StringComparison.OrdinalIgnoreCase));
        }
        public bool MatchesName(CaptureSource target)
        {
            return string.Equals(target.Name, title, StringComparison.OrdinalIgnoreCase);
        }
    }
    private sealed class ExtensionFilter
    {
        public string @extension;
        public Guid id;
        public bool MatchesWindowId(HubWindow candidate)
        {
            return candidate.Id == id;
        }
    }
    private sealed class WidgetCheck
    {
        public WidgetView widget;
        public ExtensionFilter Owner;
        public bool MatchesWidgetInstance(ExtensionInstance candidate)
        {
            // The instance id falls back to the definition's own Id when ExtensionInstanceId is
            // null, and the extension id must also equal the owning filter's extension.
            return candidate.Id == (widget.Definition.ExtensionInstanceId ?? widget.Definition.Id) && candidate.ExtensionId == Owner.@extension;
        }
    }
    private sealed class WorkspaceFilter
    {
        public Guid workspace;
        public bool MatchesWorkspace(Workspace candidate)
        {
            return candidate.Id == workspace;
        }
    }
    private sealed class ContentWindowFilter
    {
        public Guid contentId;
        public bool MatchesContent(HubWindow window)
        {
            return window.Id == contentId;
        }
    }
    private sealed class ArgsIdMatcher
    {
        public System.Text.Json.JsonElement args;
        public bool MatchesArgsId(CaptureSource candidate)
        {
            // Reads the property named by UiStrings.sT() once per candidate; in System.Text.Json,
            // GetProperty throws KeyNotFoundException if it is absent and GetString throws
            // InvalidOperationException for non-string values.
            return candidate.Id == args.GetProperty(Localization.UiStrings.sT()).GetString();
        }
    }
    private sealed class WindowFilter
    {
        public Guid id;
        public bool MatchesWorkspaceId(Workspace candidate)
        {
            return candidate.Id == id;
        }
    }
    private sealed class RemoveExtractMatcher
    {
        public Guid removeId;
        public Guid extractId;
        public bool MatchesRemoveId(HubWindow window)
        {
            return window.Id == removeId;
        }

        public bool MatchesExtractId(HubWindow window)
        {
            return window.Id == extractId;
        }
    }
    /// <summary>
    /// Compares a window's source in Owner.Sources with the same id in the new sources list to
    /// decide whether the window's capture must be refreshed.
    /// </summary>
    private sealed class SourceChangeDetector
    {
        public HubController Owner;
        public List<CaptureSource> sources;
        public bool HasSourceChanged(HubWindow window)
        {
            CaptureSource active = Owner.Sources.FirstOrDefault(source => source.Id == window.SourceId), current = sources.FirstOrDefault(source => source.Id == window.SourceId);
            // Missing before and present now counts as changed; present before and missing now
            // counts as changed too. Otherwise a different stable id, or for a non-window source
            // different bounds, counts as changed. && binds tighter than ||, so bounds are never
            // compared for window sources.
            return active is null ? current is not null : current is null || active.StableId != current.StableId || !active.IsWindow && active.Bounds != current.Bounds;
        }
    }
    private sealed class SourceIdMatcher
    {
        public HubWindow window;
        public bool MatchesWindowSource(CaptureSource target)
        {
            return target.Id == window.SourceId;
        }

        public bool MatchesSourceFromList(CaptureSource target)
        {
            return target.Id == window.SourceId;
        }
    }
    private sealed class StableIdMatcher
    {
        public HubWindow window;
        public bool MatchesStableSourceId(CaptureSource target)
        {
            // Stable ids compare with case-sensitive ==, unlike SourceWindowMatcher.
            return target.StableId == window.SourceStableId;
        }

        public bool MatchesStableSourceIdFromList(CaptureSource target)
        {
            return target.StableId == window.SourceStableId;
        }
    }
    /// <summary>
    /// Waits for the previous backup task first, so backups run one after another; if that task
    /// faulted, this backup is skipped and the failure notice is shown. After success it re-reads
    /// the configuration and shows the success notice, both skipped once disposed.
    /// </summary>
    private async Task BackupConfigurationAsync(string snapshot, Task previous)
    {
        try { await previous; await configurationStorage.BackupSnapshotAsync(config, snapshot); if (!disposed) { BeginConfigurationRead(); ShowNotice(Localization.UiStrings.aTc()); } }
        catch (Exception exception) { log(exception.ToString()); if (!disposed) ShowNotice(Localization.UiStrings.BAi()); }
    }
    private async void RequestNotificationPermission()
    {
        // The pending flag stops a second request while one is awaiting; nextUi is reset to 0 both
        // here and in finally.
        if (notificationPermissionPending) return;
        notificationPermissionPending = true; notificationPermissionMessage = Localization.UiStrings.BAJ(); nextUi = 0;
        // SystemNotificationsEnabled becomes true only for Allowed; the message becomes
        // UiStrings.Bx() when allowed and BAj() otherwise, and neither changes if the controller
        // was disposed during the await.
        try { var status = await Windows.UI.Notifications.Management.UserNotificationListener.Current.RequestAccessAsync(); if (!disposed) { Project.SystemNotificationsEnabled = status == Windows.UI.Notifications.Management.UserNotificationListenerAccessStatus.Allowed; notificationPermissionMessage = Project.SystemNotificationsEnabled ? Localization.UiStrings.Bx() : Localization.UiStrings.BAj(); } }
        catch { notificationPermissionMessage = Localization.UiStrings.BAK(); }
        finally { notificationPermissionPending = false; nextUi = 0; }
    }
    /// <summary>
    /// Runs lazily as an iterator, so extensionSnapshot is read when enumeration starts, not when
    /// this method is called.
    /// </summary>
    private IEnumerable<WristPage> EnumerateExtensionWristPages()
    {
        foreach (ExtensionLive live in extensionSnapshot.Live.Where(static item => item.State == ExtensionRuntimeState.Available))
        {
            WristContext context = new WristContext { Host = this, live = live };
            // Only pages accepted by the extension's IsEnabled filter are yielded; the filter
            // delegate is built once per extension and reused for all its pages.
            foreach (WristContribution page in live.Package.Manifest.Contributes.WristPages.Where(context.PageFilter ?? (context.PageFilter = context.IsEnabled)))
            {
                WristPageKey pageKey = new WristPageKey { Filter = context, page = page };
                // The page key joins the manifest id, the jr() separator and the page id, so page
                // ids only need to be unique within one extension.
                pageKey.key = string.Concat(live.Package.Manifest.Id, Localization.UiStrings.jr(), page.Id);
                // Title and source name are looked up in ExtensionLanguage, and a fixed default
                // detail height ratio is used when the manifest gives none.
                yield return new WristPage(pageKey.key, live.Package.Text(page.TitleKey, ExtensionLanguage), pageKey.Draw, pageKey.ContentLineCount, pageKey.GetOffset, pageKey.SetOffset)
                {
                    Source = live.Package.Text(live.Package.Manifest.NameKey, ExtensionLanguage),
                    Replaces = page.Replaces,
                    DefaultDetailHeightRatio = page.DetailHeightRatio.GetValueOrDefault(1.5789473684210527)
                };
            }
        }
    }
}
