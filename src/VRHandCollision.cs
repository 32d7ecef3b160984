using UnityEngine;

namespace WhiteKnuckleVRMod
{
    /*
     * Keeps the rendered hands out of geometry between a fixed shoulder and the
     * tracked controller.
     *
     *   shoulder = head + player.right * (handSign * shoulderHalfWidth)
     *                   - player.up    *  shoulderDrop
     *
     * A sphere of handCollisionRadius is cast from the shoulder toward the hand on
     * the player's jump mask; on a hit the hand is placed where the sphere stopped.
     */
    internal static class VRHandCollision
    {
        // Throttled diagnostic (verboseLogging only). Logged while a hand is blocked;
        // depth is how much arm length the cast cut off.
        private static float lastDiagnosticTime;
        private const float DiagnosticInterval = 10f;

        /// <summary>
        /// Indexed by hand id (0 left, 1 right); every array here has exactly two slots, one per
        /// hand.
        /// </summary>
        private static readonly Vector3[] solvedPosition = new Vector3[2];
        private static readonly bool[] blocked = new bool[2];
        private static readonly float[] blockedDepth = new float[2];

        /// <summary>
        /// The hand's world position after collision. Equal to VRHand.WorldPosition unless
        /// the hand is blocked; then the point where the cast from the shoulder stopped.
        /// </summary>
        public static Vector3 SolvedPosition(int handId)
        {
            if (handId < 0 || handId >= solvedPosition.Length)
                return Vector3.zero;
            return solvedPosition[handId];
        }

        /// <summary>
        /// Clears only the blocked flags and depths; solvedPosition keeps its last values until the
        /// next Solve overwrites them.
        /// </summary>
        public static void Reset()
        {
            for (int i = 0; i < solvedPosition.Length; i++)
            {
                blocked[i] = false;
                blockedDepth[i] = 0f;
            }
        }

        /// <summary>The fixed shoulder for a hand, in world space.</summary>
        public static Vector3 ShoulderWorld(ENT_Player player, Vector3 headWorld, int handId)
        {
            VRSettings settings = VRRenderingPipeline.Settings;
            // Any id other than LeftId is treated as the right hand, so the right shoulder sits at
            // +shoulderHalfWidth along player.right.
            float sign = (handId == VRHand.LeftId) ? -1f : 1f;
            return headWorld
                + player.transform.right * (sign * settings.shoulderHalfWidth)
                - player.transform.up * settings.shoulderDrop;
        }

        public static void Solve(Vector3 headWorld)
        {
            ENT_Player player = ENT_Player.playerObject;
            VRSettings settings = VRRenderingPipeline.Settings;

            for (int i = 0; i < VRHandInput.Hands.Length && i < solvedPosition.Length; i++)
            {
                VRHand hand = VRHandInput.Hands[i];
                // Starts from the tracked position so an untracked hand, a missing player or a
                // skipped cast still reports VRHand.WorldPosition.
                solvedPosition[i] = hand.WorldPosition;
                blocked[i] = false;
                blockedDepth[i] = 0f;
                if (!hand.IsTracked || player == null)
                    continue;

                Vector3 shoulder = ShoulderWorld(player, headWorld, i);
                Vector3 toHand = hand.WorldPosition - shoulder;
                float extension = toHand.magnitude;
                // Under 2 cm from the shoulder there is no usable direction, and dividing by a
                // near-zero length would blow up the normalisation.
                if (extension < 0.02f)
                    continue;

                Vector3 direction = toHand / extension;
                float radius = settings.handCollisionRadius;

                // A hit at (almost) zero distance means the cast started inside a collider;
                // only a genuine blocker counts.
                const float DegenerateHitDistance = 0.01f;
                // queriesHitBackfaces is global physics state; it is turned off only for this cast
                // and restored in finally, even if the cast throws.
                bool prior = Physics.queriesHitBackfaces;
                Physics.queriesHitBackfaces = false;
                try
                {
                    if (Physics.SphereCast(shoulder, radius, direction,
                            out RaycastHit hit, extension, player.jumpMask,
                            QueryTriggerInteraction.Ignore))
                    {
                        if (hit.distance > DegenerateHitDistance)
                        {
                            // The point is taken along the cast direction at hit.distance, the
                            // sphere centre where it stopped, not the contact point. For example,
                            // with an extension of 0.60 m and a hit at 0.45 m, the hand sits 0.45
                            // m from the shoulder and depth is 0.15 m.
                            solvedPosition[i] = shoulder + direction * hit.distance;
                            blocked[i] = true;
                            blockedDepth[i] = extension - hit.distance;
                        }
                    }
                }
                finally
                {
                    Physics.queriesHitBackfaces = prior;
                }
            }

            LogDiagnostic();
        }

        private static void LogDiagnostic()
        {
            if (!VRRenderingPipeline.Settings.verboseLogging)
                return;
            if (!blocked[VRHand.LeftId] && !blocked[VRHand.RightId])
                return;
            // Uses unscaled time so the throttle still runs while the game is paused or slowed.
            if (Time.unscaledTime - lastDiagnosticTime < DiagnosticInterval)
                return;
            lastDiagnosticTime = Time.unscaledTime;
            VRLog.Verbose(
                string.Format("[handcollide] L blocked={0} depth={1:0.000}m ",
                    blocked[VRHand.LeftId], blockedDepth[VRHand.LeftId])
                + string.Format("R blocked={0} depth={1:0.000}m ",
                    blocked[VRHand.RightId], blockedDepth[VRHand.RightId])
                + string.Format("radius={0:0.00}m",
                    VRRenderingPipeline.Settings.handCollisionRadius));
        }
    }
}
