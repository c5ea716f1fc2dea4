/*
 * Runs self-check scenarios for form rendering and form interaction, and reports each outcome
 * through check as a pass flag and a message. The first part builds a document from an edge node
 * plus HelpBodySize generated nodes. It renders that document cold and then warm with a fresh
 * FormRenderer for every combination of font scale, width, outline and fraction, and compares the
 * two results. The second part builds an editable form, edits a draft and activates hits on pages
 * from ShowForm. The last part renders a standalone document directly and checks the submission
 * its close hit produces.
 */
using System;

namespace MitaFen.Shell
{
    internal sealed partial class HubController : global::App.Host.IHeadsetSession, System.IDisposable
    {
        private static void RunFormScenarios(
            HubController host,
            MitaFen.Extensions.ExtensionPackage package,
            System.Action<bool, string> check)
        {
            // The presenter's runtime is host itself, so setting InterfaceFontScale through the
            // renderer below changes host's project. That is why the original scale is saved and
            // later restored.
            FormPresenter presenter = new FormPresenter();
            presenter.runtime = host;
            presenter.package = package;
            // Builds one node per index from 0 to HelpBodySize - 1 through CreateNodeTree.
            MitaFen.ExtensionContracts.UiNode[] bodyNodes =
                System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Range(0, HelpBodySize),
                    DelegateCache.Instance.CreateNodeTree));
            // edge is stored on the presenter and is also prepended as the first child of the
            // document root, so the root holds HelpBodySize + 1 children.
            presenter.edge =
                new(Localization.UiStrings.LH(), Localization.UiStrings.aBh(), null, new(Localization.UiStrings.aBI(), null), Localization.UiStrings.aAy(), true, false, 0, 0, 100, 1, Localization.UiStrings.pZ(), null);
            presenter.document = new(1,
                new(Localization.UiStrings.Le(), Localization.UiStrings.aBi(), null, null, null, true, false, 0, 0, 100, 1, Localization.UiStrings.pZ(),
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Prepend(bodyNodes, presenter.edge))));
            double scale = presenter.runtime.Project.InterfaceFontScale;
            // Each flag starts true and is ANDed once per combination, so a single failing
            // combination keeps it false.
            bool equal = true;
            bool reuse = true;
            bool keys = true;
            bool pool = true;
            int count = 0;
            // These three are passed by ref to RenderForm, and the loops assign their fields
            // before each render.
            ViewportSpec viewport = default;
            OutlineHolder outlineHolder = default;
            FractionHolder fractionHolder = default;
            try
            {
                // The loops cover 2 × 2 × 2 × 4 = 32 combinations, and count reaches 32 when none
                // of them throws.
                foreach (double scaleValue in new[] { 0.8, 1.25 })
                {
                    foreach (int width in new[] { 320, 800 })
                    {
                        viewport.width = width;
                        foreach (bool outline in new[] { false, true })
                        {
                            outlineHolder.outline = outline;
                            // -1 is tested alongside the in-range fractions 0, 0.5 and 1.
                            foreach (double fraction in new[] { 0d, 0.5d, 1d, -1d })
                            {
                                fractionHolder.fraction = fraction;
                                // A new renderer is made for each combination, so the warm call is
                                // only ever the second call on that renderer.
                                FormRenderer renderer = new FormRenderer();
                                renderer.Presenter = presenter;
                                renderer.Presenter.runtime.Project.InterfaceFontScale = scaleValue;
                                // The area is inset 16 on each side, so width 320 gives 288 and
                                // width 800 gives 768; the height is always 228.
                                renderer.area = new System.Windows.Rect(16, 16, viewport.width - 32, 228);
                                (byte[] image, (System.Windows.Rect Area, string Text)[] rows, double limited, int cached) =
                                    renderer.RenderForm(false, ref viewport, ref outlineHolder, ref fractionHolder);
                                (byte[] image, (System.Windows.Rect Area, string Text)[] rows, double limited, int cached) warm =
                                    renderer.RenderForm(true, ref viewport, ref outlineHolder, ref fractionHolder);
                                // Compares the two images byte by byte.
                                equal &= new System.ReadOnlySpan<byte>(image).SequenceEqual(warm.image);
                                reuse &= new System.ReadOnlySpan<(System.Windows.Rect Area, string Text)>(rows)
                                    .SequenceEqual(warm.rows);
                                keys &= limited == warm.limited;
                                // Requires the warm call's cached count to be strictly smaller
                                // than the cold call's; an equal count fails.
                                pool &= warm.cached < cached;
                                count++;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs in finally so that an exception thrown during rendering cannot leave host's
                // font scale changed.
                presenter.runtime.Project.InterfaceFontScale = scale;
            }
            // The message embeds count, the number of combinations that were rendered.
            check(equal, $"{Localization.UiStrings.aBJ()}{count}{Localization.UiStrings.aBj()}");
            check(reuse && keys, Localization.UiStrings.aBK());
            check(pool, Localization.UiStrings.aBk());
            // A fresh draft is created so that state from earlier scenarios does not carry into
            // the form checks.
            presenter.draft = new();
            MitaFen.ExtensionContracts.UiNode field = new(Localization.UiStrings.Le(), Localization.UiStrings.aBL(), null, new(Localization.UiStrings.aBl(), null), null, true, false, 0, 0, 100, 1, Localization.UiStrings.pZ(), new MitaFen.ExtensionContracts.UiNode[] { new MitaFen.ExtensionContracts.UiNode(Localization.UiStrings.KW(), Localization.UiStrings.aBM(), null, new(Localization.UiStrings.aBm(), null), null, true, true, 0, 0, 100, 1, Localization.UiStrings.pZ(), null) { Field = Localization.UiStrings.aBN() } }) { Variant = Localization.UiStrings.LK() };
            // The root holds a node bound to Field LG with a TextValue, then the nested field,
            // then a group with three children. These are a Submit node whose Arguments are JSON
            // true, a Reset node, and a node whose sixth argument is false.
            presenter.formDocument = new(1, new(Localization.UiStrings.Lf(), Localization.UiStrings.aBn(), null, null, null, true, false, 0, 0, 100, 1, Localization.UiStrings.pZ(), new MitaFen.ExtensionContracts.UiNode[] { new MitaFen.ExtensionContracts.UiNode(Localization.UiStrings.LI(), Localization.UiStrings.aBO(), null, new(Localization.UiStrings.aBo(), null), null, true, false, 0, 0, 100, 1, Localization.UiStrings.pZ(), null) { Field = Localization.UiStrings.LG(), TextValue = Localization.UiStrings.Bx() }, field, new(Localization.UiStrings.LF(), Localization.UiStrings.aBP(), null, null, null, true, false, 0, 0, 100, 1, Localization.UiStrings.pZ(), new MitaFen.ExtensionContracts.UiNode[] {
                new MitaFen.ExtensionContracts.UiNode(Localization.UiStrings.LH(), Localization.UiStrings.aBp(), null, new(Localization.UiStrings.aBQ(), null), Localization.UiStrings.aAy(), true, false, 0, 0, 100, 1, Localization.UiStrings.pZ(), null) { Submit = true, Variant = Localization.UiStrings.LM(), Arguments = MitaFen.ExtensionContracts.ExtensionJson.Value<JsonValueBox<bool>>(new(true)) },
                new MitaFen.ExtensionContracts.UiNode(Localization.UiStrings.LH(), Localization.UiStrings.aBq(), null, new(Localization.UiStrings.Gm(), null), null, true, false, 0, 0, 100, 1, Localization.UiStrings.pZ(), null) { Reset = true },
                new MitaFen.ExtensionContracts.UiNode(Localization.UiStrings.LH(), Localization.UiStrings.uV(), null, new(Localization.UiStrings.aBR(), null), Localization.UiStrings.aAy(), false, false, 0, 0, 100, 1, Localization.UiStrings.pZ(), null) }) { Variant = Localization.UiStrings.MW() } }));
            // Loads the draft from the form document before the edit below.
            presenter.draft.Update(presenter.formDocument, 0);
            // The edit is keyed by aBO, the second argument of the first field node, while the
            // submission check below reads the value under its Field name LG.
            presenter.draft.Edit(Localization.UiStrings.aBO(), MitaFen.ExtensionContracts.ExtensionJson.Value(Localization.UiStrings.aBr()));
            // Clears the submission and the invoke counter so the checks below only see what
            // happens from this point on.
            presenter.submitted = null;
            presenter.invokes = 0;
            global::App.HudPainter page = presenter.ShowForm();
            check(!System.Linq.Enumerable.Any(page.Hits, DelegateCache.Instance.IsStartLabel), Localization.UiStrings.aBS());
            // Single throws if zero hits or more than one hit match the predicate. The submission
            // must carry the edited value under LG and true under both aBN and TC.
            System.Linq.Enumerable.Single(page.Hits, DelegateCache.Instance.IsPauseLabel).Activate(0);
            check(presenter.submitted is System.Text.Json.JsonElement submission && submission.GetProperty(Localization.UiStrings.LG()).GetString() == Localization.UiStrings.aBr()
                && submission.GetProperty(Localization.UiStrings.aBN()).GetBoolean() && submission.GetProperty(Localization.UiStrings.TC()).GetBoolean(), Localization.UiStrings.aBs());
            // After this activation the page is shown again. The draft must still be dirty, and
            // invokes must have reached exactly 1.
            System.Linq.Enumerable.Single(page.Hits, DelegateCache.Instance.IsResumeLabel).Activate(0);
            page = presenter.ShowForm();
            check(System.Linq.Enumerable.Any(page.Hits, DelegateCache.Instance.IsBackLabel)
                && presenter.draft.IsDirty && presenter.invokes == 1, Localization.UiStrings.aBT());
            // Activating this hit must clear the dirty state without raising invokes above 1.
            System.Linq.Enumerable.Single(page.Hits, DelegateCache.Instance.IsNextLabel).Activate(0);
            check(!presenter.draft.IsDirty && presenter.invokes == 1, Localization.UiStrings.aBt());
            // A one-node document whose numeric arguments are 0.75, 0, 1 and 0.1.
            MitaFen.ExtensionContracts.ViewDocument toast = new(1,
                new(Localization.UiStrings.Lh(), Localization.UiStrings.aBU(), null, new(Localization.UiStrings.aBu(), null), Localization.UiStrings.aAy(), true, false,
                    0.75, 0, 1, 0.1, Localization.UiStrings.pZ(), null));
            global::App.HudPainter render = presenter.runtime.BuildRenderContext(Localization.UiStrings.aBV(), NoticeWidth, OpacityWidth);
            // Renders into a 368 by 148 rectangle at 16,16, with OnSubmitQuiet as the submit
            // handler, so activating a hit sets presenter.submitted.
            global::App.ExtensionUiBuilder.RenderDocument(render, new(16, 16, 368, 148), toast, presenter.package, Localization.UiStrings.fR(),
                presenter.OnSubmitQuiet, DelegateCache.Instance.AllowValue, 0, null, null, null, null, null, null, null);
            System.Linq.Enumerable.Single(render.Hits, DelegateCache.Instance.IsCloseLabel).Activate(0);
            // Passes only if the submitted property jT equals 0.75 exactly, the first numeric
            // argument given to the toast node.
            check(presenter.submitted is System.Text.Json.JsonElement toastSubmission && toastSubmission.GetProperty(Localization.UiStrings.jT()).GetDouble() == 0.75, Localization.UiStrings.aBv());
        }
    }
}
