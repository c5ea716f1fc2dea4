/*
 * Each call builds a target pose in front of the latest view pose and compares it with the held
 * pose. The held pose stays put until the view direction, the orientation or the viewing distance
 * leaves the release zone. It then eases toward the target each frame and snaps onto it once
 * within 3 mm and 0.3°. Reset makes the next call place the pose directly at the target.
 */
using System;
using System.Numerics;
using App.Controls;
namespace Launcher
{
    // Keeps a placed pose fixed until the view leaves a generous angular and range zone,
    // then eases it back in front of the viewer.
    internal sealed class PoseFollower
    {
        private Matrix4x4 pose;
        private double previousTime;
        private float previousDepth;
        private bool initialized;
        private bool following;

        public void Reset() { initialized = false; following = false; }

        public Matrix4x4 Follow(Matrix4x4 latest, double time, float requestedPitch = -0.18f, float depth = 0.65f)
        {
            // A non-finite depth becomes 0.5, and any other depth is clamped, so 2.0 becomes 1.5.
            depth = float.IsFinite(depth) ? Math.Clamp(depth, 0.3f, 1.5f) : 0.5f;
            // A changed depth always starts following.
            if (initialized && MathF.Abs(depth - previousDepth) > 0.0001f)
                following = true;
            previousDepth = depth;

            Matrix4x4 target = MatrixMath.Translate(latest, 0, requestedPitch, -depth);
            if (!initialized)
            {
                initialized = true;
                previousTime = time;
                return pose = target;
            }

            // Time is in milliseconds and delta is in seconds, capped at 0.05, so a 200 ms gap
            // counts as 50 ms.
            float delta = (float)Math.Clamp((time - previousTime) / 1000, 0, 0.05);
            previousTime = time;

            Quaternion current = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(pose));
            Quaternion wanted = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(target));
            float angle = 2 * MathF.Acos(Math.Clamp(MathF.Abs(Quaternion.Dot(current, wanted)), 0, 1));

            Vector3 currentView = pose.Translation - latest.Translation;
            Vector3 targetView = target.Translation - latest.Translation;
            // A held pose sitting almost at the viewer counts as π, which forces release.
            float viewError = currentView.LengthSquared() < 0.0001f ? MathF.PI : MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(currentView), Vector3.Normalize(targetView)), -1, 1));
            float translation = Vector3.Distance(pose.Translation, target.Translation);

            // Release zone: ~12° view direction, ~16° rotation, 16 cm range.
            if (!following && !(viewError > 0.20943952f || angle > 0.27925268f
                || MathF.Abs(currentView.Length() - targetView.Length()) > 0.16f))
                return pose;

            following = true;
            // Exponential easing with a 0.22 s time constant: a 16 ms frame moves the pose about
            // 7% of the way.
            float cutoff = 1 - MathF.Exp(-delta / 0.22f);
            Vector3 position = Vector3.Lerp(pose.Translation, target.Translation, cutoff);
            pose = Matrix4x4.CreateFromQuaternion(Quaternion.Slerp(current, wanted, cutoff));
            pose.Translation = position;
            // The snap test uses the distance and angle measured before this frame's move.
            if (translation < 0.003f && angle < 0.3f * (MathF.PI / 180))
            {
                following = false;
                pose = target;
            }
            return pose;
        }
    }
}
