/*
 * Debounces wrist visibility: the raised, facing and in-view conditions must hold for ShowDelayMs
 * to show, and stay lost for HideDelayMs to hide.
 */
namespace MitaFen.Core
{
    public sealed class WristVisibility
    {
        private bool candidate;
        private double since;
        public int ShowDelayMs { get; set; } = 180;
        public int HideDelayMs { get; set; } = 120;
        public bool Visible { get; private set; }

        public void Reset() { Visible = false; candidate = false; since = 0; }
        public bool Update(double now, bool raised, bool facingViewer, bool inView, bool trackingValid, bool workspacePreview)
        {
            // Invalid tracking or a workspace preview hides at once and restarts the timer.
            if (!trackingValid || workspacePreview) { Visible = false; candidate = false; since = now; return false; }
            bool wanted = raised && facingViewer && inView;
            if (wanted != candidate) { candidate = wanted; since = now; }
            // Example: wanted from 1000 shows at 1180 with the default delay.
            if (now - since >= (candidate ? ShowDelayMs : HideDelayMs)) Visible = candidate;
            return Visible;
        }
    }
}
