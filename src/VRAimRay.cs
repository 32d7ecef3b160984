using UnityEngine;

namespace WhiteKnuckleVRMod {
    /// <summary>
    /// Aims the game camera along a tracked hand's pointing ray.
    /// </summary>
    internal static class VRAimRay {

        /// <summary>
        /// The tracked hand's pointing ray, pitched by the configured laser offset,
        /// or false when the hand is untracked.
        /// </summary>
        public static bool TryGetHandRay(int handId, out Vector3 origin, out Vector3 direction) {
            origin = Vector3.zero;
            direction = Vector3.forward;
            // Out-of-range ids return false with the defaults set above, which are a zero origin
            // and a forward direction.
            if (handId < 0 || handId >= VRHandInput.Hands.Length) return false;
            VRHand vrHand = VRHandInput.Hands[handId];
            if (!vrHand.IsTracked) return false;
            origin = vrHand.WorldPosition;
            // The pitch is applied about the hand's right axis, so a positive offset tilts the ray
            // up or down relative to the grip rather than the world.
            direction = Quaternion.AngleAxis(VRRenderingPipeline.Settings.laserPitchOffsetDegrees, vrHand.Right) * vrHand.Forward;
            return true;
        }

        /// <summary>Spoofs the camera to look along the tracked hand's pointing ray.</summary>
        public static VRCameraSpoof AimFromHandId(int handId) {
            // A default spoof holds no target, so the caller's Dispose is a no-op.
            if (!VRRenderingPipeline.vrInitialized) return default;
            if (!TryGetHandRay(handId, out Vector3 origin, out Vector3 direction)) return default;
            return VRCameraSpoof.LookFrom(origin, direction, Vector3.up);
        }

        public static VRCameraSpoof AimFromHand(HandItem handItem) {
            if (handItem == null || handItem.hand == null) return default;
            return AimFromHandId(handItem.hand.id);
        }
    }
}
