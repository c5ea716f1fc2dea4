/*
 * Turns per-frame pressed samples of one control into Press, DoublePress or LongPress events,
 * driven by a millisecond clock. Boolean flags carry state between calls. With double press
 * enabled, a single press is held back until 300 ms pass after release. With only long press
 * enabled, it is reported on release.
 */
using MitaFen.Core;
namespace MitaFen.Core
{
    public sealed class ControllerGestureRecognizer
    {
        public const double DoublePressMilliseconds = 300;
        public const double LongPressMilliseconds = 600;
        private bool armed;
        private bool down;
        private bool held;
        private bool second;
        private bool waiting;
        private double pressedAt;
        private double releasedAt;

        public void Reset() => armed = down = held = second = waiting = false;

        public ControllerGesture? Update(bool pressed, double now, bool eligible, bool doubleEnabled, bool longEnabled)
        {
            if (!eligible) { Reset(); return null; }
            // A control already held when input becomes eligible is ignored until it is first seen
            // released.
            if (!armed) { if (!pressed) armed = true; return null; }
            ControllerGesture? result = null;
            if (waiting && !down && now - releasedAt > DoublePressMilliseconds)
            {
                waiting = false;
                result = ControllerGesture.Press;
            }
            if (pressed && !down)
            {
                pressedAt = now;
                held = false;
                // Example: a release at 100 and a new press at 250 leave a 150 ms gap, so this is
                // the second press, and its release reports DoublePress.
                second = waiting && now - releasedAt <= DoublePressMilliseconds;
                waiting = false;
                if (!doubleEnabled && !longEnabled) result = ControllerGesture.Press;
            }
            // Once a LongPress fires, held stays set, so the release reports nothing.
            if (pressed && !held && longEnabled && now - pressedAt >= LongPressMilliseconds)
            {
                held = true; second = false; waiting = false;
                result = ControllerGesture.LongPress;
            }
            if (!pressed && down && !held)
            {
                if (second) { result = ControllerGesture.DoublePress; second = false; }
                else if (doubleEnabled) { waiting = true; releasedAt = now; }
                else if (longEnabled) result = ControllerGesture.Press;
            }
            down = pressed;
            return result;
        }
    }
}
