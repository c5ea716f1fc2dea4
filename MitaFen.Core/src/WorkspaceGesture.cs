/*
 * Tracks the hidden, preview and visible workspace phases from per-frame grip, trigger and
 * tracking samples passed to Update. A double tap of both grips, or in single-hand mode a double
 * grip-and-trigger chord on one hand, calls DoubleGrab. DoubleGrab cancels a preview, hides a
 * visible workspace, or otherwise enters a preview. Releasing the followed hand commits the
 * preview. Commit, hide and cancel set a block that lasts until the grips release, so a sample
 * that causes one transition cannot also start another.
 */
using System;
namespace MitaFen.Core
{
    public sealed class WorkspaceGesture
    {
        private const double TemporaryLayoutHoldMilliseconds = 300;
        private bool singleHandMode;
        private bool singleGripOnly;
        private bool left;
        private bool right;
        /// <summary>
        /// Set by the first two-grip chord press until both grips release; no new chord starts
        /// while it is set.
        /// </summary>
        private bool waitingRelease;
        private bool blocked;
        private double firstPress;
        private FollowTarget previewFollow;
        private WorkspacePhase previousPhase;
        /// <summary>
        /// Times of the latest grip press edges; negative infinity stops a grip held since a clear
        /// from pairing into a chord.
        /// </summary>
        private double leftDown = double.NegativeInfinity;
        private double rightDown = double.NegativeInfinity;
        /// <summary>
        /// Release time of a short first tap, or negative infinity when no second tap can complete
        /// a double click.
        /// </summary>
        private double firstRelease = double.NegativeInfinity;
        /// <summary>
        /// One grip-and-trigger detector per hand, index 0 left and 1 right, used in single-hand
        /// mode.
        /// </summary>
        private readonly SingleChord[] singleChords = { new SingleChord(), new SingleChord() };

        public int SimultaneousMs { get; set; } = 120;
        public int DoubleClickMs { get; set; } = 450;
        public int FirstTapMaxMs { get; set; } = 300;
        public bool EnableTemporaryLayout { get; set; } = true;
        public int SingleHandOwner { get; private set; } = -1;

        public bool SettingsHeld => false;
        public bool LayoutHeld { get; private set; }

        /// <summary>Disables grip-only, already-held trigger, and trigger-release handling until both sources release.</summary>
        public void BlockChord()
        {
            ClearSinglePending();
            blocked = true;
        }

        public WorkspacePhase Phase { get; private set; }
        public bool DesktopInputAllowed => Phase == WorkspacePhase.Visible && !LayoutHeld;

        public WorkspacePhase DoubleGrab(FollowTarget follow)
        {
            // A temporary layout must finish rather than being cancelled by the
            // same input sample that a later double-click also uses.
            if (LayoutHeld) return Phase;
            SingleHandOwner = -1;
            if (Phase == WorkspacePhase.Preview)
                Cancel();
            else if (Phase == WorkspacePhase.Visible)
                Hide();
            else
            {
                previousPhase = Phase;
                previewFollow = follow;
                Phase = WorkspacePhase.Preview;
                ClearSinglePending();
                // Cleared so the preview branch of Update runs at once and commits when the
                // followed hand releases.
                blocked = false;
            }
            return Phase;
        }

        public void CommitPreview()
        {
            if (Phase != WorkspacePhase.Preview) return;
            Phase = WorkspacePhase.Visible;
            SingleHandOwner = -1;
            ClearSinglePending();
            blocked = true;
        }

        public void Hide()
        {
            SingleHandOwner = -1;
            LayoutHeld = false;
            Phase = WorkspacePhase.Hidden;
            ClearSinglePending();
            blocked = true;
        }

        public void Cancel()
        {
            SingleHandOwner = -1;
            LayoutHeld = false;
            if (Phase == WorkspacePhase.Preview) Phase = previousPhase;
            ClearSinglePending();
            blocked = true;
        }

        private void ClearSinglePending()
        {
            foreach (var c in singleChords) c.Reset();
            waitingRelease = false;
            firstRelease = leftDown = rightDown = double.NegativeInfinity;
        }

