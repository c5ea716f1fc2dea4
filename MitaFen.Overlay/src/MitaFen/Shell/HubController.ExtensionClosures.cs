/*
 * Small helper classes each hold a few captured values as public fields and expose one or more
 * methods that HubController passes as delegates to LINQ queries, menu items and button callbacks.
 * Most are predicates that find an extension instance, a live package, a view context, an action
 * state or a widget. Many resolve a widget's owning instance as its definition's
 * ExtensionInstanceId, or a fallback when that is null. Some chain to each other through fields (a
 * ViewPairContext reaches the active workspace through SelectedPageMatcher, ActionContext and its
 * Owner), so every link must be set before the method runs. IconLoadContext turns package icon
 * bytes into frozen bitmaps, and FeatureEnabled turns an InvalidDataException from a feature check
 * into false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MitaFen.Core;
using MitaFen.Extensions;
using MitaFen.ExtensionContracts;
using MitaFen.UpdateCore;

namespace MitaFen.Shell;

internal sealed partial class HubController : global::App.Host.IHeadsetSession, IDisposable
{
    private sealed partial class InstanceContributionKey
    {
        /// <summary>
        /// True only for widgets whose definition Kind equals UiStrings.jQ(), whose owning instance
        /// equals the instance field, and whose view matches contribution; a null or empty
        /// contribution accepts any view of that instance.
        /// </summary>
        internal bool Matches(KeyValuePair<string, HubController.WidgetView> entry)
        {
            if (entry.Value.Definition.Kind == Localization.UiStrings.jQ())
            {
                Guid? instanceId = entry.Value.Definition.ExtensionInstanceId;

                // The owner is ExtensionInstanceId when set, else the definition's own Id. A
                // definition with a null ExtensionInstanceId and Id G matches instance G; one with
                // ExtensionInstanceId H matches only H, whatever its own Id.
                return ((instanceId.HasValue ? instanceId.GetValueOrDefault() : entry.Value.Definition.Id) == instance)
                    && (string.IsNullOrEmpty(contribution)
                        || (entry.Value.Definition.ExtensionViewId == contribution));
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Pairs a widget definition with an instance so one query can find the instance that owns the
    /// definition and another can find the live package behind the instance.
    /// </summary>
    private sealed class WidgetDefinitionFilter
    {
        public WidgetDefinition definition;

        public ExtensionInstance instance;

        internal bool MatchesInstance(ExtensionInstance candidate)
        {
            Guid candidateId = candidate.Id;

            Guid? ownerId = definition.ExtensionInstanceId;

            // Falls back to definition.Id when the definition carries no ExtensionInstanceId, the
            // same owner rule used by InstanceContributionKey.Matches.
            return candidateId == (ownerId.HasValue ? ownerId.GetValueOrDefault() : definition.Id);
        }

        internal bool MatchesLive(ExtensionLive live)
        {
            // When instance is null the right side is null, so only a live package whose manifest
            // Id is also null would match.
            return live.Package.Manifest.Id == this.instance?.ExtensionId;
        }
    }

    /// <summary>
    /// Like WidgetDefinitionFilter, but the definition may be null, and the captured id then stands
    /// in as the owning instance.
    /// </summary>
    private sealed class WidgetContributionMatcher
    {
        public WidgetDefinition definition;

        public Guid id;

        public ExtensionInstance instance;

        internal bool MatchesInstance(ExtensionInstance candidate)
        {
            Guid candidateId = candidate.Id;

            Guid? ownerId = this.definition?.ExtensionInstanceId;

            // If definition is null or has no ExtensionInstanceId, the captured id is compared
            // instead; definition.Id is never used here.
            return candidateId == ownerId.GetValueOrDefault(this.id);
        }

        internal bool MatchesLive(ExtensionLive live)
        {
            return live.Package.Manifest.Id == instance?.ExtensionId;
        }

        internal bool MatchesContribution(WidgetContribution candidate)
        {
            // The view id comes from the definition first, then from the instance's TypeId. If
            // both are null, only a contribution whose Id is null matches.
            return candidate.Id == (definition?.ExtensionViewId ?? instance?.TypeId);
        }
    }

    /// <summary>
    /// Root of a chain: SelectedPageMatcher.ViewFilter points here, and ViewPairContext reaches
    /// Owner.Active through it.
    /// </summary>
    private sealed class ActionContext
    {
        public HubController Owner;

        public ViewContext context;

        internal bool MatchesView(ViewContext view)
        {
            // Matches by ViewId alone; kind, instance and workspace are not checked.
            return view.ViewId == this.context.ViewId;
        }
    }

    private sealed class SelectedPageMatcher
    {
        public string selectedPage;

        /// <summary>
        /// Must be set before ViewPairContext.MatchesWorkspaceView runs, which dereferences it.
        /// </summary>
        public HubController.ActionContext ViewFilter;

        internal bool MatchesPage(global::App.Host.WristPage page)
        {
            return page.Id == this.selectedPage;
        }
    }

    private sealed class ViewPairContext
    {
        public System.Collections.Generic.KeyValuePair<string, HubController.WidgetView> pair;

        public System.Guid instance;

        public HubController.SelectedPageMatcher PageFilter;

        internal bool MatchesWorkspaceView(MitaFen.ExtensionContracts.ViewContext candidate)
        {
            // Needs three equalities: the owning instance (falling back to the captured instance,
            // not to the definition Id), the exact ExtensionViewId, and the workspace of
            // Owner.Active. A null PageFilter, ViewFilter or Owner throws NullReferenceException
            // here.
            return candidate.InstanceId == this.pair.Value.Definition.ExtensionInstanceId.GetValueOrDefault(this.instance) && candidate.ContributionId == this.pair.Value.Definition.ExtensionViewId && candidate.WorkspaceId == this.PageFilter.ViewFilter.Owner.Active.Id;
        }
    }

    private sealed class ActionCallMatcher
    {
        /// <summary>
        /// Holds one running action call; MatchesCall compares only its instanceId.
        /// </summary>
        public (string extensionId, System.Guid instanceId, System.Guid requestId, System.Threading.Tasks.Task<MitaFen.ExtensionContracts.ActionResult> completed) call;

        public System.Func<HubController.WidgetView, bool> WidgetFilter;

        internal bool MatchesCall(HubController.WidgetView widget)
        {
            // Finds widgets owned by the call's instance, with the definition Id used when
            // ExtensionInstanceId is null.
            return (widget.Definition.ExtensionInstanceId ?? widget.Definition.Id) == this.call.instanceId;
        }
    }

    /// <summary>
    /// Builds the set of widget keys to keep and exposes predicates that pick out instances, widget
    /// ids, hand panel bindings and dock links that fall outside it.
    /// </summary>
    private sealed class RetentionFilter
    {
        public HubController Host;

        public System.Collections.Generic.HashSet<string> retained;

        public System.Collections.Generic.HashSet<string> keys;

        public System.Func<string, bool> IsKeyFilter;

        public System.Func<string, bool> IsRetainedKeyFilter;

        public System.Func<System.Guid, bool> GuidFilter;

        public System.Func<System.Guid, bool> RetainedGuidFilter;

        public System.Func<System.Collections.Generic.KeyValuePair<MitaFen.Core.FollowTarget, MitaFen.Core.HandPanelBinding>, bool> TargetFilter;

        public System.Func<System.Guid, bool> IdFilter;

        public System.Func<System.Guid, bool> IdRetainFilter;

        public System.Func<System.Collections.Generic.KeyValuePair<string, PanelDock>, bool> DockFilter;

        /// <summary>
        /// A new matcher is created per candidate. Returns true when no package in
        /// Host.extensionSnapshot.Live has the candidate's ExtensionId, so the instance has nothing
        /// running behind it.
        /// </summary>
        internal bool HasNoLiveExtension(ExtensionInstance candidate)
        {
            ExtensionLiveMatcher matcher = new ExtensionLiveMatcher();
            matcher.Instance = candidate;
            return !this.Host.extensionSnapshot.Live.Any(matcher.MatchesExtension);
        }
        /// <summary>
        /// Keys are UiStrings.wD() followed by the Guid's default ToString form; the IsNotRetained*
        /// checks, RebuildContext.IsOpenOrHidden and ContextViewMatcher build widget keys the same
        /// way, so the prefix must stay in step.
        /// </summary>
        internal void RetainIds(System.Collections.Generic.IEnumerable<System.Guid> ids)
        {
            foreach (System.Guid id in ids)
            {
                this.retained.Add(Localization.UiStrings.wD() + id.ToString());
            }
        }
        /// <summary>
        /// Keeps both ends of each dock link, but only where Host.IsWidgetKey accepts the string;
        /// other keys and parents are never added.
        /// </summary>
        internal void RetainIds(IEnumerable<KeyValuePair<string, PanelDock>> links)
        {
            foreach (var link in links)
            {
                if (Host.IsWidgetKey(link.Key)) retained.Add(link.Key);
                if (Host.IsWidgetKey(link.Value.Parent)) retained.Add(link.Value.Parent);
            }
        }
        internal bool IsNotKey(string key)
        {
            return !this.keys.Contains(key);
        }

        /// <summary>
        /// Strings that are not widget keys give false, so only widget keys can be reported as
        /// unretained.
        /// </summary>
        internal bool IsUnretainedKey(string key)
        {
            return Host.IsWidgetKey(key) && !this.retained.Contains(key);
        }

        /// <summary>
        /// True when the widget key built from id was not added to retained; the three methods that
        /// follow run the same test.
        /// </summary>
        internal bool IsNotRetained(System.Guid id)
        {
            return !retained.Contains(Localization.UiStrings.wD() + id.ToString());
        }

        internal bool IsNotRetainedGuid(System.Guid id)
        {
            return !this.retained.Contains(Localization.UiStrings.wD() + id.ToString());
        }

        /// <summary>
        /// Tests the binding's Target, not the FollowTarget key of the entry.
        /// </summary>
        internal bool IsUnretainedDock(System.Collections.Generic.KeyValuePair<MitaFen.Core.FollowTarget, MitaFen.Core.HandPanelBinding> entry)
        {
            return Host.IsWidgetKey(entry.Value.Target) && !retained.Contains(entry.Value.Target);
        }

        internal bool IsNotRetainedId(Guid id)
        {
            return !this.retained.Contains(Localization.UiStrings.wD() + id.ToString());
        }

        internal bool IsNotRetainedKey(System.Guid id)
        {
            return !this.retained.Contains(Localization.UiStrings.wD() + id.ToString());
        }

        internal bool IsUnretainedDock(System.Collections.Generic.KeyValuePair<string, MitaFen.Core.PanelDock> link)
        {
            // && binds tighter than ||, so a link counts as unretained when either end is an
            // unretained widget key. With Key retained and Parent an unretained widget key, the
            // result is true.
            return Host.IsWidgetKey(link.Key) && !this.retained.Contains(link.Key) || Host.IsWidgetKey(link.Value.Parent) && !retained.Contains(link.Value.Parent);
        }
    }

    private sealed class ExtensionLiveMatcher
    {
        public MitaFen.Extensions.ExtensionInstance Instance;

        internal bool MatchesExtension(MitaFen.Extensions.ExtensionLive live)
        {
            // Instance must be set; a null Instance throws when the predicate runs.
            return live.Package.Manifest.Id == Instance.ExtensionId;
        }
    }

    private sealed class IconLoadContext
    {
        public MitaFen.Extensions.ExtensionPackage[] packages;

        /// <summary>
        /// Decodes each icon of each package into a frozen Pbgra32 bitmap. Icons that fail with one
        /// of the caught exception types are left out and the loop goes on; any other exception
        /// ends the whole call.
        /// </summary>
        internal System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapSource> LoadIcons()
        {
            System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapSource> icons = new System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapSource>();

            foreach (MitaFen.Extensions.ExtensionPackage package in this.packages)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, byte[]> iconEntry in package.Icons)
                {
                    try
                    {
                        // A read-only stream over the icon's bytes.
                        System.IO.MemoryStream memory = new System.IO.MemoryStream(iconEntry.Value, false);

                        try
                        {
                            // OnLoad reads all pixels during Create, so the stream can be disposed
                            // in the finally block without breaking the bitmap.
                            System.Windows.Media.Imaging.BitmapFrame decoded = System.Windows.Media.Imaging.BitmapFrame.Create(
                                (System.IO.Stream)memory,
                                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad
                                );

                            System.Windows.Media.Imaging.BitmapSource pbgraSource;

                            // Formats other than Pbgra32 are converted, so every output has the
                            // same four-byte premultiplied layout.
                            if (!(decoded.Format == System.Windows.Media.PixelFormats.Pbgra32))
                            {
                                pbgraSource = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                                    decoded,
                                    System.Windows.Media.PixelFormats.Pbgra32,
                                    (System.Windows.Media.Imaging.BitmapPalette)null,
                                    0
                                    );
                            }
                            else
                            {
                                pbgraSource = decoded;
                            }

                            System.Windows.Media.Imaging.BitmapSource source = pbgraSource;

                            // Pbgra32 uses 4 bytes per pixel with no padding here; a 32x32 icon
                            // gets a stride of 128 and a 4096-byte buffer.
                            int rowStride = source.PixelWidth * 4;

                            byte[] pixels = new byte[rowStride * source.PixelHeight];
                            // Copying the raw pixels and rebuilding the bitmap below drops any
                            // link to the decoder or converter chain.
                            source.CopyPixels((System.Array)pixels, rowStride, 0);

                            System.Windows.Media.Imaging.BitmapSource output = System.Windows.Media.Imaging.BitmapSource.Create(
                                source.PixelWidth,
                                source.PixelHeight,
                                source.DpiX,
                                source.DpiY,
                                System.Windows.Media.PixelFormats.Pbgra32,
                                (System.Windows.Media.Imaging.BitmapPalette)null,
                                (System.Array)pixels,
                                rowStride
                                );

                            // A frozen bitmap is read-only and, per WPF rules, can be used from
                            // threads other than the one that made it.
                            output.Freeze();
                            // The key is the package Hash, then UiStrings.jr(), then the icon's
                            // name; a later icon with the same key replaces an earlier one.
                            icons[(package.Hash + Localization.UiStrings.jr()) + iconEntry.Key] = output;
                        }
                        finally
                        {
                            if (memory != null)
                            {
                                memory.Dispose();
                            }
                        }
                    }
                    catch (Exception ex) when (ex is System.IO.IOException || ex is System.NotSupportedException || ex is System.ArgumentException || ex is System.Runtime.InteropServices.COMException)
                    {
                    }
                }
            }

            // Empty when no package has icons or none decode; a null packages array throws before
            // any icon is read.
            return icons;
        }
    }

    private sealed class OptionApplier
    {
        public global::App.Host.ExtensionListItem option;

        public HubController Host;

        internal void Apply2()
        {
            // Builds a widget from the captured list item when the delegate fires.
            this.Host.CreateWidget(this.option);
        }
    }

    private sealed class WidgetCloser
    {
        public System.Collections.Generic.KeyValuePair<string, HubController.WidgetView> entry;

        public HubController Host;

        internal void CloseWidget()
        {
            // Passes only the captured entry's key to ToggleWidget; the WidgetView in the pair is
            // not used.
            this.Host.ToggleWidget(this.entry.Key);
        }
    }

    /// <summary>
    /// Shared by tile and chord callbacks of one widget, so each can mark that widget's view for
    /// repaint through MarkDirty.
    /// </summary>
    private sealed class RenderContext2
    {
        public HubController.WidgetView view;

        public HubController Host;

        internal void MarkDirty()
        {
            this.view.Dirty = true;
        }

        /// <summary>
        /// Each entry gets its own TileActions, so the menu item's two callbacks act on that entry
        /// and not on a later one.
        /// </summary>
        internal global::App.HudPainter.MenuItem CreateTile(global::App.Host.ClipboardEntry entry)
        {
            HubController.TileActions actions = new HubController.TileActions();
            actions.Renderer = this;
            actions.item = entry;
            System.Windows.Media.Imaging.BitmapSource image = actions.item.Image;
            string caption;

            if ((object)image == null)
            {
                // Text entries are shown on one line; "a\r\nb" becomes "a  b", with one space for
                // each replaced character.
                caption = actions.item.Text.Replace('\n', ' ').Replace('\r', ' ');
            }
            else
            {
                // The 8 and 2 are capacity hints for literal length and hole count only; they do
                // not limit the result.
                System.Runtime.CompilerServices.DefaultInterpolatedStringHandler builder = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(8, 2);
                // Image entries are captioned as UiStrings.aZy(), width, UiStrings.aSy(), height;
                // a 640x480 image gives aZy()'s text, 640, aSy()'s text, 480.
                builder.AppendLiteral(Localization.UiStrings.aZy());
                builder.AppendFormatted<int>(image.PixelWidth);
                builder.AppendLiteral(Localization.UiStrings.aSy());
                builder.AppendFormatted<int>(image.PixelHeight);
                caption = builder.ToStringAndClear();
            }

            // The main action runs Activate, and the attached ActionButton2 runs TileActions.Copy.
            return new global::App.HudPainter.MenuItem(
                caption,
                new System.Action(actions.Activate),
                false,
                Localization.UiStrings.Bx(),
                true,
                false,
                new global::App.HudPainter.ActionButton2(
                    Localization.UiStrings.ia(),
                    Localization.UiStrings.aZZ(),
                    new System.Action(actions.Copy),
                    true,
                    false
                    )
                );
        }
    }

    private sealed class ButtonChordSender
    {
        public WidgetButton button;

        public HubController.RenderContext2 Renderer;

        internal void SendChord()
        {
            // With desktop input off, no keys are sent; only the feedback text changes and the
            // view is marked dirty.
            if (!this.Renderer.Host.Project.DesktopInputEnabled)
            {
                this.Renderer.view.Feedback = Localization.UiStrings.aZz();
                this.Renderer.MarkDirty();
            }
            else
            {
                try
                {
                    ushort[] keyCodes = global::App.Host.HotkeyParser.ParseChord(this.button.Chord);

                    // The last parsed code goes first and all codes before it follow as an array.
                    // For example, codes [a, b, c] send c with [a, b], and a one-code chord sends
                    // that code with an empty array. An empty parse result throws on keyCodes[^1] and
                    // lands in the catch.
                    this.Renderer.Host.desktopInput.PressChord(keyCodes[^1], System.Linq.Enumerable.ToArray<ushort>(System.Linq.Enumerable.Take<ushort>((System.Collections.Generic.IEnumerable<ushort>)keyCodes, keyCodes.Length - 1)));
                    // Reached only if parsing and PressChord both return without throwing.
                    this.Renderer.view.Feedback = Localization.UiStrings.Bx();
                }
                catch (System.Exception)
                {
                    // Any exception, from parsing, an empty chord or PressChord, ends up as this
                    // feedback instead of leaving the handler.
                    this.Renderer.view.Feedback = Localization.UiStrings.azA();
                }

                // Marks the view dirty for both success and failure so the new feedback gets
                // drawn.
                this.Renderer.MarkDirty();
            }
        }
    }

    private sealed class TileActions
    {
        public global::App.Host.ClipboardEntry item;

        public HubController.RenderContext2 Renderer;

        internal void Activate()
        {
            // The false argument is forwarded to BeginCopy unchanged.
            this.Renderer.Host.BeginCopy(this.Renderer.view, this.item, false);
        }

        internal void Copy()
        {
            // Removes the entry from widgetClipboard by Id and does nothing there when
            // widgetClipboard is null; the view is marked dirty either way.
            this.Renderer.Host.widgetClipboard?.RemoveItem(this.item.Id);
            this.Renderer.MarkDirty();
        }
    }

    private sealed class RebuildContext
    {
        public HubController Host;

        public MitaFen.Extensions.ExtensionSnapshot latest;

        public System.Func<HubController.WidgetView, bool> WidgetFilter;

        /// <summary>
        /// Keys with no WidgetView count as visible. A known widget is visible only when Open and
        /// its hand panel is missing or has Collapsed not equal to true, so a widget in a collapsed
        /// panel gives false.
        /// </summary>
        internal bool IsVisibleKey(string widgetKey)
        {
            HubController.WidgetView existing;

            return !this.Host.widgetViews.TryGetValue(widgetKey, out existing) || existing.Open && this.Host.FindHandPanel(widgetKey)?.Collapsed != true;
        }

        /// <summary>
        /// Only widgets of kind UiStrings.jQ() can pass. Open ones give true; closed ones give true
        /// only if their wD()-prefixed key is in extensionHiddenViews.
        /// </summary>
        internal bool IsOpenOrHidden(HubController.WidgetView widget)
        {
            if (widget.Definition.Kind == Localization.UiStrings.jQ())
            {
                if (!widget.Open)
                {
                    return this.Host.extensionHiddenViews.Contains(Localization.UiStrings.wD() + widget.Definition.Id.ToString());
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when some package in the latest snapshot owns the pin's extension, contributes its
        /// action, and FeatureEnabled allows that action under the UiStrings.PZ() kind.
        /// </summary>
        internal bool HasLivePin(MitaFen.Core.ExtensionToolbarPin toolbarPin)
        {
            ToolbarPinFilter filter = new ToolbarPinFilter();
            filter.pin = toolbarPin;
            return System.Linq.Enumerable.Any<MitaFen.Extensions.ExtensionLive>((System.Collections.Generic.IEnumerable<MitaFen.Extensions.ExtensionLive>)this.latest.Live, new System.Func<MitaFen.Extensions.ExtensionLive, bool>(filter.HasEnabledPinAction));
        }

        internal bool HasLiveBinding(MitaFen.Core.ControllerBinding controllerBinding)
        {
            ControllerBindingFilter filter = new ControllerBindingFilter();
            filter.Binding2 = controllerBinding;
            // A binding without an ExtensionId gives false before the live list is scanned.
            return filter.Binding2.ExtensionId != null && System.Linq.Enumerable.Any<MitaFen.Extensions.ExtensionLive>((System.Collections.Generic.IEnumerable<MitaFen.Extensions.ExtensionLive>)this.latest.Live, new System.Func<MitaFen.Extensions.ExtensionLive, bool>(filter.HasEnabledBindingAction));
        }

        internal bool HasLiveExtension(string extensionId)
        {
            ExtensionIdMatcher2 matcher = new ExtensionIdMatcher2();
            matcher.extId = extensionId;
            // Checks only that a package with this id is live in the latest snapshot, not that any
            // feature is enabled.
            return System.Linq.Enumerable.Any<MitaFen.Extensions.ExtensionLive>((System.Collections.Generic.IEnumerable<MitaFen.Extensions.ExtensionLive>)this.latest.Live, new System.Func<MitaFen.Extensions.ExtensionLive, bool>(matcher.MatchesExtensionId));
        }
    }

    private sealed class WidgetInstanceFilter
    {
        public HubController.WidgetView widget;

        internal bool MatchesWidgetInstance(MitaFen.Extensions.ExtensionInstance candidate)
        {
            System.Guid candidateId = candidate.Id;
            System.Nullable<System.Guid> ownerId = this.widget.Definition.ExtensionInstanceId;
            // Same owner rule as WidgetDefinitionFilter.MatchesInstance, taken from the widget's
            // own definition.
            return candidateId

                == (ownerId.HasValue ? ownerId.GetValueOrDefault() : this.widget.Definition.Id);
        }
    }

    private sealed class ToolbarPinFilter
    {
        public MitaFen.Core.ExtensionToolbarPin pin;

        public System.Func<MitaFen.ExtensionContracts.ActionContribution, bool> ActionFilter;

        internal bool HasEnabledPinAction(MitaFen.Extensions.ExtensionLive live)
        {
            if (live.Package.Manifest.Id == this.pin.ExtensionId)
            {
                // The action predicate is built on first use and cached in ActionFilter, then
                // reused for each later live package.
                if (System.Linq.Enumerable.Any<MitaFen.ExtensionContracts.ActionContribution>((System.Collections.Generic.IEnumerable<MitaFen.ExtensionContracts.ActionContribution>)live.Package.Manifest.Contributes.Actions, this.ActionFilter ?? (this.ActionFilter = new System.Func<MitaFen.ExtensionContracts.ActionContribution, bool>(this.MatchesPinAction))))
                {
                    // The action must exist in the manifest and be enabled; an
                    // InvalidDataException from the feature check gives false through
                    // FeatureEnabled.
                    return FeatureEnabled(live, Localization.UiStrings.PZ(), this.pin.ActionId);
                }
            }

            return false;
        }

        internal bool MatchesPinAction(MitaFen.ExtensionContracts.ActionContribution action)
        {
            return action.Id == this.pin.ActionId;
        }
    }

    private sealed class ControllerBindingFilter
    {
        public MitaFen.Core.ControllerBinding Binding2;

        public System.Func<MitaFen.ExtensionContracts.ActionContribution, bool> ActionFilter;

        internal bool HasEnabledBindingAction(MitaFen.Extensions.ExtensionLive live)
        {
            if (live.Package.Manifest.Id == this.Binding2.ExtensionId)
            {
                // Same lazy predicate cache as ToolbarPinFilter, keyed on the binding's ActionId.
                if (System.Linq.Enumerable.Any<MitaFen.ExtensionContracts.ActionContribution>((System.Collections.Generic.IEnumerable<MitaFen.ExtensionContracts.ActionContribution>)live.Package.Manifest.Contributes.Actions, this.ActionFilter ?? (this.ActionFilter = new System.Func<MitaFen.ExtensionContracts.ActionContribution, bool>(this.MatchesBindingAction))))
                {
                    return FeatureEnabled(live, Localization.UiStrings.PZ(), this.Binding2.ActionId);
                }
            }

            return false;
        }

        internal bool MatchesBindingAction(MitaFen.ExtensionContracts.ActionContribution action)
        {
            return action.Id == this.Binding2.ActionId;
        }
    }

    private sealed class ExtensionIdMatcher2
    {
        public string extId;

        internal bool MatchesExtensionId(MitaFen.Extensions.ExtensionLive live)
        {
            return live.Package.Manifest.Id == this.extId;
        }
    }

    private sealed class ContextViewMatcher
    {
        public HubController Host;

        public MitaFen.ExtensionContracts.ViewContext context;

        /// <summary>
        /// A widget matches only if it is open, Host.IsViewPaintable accepts its wD()-prefixed key,
        /// its owning instance equals the context's InstanceId, and its view id agrees with the
        /// context.
        /// </summary>
        internal bool MatchesContext(HubController.WidgetView widget)
        {
            if (widget.Open)
            {
                if (this.Host.IsViewPaintable(string.Concat(Localization.UiStrings.wD(), widget.Definition.Id.ToString()), widget))
                {
                    System.Nullable<System.Guid> ownerId = widget.Definition.ExtensionInstanceId;

                    if ((ownerId.HasValue ? ownerId.GetValueOrDefault() : widget.Definition.Id) == this.context.InstanceId)
                    {
                        // A null ExtensionViewId falls back to the context's ContributionId, so
                        // such a widget matches any contribution of that instance.
                        return (widget.Definition.ExtensionViewId ?? this.context.ContributionId) == this.context.ContributionId;
                    }
                }
            }

            return false;
        }
    }

    private sealed class HitScope
    {
        public System.Windows.Point point;

        internal bool ContainsPoint(global::App.Controls.HitRegion region)
        {
            return region.Bounds.Contains(this.point);
        }
    }

    private sealed class ButtonMatcher
    {
        public global::App.Controls.HitRegion button;

        internal bool MatchesButton(global::App.Controls.HitRegion candidate)
        {
            // Compares by value, so a region rebuilt with the same Bounds and Label matches even
            // when it is a different object.
            return candidate.Bounds == this.button.Bounds && candidate.Label == this.button.Label;
        }
    }

    private sealed class KeyTupleFactory
    {
        public string key;

        internal (string, bool) WithFlag(bool flag)
        {
            // Pairs the captured key with each flag, for projections that need a (key, flag) tuple
            // per item.
            return (this.key, flag);
        }
    }

    private sealed class ResolvedViewQuery
    {
        public System.Guid instance;

        public MitaFen.Extensions.ExtensionInstance @record;

        public string kind;

        public string contribution;

        public HubController Host;

        public MitaFen.ExtensionContracts.ViewContext context;

        internal bool MatchesInstanceId(MitaFen.Extensions.ExtensionInstance candidate)
        {
            return candidate.Id == this.instance;
        }

        internal bool MatchesRecordExtension(MitaFen.Extensions.ExtensionLive live)
        {
            return live.Package.Manifest.Id == this.record?.ExtensionId;
        }

        internal bool MatchesViewContext(MitaFen.ExtensionContracts.ViewContext view)
        {
            // Instance and Kind must match. A null contribution accepts any ContributionId, but an
            // empty string must match exactly, unlike InstanceContributionKey, and the view must
            // be in the active workspace.
            if (view.InstanceId == this.instance && view.Kind == this.kind)
            {
                if (this.contribution == null || view.ContributionId == this.contribution)
                {
                    return view.WorkspaceId == this.Host.Active.Id;
                }
            }

            return false;
        }

        internal bool MatchesSnapshot(MitaFen.ExtensionContracts.ViewSnapshot snapshot)
        {
            System.Guid snapshotViewId = snapshot.ViewId;
            System.Nullable<System.Guid> contextViewId = this.context?.ViewId;

            // A null context gives false, and the && stops before ContextRevision is read;
            // otherwise ViewId and ContextRevision must both match.
            return (contextViewId.HasValue ? snapshotViewId == contextViewId.GetValueOrDefault() : false)
                && snapshot.ContextRevision == this.context.ContextRevision;
        }
    }

    private sealed class ActionQuery
    {
        public string action;

        public MitaFen.Extensions.ExtensionLive live;

        public System.Nullable<System.Guid> instance;

        internal bool MatchesAction(MitaFen.ExtensionContracts.ActionContribution candidate)
        {
            return candidate.Id == this.action;
        }

        internal bool MatchesRunningCall((string extensionId, System.Guid instanceId, System.Guid requestId, System.Threading.Tasks.Task<MitaFen.ExtensionContracts.ActionResult> completed) c)
        {
            if (c.extensionId == this.live.Package.Manifest.Id)
            {
                System.Guid callInstance = c.instanceId;

                System.Nullable<System.Guid> expected = this.instance;

                // A null instance is compared as Guid.Empty, so calls made with an empty instance
                // id count as running for an instance-less query.
                if (callInstance == (expected.HasValue ? expected.GetValueOrDefault() : System.Guid.Empty))
                {
                    // Only calls whose task has not completed count as running.
                    return !c.completed.IsCompleted;
                }
            }

            return false;
        }

        internal bool MatchesActionState(MitaFen.ExtensionContracts.ActionState candidate)
        {
            if (candidate.ActionId == this.action)
            {
                System.Nullable<System.Guid> stateInstance = candidate.InstanceId;
                System.Nullable<System.Guid> expectedInstance = this.instance;
                // Nullable equality: two nulls are equal, and one null with one value is not. A
                // state with no InstanceId matches only a query with a null instance; the state
                // must also be Enabled and not Busy.
                if ((stateInstance.HasValue == expectedInstance.HasValue ? (stateInstance.HasValue ? stateInstance.GetValueOrDefault() == expectedInstance.GetValueOrDefault() : true) : false) && candidate.Enabled)
                {
                    return !candidate.Busy;
                }
            }

            return false;
        }
    }

    private sealed class ActionInvocationContext
    {
        public MitaFen.Extensions.ExtensionLive drawn;

        public string actionId;

        public MitaFen.ExtensionContracts.ViewContext source;

        public MitaFen.ExtensionContracts.ViewSnapshot view;

        public MitaFen.Extensions.ExtensionLive live;

        public MitaFen.ExtensionContracts.ActionContribution definition;

        public MitaFen.Extensions.ExtensionService service;

        public MitaFen.ExtensionContracts.ActionInvocation request;

        internal bool MatchesDrawnExtension(MitaFen.Extensions.ExtensionLive candidate)
        {
            return candidate.Package.Manifest.Id == this.drawn.Package.Manifest.Id;
        }

        internal bool MatchesActionId(MitaFen.ExtensionContracts.ActionContribution candidate)
        {
            return candidate.Id == this.actionId;
        }

        internal bool MatchesSourceView(MitaFen.ExtensionContracts.ViewContext candidate)
        {
            return candidate.ViewId == this.source.ViewId;
        }

        internal bool MatchesViewId(MitaFen.ExtensionContracts.ViewContext candidate)
        {
            return candidate.ViewId == this.view.ViewId;
        }

        internal bool MatchesCurrentView(MitaFen.ExtensionContracts.ViewContext candidate)
        {
            System.Guid candidateId = candidate.ViewId;

            // With no view snapshot, nothing matches.
            System.Nullable<System.Guid> currentViewId = this.view?.ViewId;

            if (!currentViewId.HasValue)
            {
                return false;
            }
            else
            {
                return candidateId == currentViewId.GetValueOrDefault();
            }
        }

        internal System.Threading.Tasks.Task<MitaFen.ExtensionContracts.ActionResult> InvokeAction()
        {
            // Runs with the default token, so the call cannot be cancelled from here; live and
            // request must be set first.
            return service.InvokeAsync(live.Package.Manifest.Id, request, default(System.Threading.CancellationToken));
        }
    }

    private sealed class ActionInstanceMatcher
    {
        public System.Guid id;

        public HubController.ActionInvocationContext Action2;

        internal bool MatchesActionInstance(MitaFen.Extensions.ExtensionInstance candidate)
        {
            // The instance must have this id, belong to the live package's extension, and be of
            // the action's InstanceTypeId, so an id that points to an instance of another type
            // gives false.
            return candidate.Id == this.id
                && candidate.ExtensionId == this.Action2.live.Package.Manifest.Id
                && candidate.TypeId == this.Action2.definition.InstanceTypeId;
        }
    }

    private sealed class InstanceLookup
    {
        public string extensionId;

        public string pageId;

        public System.Guid bound;

        public MitaFen.ExtensionContracts.WristContribution page;

        internal bool MatchesExtension(MitaFen.Extensions.ExtensionLive candidate)
        {
            return candidate.Package.Manifest.Id == this.extensionId;
        }

        internal bool MatchesPage(MitaFen.ExtensionContracts.WristContribution candidate)
        {
            return candidate.Id == this.pageId;
        }

        internal bool MatchesPageInstance(MitaFen.Extensions.ExtensionInstance candidate)
        {
            // Matches only the bound instance, and only if it still has the page's extension and
            // instance type.
            return candidate.Id == this.bound
                && candidate.ExtensionId == this.extensionId
                && candidate.TypeId == this.page.InstanceTypeId;
        }

        internal bool MatchesInstanceType(MitaFen.ExtensionContracts.InstanceTypeContribution candidate)
        {
            return candidate.Id == this.page.InstanceTypeId;
        }

        internal bool MatchesPageType(MitaFen.Extensions.ExtensionInstance candidate)
        {
            // Accepts any instance of the page's type in the extension, unlike
            // MatchesPageInstance, which needs the bound id.
            return candidate.ExtensionId == this.extensionId && candidate.TypeId == this.page.InstanceTypeId;
        }
    }

    private sealed class WristContentHandler
    {
        public string key;

        public MitaFen.Extensions.ExtensionLive live;

        public System.Guid instance;

        public HubController Host;

        internal bool MatchesKey(global::App.Host.WristPage page)
        {
            return page.Id == this.key;
        }

        internal bool IsContentReady(string actionId)
        {
            // Content must be ready at the host level and the action invocable for this extension
            // and instance.
            return this.Host.ExtensionContentReady
                && this.Host.CanInvokeAction(this.live, actionId, new System.Nullable<System.Guid>(this.instance));
        }

        internal void ToggleWrist()
        {
            this.Host.SetDetailOpen(!this.Host.wristDetailOpen);
        }

        internal void ToggleWristScroll(float delta)
        {
            // The scroll delta is not read; any scroll toggles the detail state just as
            // ToggleWrist does.
            this.Host.SetDetailOpen(!this.Host.wristDetailOpen);
        }
    }

    private sealed class ActionStateUpdater
    {
        public System.Guid workspace;

        public HubController.WristContentHandler ext;

        internal void ApplyChecked(string action, System.Text.Json.JsonElement args)
        {
            HubController.ActionStateFinder finder = new HubController.ActionStateFinder();
            finder.Owner = this;
            finder.actionId = action;
            // Finds the current state of the action for this handler's instance, or null if none
            // exists.
            MitaFen.ExtensionContracts.ActionState state = System.Linq.Enumerable.FirstOrDefault<MitaFen.ExtensionContracts.ActionState>((System.Collections.Generic.IEnumerable<MitaFen.ExtensionContracts.ActionState>)this.ext.live.Actions.Actions, new System.Func<MitaFen.ExtensionContracts.ActionState, bool>(finder.MatchesInstanceAction));
            // Sends the opposite of the current check state: a missing state or Checked not true
            // sends true, and Checked true sends false. The call carries the captured workspace
            // and no snapshot or view context.
            this.ext.Host.InvokeExtension(this.ext.live, finder.actionId, new System.Nullable<System.Guid>(this.ext.instance), MitaFen.ExtensionContracts.ExtensionJson.Value<global::JsonValue<bool>>(new global::JsonValue<bool>(state?.Checked != true)), Localization.UiStrings.jp(), this.workspace, (MitaFen.ExtensionContracts.ViewSnapshot)null, (MitaFen.ExtensionContracts.ViewContext)null);
        }
    }

    private sealed class ActionStateFinder
    {
        public string actionId;

        public HubController.ActionStateUpdater Owner;

        internal bool MatchesInstanceAction(MitaFen.ExtensionContracts.ActionState candidate)
        {
            if (candidate.ActionId == this.actionId)
            {
                System.Nullable<System.Guid> stateInstance = candidate.InstanceId;

                System.Guid expectedInstance = this.Owner.ext.instance;

                // States with no InstanceId never match here, unlike
                // ActionQuery.MatchesActionState, where null matches a null query instance.
                if (!stateInstance.HasValue)
                {
                    return false;
                }
                else
                {
                    return stateInstance.GetValueOrDefault() == expectedInstance;
                }
            }

            return false;
        }
    }

    private sealed class SnapshotMatcher
    {
        public MitaFen.ExtensionContracts.ViewContext context;

        internal bool MatchesContextView(MitaFen.ExtensionContracts.ViewSnapshot snapshot)
        {
            // Matches on ViewId only; unlike ResolvedViewQuery.MatchesSnapshot it ignores
            // ContextRevision, so an older snapshot of the same view still matches.
            System.Guid snapshotViewId = snapshot.ViewId;

            System.Nullable<System.Guid> contextViewId = this.context?.ViewId;

            if (!contextViewId.HasValue)
            {
                return false;
            }
            else
            {
                return snapshotViewId == contextViewId.GetValueOrDefault();
            }
        }
    }

    private sealed class SubpageMatcher
    {
        public string selected;

        internal bool MatchesSelected(MitaFen.ExtensionContracts.Subpage subpage)
        {
            // Exact, case-sensitive id match against the captured selection.
            return subpage.Id == this.selected;
        }
    }

    private sealed class SubpageKeyMatcher
    {
        public HubController Host;

        public string key;

        internal bool MatchesKeySubpage(MitaFen.ExtensionContracts.Subpage candidate)
        {
            // SelectedSubpage(key) is evaluated again for every subpage tested.
            return candidate.Id == this.Host.SelectedSubpage(this.key);
        }
    }

    private sealed class WristContext
    {
        public MitaFen.Extensions.ExtensionLive live;

        public HubController Host;

        public System.Func<MitaFen.ExtensionContracts.WristContribution, bool> PageFilter;

        internal bool IsEnabled(MitaFen.ExtensionContracts.WristContribution page)
        {
            // The page must be enabled under the UiStrings.WristWindow() feature kind; an
            // InvalidDataException from the check gives false.
            return FeatureEnabled(this.live, Localization.UiStrings.WristWindow(), page.Id);
        }
    }

    /// <summary>
    /// A feature kind the package doesn't know counts as not enabled rather than a throw in the frame.
    /// </summary>
    private static bool FeatureEnabled(MitaFen.Extensions.ExtensionLive live, string kind, string id)
    {
        // Only InvalidDataException is turned into false; any other exception from Enabled reaches
        // the caller.
        try { return live.Enabled(kind, id); }
        catch (System.IO.InvalidDataException) { return false; }
    }

    private sealed partial class WristPageKey
    {
        public MitaFen.ExtensionContracts.WristContribution page;

        public string key;

        /// <summary>
        /// Links the page and key to the WristContext whose predicates are used with them.
        /// </summary>
        public HubController.WristContext Filter;
    }
}
