using System;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.Extensions;
using MitaFen.ExtensionContracts;
using static Localization.UiStrings;

namespace MitaFen.Shell
{
    internal sealed partial class HubController : IHeadsetSession, IDisposable
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Exact double equality, so this matches only the 1.137 that ApplyScaledLayout writes;
            /// the 1.173 from ApplyScale and the 1.129 from ApplyLargeScale never match. A null
            /// State lifts the comparison to false rather than throwing.
            /// </summary>
            internal bool IsScaledView(HostViewContext fa) =>
                fa.View.ContributionId == zz() &&
                fa.State?.Scale == 1.137;

            /// <summary>
            /// Builds a sample form tree seeded by fa. Every id and most texts end in
            /// fa.ToString(), so trees built from different seeds never share ids. A negative seed
            /// adds a minus sign to those strings.
            /// </summary>
            internal UiNode CreateNodeTree(int fa) =>
                        new UiNode(Lf(), aYH() + fa.ToString(), null, null,
                            null, fa % 5 != 2, false, 0, 0, 100, 1, pZ(), new[]
                                {
                                    new UiNode(LG(), aYh() + fa.ToString(),
                                        new UiText(aYI() + fa.ToString() + aYi()),
                                        null, null, true, false, 0, 0,
                                        100, 1, pZ()) { Variant =
                                            fa % 2 == 0 ? Ll()
                                            : Lk() },
                                    new UiNode(Le(), aYJ() + fa.ToString(), null,
                                        new UiText(aYj() + fa.ToString()),
                                        null, true, fa % 3 == 0,
                                        0, 0, 100, 1, pZ(), new[]
                                        {
                                            new UiNode(
                                                    LG(),
                                                    aYK() + fa.ToString(),
                                                    new UiText(aYk()),
                                                    null, null, true,
                                                    false,
                                                    0, 0, 100, 1, pZ())
                                                { Variant = jT() },
                                            new UiNode(LH(),
                                                    auz() + fa.ToString(),
                                                    null,
                                                    new UiText(aYL()),
                                                    aAy(), true, false,
                                                    0, 0, 100, 1, pZ())
                                                { Variant = LJ() },
                                            new UiNode(
                                                    LF(),
                                                    aYl() + fa.ToString(),
                                                    null, null, null, true,
                                                    false,
                                                    0, 0, 100, 1, pZ(), new[]
                                                        {
                                                            new UiNode(
                                                                LH(),
                                                                aYM() + fa.ToString(),
                                                                null,
                                                                new UiText(aYm()),
                                                                aAy(),
                                                                true,
                                                                false,
                                                                0, 0, 100, 1,
                                                                pZ())
                                                            { Variant = LM() },
                                                            new UiNode(
                                                                LH(),
                                                                aYN() + fa.ToString(),
                                                                null,
                                                                new UiText(aYn()),
                                                                aAy(),
                                                                true,
                                                                false,
                                                                0, 0, 100, 1,
                                                                pZ())
                                                        })
                                                    { Variant = MW() }
                                        }) { Variant =
                                            fa % 2 == 0 ? Lj()
                                            : LK() },
                                    new UiNode(LF(), aVP() + fa.ToString(), null
                                        , null,
                                        null, true, false, 0, 0,
                                        100, 1, pZ(), new[]
                                        {
                                            new UiNode(
                                                 KW(),
                                                 aYO() + fa.ToString(),
                                                 null,
                                                 new UiText(aYo() +
                                                     fa.ToString()),
                                                 null, true,
                                                 fa % 2 == 0, 0, 0, 100, 1,
                                                 pZ()),
                                            new UiNode(
                                                 LH(),
                                                 aYP() + fa.ToString(),
                                                 null,
                                                 new UiText(aYp() +
                                                     fa.ToString()),
                                                 aAy(), true, false,
                                                     0, 0, 100, 1,
                                                     pZ())
                                        }),
                                    new UiNode(LI(), aYQ() + fa.ToString(),
                                        null, new UiText(aYq() +
                                            fa.ToString()),
                                        null, true, false, 0, 0,
                                        100, 1,
                                        pZ()) { TextValue =
                                            aYR() + fa.ToString() },
                                    new UiNode(
                                        jZ(),
                                        aYr() + fa.ToString(),
                                        null,
                                        new UiText(aYS() +
                                            fa.ToString()),
                                        null, true, false, 0, 0,
                                        100, 1, pZ()) { TextValue = Rt(),
                                                Choices = new[]
                                                { new UiChoice(Rt(),
                                                    new UiText(aYs())),
                                                  new UiChoice(Ru(),
                                                    new UiText(aYT())) }
                                        }
                                });

