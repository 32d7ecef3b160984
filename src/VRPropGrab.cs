using UnityEngine;

namespace WhiteKnuckleVRMod
{
    // Held props in VR: the game's camera aim is spoofed so the held item sits
    // at the hand and faces along the hand's ray.
    internal static class VRPropGrab
    {
        // Hand-to-grab-point distance recorded per hand at grab time; a prop is
        // held at that distance, clamped to the configured hold distance.
        private static readonly float[] grabDistanceByHand = { -1f, -1f };
        /// <summary>
        /// Matches the array's initial values, so an unrecorded hand also reads as having no grab
        /// distance.
        /// </summary>
        private const float NoGrabDistance = -1f;

        // Records the distance from the hand ray's origin to the grab point.
        public static void RecordGrabDistance(int handId, Vector3 grabPoint)
        {
            if (handId < 0 || handId >= grabDistanceByHand.Length)
                return;
            Vector3 origin, direction;
            if (!VRAimRay.TryGetHandRay(handId, out origin, out direction))
                return;
            // Left unchanged when the hand has no ray, so an earlier recorded distance may remain.
            grabDistanceByHand[handId] = Vector3.Distance(origin, grabPoint);
        }

        public static void ClearGrabDistance(int handId)
        {
            if (handId < 0 || handId >= grabDistanceByHand.Length)
                return;
            grabDistanceByHand[handId] = NoGrabDistance;
        }

        private static float HoldDistanceForHand(int handId)
        {
            float target = VRRenderingPipeline.Settings.propHoldDistance;
            if (handId < 0 || handId >= grabDistanceByHand.Length)
                return target;
            float own = grabDistanceByHand[handId];
            // Exact compare is intended: the sentinel is only ever assigned, never computed.
            if (own == NoGrabDistance)
                return target;
            // Example: with a hold distance of 1.0, a 0.1 m grab holds at 0.3 and a 2.5 m grab at
            // 1.0.
            return Mathf.Clamp(own, 0.3f, target);
        }

        // Held-prop aim follows the tracked hand; with no hand ray the game's
        // own aim is left untouched.
        public static VRCameraSpoof AimHeldProp(ENT_Player player, int handId)
        {
            if (!VRRenderingPipeline.MotionControlsActive)
                return default(VRCameraSpoof);
            if (player == null)
                return default(VRCameraSpoof);

            Vector3 origin;
            Vector3 direction;
            if (!VRAimRay.TryGetHandRay(handId, out origin, out direction))
                return default(VRCameraSpoof);

            // The game places the held item at holdDistance in front of the
            // camera, so the spoofed camera is moved back by the difference
            // between that and this hand's hold distance.
            float distance = HoldDistanceForHand(handId);
            // Example: hold distance 0.5 and game holdDistance 1.5 put the camera 1.0 m behind the
            // hand, so the item lands 0.5 m along the ray.
            Vector3 handPoint = origin + direction * (distance - player.holdDistance);
            return VRCameraSpoof.LookFrom(handPoint, direction, Vector3.up);
        }

        // Lever aim follows the first hand holding the lever; without one the
        // game's own aim is kept.
        public static VRCameraSpoof AimLever(CL_HoldLever lever)
        {
            if (!VRRenderingPipeline.MotionControlsActive)
                return default(VRCameraSpoof);
            if (lever == null)
                return default(VRCameraSpoof);
            // The lever is read through its CL_HoldButton base to reach the hands list.
            var hands = ((CL_HoldButton)lever).hands;
            if (hands == null || hands.Count == 0 || hands[0] == null)
                return default(VRCameraSpoof);
            return VRAimRay.AimFromHandId(hands[0].id);
        }
    }
}
