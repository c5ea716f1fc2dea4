/*
 * Converts between OpenVR's 3×4 pose matrices and System.Numerics 4×4 matrices, which use row
 * vectors with translation in the fourth row. It then builds placement transforms and tests rays
 * and sight lines against flat rectangular surfaces. Surfaces and pointers are treated as facing
 * along their local −Z, and the tests work in a surface's local space through its inverse. Hit
 * tests return points in local units or as texture coordinates with v pointing down.
 */
using Valve.VR;
using System;
using System.Runtime.InteropServices;

namespace App.Controls
{
    internal static class MatrixMath {
        public const float UnitsPerMeter = .4f * 1000f;


        /// <summary>
        /// Transposes the OpenVR layout: OpenVR's column 3 (m3, m7, m11) becomes the translation
        /// row M41–M43, and each OpenVR row becomes a column.
        /// </summary>
        public static System.Numerics.Matrix4x4 FromHmdMatrix(HmdMatrix34_t matrix)
        {
            return new System.Numerics.Matrix4x4(
                matrix.m0, matrix.m4, matrix.m8, 0,
                matrix.m1, matrix.m5, matrix.m9, 0,
                matrix.m2, matrix.m6, matrix.m10, 0,
                matrix.m3, matrix.m7, matrix.m11, 1);
        }

        /// <summary>
        /// Inverse of FromHmdMatrix. The fourth column (M14, M24, M34, M44) is dropped, so only
        /// affine matrices survive a round trip unchanged.
        /// </summary>
        public static HmdMatrix34_t ToHmdMatrix(System.Numerics.Matrix4x4 matrix)
        {
            HmdMatrix34_t result = new HmdMatrix34_t();

            result.m0 = matrix.M11;
            result.m1 = matrix.M21;
            result.m2 = matrix.M31;
            result.m3 = matrix.M41;
            result.m4 = matrix.M12;
            result.m5 = matrix.M22;
            result.m6 = matrix.M32;
            result.m7 = matrix.M42;
            result.m8 = matrix.M13;
            result.m9 = matrix.M23;
            result.m10 = matrix.M33;
            result.m11 = matrix.M43;

            return result;
        }

        public static System.Numerics.Matrix4x4 Translate(System.Numerics.Matrix4x4 matrix, float x, float y, float z = 0)
        {
            // With row vectors, the translation is applied before matrix, so the offset follows
            // the matrix's own axes. If matrix turns 90° about Y, Translate(matrix, 1, 0) moves
            // the origin along the turned X axis.
            return System.Numerics.Matrix4x4.CreateTranslation(x, y, z) * matrix;
        }

        /// <summary>
        /// Builds a world placement whose local +Z points from position toward target. Because
        /// TryHitTest accepts rays heading into local −Z, a surface aimed at the viewer is hit from
        /// the viewer's side. With forward +Z, right is +X and up is +Y.
        /// </summary>
        public static System.Numerics.Matrix4x4 LookAt(System.Numerics.Vector3 position, System.Numerics.Vector3 target)
        {
            System.Numerics.Vector3 forward = System.Numerics.Vector3.Normalize(target - position);
            System.Numerics.Vector3 right = System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitY, forward);
            // When forward is almost vertical, the cross product with UnitY vanishes, so +X is
            // used as right instead.
            if (right.LengthSquared() < .001f)
                right = System.Numerics.Vector3.UnitX;
            else
                right = System.Numerics.Vector3.Normalize(right);

            System.Numerics.Vector3 up = System.Numerics.Vector3.Cross(forward, right);

            return new System.Numerics.Matrix4x4(
                right.X, right.Y, right.Z, 0,
                up.X, up.Y, up.Z, 0,
                forward.X, forward.Y, forward.Z, 0,
                position.X, position.Y, position.Z, 1
            );
        }

