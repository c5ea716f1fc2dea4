/*
 * Provides many small members on a nested cache class, shaped so callers can bind them as
 * delegates. They include label predicates over HitRegion and ToolbarItem, record `with`
 * transforms of ViewControlRequest and ActionInvocation, builders for PointerHit values, a sample
 * UiNode tree and a DesiredExtensionView, and helpers over HudPainter glyph runs. Most members
 * depend only on their argument and on helper-returned constants, and many are callbacks that
 * discard their input. The only shared state touched here is ViewMatchPredicate, which
 * HasMatchingView fills on first use with IsScaledView bound to Instance and then reuses. Many
 * members have bodies identical to others, so editing one leaves its twins unchanged.
 */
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
            /// True only when both checks pass, and the ContributionId check runs first. State is
            /// read with ?., so a null State yields a null Scale that never equals 1.137. The
            /// comparison is an exact double match against the same literal that ApplyScaledLayout
            /// writes. The 1.173 written by ApplyScale and the 1.129 written by ApplyLargeScale do
            /// not match.
            /// </summary>
            internal bool IsScaledView(HostViewContext context) =>
                context.View.ContributionId == zz() &&
                context.State?.Scale == 1.137;

            /// <summary>
            /// Builds a sample form tree seeded by seed. Every id and most texts end in
            /// seed.ToString(), so trees built from different seeds never share ids. A negative seed
            /// adds a minus sign to those strings.
            /// </summary>
            internal UiNode CreateNodeTree(int seed) =>
                        new UiNode(Lf(), aYH() + seed.ToString(), null, null,
                            null, seed % 5 != 2, false, 0, 0, 100, 1, pZ(), new[]
                                {
                                    new UiNode(LG(), aYh() + seed.ToString(),
                                        new UiText(aYI() + seed.ToString() + aYi()),
                                        null, null, true, false, 0, 0,
                                        100, 1, pZ()) { Variant =
                                            seed % 2 == 0 ? Ll()
                                            : Lk() },
                                    new UiNode(Le(), aYJ() + seed.ToString(), null,
                                        new UiText(aYj() + seed.ToString()),
                                        null, true, seed % 3 == 0,
                                        0, 0, 100, 1, pZ(), new[]
                                        {
                                            new UiNode(
                                                    LG(),
                                                    aYK() + seed.ToString(),
                                                    new UiText(aYk()),
                                                    null, null, true,
                                                    false,
                                                    0, 0, 100, 1, pZ())
                                                { Variant = jT() },
                                            new UiNode(LH(),
                                                    auz() + seed.ToString(),
                                                    null,
                                                    new UiText(aYL()),
                                                    aAy(), true, false,
                                                    0, 0, 100, 1, pZ())
                                                { Variant = LJ() },
                                            new UiNode(
                                                    LF(),
                                                    aYl() + seed.ToString(),
                                                    null, null, null, true,
                                                    false,
                                                    0, 0, 100, 1, pZ(), new[]
                                                        {
                                                            new UiNode(
                                                                LH(),
                                                                aYM() + seed.ToString(),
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
                                                                aYN() + seed.ToString(),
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
                                            seed % 2 == 0 ? Lj()
                                            : LK() },
                                    new UiNode(LF(), aVP() + seed.ToString(), null
                                        , null,
                                        null, true, false, 0, 0,
                                        100, 1, pZ(), new[]
                                        {
                                            new UiNode(
                                                 KW(),
                                                 aYO() + seed.ToString(),
                                                 null,
                                                 new UiText(aYo() +
                                                     seed.ToString()),
                                                 null, true,
                                                 seed % 2 == 0, 0, 0, 100, 1,
                                                 pZ()),
                                            new UiNode(
                                                 LH(),
                                                 aYP() + seed.ToString(),
                                                 null,
                                                 new UiText(aYp() +
                                                     seed.ToString()),
                                                 aAy(), true, false,
                                                     0, 0, 100, 1,
                                                     pZ())
                                        }),
                                    new UiNode(LI(), aYQ() + seed.ToString(),
                                        null, new UiText(aYq() +
                                            seed.ToString()),
                                        null, true, false, 0, 0,
                                        100, 1,
                                        pZ()) { TextValue =
                                            aYR() + seed.ToString() },
                                    new UiNode(
                                        jZ(),
                                        aYr() + seed.ToString(),
                                        null,
                                        new UiText(aYS() +
                                            seed.ToString()),
                                        null, true, false, 0, 0,
                                        100, 1, pZ()) { TextValue = Rt(),
                                                Choices = new[]
                                                { new UiChoice(Rt(),
                                                    new UiText(aYs())),
                                                  new UiChoice(Ru(),
                                                    new UiText(aYT())) }
                                        }
                                });

            /// <summary>
            /// Has an empty body, so neither the id nor the JSON payload is read or stored.
            /// </summary>
            internal void ApplyPayload(string id, JsonElement payload)
            {
            }

            /// <summary>
            /// Returns true for every identifier, including null and empty, without looking at the
            /// argument.
            /// </summary>
            internal bool AllowIdentifier(string identifier) => true;

            /// <summary>
            /// Empty body, like ApplyPayload: the state payload is accepted and discarded.
            /// </summary>
            internal void ApplyStatePayload(string id, JsonElement payload)
            {
            }

            /// <summary>
            /// Accepts every state string unconditionally, as AllowIdentifier, AllowText and
            /// AllowValue do for their inputs.
            /// </summary>
            internal bool AllowState(string state) => true;

            /// <summary>
            /// The text half of the tuple is ignored, and only the rectangle decides the result.
            /// IsEmpty is tested first, then both sides must be strictly positive. For example,
            /// (0,0,0,10) fails on width and (0,0,5,10) passes. The other GetKeyWidth overload
            /// takes a pair of rectangles and tests vertical order instead.
            /// </summary>
            internal bool GetKeyWidth((Rect rect, string text) entry) =>
                                                        !entry.rect.IsEmpty &&
      (entry.rect.Width > 0) && (entry.rect.Height > 0);

            internal bool AllowText(string text) => true;

            /// <summary>
            /// Matches either of two label values. The first is the same value IsBackLabel compares
            /// against, so a region with that label counts as both start and back.
            /// </summary>
            internal bool IsStartLabel(HitRegion region) => region.Label == aBm() ||
                                                    region.Label == aBR();

            /// <summary>
            /// Exact equality on the region label. Pause and resume are told apart only by which
            /// helper value each compares with.
            /// </summary>
            internal bool IsPauseLabel(HitRegion region) => region.Label == aBQ();

            internal bool IsResumeLabel(HitRegion region) => region.Label == aBl();

            /// <summary>
            /// Compares with the same value as the first branch of IsStartLabel.
            /// </summary>
            internal bool IsBackLabel(HitRegion region) => region.Label == aBm();

            internal bool IsNextLabel(HitRegion region) => region.Label == Gm();

            /// <summary>
            /// Returns true for any input and never inspects it.
            /// </summary>
            internal bool AllowValue(string input) => true;

            internal bool IsCloseLabel(HitRegion region) => region.Label == alV();

            /// <summary>
            /// Does nothing with the id, so no state changes when this is called.
            /// </summary>
            internal void ClearSelection(string id)
            {
            }

            /// <summary>
            /// Returns topic.Chapter unchanged, so a null chapter is passed on as null.
            /// </summary>
            internal string GetChapterTitle(HelpTopic topic) => topic.Chapter;

            /// <summary>
            /// Reads widget.Open directly, with no further checks.
            /// </summary>
            internal bool IsPanelOpen(WidgetView widget) => widget.Open;

            /// <summary>
            /// Both candidate keys are built by HubController.PracticeKey at each call. The second
            /// key is the one IsDismissLabel uses, so a region matching it satisfies both
            /// predicates.
            /// </summary>
            internal bool IsConfirmLabel(HitRegion region) =>
                                                    region.Label == HubController.PracticeKey(aKu()) ||
                                                    region.Label == HubController.PracticeKey(Cx());

            /// <summary>
            /// Exact, case-sensitive string equality via the == operator on the label.
            /// </summary>
            internal bool IsCancelLabel(HitRegion region) => region.Label == akl();

            internal bool IsSaveLabel(HitRegion region) => region.Label == aLa();

            /// <summary>
            /// Returns its argument unchanged, the same as Identity, ReturnValue and ReturnValueB.
            /// </summary>
            internal bool PassThrough(bool flag) => flag;

            /// <summary>
            /// OnRefresh, OnSelect, OnStart, OnStop and OnPrompt all have empty bodies and ignore
            /// their text.
            /// </summary>
            internal void OnRefresh(string text)
            {
            }

            internal void OnSelect(string text)
            {
            }

            /// <summary>
            /// Uses one of the two keys accepted by IsConfirmLabel.
            /// </summary>
            internal bool IsDismissLabel(HitRegion region) => region.Label == HubController.PracticeKey(Cx());

            internal void OnStart(string text)
            {
            }

            internal void OnStop(string text)
            {
            }

            /// <summary>
            /// IsHelpLabel and IsInfoLabel compare against the same value, so they always return
            /// the same result.
            /// </summary>
            internal bool IsHelpLabel(HitRegion region) => region.Label == yH();

            internal bool IsInfoLabel(HitRegion region) => region.Label == yH();

            internal bool IsOptionLabel(HitRegion region) => region.Label == ajC();

            /// <summary>
            /// Uses the StartsWith(string) overload, which compares with the current culture.
            /// StartsWithOrdinal, StartsWithPrefixC2 and StartsWithPrefixD use ordinal comparison
            /// and can disagree with this one for some strings. A null text throws
            /// NullReferenceException.
            /// </summary>
            internal bool StartsWithPrefix(string text) => text.StartsWith(FailPrefix());

            internal void OnPrompt(string prompt)
            {
            }

            /// <summary>
            /// Always throws, with the same message for every index. ThrowUnsupportedIndex behaves
            /// identically.
            /// </summary>
            internal void ThrowUnsupported(uint index) => throw new InvalidOperationException(
                                    aYt());

                /// <summary>
                /// The same comparison appears in IsSearchLabel, IsRenameLabel and IsCopyLabel, so
                /// all four agree for any item.
                /// </summary>
                internal bool IsEditLabel(ToolbarItem item) => item.Label == acx();

                /// <summary>
                /// Identical to IsRemoveLabel.
                /// </summary>
                internal bool IsUndoLabel(ToolbarItem item) => item.Label == ait();

                /// <summary>
                /// Accepts any of three label values and returns false for everything else.
                /// </summary>
                internal bool IsDeleteLabel(ToolbarItem item) => item.Label == aYU() ||
                                                        item.Label == aYu() ||
                                                        item.Label == acT();

                /// <summary>
                /// Unlike its neighbours, this takes a HitRegion rather than a ToolbarItem.
                /// </summary>
                internal bool IsTitleLabel(HitRegion region) => region.Label == yG();

                internal bool IsSearchLabel(ToolbarItem item) => item.Label == acx();

                /// <summary>
                /// IsSubmitLabel, IsAcceptLabel and IsConfirmItem share this exact two-value test.
                /// </summary>
                internal bool IsSubmitLabel(ToolbarItem item) => item.Label == akV() ||
                                                        item.Label == akv();

                /// <summary>
                /// Returns the flag as given.
                /// </summary>
                internal bool Identity(bool flag) => flag;

                internal bool IsAcceptLabel(ToolbarItem item) => item.Label == akV() ||
                                                        item.Label == akv();

                internal bool IsConfirmItem(ToolbarItem item) => item.Label == akV() ||
                                                        item.Label == akv();

                /// <summary>
                /// Same test as IsUndoLabel.
                /// </summary>
                internal bool IsRemoveLabel(ToolbarItem item) => item.Label == ait();

                internal bool IsRenameLabel(ToolbarItem item) => item.Label == acx();

                internal bool IsCopyLabel(ToolbarItem item) => item.Label == acx();

                /// <summary>
                /// Discards the message and writes nothing anywhere.
                /// </summary>
                internal void OnLog(string message)
                {
                }

                /// <summary>
                /// Returns topic.Id as stored, paired with GetChapterTitle, which returns the
                /// chapter.
                /// </summary>
                internal string GetChapterId(HelpTopic topic) => topic.Id;

                /// <summary>
                /// The exact negation of IsPinnedLabel. A null label is != the value, so it counts
                /// as not pinned.
                /// </summary>
                internal bool IsNotPinnedLabel(HitRegion region) => region.Label != aLB();

                internal bool IsFocusLabel(HitRegion region) => region.Label == aLb();

                /// <summary>
                /// The exact negation of IsFocusLabel, so for any region exactly one of the two is
                /// true.
                /// </summary>
                internal bool IsNotFocusLabel(HitRegion region) => region.Label != aLb();

                internal bool IsPinnedLabel(HitRegion region) => region.Label == aLB();

                /// <summary>
                /// Calls LocalizationManager.Lookup on every call rather than caching, so the
                /// comparison follows whatever Lookup returns at that moment.
                /// </summary>
                internal bool IsWrappedLabel(HitRegion region) => region.Label == LocalizationManager.Lookup(aYV());

                /// <summary>
                /// OnFilter, OnExpand, OnIndex and the other On-prefixed callbacks that follow have
                /// empty bodies and discard their arguments.
                /// </summary>
                internal void OnFilter(string filter)
                {
                }

                internal void OnExpand(string text)
                {
                }

                internal void OnIndex(uint index)
                {
                }

                /// <summary>
                /// Ordinal comparison, so the match is byte-for-byte on characters and independent
                /// of culture. A null text throws.
                /// </summary>
                internal bool StartsWithOrdinal(string text) => text.StartsWith(FailPrefix(),
                                                StringComparison.Ordinal);

                internal void OnCollapse(string text)
                {
                }

                internal void OnCount(uint count)
                {
                }

                internal void OnKeyState(ushort key, bool pressed)
                {
                }

                internal void OnTag(string tag)
                {
                }

                internal void OnOffset(uint offset)
                {
                }

                /// <summary>
                /// Returns null unless controller.Device is exactly 2. For device 2 it builds a new
                /// PointerHit from SettingsWindow(), with both vector components at 0.5 and a
                /// weight argument of 1. For example, Device 4 gives null. Each matching call
                /// allocates a new instance.
                /// </summary>
                internal PointerHit CreateWindowSpec(ControllerState controller)
                {
                    return controller.Device != 2 ? null :
                                                                new PointerHit(SettingsWindow(),
                                                                    null,
                                       new Vector2(0.5f), 1,
                                       null);
                }

                /// <summary>
                /// Always null, whatever the controller state. CreateEmptySpec, CreateNullSpec and
                /// CreateNoSpec behave the same.
                /// </summary>
                internal PointerHit CreateNoWindow(ControllerState controller) => null;

                internal PointerHit CreateEmptySpec(ControllerState controller) => null;

                /// <summary>
                /// Same body as CreateWindowSpec, including the Device == 2 gate.
                /// </summary>
                internal PointerHit CreateWindowSpecIfDevice(ControllerState controller)
                {
                    return controller.Device != 2 ? null :
                                                                new PointerHit(SettingsWindow(),
                                                                    null,
                                       new Vector2(0.5f), 1,
                                       null);
                }

                /// <summary>
                /// Ignores the controller entirely and always returns a fresh PointerHit built like
                /// the device-2 case of CreateWindowSpec.
                /// </summary>
                internal PointerHit CreateDefaultSpec(ControllerState controller) => new PointerHit(SettingsWindow(),
                                       null,
                       new Vector2(0.5f), 1,
                       null);

                internal PointerHit CreateNullSpec(ControllerState controller) => null;

                /// <summary>
                /// Identity on the flag, like PassThrough.
                /// </summary>
                internal bool ReturnValue(bool flag) => flag;

                internal void OnTitle(string title)
                {
                }

                internal void OnHeight(uint height)
                {
                }

                internal void OnLabel(string label)
                {
                }

                internal void OnWidth(uint width)
                {
                }

                /// <summary>
                /// Negate and Invert are the same logical NOT.
                /// </summary>
                internal bool Negate(bool flag) => !flag;

                internal bool Invert(bool flag) => !flag;

                /// <summary>
                /// True for any source whose IsWindow is false.
                /// </summary>
                internal bool IsNotWindow(CaptureSource source) => !source.IsWindow;

                internal void OnFooter(string footer)
                {
                }

                internal void OnScroll(uint offset)
                {
                }

                /// <summary>
                /// Two accepted labels. Any other label, including null, gives false.
                /// </summary>
                internal bool IsVisibleLabel(HitRegion region)
                {
                    return region.Label == aYv() ||
                                                        region.Label == aYW();
                }

                /// <summary>
                /// Culture-sensitive StartsWith on the label, so a null label throws.
                /// </summary>
                internal bool HasPrefixLabel(HitRegion region) => region.Label.StartsWith(aEm());

                internal void OnSearch(string query)
                {
                }

                internal void OnLimit(uint limit)
                {
                }

                internal void OnDescribe(string description)
                {
                }

                internal void OnPage(uint page)
                {
                }

                internal void OnHeader(string header)
                {
                }

                internal void OnFooterText(string footer)
                {
                }

                internal void OnSubtitle(string subtitle)
                {
                }

                /// <summary>
                /// Compares against 4, while the PointerHit builders gate on device 2.
                /// </summary>
                internal bool IsDeviceFour(uint device) => device == 4;

                internal void OnBadge(string badge)
                {
                }

                internal PointerHit CreateNoSpec(ControllerState controller) => null;

                /// <summary>
                /// True for every action whose Id differs, including a null Id.
                /// </summary>
                internal bool IsNotHelpAction(ActionContribution action) => action.Id != jp();

                /// <summary>
                /// Declared void but never returns normally. The index plays no part in the
                /// message.
                /// </summary>
                internal void ThrowUnsupportedIndex(uint index) => throw new InvalidOperationException(
                                    aYt());

                /// <summary>
                /// IsMatchingView and IsSameContribution test the same ContributionId equality on a
                /// ViewContext.
                /// </summary>
                internal bool IsMatchingView(ViewContext context) => context.ContributionId ==
                                                           zz();

                internal bool IsSameContribution(ViewContext context) => context.ContributionId ==
                                                           zz();

                /// <summary>
                /// Dereferences node.Content, so a node without content throws
                /// NullReferenceException.
                /// </summary>
                internal string GetUiText(UiNode node) => node.Content.Text;

                /// <summary>
                /// Reaches through context.View to its ViewId and does no null check.
                /// </summary>
                internal Guid GetViewId(HostViewContext context) => context.View.ViewId;

                /// <summary>
                /// Record `with` copies request and changes only the listed members. For example, a
                /// request with Opacity 0.6 keeps 0.6 after this call.
                /// </summary>
                internal ViewControlRequest ApplyMediumLayout(ViewControlRequest request) =>
                    request with
                    {
                        Operation = WW(),
                        Width = 304,
                        Height = 240
                    };

                /// <summary>
                /// Uses the same Operation value as ApplyMediumLayout, ApplyWidth,
                /// ApplyScaledLayout, ApplyScale and ApplyLargeScale, and differs from them only in
                /// the size fields.
                /// </summary>
                internal ViewControlRequest ApplyLargeLayout(ViewControlRequest request) =>
                    request with
                    {
                        Operation = WW(),
                        Width = 1072,
                        Height = 704
                    };

                /// <summary>
                /// Only Width changes. A 304x240 request becomes 1088x240 because Height keeps its
                /// incoming value.
                /// </summary>
                internal ViewControlRequest ApplyWidth(ViewControlRequest request) =>
                    request with
                    {
                        Operation = WW(),
                        Width = 1088
                    };

                /// <summary>
                /// Writes exactly the 1.137 scale that IsScaledView looks for, together with a
                /// 640x448 size.
                /// </summary>
                internal ViewControlRequest ApplyScaledLayout(ViewControlRequest request) =>
                    request with
                    {
                        Operation = WW(),
                        Width = 640,
                        Height = 448,
                        Scale = 1.137
                    };

                /// <summary>
                /// Parses hostEvent.Data as a HostSnapshotEvent, then parses that event's Data as a
                /// HostContextSnapshot, and tests whether any of its Views passes the predicate. On
                /// the first call the null-coalescing assignment stores IsScaledView bound to
                /// Instance, not to the receiver, and later calls reuse it. An empty Views list
                /// gives false.
                /// </summary>
                internal bool HasMatchingView(HostEvent hostEvent) =>
                                                        ExtensionJson.Read<
                            HostContextSnapshot>(ExtensionJson.Read<
                            HostSnapshotEvent>(hostEvent.Data).Data).Views

                        .Any(ViewMatchPredicate ?? (ViewMatchPredicate = Instance.IsScaledView));

                /// <summary>
                /// Replaces only Operation, and every other member of the request is copied as is.
                /// </summary>
                internal ViewControlRequest ApplyOperationOnly(ViewControlRequest request) =>
                    request with
                    {
                        Operation = Wv()
                    };

                /// <summary>
                /// Sets both Pinned and AutoHide. If ApplyAlwaysVisible runs afterwards, AutoHide
                /// ends up false while Pinned stays true, because the last `with` wins.
                /// </summary>
                internal ViewControlRequest ApplyPinnedAutoHide(ViewControlRequest request) =>
                    request with
                    {
                        Operation = Ww(),
                        Pinned = true,
                        AutoHide = true
                    };

                /// <summary>
                /// HideView and ShowView share one Operation value and differ only in Visible.
                /// HideViewAlt and ShowViewAlt repeat them exactly.
                /// </summary>
                internal ViewControlRequest HideView(ViewControlRequest request) =>
                    request with
                    {
                        Operation = kq(),
                        Visible = false
                    };

                internal ViewControlRequest ShowView(ViewControlRequest request) =>
                    request with
                    {
                        Operation = kq(),
                        Visible = true
                    };

                /// <summary>
                /// ApplyLowOpacity writes 0.6 and ApplyHighOpacity writes 0.63. Both use the same
                /// Operation value.
                /// </summary>
                internal ViewControlRequest ApplyLowOpacity(ViewControlRequest request) =>
                    request with
                    {
                        Operation = nB(),
                        Opacity = 0.6
                    };

                internal ViewControlRequest ApplyHighOpacity(ViewControlRequest request) =>
                    request with
                    {
                        Operation = nB(),
                        Opacity = 0.63
                    };

                /// <summary>
                /// Identical to ApplyHandAlt.
                /// </summary>
                internal ViewControlRequest ApplyHand(ViewControlRequest request) =>
                    request with
                    {
                        Operation = so(),
                        Hand = No()
                    };

                /// <summary>
                /// Forces AutoHide off alongside AlwaysVisible on. Applying ApplyAutoHide or
                /// ApplyPinnedAutoHide later turns AutoHide back on.
                /// </summary>
                internal ViewControlRequest ApplyAlwaysVisible(ViewControlRequest request) =>
                    request with
                    {
                        Operation = Ww(),
                        AlwaysVisible = true,
                        AutoHide = false
                    };

                /// <summary>
                /// Only RevealInView changes, to false, alongside the Operation value.
                /// </summary>
                internal ViewControlRequest ApplyNoReveal(ViewControlRequest request) =>
                    request with
                    {
                        Operation = Ww(),
                        RevealInView = false
                    };

                /// <summary>
                /// The same ContributionId test as the first half of IsScaledView, but without the
                /// Scale check. The B to F variants below repeat it exactly.
                /// </summary>
                internal bool IsContributionMatch(HostViewContext context) =>
                    context.View.ContributionId == zz();

                /// <summary>
                /// Writes 1.173, which is not the 1.137 that IsScaledView tests for. Width and
                /// Height are left as they were.
                /// </summary>
                internal ViewControlRequest ApplyScale(ViewControlRequest request) =>
                    request with
                    {
                        Operation = WW(),
                        Scale = 1.173
                    };

                /// <summary>
                /// Same as ApplyOperationNEAlt, which changes only Operation.
                /// </summary>
                internal ViewControlRequest ApplyOperationNE(ViewControlRequest request) =>
                    request with
                    {
                        Operation = nE()
                    };

                /// <summary>
                /// Same as ApplyOperationMnAlt.
                /// </summary>
                internal ViewControlRequest ApplyOperationMn(ViewControlRequest request) =>
                    request with
                    {
                        Operation = Mn()
                    };

                internal bool IsContributionMatchB(HostViewContext context) =>
                    context.View.ContributionId == zz();

                internal bool IsContributionMatchC(HostViewContext context) =>
                    context.View.ContributionId == zz();

                internal ViewControlRequest ApplyHandAlt(ViewControlRequest request) =>
                    request with
                    {
                        Operation = so(),
                        Hand = No()
                    };

                internal bool IsContributionMatchD(HostViewContext context) =>
                    context.View.ContributionId == zz();

                /// <summary>
                /// Sets AutoHide without touching Pinned or AlwaysVisible.
                /// </summary>
                internal ViewControlRequest ApplyAutoHide(ViewControlRequest request) =>
                    request with
                    {
                        Operation = Ww(),
                        AutoHide = true
                    };

                internal ViewControlRequest ApplyOperationMnAlt(ViewControlRequest request) =>
                    request with
                    {
                        Operation = Mn()
                    };

                internal bool IsContributionMatchE(HostViewContext context) =>
                    context.View.ContributionId == zz();

                internal ViewControlRequest ApplyOperationNEAlt(ViewControlRequest request) =>
                    request with
                    {
                        Operation = nE()
                    };

                internal bool IsContributionMatchF(HostViewContext context) =>
                    context.View.ContributionId == zz();

                internal ViewControlRequest HideViewAlt(ViewControlRequest request) =>
                    request with
                    {
                        Operation = kq(),
                        Visible = false
                    };

                internal ViewControlRequest ShowViewAlt(ViewControlRequest request) =>
                    request with
                    {
                        Operation = kq(),
                        Visible = true
                    };

                /// <summary>
                /// Differs from ApplyScaledLayout only in Width (656 instead of 640) and Scale
                /// (1.129 instead of 1.137), so views sized this way do not satisfy IsScaledView.
                /// </summary>
                internal ViewControlRequest ApplyLargeScale(ViewControlRequest request) =>
                    request with
                    {
                        Operation = WW(),
                        Width = 656,
                        Height = 448,
                        Scale = 1.129
                    };

                /// <summary>
                /// Every OnNote member, from A through AC, has an empty body and discards its
                /// string or uint argument.
                /// </summary>
                internal void OnNoteA(string text)
                {
                }

                internal void OnNoteB(uint number)
                {
                }

                internal void OnNoteC(string text)
                {
                }

                internal void OnNoteD(uint number)
                {
                }

                internal void OnNoteE(string text)
                {
                }

                internal void OnNoteF(uint number)
                {
                }

                internal void OnNoteG(string text)
                {
                }

                internal void OnNoteH(uint number)
                {
                }

                /// <summary>
                /// Culture-sensitive prefix test, the same as StartsWithPrefix.
                /// </summary>
                internal bool StartsWithPrefixB(string text) => text.StartsWith(FailPrefix());

                internal void OnNoteI(string text)
                {
                }

                internal void OnNoteJ(uint number)
                {
                }

                internal void OnNoteK(string text)
                {
                }

                internal void OnNoteL(uint number)
                {
                }

                internal bool ReturnValueB(bool flag) => flag;

                internal void OnNoteM(string text)
                {
                }

                /// <summary>
                /// Uses a nested `with` to copy the invocation and its Source, replacing only
                /// Source.ViewId with a new Guid on each call. After ClearSource the inner `with`
                /// runs on null and throws NullReferenceException.
                /// </summary>
                internal ActionInvocation SetNewViewId(ActionInvocation invocation) =>
                    invocation with
                    {
                        Source = invocation.Source with
                        {
                            ViewId = Guid.NewGuid()
                        }
                    };

                /// <summary>
                /// Copies Source with ContextRevision one higher, for example 7 to 8. The top-level
                /// ContextRevision is not touched, and CopyContextRevision carries the new value
                /// up.
                /// </summary>
                internal ActionInvocation IncrementContextRevision(ActionInvocation invocation) =>
                    invocation with
                    {
                        Source = invocation.Source with
                        {
                            ContextRevision =
                                                                                invocation.Source
                                                                                    .ContextRevision +
                                                                                1
                        }
                    };

                /// <summary>
                /// Replaces only Source.ContributionId. The other Source fields and the
                /// invocation's own fields are copied.
                /// </summary>
                internal ActionInvocation SetSourceContribution(ActionInvocation invocation) =>
                    invocation with
                    {
                        Source = invocation.Source with
                        {
                            ContributionId = aEG()
                        }
                    };

                /// <summary>
                /// Generates a fresh WorkspaceId on every call, so two calls on the same input give
                /// different results.
                /// </summary>
                internal ActionInvocation SetNewWorkspaceId(ActionInvocation invocation) =>
                    invocation with
                    {
                        WorkspaceId = Guid.NewGuid()
                    };

                /// <summary>
                /// A fresh ActivationId on every call. Source is left alone.
                /// </summary>
                internal ActionInvocation SetNewActivationId(ActionInvocation invocation) =>
                    invocation with
                    {
                        ActivationId = Guid.NewGuid()
                    };

                /// <summary>
                /// Sets Source to null. After this, any member here that reads invocation.Source
                /// throws NullReferenceException.
                /// </summary>
                internal ActionInvocation ClearSource(ActionInvocation invocation) =>
                    invocation with
                    {
                        Source = null
                    };

                /// <summary>
                /// Lifts Source.ContextRevision to the invocation's own ContextRevision. Running
                /// IncrementContextRevision first turns a source revision of 7 into 8 at both
                /// levels.
                /// </summary>
                internal ActionInvocation CopyContextRevision(ActionInvocation invocation) =>
                    invocation with
                    {
                        ContextRevision = invocation.Source.ContextRevision
                    };

                /// <summary>
                /// Passes ten values positionally, with null as the last one, then sets Window
                /// through the initializer. Reordering the arguments would silently swap fields of
                /// the same type, such as Width and Height.
                /// </summary>
                internal DesiredExtensionView CreateDesiredView(ViewContext context) =>
                    new(
                            context.InstanceId,
                            context.Kind,
                            context.ContributionId,
                            context.WorkspaceId,
                            context.Width,
                            context.Height,
                            context.Visible,
                            context.Language,
                            context.FontScale,
                            null)
                        { Window = context.Window };

                internal void OnNoteN(string text)
                {
                }

                internal void OnNoteO(uint number)
                {
                }

                /// <summary>
                /// Reads run.Icon.Length, so a null Icon throws.
                /// </summary>
                internal bool IsIconEmpty(HudPainter.TextRun run) => run.Icon.Length == 0;

                /// <summary>
                /// A run with a non-empty Icon yields the icon placed between two helper strings,
                /// and its Text is ignored. An empty Icon yields Text unchanged. GetRunTextOrIcon
                /// applies the same rule to glyph.Run.
                /// </summary>
                internal string GetTextOrIcon(HudPainter.TextRun run) =>
            run.Icon.Length > 0
                ? aYw() + run.Icon + aJB()
                : run.Text;

                internal string GetRunTextOrIcon(HudPainter.GlyphRun2 glyph) =>
            glyph.Run.Icon.Length > 0
                ? aYw() + glyph.Run.Icon + aJB()
                : glyph.Run.Text;

                /// <summary>
                /// IsNotWhitespace and IsNotWhitespaceAlt are identical and use char.IsWhiteSpace.
                /// </summary>
                internal bool IsNotWhitespace(char ch) => !char.IsWhiteSpace(ch);

                internal bool IsNotWhitespaceAlt(char ch) => !char.IsWhiteSpace(ch);

                /// <summary>
                /// The complement of IsKeyRun.
                /// </summary>
                internal bool IsNotKey(HudPainter.GlyphRun2 glyph) => !glyph.IsKey;

                /// <summary>
                /// True when Current's bottom edge is at or above Next's top edge. For example,
                /// Current at Y 0 with height 10 has Bottom 10, so Next with Top 10 passes and Next
                /// with Top 9 fails.
                /// </summary>
                internal bool GetKeyWidth((Rect Current, Rect Next) pair) =>
                    pair.Current.Bottom <= pair.Next.Top;

                /// <summary>
                /// GetLine, GetLineAlt, GetLineAltB and GetLineAltC all return glyph.Line and are
                /// interchangeable as grouping keys.
                /// </summary>
                internal int GetLine(HudPainter.GlyphRun2 glyph) => glyph.Line;

                internal bool HasIcon(HudPainter.GlyphRun2 glyph) => glyph.Run.Icon.Length > 0;

                /// <summary>
                /// Strictly wider than tall, so a square glyph gives false.
                /// </summary>
                internal bool IsWide(HudPainter.GlyphRun2 glyph) => glyph.Bounds.Width > glyph.Bounds.Height;

                internal bool IsKeyRun(HudPainter.GlyphRun2 glyph) =>
                                                        glyph.IsKey;

                internal int GetLineAlt(HudPainter.GlyphRun2 glyph) => glyph.Line;

                internal int GetLineAltB(HudPainter.GlyphRun2 glyph) => glyph.Line;

                /// <summary>
                /// Looks only at the first glyph of the line group. It is true when that glyph's
                /// run text contains any non-whitespace character, and other glyphs on the line are
                /// ignored. Groups from GroupBy always hold at least one element, so First() finds
                /// a value there.
                /// </summary>
                internal bool HasDuplicateTitles(IGrouping<int, HudPainter.GlyphRun2> lineGroup) =>
                                                        !string.IsNullOrWhiteSpace(lineGroup.First()
                                                            .Run.Text);

                /// <summary>
                /// Exact comparison with 0. Rect.Empty has a width of negative infinity, so it does
                /// not count as zero width.
                /// </summary>
                internal bool IsZeroWidth(Rect rect) => rect.Width == 0;

                internal int GetLineAltC(HudPainter.GlyphRun2 glyph) => glyph.Line;

                /// <summary>
                /// Like HasDuplicateTitles, only the first glyph's run text is tested. It is true
                /// when that text is not contained in the helper-returned value.
                /// </summary>
                internal bool GetGroupKey(IGrouping<int, HudPainter.GlyphRun2> lineGroup) =>
                                                        !aYX().Contains(lineGroup.First()
                                                            .Run.Text);

                internal void OnNoteP(string text)
                {
                }

                /// <summary>
                /// Same test as HasLabelContainingAlt. A null label throws.
                /// </summary>
                internal bool HasLabelContaining(HitRegion region) => region.Label.Contains(ib());

                /// <summary>
                /// IsIdMatch and IsIdMatchAlt compare node.Id with two different helper values.
                /// </summary>
                internal bool IsIdMatch(UiNode node) => node.Id == aGy();

                internal bool IsIdMatchAlt(UiNode node) => node.Id == aga();

                /// <summary>
                /// Tests whole containment in a fixed 640x400 box at the origin, with edges
                /// inclusive. For example, bounds (600,380,40,20) reach exactly 640 and 400 and
                /// pass, while (600,380,41,20) fails.
                /// </summary>
                internal bool IsWithinBounds(HitRegion region) =>
                                                        new Rect(
                                                            0d,
                                                            0d,
                                                            640,
                                                            400).Contains(region.Bounds);

                internal bool IsEsLabel(HitRegion region) => region.Label == Es();

                internal bool IsWoLabel(HitRegion region) => region.Label == wO();

                internal bool HasLabelContainingAlt(HitRegion region) => region.Label.Contains(ib());

                /// <summary>
                /// Ignores both arguments and returns an already-completed task. The result's first
                /// field is false, its next two fields hold the same helper value, and its last is
                /// null.
                /// </summary>
                internal Task<OperationResult> FetchResult(string name, string argument) =>
                            Task.FromResult(new OperationResult(
                                false,
                                Bx(),
                                Bx(),
                                null));

                /// <summary>
                /// Reads the button's AutomationId attached property and performs an ordinal prefix
                /// test on it.
                /// </summary>
                internal bool HasAutomationPrefix(Button button) =>
                                                        AutomationProperties
                                                            .GetAutomationId(button)

                                                            .StartsWith(MB(),
                                                                StringComparison
                                                                    .Ordinal);

                internal bool StartsWithPrefixC2(string text) => text.StartsWith(FailPrefix(),
                                                StringComparison.Ordinal);

                internal void OnNoteQ(string text)
                {
                }

                /// <summary>
                /// Exact label equality on a toolbar item.
                /// </summary>
                internal bool IsFLabel(ToolbarItem item) => item.Label == aqP();

                /// <summary>
                /// The same substring test as HasLabelContainingD. HasLabelContainingC and
                /// HasLabelContainingE likewise match each other.
                /// </summary>
                internal bool HasLabelContainingB(HitRegion region) => region.Label.Contains(agr());

                internal bool HasLabelContainingC(HitRegion region) => region.Label.Contains(agS());

                internal bool HasLabelContainingD(HitRegion region) => region.Label.Contains(agr());

                /// <summary>
                /// Requires both a matching Id and matching label text. A null Label makes the
                /// second comparison see null. IsDefaultNodeAlt checks only the Id.
                /// </summary>
                internal bool IsDefaultNode(UiNode node) =>
                                                        node.Id == aAy() &&
                                                        node.Label?.Text ==
                                                        cn();

                internal bool IsDefaultNodeAlt(UiNode node) => node.Id == aAy();

                internal bool HasLabelContainingE(HitRegion region) => region.Label.Contains(agS());

                /// <summary>
                /// An ordinal prefix test, the same as StartsWithOrdinal and StartsWithPrefixC2.
                /// </summary>
                internal bool StartsWithPrefixD(string text) => text.StartsWith(FailPrefix(),
                                                StringComparison.Ordinal);

                internal void OnNoteR(string text)
                {
                }

                internal void OnNoteS(uint number)
                {
                }

                internal void OnNoteT(string text)
                {
                }

                internal void OnNoteU(uint number)
                {
                }

                internal void OnNoteV(string text)
                {
                }

                internal void OnNoteW(uint number)
                {
                }

                internal void OnNoteX(string text)
                {
                }

                internal void OnNoteY(uint number)
                {
                }

                internal void OnNoteZ(string text)
                {
                }

                internal void OnNoteAA(uint number)
                {
                }

                /// <summary>
                /// True only when the widget is neither visible nor interactive. Surface is read
                /// only when Visible is false, because &amp;&amp; short-circuits.
                /// </summary>
                internal bool IsHiddenNonInteractive(WidgetView widget) => !widget.Visible &&
                                                        !widget.Surface.Interactive;

                internal void OnNoteAB(string text)
                {
                }

                internal void OnNoteAC(uint number)
                {
                }

                /// <summary>
                /// Exact equality with one helper value, and false for every other label.
                /// </summary>
                internal bool IsILabel(HitRegion region) => region.Label == iM();
        }
    }
}
