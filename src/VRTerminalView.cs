using UnityEngine;

namespace WhiteKnuckleVRMod {
    // While a terminal camera takeover is active, the VR head is moved to the
    // takeover camera (pulled back along its forward axis) with the player's
    // head movement since entry added on top, blending in and back out.
    internal static class VRTerminalView {
        private static UT_CameraTakeover activeTakeover;
        private static UT_CameraTakeover blendingTakeover;
        /// <summary>
        /// This is the head position in playspace when the blend starts. Head movement is measured
        /// relative to it, so the view begins exactly at the takeover camera.
        /// </summary>
        private static Vector3 headPlayspaceAtEntry;
        private static bool hasEntryPlayspace;
        /// <summary>
        /// The blend runs from 0, meaning the body's head, to 1, meaning fully at the takeover
        /// camera. It is advanced only in TryGetHeadWorldPosition.
        /// </summary>
        private static float blend;

        public static bool Active {
            get { return activeTakeover != null; }
        }

        public static void Reset() {
            activeTakeover = null;
            blendingTakeover = null;
            hasEntryPlayspace = false;
            blend = 0f;
        }

        public static void BeginTakeover(UT_CameraTakeover takeover) {
            if (takeover == null) {
                return;
            }
            activeTakeover = takeover;
            // The takeover is also remembered separately so the blend-out after EndTakeover still
            // has a camera to lerp from.
            blendingTakeover = takeover;
            // Clearing this makes the next head query capture a new entry point.
            hasEntryPlayspace = false;

            ENT_Player player = ENT_Player.playerObject;
            float bodyDistance = player != null
                ? Vector3.Distance(player.transform.position, takeover.transform.position)
                : -1f;
            VRLog.Verbose(
                string.Format("[terminal] takeover '{0}' at {1} fov={2} ", takeover.name, takeover.transform.position, takeover.fov)
                + string.Format("bodyDistance={0:0.000}m pullback={1:0.00}m", bodyDistance, VRRenderingPipeline.Settings.terminalCameraPullback));
        }

        // Ignores the end of a takeover other than the active one.
        public static void EndTakeover(UT_CameraTakeover takeover) {
            // A null active takeover accepts any end call. An end for a stale takeover cannot
            // cancel a newer one.
            if (activeTakeover != null && !ReferenceEquals(activeTakeover, takeover)) {
                return;
            }
            activeTakeover = null;
            VRLog.Verbose("[terminal] takeover ended, blending back to the body");
        }

        // Returns false (and the default head position) once fully blended back.
        public static bool TryGetHeadWorldPosition(Vector3 defaultHeadWorld, Vector3 headPlayspace, Quaternion rigRotation, out Vector3 headWorld) {
            headWorld = defaultHeadWorld;
            VRSettings settings = VRRenderingPipeline.Settings;
            bool active = activeTakeover != null;
            // This uses unscaled time so the blend still runs while the game is paused or slowed.
            // At speed 2 it takes 0.5 s each way.
            blend = Mathf.MoveTowards(blend, active ? 1f : 0f, settings.terminalCameraBlendSpeed * Time.unscaledDeltaTime);
            if (blend <= 0.0001f) {
                blendingTakeover = null;
                // The entry point is kept through the blend-out, so the head offset fades with it
                // instead of snapping to zero when the takeover ends.
                hasEntryPlayspace = false;
                return false;
            }

            // After EndTakeover the active takeover is null, so the blend-out keeps targeting the
            // takeover that just ended.
            UT_CameraTakeover takeover = activeTakeover ?? blendingTakeover;
            if (takeover == null) {
                blend = 0f;
                return false;
            }

            if (!hasEntryPlayspace) {
                headPlayspaceAtEntry = headPlayspace;
                hasEntryPlayspace = true;
            }

            Transform takeoverTransform = takeover.transform;
            Vector3 cameraPosition = takeoverTransform.position - takeoverTransform.forward * settings.terminalCameraPullback;
            // Head movement is rotated from rig space into world space so that looking around
            // inside the takeover matches real head motion.
            Vector3 headOffset = rigRotation * (headPlayspace - headPlayspaceAtEntry);
            headWorld = Vector3.Lerp(defaultHeadWorld, cameraPosition + headOffset, blend);
            return true;
        }
    }
}