        public WorkspacePhase Update(double now, bool l, bool r, FollowTarget follow,
            bool trackingValid = true, bool singleHand = false, bool leftTrigger = false,
            bool rightTrigger = false, bool leftTracked = true, bool rightTracked = true,
            bool gripOnly = false)
        {
            // An untracked hand counts as neither gripping nor triggering.
            l &= leftTracked; r &= rightTracked;
            leftTrigger &= leftTracked; rightTrigger &= rightTracked;
            // A change of single-hand or grip-only mode drops pending taps, cancels a preview
            // owned by one hand, and blocks until release.
            if (singleHandMode != singleHand || singleGripOnly != gripOnly)
            {
                if (SingleHandOwner >= 0) Cancel();
                singleHandMode = singleHand;
                singleGripOnly = gripOnly;
                BlockChord();
            }
            // Lost tracking, or losing the hand that owns a single-hand preview, restores the
            // phase saved by DoubleGrab and also ends a temporary layout.
            if (!trackingValid
                || Phase == WorkspacePhase.Preview
                && (SingleHandOwner == 0 && !leftTracked || SingleHandOwner == 1 && !rightTracked))
            {
                Cancel();
                // Grip states are stored on every early return, so press edges stay correct on the
                // next sample.
                left = l;
                right = r;
                return Phase;
            }
            if (LayoutHeld)
            {
                if (!l && !r)
                {
                    LayoutHeld = false;
                    ClearSinglePending();
                }
                left = l;
                right = r;
                return Phase;
            }
            if (blocked)
            {
                // In single-hand trigger mode the triggers must also be released, since they form
                // half of the chord.
                if (!l && !r
                    && (!singleHand || gripOnly || (!leftTrigger && !rightTrigger)))
                    blocked = false;
                left = l;
                right = r;
                return Phase;
            }

            if (Phase == WorkspacePhase.Preview)
            {
                // A single-hand preview commits when its owner releases the grip and, unless
                // grip-only, the trigger as well. Otherwise the followed hand, or both hands, must
                // release.
                bool commit = SingleHandOwner >= 0
                    ? (SingleHandOwner == 0
                        ? !l && (gripOnly || !leftTrigger)
                        : !r && (gripOnly || !rightTrigger))
                    : previewFollow switch
                    {
                        FollowTarget.LeftHand => !l,
                        FollowTarget.RightHand => !r,
                        _ => !l && !r,
                    };
                if (commit)
                    CommitPreview();
            }
            else
            {
                if (l && !left) leftDown = now;
                if (r && !right) rightDown = now;
                // A chord needs both grips down, a press edge on this sample, and edges at most
                // SimultaneousMs apart. Example: left at 0 and right at 80 start a tap with
                // firstPress 80. Releasing at 200 is a 120 ms tap, within 300, so firstRelease
                // becomes 200. Pressing both again at 400 is 200 ms later, within 450, so
                // DoubleGrab runs.
                if (l && r && (!left || !right)
                    && Math.Abs(leftDown - rightDown) <= SimultaneousMs
                    && !waitingRelease)
                {
                    if (now - firstRelease <= DoubleClickMs) DoubleGrab(follow);
                    else { firstPress = now; waitingRelease = true; }
                }
                // Holding the first tap 300 ms while visible turns it into a temporary layout;
                // clearing the pending tap keeps its release from counting as a first tap.
                if (EnableTemporaryLayout && Phase == WorkspacePhase.Visible
                    && waitingRelease && l && r && now - firstPress >= TemporaryLayoutHoldMilliseconds)
                {
                    LayoutHeld = true;
                    ClearSinglePending();
                }
                if (waitingRelease && !l && !r)
                {
                    // A tap held longer than FirstTapMaxMs cannot start a double click.
                    firstRelease = now - firstPress <= FirstTapMaxMs ? now : double.NegativeInfinity;
                    waitingRelease = false;
                }
                if (firstRelease != double.NegativeInfinity && now - firstRelease > DoubleClickMs)
                    firstRelease = double.NegativeInfinity;
            }

            // Single-hand chords are checked only when no two-grip tap, layout or preview is in
            // progress; otherwise both detectors reset.
            if (singleHand && !blocked && Phase != WorkspacePhase.Preview && !LayoutHeld && !waitingRelease && !(l && r))
            {
                for (int h = 0; h < 2; h++)
                {
                    bool tracked = h == 0 ? leftTracked : rightTracked;
                    bool g = h == 0 ? l : r;
                    // In grip-only mode the grip stands in for the trigger, so each grip press
                    // edge is a chord and a double grip tap fires.
                    bool t = gripOnly ? g : h == 0 ? leftTrigger : rightTrigger;
                    if (!tracked)
                    {
                        singleChords[h].Reset(g, t);
                        continue;
                    }
                    if (singleChords[h].Update(now, g, t, SimultaneousMs, DoubleClickMs, FirstTapMaxMs))
                    {
                        DoubleGrab(h == 0 ? FollowTarget.LeftHand : FollowTarget.RightHand);
                        // Ownership is recorded only when DoubleGrab entered a preview rather than
                        // hiding; the break lets one hand act per sample.
                        if (Phase == WorkspacePhase.Preview) SingleHandOwner = h;
                        break;
                    }
                }
            }
            else foreach (var c in singleChords) c.Reset();
            left = l;
            right = r;
            return Phase;
        }

        /// <summary>
        /// Per-hand double-tap detector for a grip and trigger pressed together, following the same
        /// steps as the two-grip logic in Update.
        /// </summary>
        private sealed class SingleChord
        {
            private bool grip;
            private bool trigger;
            private bool waiting;
            private double press;
            private double gripDown = double.NegativeInfinity;
            private double triggerDown = double.NegativeInfinity;
            private double release = double.NegativeInfinity;

            internal void Reset(bool gripPressed = false, bool triggerPressed = false)
            {
                grip = gripPressed;
                trigger = triggerPressed;
                waiting = false;
                gripDown = triggerDown = release = double.NegativeInfinity;
            }

            internal bool Update(double now, bool g, bool t, int simultaneousMs, int doubleClickMs, int firstTapMaxMs)
            {
                if (g && !grip) gripDown = now;
                if (t && !trigger) triggerDown = now;
                bool chord = g && t && (!grip || !trigger)
                    && Math.Abs(gripDown - triggerDown) <= simultaneousMs;
                bool fired = false;
                if (chord && !waiting)
                {
                    // A second chord within doubleClickMs of a short first tap fires, then resets
                    // with the current inputs as its previous state, so they are not seen as new
                    // edges.
                    if (now - release <= doubleClickMs) { fired = true; Reset(g, t); }
                    else { press = now; waiting = true; }
                }
                if (waiting && !g && !t)
                {
                    release = now - press <= firstTapMaxMs ? now : double.NegativeInfinity;
                    waiting = false;
                }
                if (now - release > doubleClickMs) release = double.NegativeInfinity;
                grip = g;
                trigger = t;
                return fired;
            }
        }
    }
}
