namespace App.Controls;

sealed class ActivityTracker
{
    private double lastActivity;
    internal void MarkActivity(double now) => lastActivity = now;

    // True once the tracked state has stayed active for longer than the limit since the last reset.
    internal bool HasIdled(double now, bool enabled, bool headPresent, bool anySleep, int limitSeconds = 30)
    {
        // Disabled, no headset present or any sleep resets the timer, so idle time counts only
        // from when all three clear.
        if ((enabled is false || headPresent is false) | anySleep)
        {
            MarkActivity(now);
            return false;
        }

        // Times are in milliseconds, so the default 30 seconds means 30000.0.
        return now - lastActivity >= limitSeconds * 1000.0;
    }
}
