/*
 * Stateless formulas for a capture rate capped by headset Hz and mode, and a wrist angle; level 3
 * visible gives 85.
 */
namespace MitaFen.Core
{
    public static class CustomizationPolicy
    {
        public static double CaptureRate(int mode, bool primary, double headsetHz) => primary ? mode == 2 ? System.Math.Min(60, headsetHz) : headsetHz : System.Math.Min(headsetHz, mode == 1 ? 30 : mode == 2 ? 15 : 60);
        public static double WristViewAngle(int level, bool visible) => (visible ? 65 : 45) + 10 * (level - 1);
    }
}