            internal void ApplyPayload(string fa, JsonElement fb)
            {
            }

            /// <summary>
            /// Accepts every input, including null and empty strings. AllowState, AllowText and
            /// AllowValue behave the same way.
            /// </summary>
            internal bool AllowIdentifier(string fa) => true;

            internal void ApplyStatePayload(string fa, JsonElement fb)
            {
            }

            internal bool AllowState(string fa) => true;

            /// <summary>
            /// IsEmpty is checked first. A positive width and height are both required, so a
            /// zero-size rectangle fails.
            /// </summary>
            internal bool GetKeyWidth((Rect rect, string text) fa) =>
                                                        !fa.rect.IsEmpty &&
      (fa.rect.Width > 0) && (fa.rect.Height > 0);

            internal bool AllowText(string fa) => true;

            /// <summary>
            /// aBm() is also the back label, so any region that IsBackLabel accepts also counts as
            /// a start.
            /// </summary>
            internal bool IsStartLabel(HitRegion fa) => fa.Label == aBm() ||
                                                    fa.Label == aBR();

            internal bool IsPauseLabel(HitRegion fa) => fa.Label == aBQ();

            internal bool IsResumeLabel(HitRegion fa) => fa.Label == aBl();

            internal bool IsBackLabel(HitRegion fa) => fa.Label == aBm();

            internal bool IsNextLabel(HitRegion fa) => fa.Label == Gm();

            internal bool AllowValue(string fa) => true;

            internal bool IsCloseLabel(HitRegion fa) => fa.Label == alV();

            internal void ClearSelection(string fa)
            {
            }

            internal string GetChapterTitle(HelpTopic fa) => fa.Chapter;

            internal bool IsPanelOpen(WidgetView fa) => fa.Open;

            /// <summary>
            /// Both candidates pass through PracticeKey before comparison. Because Cx() is shared
            /// with IsDismissLabel, every dismiss label also matches here.
            /// </summary>
            internal bool IsConfirmLabel(HitRegion fa) =>
                                                    fa.Label == HubController.PracticeKey(aKu()) ||
                                                    fa.Label == HubController.PracticeKey(Cx());

            internal bool IsCancelLabel(HitRegion fa) => fa.Label == akl();

            internal bool IsSaveLabel(HitRegion fa) => fa.Label == aLa();

            internal bool PassThrough(bool fa) => fa;

            internal void OnRefresh(string fa)
            {
            }

            internal void OnSelect(string fa)
            {
            }

            internal bool IsDismissLabel(HitRegion fa) => fa.Label == HubController.PracticeKey(Cx());

            internal void OnStart(string fa)
            {
            }

            internal void OnStop(string fa)
            {
            }

            /// <summary>
            /// IsHelpLabel and IsInfoLabel test the same label and always agree.
            /// </summary>
            internal bool IsHelpLabel(HitRegion fa) => fa.Label == yH();

            internal bool IsInfoLabel(HitRegion fa) => fa.Label == yH();

            internal bool IsOptionLabel(HitRegion fa) => fa.Label == ajC();

