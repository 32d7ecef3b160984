/*
 * Turns a fast grip release on a tracked hand that holds an item into a throw flag, and can later
 * push that hand's release velocity onto the dropped item. Advance is the per-frame entry: it
 * first settles velocities queued on earlier calls, then clears every flag, then checks each hand.
 * ThrowRequested reads the flags set by the latest Advance. Per-hand arrays for slots 0 and 1 hold
 * the flags, the cooldown and suppression deadlines on unscaled time, and one pending velocity
 * each.
 */
using UnityEngine;

namespace WhiteKnuckleVRMod {
    // Detects a throw: a grip release on a tracked hand holding an item, above
    // a release-speed threshold. Optionally hands the release velocity to the
    // dropped item once its physics object appears.
    internal static class VRThrowGesture {
        /// <summary>
        /// A throw at 5.00 s unscaled blocks that hand's next throw until 5.35 s.
        /// </summary>
        private const float CooldownSeconds = 0.35f;
        /// <summary>
        /// How long a queued velocity may wait for the dropped item's physics object before it is
        /// discarded.
        /// </summary>
        private const float PendingVelocityTimeout = 0.5f;

        private static readonly bool[] throwRequested = new bool[2];
        private static readonly float[] cooldownExpiry = new float[2];
        private static readonly Item[] pendingVelocityItem = new Item[2];
        private static readonly Vector3[] pendingVelocity = new Vector3[2];
        private static readonly float[] pendingVelocityExpiry = new float[2];
        private static readonly float[] suppressExpiry = new float[2];

        /// <summary>
        /// Deadlines of -1 are already past, so nothing blocks right after a reset.
        /// </summary>
        public static void Reset() {
            for (int i = 0; i < throwRequested.Length; i++) {
                throwRequested[i] = false;
                cooldownExpiry[i] = -1f;
                pendingVelocityItem[i] = null;
                pendingVelocityExpiry[i] = -1f;
                suppressExpiry[i] = -1f;
            }
        }

        // Blocks throws on this hand for the given time.
        public static void Suppress(int handId, float seconds) {
            if (handId < 0 || handId >= suppressExpiry.Length) {
                return;
            }
            // Max keeps the later deadline, so a short suppression never cuts a longer one short:
            // suppressed until 10.0, Suppress(h, 0.2) at 9.5 leaves 10.0.
            suppressExpiry[handId] = Mathf.Max(suppressExpiry[handId], Time.unscaledTime + seconds);
        }

        public static bool ThrowRequested(int handId) {
            return handId >= 0 && handId < throwRequested.Length && throwRequested[handId];
        }

        public static void Advance() {
            // This runs before new throws are queued, so a velocity queued in this call is first
            // tried on the next Advance.
            ApplyPendingVelocities();
            // Flags are cleared before any early return, so a disabled gesture, a missing player
            // or an open backpack leaves no throw from an earlier call.
            for (int i = 0; i < throwRequested.Length; i++) {
                throwRequested[i] = false;
            }

            if (!VRRenderingPipeline.vrInitialized) {
                return;
            }
            VRSettings settings = VRRenderingPipeline.Settings;
            if (!settings.throwGestureEnabled) {
                return;
            }
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.hands == null || VRBackpack.IsOpen) {
                return;
            }

            // The player may have fewer hands than the two slots kept here.
            for (int hand = 0; hand < throwRequested.Length && hand < player.hands.Length; hand++) {
                VRHand vrHand = VRHandInput.Hands[hand];
                if (!vrHand.IsTracked || !vrHand.Grip.Up) {
                    continue;
                }
                if (Time.unscaledTime < cooldownExpiry[hand] || Time.unscaledTime < suppressExpiry[hand]) {
                    continue;
                }
                if (player.hands[hand].GetHandItem() == null) {
                    continue;
                }

                Vector3 velocity = vrHand.GetPhysicalVelocity(settings.throwSampleWindow);
                float speed = velocity.magnitude;
                if (speed < settings.throwReleaseSpeedThreshold) {
                    continue;
                }

                throwRequested[hand] = true;
                cooldownExpiry[hand] = Time.unscaledTime + CooldownSeconds;
                // The gain scales the sampled velocity: with a gain of 1.5, a 4 m/s release
                // becomes 6 m/s.
                if (settings.throwAppliesReleaseVelocity) {
                    QueueReleaseVelocity(hand, velocity * settings.throwVelocityGain);
                }
                VRLog.Verbose(
                    string.Format("[throw] hand={0} releaseSpeed={1:0.00}m/s ", hand, speed)
                    + string.Format("direction={0} applyVelocity={1}", velocity.normalized, settings.throwAppliesReleaseVelocity));
            }
        }

        private static void QueueReleaseVelocity(int handId, Vector3 velocity) {
            Inventory inventory = Inventory.instance;
            if (inventory == null || inventory.itemHands == null) {
                return;
            }
            if (handId >= inventory.itemHands.Length) {
                return;
            }
            // The item comes from the inventory's hand slot, and a second throw before the first
            // resolves overwrites this hand's entry.
            pendingVelocityItem[handId] = inventory.itemHands[handId].currentItem;
            pendingVelocity[handId] = velocity;
            pendingVelocityExpiry[handId] = Time.unscaledTime + PendingVelocityTimeout;
        }

        // Waits for the dropped item's object to become active, then sets its
        // rigidbody velocity; gives up after the timeout.
        private static void ApplyPendingVelocities() {
            for (int hand = 0; hand < pendingVelocityItem.Length; hand++) {
                Item item = pendingVelocityItem[hand];
                if (item == null) {
                    continue;
                }
                if (Time.unscaledTime > pendingVelocityExpiry[hand]) {
                    pendingVelocityItem[hand] = null;
                    continue;
                }

                Item_Object dropObject = item.GetDropObject(true);
                // A missing or inactive drop object is retried on later calls until the timeout.
                if (dropObject == null || !dropObject.gameObject.activeInHierarchy) {
                    continue;
                }

                Rigidbody body = dropObject.GetComponent<Rigidbody>();
                if (body == null) {
                    // With no rigidbody to push, the entry is dropped at once instead of waiting
                    // out the timeout.
                    pendingVelocityItem[hand] = null;
                    continue;
                }

                body.velocity = pendingVelocity[hand];
                // Clearing the entry means each queued velocity is applied at most once.
                pendingVelocityItem[hand] = null;
                VRLog.Verbose(string.Format("[throw] hand={0} applied release velocity {1} to '{2}'", hand, pendingVelocity[hand], dropObject.name));
            }
        }
    }
}
