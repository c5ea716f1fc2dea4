using System;
using System.Numerics;
namespace Launcher
{
    // Holds the pose while a change stays below the per-motion thresholds and otherwise
    // eases toward the latest pose with a time constant that shrinks as the difference grows.
    internal sealed class PoseSmoother
    {
        private Matrix4x4 pose;
        private double time;
        private bool initialized;

        public void Seed(Matrix4x4 pose, double time) { this.pose = pose; this.time = time; initialized = true; }

        public Matrix4x4 Smooth(Matrix4x4 latest, double time, int motion)
        {
            if (!initialized) { Seed(latest, time); return latest; }
            // Clamping to 0–100 stops a clock going backwards or a long pause from giving a
            // negative or oversized step.
            double delta = Math.Clamp(time - this.time, 0, 100);
            this.time = time;
            // Motion 0 passes the latest pose through unsmoothed.
            if (motion == 0) { pose = latest; return latest; }

            Vector3 currentPosition = pose.Translation;
            Vector3 targetPosition = latest.Translation;
            Quaternion current = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(pose));
            Quaternion target = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(latest));
            float distance = Vector3.Distance(currentPosition, targetPosition);
            // Taking the absolute dot treats q and -q as the same rotation. The clamp keeps Acos
            // from returning NaN on rounding.
            float angle = 2 * MathF.Acos(Math.Clamp(MathF.Abs(Quaternion.Dot(current, target)), 0, 1));
            float positionThreshold = motion switch { 1 => 0.0006f, 3 => 0.002f, _ => 0.0012f };
            // Thresholds are given in degrees and converted to radians.
            float angleThreshold = (motion switch { 1 => 0.1f, 3 => 0.35f, _ => 0.2f }) * (MathF.PI / 180);

            // Time constant per motion kind, shortened as the distance or angle grows.
            int backlog = motion switch { 1 => 18, 3 => 55, _ => 32 };
            // Motion 2 with distance 0.02 and angle 0 gives 32 / (1 + 1) = 16. A delta of 16 then
            // blends 1 - e^-1 ≈ 0.63 of the way.
            double velocity = backlog / (1 + Math.Max(distance / 0.02, angle / 0.12));
            float blend = (float)(1 - Math.Exp(-delta / velocity));
            // Position and rotation are gated separately, so one can move while the other holds.
            if (distance > positionThreshold)
                currentPosition = Vector3.Lerp(currentPosition, targetPosition, blend);
            if (angle > angleThreshold)
                current = Quaternion.Slerp(current, target, blend);

            pose = Matrix4x4.CreateFromQuaternion(current);
            pose.Translation = currentPosition;
            return pose;
        }
    }
}