            /// <summary>
            /// StartsWith without a comparison argument is culture-sensitive. The Ordinal variants
            /// compare raw characters and can disagree with it on some strings.
            /// </summary>
            internal bool StartsWithPrefix(string fa) => fa.StartsWith(FailPrefix());

            internal void OnPrompt(string fa)
            {
            }

            /// <summary>
            /// Always throws, with the same message for every fa. ThrowUnsupportedIndex behaves
            /// identically.
            /// </summary>
            internal void ThrowUnsupported(uint fa) => throw new InvalidOperationException(
                                    aYt());

                /// <summary>
                /// Edit, Search, Rename and Copy all compare against acx(), so one toolbar item
                /// satisfies all four.
                /// </summary>
                internal bool IsEditLabel(ToolbarItem fa) => fa.Label == acx();

                /// <summary>
                /// Undo and Remove test the same label.
                /// </summary>
                internal bool IsUndoLabel(ToolbarItem fa) => fa.Label == ait();

                internal bool IsDeleteLabel(ToolbarItem fa) => fa.Label == aYU() ||
                                                        fa.Label == aYu() ||
                                                        fa.Label == acT();

                internal bool IsTitleLabel(HitRegion fa) => fa.Label == yG();

                internal bool IsSearchLabel(ToolbarItem fa) => fa.Label == acx();

                /// <summary>
                /// Submit, Accept and ConfirmItem test the same two labels and always agree.
                /// </summary>
                internal bool IsSubmitLabel(ToolbarItem fa) => fa.Label == akV() ||
                                                        fa.Label == akv();

                internal bool Identity(bool fa) => fa;

                internal bool IsAcceptLabel(ToolbarItem fa) => fa.Label == akV() ||
                                                        fa.Label == akv();

                internal bool IsConfirmItem(ToolbarItem fa) => fa.Label == akV() ||
                                                        fa.Label == akv();

                internal bool IsRemoveLabel(ToolbarItem fa) => fa.Label == ait();

                internal bool IsRenameLabel(ToolbarItem fa) => fa.Label == acx();

                internal bool IsCopyLabel(ToolbarItem fa) => fa.Label == acx();

                internal void OnLog(string fa)
                {
                }

                internal string GetChapterId(HelpTopic fa) => fa.Id;

                /// <summary>
                /// IsNotPinnedLabel and IsPinnedLabel are exact complements, as are IsFocusLabel
                /// and IsNotFocusLabel.
                /// </summary>
                internal bool IsNotPinnedLabel(HitRegion fa) => fa.Label != aLB();

                internal bool IsFocusLabel(HitRegion fa) => fa.Label == aLb();

                internal bool IsNotFocusLabel(HitRegion fa) => fa.Label != aLb();

                internal bool IsPinnedLabel(HitRegion fa) => fa.Label == aLB();

                /// <summary>
                /// The label is compared with the text that LocalizationManager.Lookup returns for
                /// aYV(), not with aYV() itself.
                /// </summary>
                internal bool IsWrappedLabel(HitRegion fa) => fa.Label == LocalizationManager.Lookup(aYV());

                internal void OnFilter(string fa)
                {
                }

                internal void OnExpand(string fa)
                {
                }

                internal void OnIndex(uint fa)
                {
                }

                internal bool StartsWithOrdinal(string fa) => fa.StartsWith(FailPrefix(),
                                                StringComparison.Ordinal);

                internal void OnCollapse(string fa)
                {
                }

                internal void OnCount(uint fa)
                {
                }

                internal void OnKeyState(ushort fa, bool fb)
                {
                }

                internal void OnTag(string fa)
                {
                }

                internal void OnOffset(uint fa)
                {
                }

                /// <summary>
                /// Only device 2 gets a hit, placed at (0.5, 0.5) because the Vector2 constructor
                /// fills both components. Every other device gets null.
                /// </summary>
                internal PointerHit CreateWindowSpec(ControllerState fa)
                {
                    return fa.Device != 2 ? null :
                                                                new PointerHit(SettingsWindow(),
                                                                    null,
                                       new Vector2(0.5f), 1,
                                       null);
                }

