/*
 * Reports elapsed once now reaches 2000 past the last Start; Reset clears.
 */
namespace App;

internal sealed class ThrottleTimer
{
  private double next;

  internal bool IsElapsed(double now) => now >= next;

  internal void Start(double now)
  {
    next = now + 2000d;
  }

  internal void Reset()
  {
    next = 0d;
  }
}
