/*
 * BuildReachSamples estimates a shoulder point from the VR camera and the player transform. It
 * takes the axis from there to the hand's collision-solved position and writes up to six
 * sphere-cast descriptions into the caller's buffer. It also records the axis in LastAxisOrigin
 * and LastAxisDirection. The hit, handhold and item arrays are public per-hand slots; this class
 * only resets them, through Clear and ClearHand.
 */
using UnityEngine;

namespace WhiteKnuckleVRMod
{
    // Reach samples per hand along the shoulder-to-hand axis: a point-blank
    // sample at the hand, a main sample starting just behind the hand, and up
    // to four samples tilted by the configured cone angle.
    internal static class VRReach
    {
        /// <summary>
        /// Two fixed samples plus four cone samples. The buffer must hold at least two entries,
        /// because the first two are written without a length check; only cone samples check the
        /// length.
        /// </summary>
        public const int MaxSamples = 6;
        /// <summary>
        /// The main sample starts up to this far behind the hand, or half the axis length when the
        /// axis is shorter than 0.24 m.
        /// </summary>
        private const float PullbackDistance = 0.12f;
        private const float PointBlankMinDistance = 0.08f;

        public static readonly Vector3[] LastCastHitPoint = new Vector3[2];
        public static readonly Vector3[] LastCastHitNormal =
            { Vector3.up, Vector3.up };
        public static readonly bool[] HasLastCastHit = new bool[2];

        public static readonly bool[] LastCastHitIsHandhold = new bool[2];
        public static readonly Vector3[] HandholdPoint = new Vector3[2];
        public static readonly bool[] HasHandhold = new bool[2];
        public static readonly Vector3[] ItemPoint = new Vector3[2];
        public static readonly bool[] HasItem = new bool[2];

        // The axis behind a hand's most recent sample set.
        public static readonly Vector3[] LastAxisOrigin = new Vector3[2];
        public static readonly Vector3[] LastAxisDirection =
            { Vector3.forward, Vector3.forward };

        /// <summary>
        /// One sphere cast: start point, unit direction, cast length and sphere radius.
        /// </summary>
        public struct ReachSample
        {
            public Vector3 Origin;
            public Vector3 Direction;
            public float Distance;
            public float Radius;
        }

        public static void Clear()
        {
            for (int handId = 0; handId < 2; handId++)
                ClearHand(handId);
        }

        public static void ClearHand(int handId)
        {
            HasLastCastHit[handId] = false;
            LastCastHitIsHandhold[handId] = false;
            LastCastHitNormal[handId] = Vector3.up;
            HasHandhold[handId] = false;
            HasItem[handId] = false;
        }