                internal PointerHit CreateNoWindow(ControllerState fa) => null;

                internal PointerHit CreateEmptySpec(ControllerState fa) => null;

                internal PointerHit CreateWindowSpecIfDevice(ControllerState fa)
                {
                    return fa.Device != 2 ? null :
                                                                new PointerHit(SettingsWindow(),
                                                                    null,
                                       new Vector2(0.5f), 1,
                                       null);
                }

                /// <summary>
                /// Unlike CreateWindowSpec, this returns the same hit for every device.
                /// </summary>
                internal PointerHit CreateDefaultSpec(ControllerState fa) => new PointerHit(SettingsWindow(),
                                       null,
                       new Vector2(0.5f), 1,
                       null);

                internal PointerHit CreateNullSpec(ControllerState fa) => null;

                internal bool ReturnValue(bool fa) => fa;

                internal void OnTitle(string fa)
                {
                }

                internal void OnHeight(uint fa)
                {
                }

                internal void OnLabel(string fa)
                {
                }

                internal void OnWidth(uint fa)
                {
                }

                internal bool Negate(bool fa) => !fa;

                internal bool Invert(bool fa) => !fa;

                internal bool IsNotWindow(CaptureSource fa) => !fa.IsWindow;

                internal void OnFooter(string fa)
                {
                }

                internal void OnScroll(uint fa)
                {
                }

                internal bool IsVisibleLabel(HitRegion fa)
                {
                    return fa.Label == aYv() ||
                                                        fa.Label == aYW();
                }

                internal bool HasPrefixLabel(HitRegion fa) => fa.Label.StartsWith(aEm());

                internal void OnSearch(string fa)
                {
                }

                internal void OnLimit(uint fa)
                {
                }

                internal void OnDescribe(string fa)
                {
                }

                internal void OnPage(uint fa)
                {
                }

                internal void OnHeader(string fa)
                {
                }

                internal void OnFooterText(string fa)
                {
                }

                internal void OnSubtitle(string fa)
                {
                }

                internal bool IsDeviceFour(uint fa) => fa == 4;

                internal void OnBadge(string fa)
                {
                }

                internal PointerHit CreateNoSpec(ControllerState fa) => null;

                internal bool IsNotHelpAction(ActionContribution fa) => fa.Id != jp();

                internal void ThrowUnsupportedIndex(uint fa) => throw new InvalidOperationException(
                                    aYt());

                /// <summary>
                /// Compares against the same contribution id as the HostViewContext checks, but
                /// reads it straight from the ViewContext.
                /// </summary>
                internal bool IsMatchingView(ViewContext fa) => fa.ContributionId ==
                                                           zz();

                internal bool IsSameContribution(ViewContext fa) => fa.ContributionId ==
                                                           zz();

                internal string GetUiText(UiNode fa) => fa.Content.Text;

                internal Guid GetViewId(HostViewContext fa) => fa.View.ViewId;

                /// <summary>
                /// Record `with` copies fa and changes only the listed members. For example, a
                /// request with Opacity 0.6 keeps 0.6 after this call.
                /// </summary>
                internal ViewControlRequest ApplyMediumLayout(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = WW(),
                        Width = 304,
                        Height = 240
                    };

                internal ViewControlRequest ApplyLargeLayout(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = WW(),
                        Width = 1072,
                        Height = 704
                    };

                /// <summary>
                /// Only Width changes, so the Height from the incoming request stays as it was.
                /// </summary>
                internal ViewControlRequest ApplyWidth(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = WW(),
                        Width = 1088
                    };