        /// <summary>
        /// True when some point of the width x height rectangle centred on surface (in its local
        /// x, y plane) lies within angleDegrees of the head's forward axis, local -Z.
        /// </summary>
        public static bool IsInView(System.Numerics.Matrix4x4 head, System.Numerics.Matrix4x4 surface, float width, float height, double angleDegrees)
        {
            // A singular surface matrix, such as one with zero scale, is reported as not in view.
            if (!System.Numerics.Matrix4x4.Invert(surface, out System.Numerics.Matrix4x4 inverse))
                return false;
            System.Numerics.Vector3 eye = head.Translation;
            System.Numerics.Vector3 forward = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.TransformNormal(-System.Numerics.Vector3.UnitZ, head));
            // The point straight ahead at the surface's distance, moved onto the surface plane and
            // clamped to the rectangle, is the rectangle point nearest the line of sight.
            System.Numerics.Vector3 ahead = System.Numerics.Vector3.Transform(eye + forward * System.Numerics.Vector3.Distance(eye, surface.Translation), inverse);
            System.Numerics.Vector3 nearest = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(
                Math.Clamp(ahead.X, -width / 2, width / 2), Math.Clamp(ahead.Y, -height / 2, height / 2), 0), surface);
            System.Numerics.Vector3 toward = nearest - eye;
            // The eye lying on the nearest point counts as in view.
            if (toward.LengthSquared() < 1e-12f)
                return true;
            // Compares the cosine of the angle to the cone's half-angle; for example, 30 degrees
            // needs a dot product of at least 0.866.
            return System.Numerics.Vector3.Dot(System.Numerics.Vector3.Normalize(toward), forward) >= Math.Cos(angleDegrees * Math.PI / 180);
        }

        /// <summary>
        /// Intersects the pointer's −Z ray with the surface's local z = 0 plane and returns the
        /// local x, y hit and the ray parameter.
        /// </summary>
        public static bool TryHitTest(System.Numerics.Matrix4x4 pointer, System.Numerics.Matrix4x4 surface, out System.Numerics.Vector2 point, out float distance)
        {
            point = default;
            distance = 0;

            if (!System.Numerics.Matrix4x4.Invert(surface, out var inverse))
                return false;

            System.Numerics.Vector3 origin = System.Numerics.Vector3.Transform(pointer.Translation, inverse);
            System.Numerics.Vector3 direction = System.Numerics.Vector3.TransformNormal(
                System.Numerics.Vector3.TransformNormal(-System.Numerics.Vector3.UnitZ, pointer),
                inverse
            );

            // Only rays travelling toward local −Z count. Rays parallel to the plane or moving
            // away from the front side are rejected.
            if (direction.Z >= -.0001f)
                return false;

            // The ray parameter is measured in lengths of the transformed direction, which is not
            // renormalized. For example, origin z 1 and direction z −0.5 give distance 2.
            distance = -origin.Z / direction.Z;

            // Hits closer than 0.02 or farther than 8 are rejected; this includes negative values
            // when the pointer is behind the plane.
            if (distance < .02f || distance > 8f)
                return false;

            System.Numerics.Vector3 hit = origin + direction * distance;
            point = new System.Numerics.Vector2(hit.X, hit.Y);

            return true;
        }

        public static bool TryHitTestUv(System.Numerics.Matrix4x4 pointer, System.Numerics.Matrix4x4 surface,
            float width, float height, out System.Numerics.Vector2 uv, out float distance)
        {
            uv = default;
            if (!TryHitTest(pointer, surface, out System.Numerics.Vector2 local, out distance))
                return false;

            // Maps the centred rectangle to 0–1 with v flipped, so the top edge is 0. For width 2
            // and height 1, local (0.5, 0.5) gives uv (0.75, 0).
            uv = new System.Numerics.Vector2(local.X / width + .5f, .5f - local.Y / height);
            // uv and distance are still set when the hit falls outside the rectangle.
            return uv.X >= 0 && uv.X <= 1 && uv.Y >= 0 && uv.Y <= 1;
        }

        /// <summary>
        /// Compares against threshold × length, so direction need not be normalized. When
        /// cone.forward has unit length, this tests that the cosine of the angle is at least
        /// threshold. Near-zero directions fail.
        /// </summary>
        private static bool IsWithinCone(System.Numerics.Vector3 direction, ref AimCone cone)
        {
            return direction.LengthSquared() > 1e-6f
                && System.Numerics.Vector3.Dot(direction, cone.forward) >= cone.threshold * direction.Length();
        }

        /// <summary>
        /// Auto layout lets the runtime order the fields, so this struct is not meant for native
        /// interop.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct AimCone
        {
            public System.Numerics.Vector3 forward;
            public float threshold;
        }
    }
}