        // Fills buffer with one hand's reach samples and returns their count.
        public static int BuildReachSamples(ENT_Player player, int handId, ReachSample[] buffer)
        {
            // A return of 0 means no samples this frame, for an invalid id, an untracked hand or a
            // missing VR camera.
            if (handId < 0 || handId >= VRHandInput.Hands.Length)
                return 0;
            VRHand hand = VRHandInput.Hands[handId];
            if (!hand.IsTracked)
                return 0;
            Camera camera = VRRenderingPipeline.VrCamera;
            if (camera == null)
                return 0;

            VRSettings settings = VRRenderingPipeline.Settings;
            Vector3 cameraPosition = camera.transform.position;
            // Shoulder estimate: offset sideways and down from the camera along
            // the player transform's right and up.
            Transform playerTransform = player.transform;
            // Example: with shoulderHalfWidth 0.18, the left hand's shoulder sits 0.18 m along the
            // player's left and the right hand's 0.18 m along the player's right.
            float side = handId == VRHand.LeftId ? -1f : 1f;
            Vector3 shoulder = cameraPosition +
                               playerTransform.right * (side * settings.shoulderHalfWidth) -
                               playerTransform.up * settings.shoulderDrop;

            Vector3 handPosition = VRHandCollision.SolvedPosition(handId);

            Vector3 axis = handPosition - shoulder;
            float axisLength = axis.magnitude;
            // A hand within 2 cm of the shoulder gives no usable direction, so it produces no
            // samples rather than dividing by a near-zero length.
            if (axisLength < 0.02f)
                return 0;
            Vector3 axisDirection = axis / axisLength;

            LastAxisOrigin[handId] = shoulder;
            LastAxisDirection[handId] = axisDirection;

            // The reach scales with the game's current interact distance
            // relative to its base interact distance.
            float actualInteractDistance = player.GetInteractDistance(handId);
            float referenceInteractDistance = player.GetBaseInteractDistance();
            // Example: an interact distance of 3 over a base of 2 gives a scale of 1.5. A base at
            // or below 0.0001 falls back to a scale of 1 to avoid dividing by zero.
            float interactScale = referenceInteractDistance > 0.0001f
                ? actualInteractDistance / referenceInteractDistance
                : 1f;

            // The reach along the axis is capped where the axis leaves the
            // sphere of the interact distance around the camera.
            float shoulderAlongAxis = Vector3.Dot(shoulder - cameraPosition, axisDirection);
            float shoulderPlayerDistanceSquared =
                Vector3.Dot(shoulder - cameraPosition, shoulder - cameraPosition);
            // This is ray-sphere intersection. With b the dot product of shoulder-minus-camera and
            // the axis direction, the distance t along the axis satisfies t = -b ± √(b² -
            // (|shoulder-camera|² - r²)). The larger root is where the axis leaves the sphere. A
            // discriminant at or below zero means the axis misses the sphere, and the envelope
            // falls back to axisLength.
            float envelopeDiscriminant =
                shoulderAlongAxis * shoulderAlongAxis -
                (shoulderPlayerDistanceSquared - actualInteractDistance * actualInteractDistance);
            float directionalEnvelope = envelopeDiscriminant > 0f
                ? -shoulderAlongAxis + Mathf.Sqrt(envelopeDiscriminant)
                : axisLength;
            // Measured from the shoulder, the reach is never shorter than the arm. Example:
            // axisLength 0.5, reachMultiplier 3 and scale 1 give 1.5, which an envelope of 1.2
            // caps at 1.2. An envelope below 0.5 leaves exactly 0.5.
            float scaledDistance = Mathf.Clamp(
                axisLength * settings.reachMultiplier * interactScale,
                axisLength,
                Mathf.Max(axisLength, directionalEnvelope));
            float pullback = Mathf.Min(PullbackDistance, axisLength * 0.5f);
            Vector3 pulledOrigin = handPosition - axisDirection * pullback;
            // scaledDistance starts at the shoulder, so the shoulder-to-origin part (axisLength -
            // pullback) is removed. Example: 1.2 - (0.5 - 0.12) = 0.82 m, floored at 0.05.
            float adjustedDistance = Mathf.Max(0.05f, scaledDistance - (axisLength - pullback));
            float radius = Mathf.Clamp(settings.reachCastRadius, 0.05f,
                                       settings.reachCastRadiusMax);

            int count = 0;
            // Point-blank sample at the hand, then the main sample from just
            // behind the hand.
            buffer[count++] = new ReachSample
            {
                Origin = handPosition,
                Direction = axisDirection,
                Distance = Mathf.Max(PointBlankMinDistance, radius),
                Radius = radius
            };
            buffer[count++] = new ReachSample
            {
                Origin = pulledOrigin,
                Direction = axisDirection,
                Distance = adjustedDistance,
                Radius = radius
            };

            // Cone samples tilted toward the player's up, down, right and left.
            float axisSpread = settings.reachConeAngle;
            // A cone angle of 0.01 degrees or less yields only the two axis samples.
            if (axisSpread > 0.01f)
            {
                Vector3 baseDir = axisDirection;
                Vector3 up = playerTransform.up;
                Vector3 right = playerTransform.right;
                TryAddOffsetSample(buffer, ref count, pulledOrigin, baseDir, up,    axisSpread, adjustedDistance, radius);
                TryAddOffsetSample(buffer, ref count, pulledOrigin, baseDir, -up,   axisSpread, adjustedDistance, radius);
                TryAddOffsetSample(buffer, ref count, pulledOrigin, baseDir, right, axisSpread, adjustedDistance, radius);
                TryAddOffsetSample(buffer, ref count, pulledOrigin, baseDir, -right,axisSpread, adjustedDistance, radius);
            }
            return count;
        }

        private static void TryAddOffsetSample(ReachSample[] buffer, ref int count,
                                               Vector3 origin, Vector3 baseDir,
                                               Vector3 towardAxis, float angleDeg,
                                               float distance, float radius)
        {
            if (count >= buffer.Length)
                return;
            // Rotating baseDir around (baseDir x towardAxis) by angleDeg tilts it
            // toward towardAxis.
            Vector3 axis = Vector3.Cross(baseDir, towardAxis);
            // When the tilt target is parallel to the axis, for example an arm pointing straight
            // along the player's up, the cross product vanishes and world up supplies the rotation
            // axis. If that is parallel too, the sample is skipped.
            if (axis.sqrMagnitude < 1e-4f)
                axis = Vector3.Cross(baseDir, Vector3.up);
            if (axis.sqrMagnitude < 1e-4f)
                return;
            Quaternion offset = Quaternion.AngleAxis(angleDeg, axis.normalized);
            Vector3 direction = (offset * baseDir).normalized;
            // Cone samples share the main sample's pulled origin, length and radius; only the
            // direction differs.
            buffer[count++] = new ReachSample
            {
                Origin = origin,
                Direction = direction,
                Distance = distance,
                Radius = radius
            };
        }
    }
}