                /// <summary>
                /// Scale 1.137 is the value IsScaledView tests for with exact equality. Changing
                /// either one on its own breaks the match.
                /// </summary>
                internal ViewControlRequest ApplyScaledLayout(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = WW(),
                        Width = 640,
                        Height = 448,
                        Scale = 1.137
                    };

                /// <summary>
                /// The event is read twice: its Data holds a snapshot event, and that event's Data
                /// holds the context snapshot. The predicate delegate is built on the first call,
                /// stored in ViewMatchPredicate, and reused afterwards. Any holds as soon as one
                /// view passes IsScaledView.
                /// </summary>
                internal bool HasMatchingView(HostEvent fa) =>
                                                        ExtensionJson.Read<
                            HostContextSnapshot>(ExtensionJson.Read<
                            HostSnapshotEvent>(fa.Data).Data).Views

                        .Any(ViewMatchPredicate ?? (ViewMatchPredicate = Instance.IsScaledView));

                internal ViewControlRequest ApplyOperationOnly(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = Wv()
                    };

                /// <summary>
                /// Sets Pinned and AutoHide together. ApplyAlwaysVisible uses the same operation
                /// but forces AutoHide off.
                /// </summary>
                internal ViewControlRequest ApplyPinnedAutoHide(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = Ww(),
                        Pinned = true,
                        AutoHide = true
                    };

                /// <summary>
                /// HideView and ShowView send the same operation and differ only in Visible.
                /// </summary>
                internal ViewControlRequest HideView(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = kq(),
                        Visible = false
                    };

                internal ViewControlRequest ShowView(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = kq(),
                        Visible = true
                    };

                /// <summary>
                /// 0.6 and 0.63 (ApplyHighOpacity) differ by only 0.03. A check that tells them
                /// apart must compare more precisely than that.
                /// </summary>
                internal ViewControlRequest ApplyLowOpacity(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = nB(),
                        Opacity = 0.6
                    };

                internal ViewControlRequest ApplyHighOpacity(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = nB(),
                        Opacity = 0.63
                    };

                internal ViewControlRequest ApplyHand(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = so(),
                        Hand = No()
                    };

                /// <summary>
                /// AutoHide is cleared explicitly because a copied request may still carry true
                /// from ApplyPinnedAutoHide or ApplyAutoHide.
                /// </summary>
                internal ViewControlRequest ApplyAlwaysVisible(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = Ww(),
                        AlwaysVisible = true,
                        AutoHide = false
                    };

                internal ViewControlRequest ApplyNoReveal(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = Ww(),
                        RevealInView = false
                    };

                /// <summary>
                /// IsContributionMatch and its B through F variants apply the identical test.
                /// </summary>
                internal bool IsContributionMatch(HostViewContext fa) =>
                    fa.View.ContributionId == zz();

                /// <summary>
                /// 1.173 differs from the 1.137 that IsScaledView expects, so a view resized
                /// through here does not count as scaled.
                /// </summary>
                internal ViewControlRequest ApplyScale(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = WW(),
                        Scale = 1.173
                    };

                internal ViewControlRequest ApplyOperationNE(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = nE()
                    };

                internal ViewControlRequest ApplyOperationMn(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = Mn()
                    };

                internal bool IsContributionMatchB(HostViewContext fa) =>
                    fa.View.ContributionId == zz();

                internal bool IsContributionMatchC(HostViewContext fa) =>
                    fa.View.ContributionId == zz();

                internal ViewControlRequest ApplyHandAlt(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = so(),
                        Hand = No()
                    };

                internal bool IsContributionMatchD(HostViewContext fa) =>
                    fa.View.ContributionId == zz();

                internal ViewControlRequest ApplyAutoHide(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = Ww(),
                        AutoHide = true
                    };

                internal ViewControlRequest ApplyOperationMnAlt(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = Mn()
                    };

                internal bool IsContributionMatchE(HostViewContext fa) =>
                    fa.View.ContributionId == zz();

