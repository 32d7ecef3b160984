using UnityEngine;

namespace WhiteKnuckleVRMod
{
    using static UnityEngine.Mathf;

    //Rotation helpers
    public class MathUtils
    {
        /// <summary>
        /// Keeps only the selected axis components of the rotation axis while keeping the full
        /// angle; components (0,1,0) keeps the yaw-like part.
        /// </summary>
        public static Quaternion ExtractComponentVector(Quaternion rotation, Vector3 components)
        {
            rotation.ToAngleAxis(out float angle, out Vector3 axis);
            Vector3 weighted = new Vector3(
                axis.x * components.x,
                axis.y * components.y,
                axis.z * components.z);
            // With no remaining axis component nothing of the rotation is kept, and Normalize
            // would have no direction to give.
            if (Abs(weighted.x) < 1e-6f && Abs(weighted.y) < 1e-6f
                && Abs(weighted.z) < 1e-6f)
            {
                return Quaternion.identity;
            }
            weighted.Normalize();
            return Quaternion.AngleAxis(angle, weighted);
        }

        // Yaw extraction via forward projected onto the horizontal (XZ) plane.
        //
        // When forward is (nearly) vertical it has no usable horizontal
        // projection, so the rotated "up" axis is projected instead. If
        // neither has a horizontal component, the yaw is 0.
        public static float YawDegrees(Quaternion rotation)
        {
            Vector3 forward = rotation * Vector3.forward;
            Vector3 horizontal = new Vector3(
                forward.x,
                0f,
                forward.z);
            if (horizontal.sqrMagnitude < 1e-6f)
            {
                Vector3 up = rotation * Vector3.up;
                horizontal = new Vector3(
                    up.x,
                    0f,
                    up.z);
                if (forward.y > 0f)
                {
                    // Forward pointing up or down puts the head's up vector on opposite sides, so
                    // it is flipped to keep the same yaw sign.
                    horizontal = -horizontal; //keep a consistent +/- sense when falling back to "up" instead of "forward"
                }
            }

            // Atan2(x, z) measures from +Z toward +X: forward (1,0,0) gives 90.
            return (horizontal.sqrMagnitude < 1e-12f)
                ? 0f
                : Atan2(horizontal.x, horizontal.z) * Rad2Deg;
        }

        // Pitch extraction from forward's y component.
        //
        // The value is clamped before Asin so floating-point error at the
        // poles can't push its argument out of the valid domain.
        public static float PitchDegrees(Quaternion rotation)
        {
            Vector3 forward = rotation * Vector3.forward;
            // Negated so looking up gives a negative pitch, matching Unity's X-axis rotation
            // sense.
            return -Asin(Clamp(forward.y, -1f, 1f)) * Rad2Deg;
        }

        public static float RotationAroundAxis(Quaternion rotation, Vector3 axis)
        {
            //Component of a quaternion rotation projected onto an arbitrary axis by angle-axis decomposition
            rotation.ToAngleAxis(out float angle, out Vector3 rotationAxis);
            // ToAngleAxis gives 0..360, so it is mapped to -180..180; 270 degrees becomes -90.
            if (angle > 180f)
            {
                angle -= 360f;
            }
            float alignment = Vector3.Dot(rotationAxis, axis);
            if (Abs(alignment) < 1e-6f)
            {
                return 0f;
            }
            // Example: 90 degrees about an axis 60 degrees off the target gives 90 * 0.5 = 45.
            return angle * alignment;
        }
    }
}
