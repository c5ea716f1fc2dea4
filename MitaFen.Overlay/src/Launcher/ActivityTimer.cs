/*
 * Tracks whether a view is expanded: while connected it collapses after 5000 time units with no
 * wake or interaction activity, and disconnecting re-expands it.
 */
namespace Launcher;

sealed class ActivityTimer
{
    bool active;
    double lastActivity;

    internal bool Expanded { get; private set; } = true;

    internal void MarkActive(double now)
    {
        active = true;
        Expanded = false;
        lastActivity = now;
    }

    internal void Expand(double now)
    {
        Expanded = true;
        lastActivity = now;
    }

    internal void Update(double now, bool connected, bool wakeActivity, bool interactionActivity)
    {
        if (!connected)
        {
            active = false;
            Expanded = true;
            return;
        }

        if (!active)
        {
            active = true;
            Expand(now);
        }

        if (!Expanded) return;
        if (wakeActivity || interactionActivity) lastActivity = now;
        // If the view is expanded at 1000 and no activity follows, it collapses on the first
        // update where now is 6000 or later.
        if (now - lastActivity >= 5000d) Expanded = false;
    }
}