                internal ViewControlRequest ApplyOperationNEAlt(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = nE()
                    };

                internal bool IsContributionMatchF(HostViewContext fa) =>
                    fa.View.ContributionId == zz();

                internal ViewControlRequest HideViewAlt(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = kq(),
                        Visible = false
                    };

                internal ViewControlRequest ShowViewAlt(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = kq(),
                        Visible = true
                    };

                /// <summary>
                /// Same height as ApplyScaledLayout, but 16 wider and with scale 1.129, so the two
                /// layouts can be told apart.
                /// </summary>
                internal ViewControlRequest ApplyLargeScale(ViewControlRequest fa) =>
                    fa with
                    {
                        Operation = WW(),
                        Width = 656,
                        Height = 448,
                        Scale = 1.129
                    };

                internal void OnNoteA(string fa)
                {
                }

                internal void OnNoteB(uint fa)
                {
                }

                internal void OnNoteC(string fa)
                {
                }

                internal void OnNoteD(uint fa)
                {
                }

                internal void OnNoteE(string fa)
                {
                }

                internal void OnNoteF(uint fa)
                {
                }

                internal void OnNoteG(string fa)
                {
                }

                internal void OnNoteH(uint fa)
                {
                }

                internal bool StartsWithPrefixB(string fa) => fa.StartsWith(FailPrefix());

                internal void OnNoteI(string fa)
                {
                }

                internal void OnNoteJ(uint fa)
                {
                }

                internal void OnNoteK(string fa)
                {
                }

                internal void OnNoteL(uint fa)
                {
                }

                internal bool ReturnValueB(bool fa) => fa;

                internal void OnNoteM(string fa)
                {
                }

                /// <summary>
                /// `with` on Source requires Source to be non-null. Only ViewId changes, and a
                /// fresh Guid makes it differ from the incoming one.
                /// </summary>
                internal ActionInvocation SetNewViewId(ActionInvocation fa) =>
                    fa with
                    {
                        Source = fa.Source with
                        {
                            ViewId = Guid.NewGuid()
                        }
                    };

                /// <summary>
                /// Raises the revision by exactly one, so a source at revision 5 becomes 6. Source
                /// must be non-null.
                /// </summary>
                internal ActionInvocation IncrementContextRevision(ActionInvocation fa) =>
                    fa with
                    {
                        Source = fa.Source with
                        {
                            ContextRevision =
                                                                                fa.Source
                                                                                    .ContextRevision +
                                                                                1
                        }
                    };

                internal ActionInvocation SetSourceContribution(ActionInvocation fa) =>
                    fa with
                    {
                        Source = fa.Source with
                        {
                            ContributionId = aEG()
                        }
                    };

                /// <summary>
                /// Each call produces a new Guid, so repeated calls never return the same workspace
                /// id.
                /// </summary>
                internal ActionInvocation SetNewWorkspaceId(ActionInvocation fa) =>
                    fa with
                    {
                        WorkspaceId = Guid.NewGuid()
                    };

                internal ActionInvocation SetNewActivationId(ActionInvocation fa) =>
                    fa with
                    {
                        ActivationId = Guid.NewGuid()
                    };

                /// <summary>
                /// Only Source becomes null. The top-level ContextRevision keeps its value.
                /// </summary>
                internal ActionInvocation ClearSource(ActionInvocation fa) =>
                    fa with
                    {
                        Source = null
                    };

                /// <summary>
                /// Copies the source's revision to the top level so the two agree. Source must be
                /// non-null, so this cannot follow ClearSource.
                /// </summary>
                internal ActionInvocation CopyContextRevision(ActionInvocation fa) =>
                    fa with
                    {
                        ContextRevision = fa.Source.ContextRevision
                    };

