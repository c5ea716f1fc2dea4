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
        /// A view matches only when its kind is the jQ kind and its owning instance equals
        /// instance. A null or empty contribution accepts any view id of that instance.
        /// </summary>
        internal bool Matches(KeyValuePair<string, HubController.WidgetView> fa)
        {
            if (fa.Value.Definition.Kind == Localization.UiStrings.jQ())
            {
                Guid? fb = fa.Value.Definition.ExtensionInstanceId;

                // The owning instance is ExtensionInstanceId when set and otherwise the
                // definition's own Id. For example, with Id X and no instance id the comparison
                // uses X, and with instance id Y it uses Y.
                return ((fb.HasValue ? fb.GetValueOrDefault() : fa.Value.Definition.Id) == instance)
                    && (string.IsNullOrEmpty(contribution)
                        || (fa.Value.Definition.ExtensionViewId == contribution));
            }
            else
            {
                return false;
            }
        }
    }

    private sealed class WidgetDefinitionFilter
    {
        public WidgetDefinition definition;

        public ExtensionInstance instance;

        internal bool MatchesInstance(ExtensionInstance fa)
        {
            Guid fc = fa.Id;

            Guid? fb = definition.ExtensionInstanceId;

            // The definition Id stands in when ExtensionInstanceId is null.
            return fc == (fb.HasValue ? fb.GetValueOrDefault() : definition.Id);
        }

        internal bool MatchesLive(ExtensionLive fa)
        {
            // A null instance compares as null, so only a manifest with a null Id would match.
            return fa.Package.Manifest.Id == this.instance?.ExtensionId;
        }
    }

    private sealed class WidgetContributionMatcher
    {
        public WidgetDefinition definition;

        public Guid id;

        public ExtensionInstance instance;

        internal bool MatchesInstance(ExtensionInstance fa)
        {
            Guid fc = fa.Id;

            Guid? fb = this.definition?.ExtensionInstanceId;

            // definition may be null here. Then the nullable is empty and the comparison falls
            // back to the id field.
            return fc == fb.GetValueOrDefault(this.id);
        }

        internal bool MatchesLive(ExtensionLive fa)
        {
            return fa.Package.Manifest.Id == instance?.ExtensionId;
        }

        internal bool MatchesContribution(WidgetContribution fa)
        {
            // The contribution id comes from the definition's ExtensionViewId, or from the
            // instance TypeId when that is null. If both are null, only contributions with a null
            // Id match.
            return fa.Id == (definition?.ExtensionViewId ?? instance?.TypeId);
        }
    }

    private sealed class ActionContext
    {
        public HubController Owner;

        public ViewContext context;

        internal bool MatchesView(ViewContext fa)
        {
            return fa.ViewId == this.context.ViewId;
        }
    }

    private sealed class SelectedPageMatcher
    {
        public string selectedPage;

        public HubController.ActionContext ViewFilter;

        internal bool MatchesPage(global::App.Host.WristPage fa)
        {
            return fa.Id == this.selectedPage;
        }
    }

    private sealed class ViewPairContext
    {
        public System.Collections.Generic.KeyValuePair<string, HubController.WidgetView> pair;

        public System.Guid instance;

        public HubController.SelectedPageMatcher PageFilter;

        internal bool MatchesWorkspaceView(MitaFen.ExtensionContracts.ViewContext fa)
        {
            // All three must hold. The workspace is read from the controller's Active at call
            // time, so a view context from another workspace never matches.
            return fa.InstanceId == this.pair.Value.Definition.ExtensionInstanceId.GetValueOrDefault(this.instance) && fa.ContributionId == this.pair.Value.Definition.ExtensionViewId && fa.WorkspaceId == this.PageFilter.ViewFilter.Owner.Active.Id;
        }
    }

    private sealed class ActionCallMatcher
    {
        public (string extensionId, System.Guid instanceId, System.Guid requestId, System.Threading.Tasks.Task<MitaFen.ExtensionContracts.ActionResult> completed) call;

        public System.Func<HubController.WidgetView, bool> WidgetFilter;

        internal bool MatchesCall(HubController.WidgetView fa)
        {
            // Same fallback as elsewhere: ExtensionInstanceId when set, otherwise the definition
            // Id.
            return (fa.Definition.ExtensionInstanceId ?? fa.Definition.Id) == this.call.instanceId;
        }
    }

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

        internal bool HasNoLiveExtension(ExtensionInstance fa)
        {
            ExtensionLiveMatcher fb = new ExtensionLiveMatcher();
            fb.Instance = fa;
            // True when no live extension in the controller's current snapshot has this instance's
            // extension id.
            return !this.Host.extensionSnapshot.Live.Any(fb.MatchesExtension);
        }
        /// <summary>
        /// Retained entries use the wD prefix plus the Guid in its default hyphenated form. Every
        /// IsNot... check below rebuilds exactly this string, so the two formats must stay
        /// identical.
        /// </summary>
        internal void RetainIds(System.Collections.Generic.IEnumerable<System.Guid> fa)
        {
            foreach (System.Guid fc in fa)
            {
                this.retained.Add(Localization.UiStrings.wD() + fc.ToString());
            }
        }
        /// <summary>
        /// Each end of a dock link is retained only when it is a widget key. Non-widget ends are
        /// never added.
        /// </summary>
        internal void RetainIds(IEnumerable<KeyValuePair<string, PanelDock>> links)
        {
            foreach (var fb in links)
            {
                if (Host.IsWidgetKey(fb.Key)) retained.Add(fb.Key);
                if (Host.IsWidgetKey(fb.Value.Parent)) retained.Add(fb.Value.Parent);
            }
        }
        internal bool IsNotKey(string fa)
        {
            return !this.keys.Contains(fa);
        }

        internal bool IsUnretainedKey(string fa)
        {
            return Host.IsWidgetKey(fa) && !this.retained.Contains(fa);
        }

        internal bool IsNotRetained(System.Guid fa)
        {
            return !retained.Contains(Localization.UiStrings.wD() + fa.ToString());
        }

        internal bool IsNotRetainedGuid(System.Guid fa)
        {
            return !this.retained.Contains(Localization.UiStrings.wD() + fa.ToString());
        }

        internal bool IsUnretainedDock(System.Collections.Generic.KeyValuePair<MitaFen.Core.FollowTarget, MitaFen.Core.HandPanelBinding> fa)
        {
            return Host.IsWidgetKey(fa.Value.Target) && !retained.Contains(fa.Value.Target);
        }

        internal bool IsNotRetainedId(Guid fa)
        {
            return !this.retained.Contains(Localization.UiStrings.wD() + fa.ToString());
        }

        internal bool IsNotRetainedKey(System.Guid fa)
        {
            return !this.retained.Contains(Localization.UiStrings.wD() + fa.ToString());
        }

        internal bool IsUnretainedDock(System.Collections.Generic.KeyValuePair<string, MitaFen.Core.PanelDock> fa)
        {
            // && binds tighter than ||. The entry is unretained when either its key or its parent
            // is a widget key missing from retained.
            return Host.IsWidgetKey(fa.Key) && !this.retained.Contains(fa.Key) || Host.IsWidgetKey(fa.Value.Parent) && !retained.Contains(fa.Value.Parent);
        }
    }

    private sealed class ExtensionLiveMatcher
    {
        public MitaFen.Extensions.ExtensionInstance Instance;

        internal bool MatchesExtension(MitaFen.Extensions.ExtensionLive fa)
        {
            return fa.Package.Manifest.Id == Instance.ExtensionId;
        }
    }

    private sealed class IconLoadContext
    {
        public MitaFen.Extensions.ExtensionPackage[] packages;

        /// <summary>
        /// Builds a frozen Pbgra32 bitmap for every icon of every package. The key is the package
        /// hash, a separator and the icon key, so a later icon with the same composite key
        /// overwrites an earlier one. An icon that fails to decode is skipped and the rest still
        /// load.
        /// </summary>
        internal System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapSource> LoadIcons()
        {
            System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapSource> fa = new System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapSource>();

            foreach (MitaFen.Extensions.ExtensionPackage fd in this.packages)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, byte[]> ff in fd.Icons)
                {
                    // Only IO, NotSupported, Argument and COM exceptions are swallowed, and each
                    // costs just this icon. Any other exception leaves the method.
                    try
                    {
                        System.IO.MemoryStream fg = new System.IO.MemoryStream(ff.Value, false);

                        try
                        {
                            // OnLoad decodes the whole image now, so the frame stays usable after
                            // the stream is disposed in the finally block.
                            System.Windows.Media.Imaging.BitmapFrame fh = System.Windows.Media.Imaging.BitmapFrame.Create(
                                (System.IO.Stream)fg,
                                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad
                                );

                            System.Windows.Media.Imaging.BitmapSource fo;

                            // Non-Pbgra32 images are converted first, so the raw copy below always
                            // has the 4-byte layout that the stride assumes.
                            if (!(fh.Format == System.Windows.Media.PixelFormats.Pbgra32))
                            {
                                fo = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                                    fh,
                                    System.Windows.Media.PixelFormats.Pbgra32,
                                    (System.Windows.Media.Imaging.BitmapPalette)null,
                                    0
                                    );
                            }
                            else
                            {
                                fo = fh;
                            }

                            System.Windows.Media.Imaging.BitmapSource fi = fo;

                            // Pbgra32 is 4 bytes per pixel, so the stride is width times 4. For
                            // example, a 32x32 icon has a stride of 128 and needs a 4096-byte
                            // buffer.
                            int fj = fi.PixelWidth * 4;

                            byte[] fk = new byte[fj * fi.PixelHeight];
                            fi.CopyPixels((System.Array)fk, fj, 0);

                            // The bitmap is rebuilt from the copied buffer, so the result holds
                            // only plain pixel data and no longer depends on the decoder or the
                            // stream.
                            System.Windows.Media.Imaging.BitmapSource fl = System.Windows.Media.Imaging.BitmapSource.Create(
                                fi.PixelWidth,
                                fi.PixelHeight,
                                fi.DpiX,
                                fi.DpiY,
                                System.Windows.Media.PixelFormats.Pbgra32,
                                (System.Windows.Media.Imaging.BitmapPalette)null,
                                (System.Array)fk,
                                fj
                                );

                            // A frozen bitmap is immutable and can be used from threads other than
                            // the one that created it.
                            fl.Freeze();
                            fa[(fd.Hash + Localization.UiStrings.jr()) + ff.Key] = fl;
                        }
                        finally
                        {
                            if (fg != null)
                            {
                                fg.Dispose();
                            }
                        }
                    }
                    catch (Exception fm) when (fm is System.IO.IOException || fm is System.NotSupportedException || fm is System.ArgumentException || fm is System.Runtime.InteropServices.COMException)
                    {
                    }
                }
            }

            return fa;
        }
    }

    private sealed class OptionApplier
    {
        public global::App.Host.ExtensionListItem option;

        public HubController Host;

        internal void Apply2()
        {
            this.Host.CreateWidget(this.option);
        }
    }

    private sealed class WidgetCloser
    {
        public System.Collections.Generic.KeyValuePair<string, HubController.WidgetView> entry;

        public HubController Host;

        internal void CloseWidget()
        {
            this.Host.ToggleWidget(this.entry.Key);
        }
    }

    private sealed class RenderContext2
    {
        public HubController.WidgetView view;

        public HubController Host;

        internal void MarkDirty()
        {
            this.view.Dirty = true;
        }

        /// <summary>
        /// Builds one clipboard tile. The label comes from the text, or from the pixel size when
        /// the entry has an image.
        /// </summary>
        internal global::App.HudPainter.MenuItem CreateTile(global::App.Host.ClipboardEntry fa)
        {
            HubController.TileActions fb = new HubController.TileActions();
            fb.Renderer = this;
            fb.item = fa;
            System.Windows.Media.Imaging.BitmapSource fc = fb.item.Image;
            string fe;

            if ((object)fc == null)
            {
                // CR and LF become spaces so the label stays on one line. A "\r\n" pair turns into
                // two spaces.
                fe = fb.item.Text.Replace('\n', ' ').Replace('\r', ' ');
            }
            else
            {
                // The handler's 8 and 2 are capacity hints for literal length and hole count, not
                // limits.
                System.Runtime.CompilerServices.DefaultInterpolatedStringHandler fd = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(8, 2);
                fd.AppendLiteral(Localization.UiStrings.aZy());
                fd.AppendFormatted<int>(fc.PixelWidth);
                fd.AppendLiteral(Localization.UiStrings.aSy());
                fd.AppendFormatted<int>(fc.PixelHeight);
                fe = fd.ToStringAndClear();
            }

            // The tile itself starts a copy through Activate, and its action button runs Copy.
            return new global::App.HudPainter.MenuItem(
                fe,
                new System.Action(fb.Activate),
                false,
                Localization.UiStrings.Bx(),
                true,
                false,
                new global::App.HudPainter.ActionButton2(
                    Localization.UiStrings.ia(),
                    Localization.UiStrings.aZZ(),
                    new System.Action(fb.Copy),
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

        /// <summary>
        /// With desktop input disabled, the chord is never parsed and only the feedback is set.
        /// Both branches mark the view dirty, so the feedback gets repainted.
        /// </summary>
        internal void SendChord()
        {
            if (!this.Renderer.Host.Project.DesktopInputEnabled)
            {
                this.Renderer.view.Feedback = Localization.UiStrings.aZz();
                this.Renderer.MarkDirty();
            }
            else
            {
                try
                {
                    ushort[] fa = global::App.Host.HotkeyParser.ParseChord(this.button.Chord);

                    // The last parsed code goes first and all codes before it follow as an array.
                    // For example, codes [a, b, c] send c with [a, b], and a one-code chord sends
                    // that code with an empty array. An empty parse result throws on fa[^1] and
                    // lands in the catch.
                    this.Renderer.Host.desktopInput.PressChord(fa[^1], System.Linq.Enumerable.ToArray<ushort>(System.Linq.Enumerable.Take<ushort>((System.Collections.Generic.IEnumerable<ushort>)fa, fa.Length - 1)));
                    this.Renderer.view.Feedback = Localization.UiStrings.Bx();
                }
                catch (System.Exception)
                {
                    this.Renderer.view.Feedback = Localization.UiStrings.azA();
                }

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
            this.Renderer.Host.BeginCopy(this.Renderer.view, this.item, false);
        }

        internal void Copy()
        {
            // Nothing is sent when widgetClipboard is null, but the view is still marked dirty.
            this.Renderer.Host.widgetClipboard?.RemoveItem(this.item.Id);
            this.Renderer.MarkDirty();
        }
    }

    private sealed class RebuildContext
    {
        public HubController Host;

        public MitaFen.Extensions.ExtensionSnapshot latest;

        public System.Func<HubController.WidgetView, bool> WidgetFilter;

        internal bool IsVisibleKey(string fa)
        {
            HubController.WidgetView fb;

            // A key with no widget view counts as visible. Otherwise the view must be open and its
            // hand panel not collapsed, and a missing hand panel counts as not collapsed.
            return !this.Host.widgetViews.TryGetValue(fa, out fb) || fb.Open && this.Host.FindHandPanel(fa)?.Collapsed != true;
        }

        internal bool IsOpenOrHidden(HubController.WidgetView fa)
        {
            if (fa.Definition.Kind == Localization.UiStrings.jQ())
            {
                if (!fa.Open)
                {
                    // A closed view still counts when its prefixed id is listed in
                    // extensionHiddenViews.
                    return this.Host.extensionHiddenViews.Contains(Localization.UiStrings.wD() + fa.Definition.Id.ToString());
                }
                return true;
            }
            return false;
        }

        internal bool HasLivePin(MitaFen.Core.ExtensionToolbarPin fa)
        {
            ToolbarPinFilter fb = new ToolbarPinFilter();
            fb.pin = fa;
            return System.Linq.Enumerable.Any<MitaFen.Extensions.ExtensionLive>((System.Collections.Generic.IEnumerable<MitaFen.Extensions.ExtensionLive>)this.latest.Live, new System.Func<MitaFen.Extensions.ExtensionLive, bool>(fb.HasEnabledPinAction));
        }

        internal bool HasLiveBinding(MitaFen.Core.ControllerBinding fa)
        {
            ControllerBindingFilter fb = new ControllerBindingFilter();
            fb.Binding2 = fa;
            // A binding with no extension id is rejected before any live extension is scanned.
            return fb.Binding2.ExtensionId != null && System.Linq.Enumerable.Any<MitaFen.Extensions.ExtensionLive>((System.Collections.Generic.IEnumerable<MitaFen.Extensions.ExtensionLive>)this.latest.Live, new System.Func<MitaFen.Extensions.ExtensionLive, bool>(fb.HasEnabledBindingAction));
        }

        internal bool HasLiveExtension(string fa)
        {
            ExtensionIdMatcher2 fb = new ExtensionIdMatcher2();
            fb.extId = fa;
            return System.Linq.Enumerable.Any<MitaFen.Extensions.ExtensionLive>((System.Collections.Generic.IEnumerable<MitaFen.Extensions.ExtensionLive>)this.latest.Live, new System.Func<MitaFen.Extensions.ExtensionLive, bool>(fb.MatchesExtensionId));
        }
    }

    private sealed class WidgetInstanceFilter
    {
        public HubController.WidgetView widget;

        internal bool MatchesWidgetInstance(MitaFen.Extensions.ExtensionInstance fa)
        {
            System.Guid fc = fa.Id;
            System.Nullable<System.Guid> fb = this.widget.Definition.ExtensionInstanceId;
            // The definition Id stands in when ExtensionInstanceId is null.
            return fc

                == (fb.HasValue ? fb.GetValueOrDefault() : this.widget.Definition.Id);
        }
    }

    private sealed class ToolbarPinFilter
    {
        public MitaFen.Core.ExtensionToolbarPin pin;

        public System.Func<MitaFen.ExtensionContracts.ActionContribution, bool> ActionFilter;

        internal bool HasEnabledPinAction(MitaFen.Extensions.ExtensionLive fa)
        {
            if (fa.Package.Manifest.Id == this.pin.ExtensionId)
            {
                // The predicate delegate is created on first use and cached. The pin passes only
                // if the manifest contributes the action and that action is enabled.
                if (System.Linq.Enumerable.Any<MitaFen.ExtensionContracts.ActionContribution>((System.Collections.Generic.IEnumerable<MitaFen.ExtensionContracts.ActionContribution>)fa.Package.Manifest.Contributes.Actions, this.ActionFilter ?? (this.ActionFilter = new System.Func<MitaFen.ExtensionContracts.ActionContribution, bool>(this.MatchesPinAction))))
                {
                    return FeatureEnabled(fa, Localization.UiStrings.PZ(), this.pin.ActionId);
                }
            }

            return false;
        }

        internal bool MatchesPinAction(MitaFen.ExtensionContracts.ActionContribution fa)
        {
            return fa.Id == this.pin.ActionId;
        }
    }

    private sealed class ControllerBindingFilter
    {
        public MitaFen.Core.ControllerBinding Binding2;

        public System.Func<MitaFen.ExtensionContracts.ActionContribution, bool> ActionFilter;

        internal bool HasEnabledBindingAction(MitaFen.Extensions.ExtensionLive fa)
        {
            if (fa.Package.Manifest.Id == this.Binding2.ExtensionId)
            {
                if (System.Linq.Enumerable.Any<MitaFen.ExtensionContracts.ActionContribution>((System.Collections.Generic.IEnumerable<MitaFen.ExtensionContracts.ActionContribution>)fa.Package.Manifest.Contributes.Actions, this.ActionFilter ?? (this.ActionFilter = new System.Func<MitaFen.ExtensionContracts.ActionContribution, bool>(this.MatchesBindingAction))))
                {
                    return FeatureEnabled(fa, Localization.UiStrings.PZ(), this.Binding2.ActionId);
                }
            }

            return false;
        }

        internal bool MatchesBindingAction(MitaFen.ExtensionContracts.ActionContribution fa)
        {
            return fa.Id == this.Binding2.ActionId;
        }
    }

    private sealed class ExtensionIdMatcher2
    {
        public string extId;

        internal bool MatchesExtensionId(MitaFen.Extensions.ExtensionLive fa)
        {
            return fa.Package.Manifest.Id == this.extId;
        }
    }

    private sealed class ContextViewMatcher
    {
        public HubController Host;

        public MitaFen.ExtensionContracts.ViewContext context;

        internal bool MatchesContext(HubController.WidgetView fa)
        {
            if (fa.Open)
            {
                // Only open views that are paintable under their prefixed id go on to the instance
                // comparison.
                if (this.Host.IsViewPaintable(string.Concat(Localization.UiStrings.wD(), fa.Definition.Id.ToString()), fa))
                {
                    System.Nullable<System.Guid> fc = fa.Definition.ExtensionInstanceId;

                    if ((fc.HasValue ? fc.GetValueOrDefault() : fa.Definition.Id) == this.context.InstanceId)
                    {
                        // A view with no ExtensionViewId accepts whatever contribution the context
                        // names.
                        return (fa.Definition.ExtensionViewId ?? this.context.ContributionId) == this.context.ContributionId;
                    }
                }
            }

            return false;
        }
    }

    private sealed class HitScope
    {
        public System.Windows.Point point;

        internal bool ContainsPoint(global::App.Controls.HitRegion fa)
        {
            return fa.Bounds.Contains(this.point);
        }
    }

    private sealed class ButtonMatcher
    {
        public global::App.Controls.HitRegion button;

        internal bool MatchesButton(global::App.Controls.HitRegion fa)
        {
            // Regions are compared by bounds and label, not by reference, so a rebuilt region with
            // the same geometry and label still matches.
            return fa.Bounds == this.button.Bounds && fa.Label == this.button.Label;
        }
    }

    private sealed class KeyTupleFactory
    {
        public string key;

        internal (string, bool) WithFlag(bool fa)
        {
            return (this.key, fa);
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

        internal bool MatchesInstanceId(MitaFen.Extensions.ExtensionInstance fa)
        {
            return fa.Id == this.instance;
        }

        internal bool MatchesRecordExtension(MitaFen.Extensions.ExtensionLive fa)
        {
            // A null record compares as null, so only a manifest with a null Id would match.
            return fa.Package.Manifest.Id == this.record?.ExtensionId;
        }

        internal bool MatchesViewContext(MitaFen.ExtensionContracts.ViewContext fa)
        {
            if (fa.InstanceId == this.instance && fa.Kind == this.kind)
            {
                // A null contribution accepts any ContributionId. An empty string matches only an
                // empty ContributionId.
                if (this.contribution == null || fa.ContributionId == this.contribution)
                {
                    return fa.WorkspaceId == this.Host.Active.Id;
                }
            }

            return false;
        }

        internal bool MatchesSnapshot(MitaFen.ExtensionContracts.ViewSnapshot fa)
        {
            System.Guid fb = fa.ViewId;
            System.Nullable<System.Guid> fc = this.context?.ViewId;

            // With a null context the left side is false, and && skips the ContextRevision read
            // that would otherwise dereference null.
            return (fc.HasValue ? fb == fc.GetValueOrDefault() : false)
                && fa.ContextRevision == this.context.ContextRevision;
        }
    }

    private sealed class ActionQuery
    {
        public string action;

        public MitaFen.Extensions.ExtensionLive live;

        public System.Nullable<System.Guid> instance;

        internal bool MatchesAction(MitaFen.ExtensionContracts.ActionContribution fa)
        {
            return fa.Id == this.action;
        }

        internal bool MatchesRunningCall((string extensionId, System.Guid instanceId, System.Guid requestId, System.Threading.Tasks.Task<MitaFen.ExtensionContracts.ActionResult> completed) c)
        {
            if (c.extensionId == this.live.Package.Manifest.Id)
            {
                System.Guid fb = c.instanceId;

                System.Nullable<System.Guid> fa = this.instance;

                // A null instance is compared as Guid.Empty. Only calls that have not completed
                // count.
                if (fb == (fa.HasValue ? fa.GetValueOrDefault() : System.Guid.Empty))
                {
                    return !c.completed.IsCompleted;
                }
            }

            return false;
        }

        internal bool MatchesActionState(MitaFen.ExtensionContracts.ActionState fa)
        {
            if (fa.ActionId == this.action)
            {
                System.Nullable<System.Guid> fb = fa.InstanceId;
                System.Nullable<System.Guid> fc = this.instance;
                // Both instance ids null counts as a match, while one null and one set does not.
                // The state must also be enabled and not busy.
                if ((fb.HasValue == fc.HasValue ? (fb.HasValue ? fb.GetValueOrDefault() == fc.GetValueOrDefault() : true) : false) && fa.Enabled)
                {
                    return !fa.Busy;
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

        internal bool MatchesDrawnExtension(MitaFen.Extensions.ExtensionLive fa)
        {
            return fa.Package.Manifest.Id == this.drawn.Package.Manifest.Id;
        }

        internal bool MatchesActionId(MitaFen.ExtensionContracts.ActionContribution fa)
        {
            return fa.Id == this.actionId;
        }

        internal bool MatchesSourceView(MitaFen.ExtensionContracts.ViewContext fa)
        {
            return fa.ViewId == this.source.ViewId;
        }

        internal bool MatchesViewId(MitaFen.ExtensionContracts.ViewContext fa)
        {
            return fa.ViewId == this.view.ViewId;
        }

        internal bool MatchesCurrentView(MitaFen.ExtensionContracts.ViewContext fa)
        {
            System.Guid fb = fa.ViewId;

            System.Nullable<System.Guid> fc = this.view?.ViewId;

            // With a null view there is no id to compare, so nothing matches.
            if (!fc.HasValue)
            {
                return false;
            }
            else
            {
                return fb == fc.GetValueOrDefault();
            }
        }

        internal System.Threading.Tasks.Task<MitaFen.ExtensionContracts.ActionResult> InvokeAction()
        {
            // No cancellation token is passed, so the invocation cannot be cancelled from here.
            return service.InvokeAsync(live.Package.Manifest.Id, request, default(System.Threading.CancellationToken));
        }
    }

    private sealed class ActionInstanceMatcher
    {
        public System.Guid id;

        public HubController.ActionInvocationContext Action2;

        internal bool MatchesActionInstance(MitaFen.Extensions.ExtensionInstance fa)
        {
            // All three must agree: instance id, the live extension's id, and the action's
            // declared instance type.
            return fa.Id == this.id
                && fa.ExtensionId == this.Action2.live.Package.Manifest.Id
                && fa.TypeId == this.Action2.definition.InstanceTypeId;
        }
    }

    private sealed class InstanceLookup
    {
        public string extensionId;

        public string pageId;

        public System.Guid bound;

        public MitaFen.ExtensionContracts.WristContribution page;

        internal bool MatchesExtension(MitaFen.Extensions.ExtensionLive fa)
        {
            return fa.Package.Manifest.Id == this.extensionId;
        }

        internal bool MatchesPage(MitaFen.ExtensionContracts.WristContribution fa)
        {
            return fa.Id == this.pageId;
        }

        internal bool MatchesPageInstance(MitaFen.Extensions.ExtensionInstance fa)
        {
            // An instance must match the bound id, the extension and the page's instance type
            // together.
            return fa.Id == this.bound
                && fa.ExtensionId == this.extensionId
                && fa.TypeId == this.page.InstanceTypeId;
        }

        internal bool MatchesInstanceType(MitaFen.ExtensionContracts.InstanceTypeContribution fa)
        {
            return fa.Id == this.page.InstanceTypeId;
        }

        internal bool MatchesPageType(MitaFen.Extensions.ExtensionInstance fa)
        {
            // Same as MatchesPageInstance without the id check, so it finds any instance of this
            // page's type.
            return fa.ExtensionId == this.extensionId && fa.TypeId == this.page.InstanceTypeId;
        }
    }

    private sealed class WristContentHandler
    {
        public string key;

        public MitaFen.Extensions.ExtensionLive live;

        public System.Guid instance;

        public HubController Host;

        internal bool MatchesKey(global::App.Host.WristPage fa)
        {
            return fa.Id == this.key;
        }

        internal bool IsContentReady(string fa)
        {
            return this.Host.ExtensionContentReady
                && this.Host.CanInvokeAction(this.live, fa, new System.Nullable<System.Guid>(this.instance));
        }

        internal void ToggleWrist()
        {
            this.Host.SetDetailOpen(!this.Host.wristDetailOpen);
        }

        internal void ToggleWristScroll(float fa)
        {
            // The scroll amount is ignored. Every call flips the detail state exactly as
            // ToggleWrist does.
            this.Host.SetDetailOpen(!this.Host.wristDetailOpen);
        }
    }

    private sealed class ActionStateUpdater
    {
        public System.Guid workspace;

        public HubController.WristContentHandler ext;

        /// <summary>
        /// Sends the opposite of the current Checked value for this action on this instance. A
        /// missing state or a null Checked sends true. The snapshot and view context are passed as
        /// null.
        /// </summary>
        internal void ApplyChecked(string fa, System.Text.Json.JsonElement fb)
        {
            HubController.ActionStateFinder fc = new HubController.ActionStateFinder();
            fc.Owner = this;
            fc.actionId = fa;
            MitaFen.ExtensionContracts.ActionState fd = System.Linq.Enumerable.FirstOrDefault<MitaFen.ExtensionContracts.ActionState>((System.Collections.Generic.IEnumerable<MitaFen.ExtensionContracts.ActionState>)this.ext.live.Actions.Actions, new System.Func<MitaFen.ExtensionContracts.ActionState, bool>(fc.MatchesInstanceAction));
            this.ext.Host.InvokeExtension(this.ext.live, fc.actionId, new System.Nullable<System.Guid>(this.ext.instance), MitaFen.ExtensionContracts.ExtensionJson.Value<global::JsonValue<bool>>(new global::JsonValue<bool>(fd?.Checked != true)), Localization.UiStrings.jp(), this.workspace, (MitaFen.ExtensionContracts.ViewSnapshot)null, (MitaFen.ExtensionContracts.ViewContext)null);
        }
    }

    private sealed class ActionStateFinder
    {
        public string actionId;

        public HubController.ActionStateUpdater Owner;

        internal bool MatchesInstanceAction(MitaFen.ExtensionContracts.ActionState fa)
        {
            if (fa.ActionId == this.actionId)
            {
                System.Nullable<System.Guid> fb = fa.InstanceId;

                System.Guid fc = this.Owner.ext.instance;

                // States without an instance id never match here, unlike MatchesActionState, where
                // null matches null.
                if (!fb.HasValue)
                {
                    return false;
                }
                else
                {
                    return fb.GetValueOrDefault() == fc;
                }
            }

            return false;
        }
    }

    private sealed class SnapshotMatcher
    {
        public MitaFen.ExtensionContracts.ViewContext context;

        internal bool MatchesContextView(MitaFen.ExtensionContracts.ViewSnapshot fa)
        {
            System.Guid fb = fa.ViewId;

            System.Nullable<System.Guid> fc = this.context?.ViewId;

            if (!fc.HasValue)
            {
                return false;
            }
            else
            {
                // With a null context the check above returns false before this comparison.
                return fb == fc.GetValueOrDefault();
            }
        }
    }

    private sealed class SubpageMatcher
    {
        public string selected;

        internal bool MatchesSelected(MitaFen.ExtensionContracts.Subpage fa)
        {
            return fa.Id == this.selected;
        }
    }

    private sealed class SubpageKeyMatcher
    {
        public HubController Host;

        public string key;

        internal bool MatchesKeySubpage(MitaFen.ExtensionContracts.Subpage fa)
        {
            // SelectedSubpage(key) is evaluated again for every subpage tested.
            return fa.Id == this.Host.SelectedSubpage(this.key);
        }
    }

    private sealed class WristContext
    {
        public MitaFen.Extensions.ExtensionLive live;

        public HubController Host;

        public System.Func<MitaFen.ExtensionContracts.WristContribution, bool> PageFilter;

        internal bool IsEnabled(MitaFen.ExtensionContracts.WristContribution fa)
        {
            return FeatureEnabled(this.live, Localization.UiStrings.WristWindow(), fa.Id);
        }
    }

    /// <summary>
    /// A feature kind the package doesn't know counts as not enabled rather than a throw in the frame.
    /// </summary>
    private static bool FeatureEnabled(MitaFen.Extensions.ExtensionLive live, string kind, string id)
    {
        try { return live.Enabled(kind, id); }
        catch (System.IO.InvalidDataException) { return false; }
    }

    private sealed partial class WristPageKey
    {
        public MitaFen.ExtensionContracts.WristContribution page;

        public string key;

        public HubController.WristContext Filter;
    }
}
