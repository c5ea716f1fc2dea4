using App.Controls;
using MitaFen.Core;
using Widgets;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// A window with neither a source id nor a stable source id only holds a place in the layout,
    /// as the check windows do; no capture source can match it.
    /// </summary>
    private static bool IsLayoutOnly(HubWindow window) => window.SourceId.Length == 0 && window.SourceStableId.Length == 0;

    private sealed partial class LayoutChangeChecker {
        /// <summary>
        /// Which hand carries the wrist, the watch or flat presentation, and whether the wrist turns
        /// toward the view (which a flat wrist never does).
        /// </summary>
        internal void BuildWristSettings(StackPanel2 panel) {
            HubController.AddOptionList(panel, UiStrings.aks(), new[] { UiStrings.akr(), UiStrings.akS() },
                ordinaryWrist.RightHand ? 1 : 0, Builder.SetHandednessFromIndex, null, true);
            HubController.AddOptionList(panel, UiStrings.WristPresentationLabel(), new[] { UiStrings.WristWatchOption(), UiStrings.WristFlatOption() },
                Builder.Owner.Project.FlatWrist ? 1 : 0, FlatWristChanged ??= SetFlatWrist, null, true);
            Builder.AddToggleRow(panel, UiStrings.WristFollowViewLabel(), Builder.Owner.Project.WristFollowView,
                Builder.WristFollowViewAction ??= Builder.ToggleWristFollowView, null, !Builder.Owner.FlatWristPresentation);
        }

        /// <summary>
        /// The size of the wrist on the current hand, and a reset of its custom position.
        /// </summary>
        internal void BuildHandSettings(StackPanel2 panel) {
            Builder.AddSliderRow(panel, UiStrings.WristSizeLabel(), (handLayout?.Size ?? ordinaryWrist.Size) * 100d,
                ScaleAction ??= SetWristSize, 30d, 150d, 100d, 5d, UiStrings.Kx(), null, true);
            HubController.AddActionItem(panel, UiStrings.ResetPositionTitle(), ResetAction ??= ResetWristPosition,
                handLayout is not null ? handLayout.Mount is not null : ordinaryWrist.CustomMount, true);
        }

        // Each change is dropped once the hand or the project has been replaced since the section
        // was built, so it never lands in a layout the section no longer shows.
        internal void SetFlatWrist(int index) {
            if (!IsUnchanged()) return;
            Builder.Owner.Project.FlatWrist = index == 1;
            Builder.Owner.nextUi = 0d;
        }

        internal void SetWristSize(double percent) {
            if (!IsUnchanged()) return;
            // Percent back to a factor: 80 becomes .8.
            if (handLayout is not null) handLayout.Size = percent / 100d; else ordinaryWrist.Size = percent / 100d;
            Builder.Owner.nextUi = 0d;
        }

        internal void ResetWristPosition() {
            if (IsUnchanged()) Builder.Owner.ResetWristLayout();
        }
    }
}