                /// <summary>
                /// Copies the context field by field. The last constructor argument is always null,
                /// and Window is set after construction.
                /// </summary>
                internal DesiredExtensionView CreateDesiredView(ViewContext fa) =>
                    new(
                            fa.InstanceId,
                            fa.Kind,
                            fa.ContributionId,
                            fa.WorkspaceId,
                            fa.Width,
                            fa.Height,
                            fa.Visible,
                            fa.Language,
                            fa.FontScale,
                            null)
                        { Window = fa.Window };

                internal void OnNoteN(string fa)
                {
                }

                internal void OnNoteO(uint fa)
                {
                }

                /// <summary>
                /// Icon must be non-null, since Length is read directly. This is the exact
                /// complement of HasIcon.
                /// </summary>
                internal bool IsIconEmpty(HudPainter.TextRun fa) => fa.Icon.Length == 0;

                /// <summary>
                /// A non-empty icon wins over Text and is wrapped between aYw() and aJB(). The
                /// plain text is used only when the icon is empty.
                /// </summary>
                internal string GetTextOrIcon(HudPainter.TextRun fa) =>
            fa.Icon.Length > 0
                ? aYw() + fa.Icon + aJB()
                : fa.Text;

                internal string GetRunTextOrIcon(HudPainter.GlyphRun2 fa) =>
            fa.Run.Icon.Length > 0
                ? aYw() + fa.Run.Icon + aJB()
                : fa.Run.Text;

                internal bool IsNotWhitespace(char fa) => !char.IsWhiteSpace(fa);

                internal bool IsNotWhitespaceAlt(char fa) => !char.IsWhiteSpace(fa);

                internal bool IsNotKey(HudPainter.GlyphRun2 fa) => !fa.IsKey;

                /// <summary>
                /// An overload that differs only by tuple element types. It is true when Current
                /// ends at or above the top of Next, so rectangles whose edges touch still count.
                /// </summary>
                internal bool GetKeyWidth((Rect Current, Rect Next) pair) =>
                    pair.Current.Bottom <= pair.Next.Top;

                internal int GetLine(HudPainter.GlyphRun2 fa) => fa.Line;

                internal bool HasIcon(HudPainter.GlyphRun2 fa) => fa.Run.Icon.Length > 0;

                /// <summary>
                /// A square run is not wide, because equal width and height fail the strict
                /// comparison.
                /// </summary>
                internal bool IsWide(HudPainter.GlyphRun2 fa) => fa.Bounds.Width > fa.Bounds.Height;

                internal bool IsKeyRun(HudPainter.GlyphRun2 fa) =>
                                                        fa.IsKey;

                internal int GetLineAlt(HudPainter.GlyphRun2 fa) => fa.Line;

                internal int GetLineAltB(HudPainter.GlyphRun2 fa) => fa.Line;

                /// <summary>
                /// Only the first run in each line group is inspected. GroupBy never yields an
                /// empty group, so First() does not throw there. A null or whitespace text counts
                /// as blank.
                /// </summary>
                internal bool HasDuplicateTitles(IGrouping<int, HudPainter.GlyphRun2> fa) =>
                                                        !string.IsNullOrWhiteSpace(fa.First()
                                                            .Run.Text);

                /// <summary>
                /// Exact zero only. Rect.Empty has a width of negative infinity, so an empty
                /// rectangle does not count.
                /// </summary>
                internal bool IsZeroWidth(Rect fa) => fa.Width == 0;

                internal int GetLineAltC(HudPainter.GlyphRun2 fa) => fa.Line;

                /// <summary>
                /// True when the first run's text is not in the aYX() collection. Later runs in the
                /// group are not checked.
                /// </summary>
                internal bool GetGroupKey(IGrouping<int, HudPainter.GlyphRun2> fa) =>
                                                        !aYX().Contains(fa.First()
                                                            .Run.Text);

                internal void OnNoteP(string fa)
                {
                }

                /// <summary>
                /// string.Contains(string) compares ordinally and is case-sensitive.
                /// </summary>
                internal bool HasLabelContaining(HitRegion fa) => fa.Label.Contains(ib());

