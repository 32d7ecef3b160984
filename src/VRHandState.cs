using UnityEngine;

namespace WhiteKnuckleVRMod
{
    /*
     * VRHandState.cs — per-hand state reads the VR rig leans on.
     *
     * A hand may still reference an interact target that Unity has destroyed.
     * IsInteractAlive / ReleaseStaleHolds detect such holds and release them.
     */
    internal static class VRHandState
    {
        public static bool IsInteractAlive(Clickable interact)
        {
            if (interact == null)
                return false;

            // Unity's overloaded equality reports a destroyed object as equal to null, even though
            // the C# reference itself is non-null.
            return !interact.Equals(null);
        }

        public static bool IsGrippingState(ENT_Player.InteractType state)
        {
            return state == ENT_Player.InteractType.HOLD_ONE ||
                   state == ENT_Player.InteractType.SECONDARY_HOLD ||
                   state == ENT_Player.InteractType.HOLD_TWO;
        }

        /// <summary>
        /// Releases any hold whose interact target Unity has destroyed.
        /// </summary>
        public static void ReleaseStaleHolds(ENT_Player player)
        {
            if (player.hands == null)
                return;

            for (int i = 0; i < player.hands.Length; i++)
            {
                ENT_Player.Hand hand = player.hands[i];
                if (hand == null)
                    continue;
                if (!IsGrippingState(hand.interactState))
                    continue;
                if (IsInteractAlive(hand.currentInteract))
                    continue;

                VRLog.Verbose("[stalehold] hand=" + i + " state=" + hand.interactState + " interact destroyed, forcing release");
                // Stale holds are released through the game's own StopInteraction, so its release
                // logic still runs.
                player.StopInteraction(i, "", true);
            }
        }
    }
}