                internal bool IsIdMatch(UiNode fa) => fa.Id == aGy();

                internal bool IsIdMatchAlt(UiNode fa) => fa.Id == aga();

                /// <summary>
                /// The whole region must lie inside the 640 by 400 area at the origin, edges
                /// included. For example, x 600 with width 40 fits, but width 41 does not.
                /// </summary>
                internal bool IsWithinBounds(HitRegion fa) =>
                                                        new Rect(
                                                            0d,
                                                            0d,
                                                            640,
                                                            400).Contains(fa.Bounds);

                internal bool IsEsLabel(HitRegion fa) => fa.Label == Es();

                internal bool IsWoLabel(HitRegion fa) => fa.Label == wO();

                internal bool HasLabelContainingAlt(HitRegion fa) => fa.Label.Contains(ib());

                /// <summary>
                /// Returns an already completed task holding the same result for any arguments.
                /// Bx() fills both text fields.
                /// </summary>
                internal Task<OperationResult> FetchResult(string fa, string fb) =>
                            Task.FromResult(new OperationResult(
                                false,
                                Bx(),
                                Bx(),
                                null));

                /// <summary>
                /// Uses an ordinal prefix match on the automation id, so culture settings do not
                /// affect which buttons match.
                /// </summary>
                internal bool HasAutomationPrefix(Button fa) =>
                                                        AutomationProperties
                                                            .GetAutomationId(fa)

                                                            .StartsWith(MB(),
                                                                StringComparison
                                                                    .Ordinal);

                internal bool StartsWithPrefixC2(string fa) => fa.StartsWith(FailPrefix(),
                                                StringComparison.Ordinal);

                internal void OnNoteQ(string fa)
                {
                }

                internal bool IsFLabel(ToolbarItem fa) => fa.Label == aqP();

                internal bool HasLabelContainingB(HitRegion fa) => fa.Label.Contains(agr());

                internal bool HasLabelContainingC(HitRegion fa) => fa.Label.Contains(agS());

                internal bool HasLabelContainingD(HitRegion fa) => fa.Label.Contains(agr());

                /// <summary>
                /// Label?.Text makes a null Label fail the test instead of throwing.
                /// IsDefaultNodeAlt checks the Id alone.
                /// </summary>
                internal bool IsDefaultNode(UiNode fa) =>
                                                        fa.Id == aAy() &&
                                                        fa.Label?.Text ==
                                                        cn();

                internal bool IsDefaultNodeAlt(UiNode fa) => fa.Id == aAy();

                internal bool HasLabelContainingE(HitRegion fa) => fa.Label.Contains(agS());

                internal bool StartsWithPrefixD(string fa) => fa.StartsWith(FailPrefix(),
                                                StringComparison.Ordinal);

                internal void OnNoteR(string fa)
                {
                }

                internal void OnNoteS(uint fa)
                {
                }

                internal void OnNoteT(string fa)
                {
                }

                internal void OnNoteU(uint fa)
                {
                }

                internal void OnNoteV(string fa)
                {
                }

                internal void OnNoteW(uint fa)
                {
                }

                internal void OnNoteX(string fa)
                {
                }

                internal void OnNoteY(uint fa)
                {
                }

                internal void OnNoteZ(string fa)
                {
                }

                internal void OnNoteAA(uint fa)
                {
                }

                /// <summary>
                /// The &amp;&amp; short-circuits, so Surface is read only for hidden views and may
                /// be null on visible ones.
                /// </summary>
                internal bool IsHiddenNonInteractive(WidgetView fa) => !fa.Visible &&
                                                        !fa.Surface.Interactive;

                internal void OnNoteAB(string fa)
                {
                }

                internal void OnNoteAC(uint fa)
                {
                }

                internal bool IsILabel(HitRegion fa) => fa.Label == iM();
        }
    }
}
