using UnityEngine;

namespace WhiteKnuckleVRMod
{
    /*
     * VRHandSwapGesture — squeeze both grips with the hands close together to swap
     * the items held in the two hands.
     */
    internal static class VRHandSwapGesture
    {
        private const float CooldownSeconds = 0.6f;
        private const float ThrowSuppressSeconds = 0.5f;

        private static bool swapRequested;
        private static float cooldownExpiry;

        public static void Reset()
        {
            swapRequested = false;
            cooldownExpiry = -1f;
        }

        public static void Advance()
        {
            // Cleared each call, so a request lasts one Advance; WriteSwapInput must run after
            // Advance in the same frame.
            swapRequested = false;

            if (!VRRenderingPipeline.vrInitialized)
                return;

            VRSettings settings = VRRenderingPipeline.Settings;
            if (!settings.handSwapGestureEnabled)
                return;

            if (Time.unscaledTime < cooldownExpiry)
                return;

            if (VRBackpack.IsOpen)
                return;

            VRHand left = VRHandInput.Left;
            VRHand right = VRHandInput.Right;
            if (!left.IsTracked || !right.IsTracked)
                return;

            // Both grips must be down, with at least one grip-down event this frame
            // (so a hand already gripping does not re-fire every frame it stays held).
            if (!left.Grip.Pressed || !right.Grip.Pressed)
                return;
            // This stops a continuous hold from re-firing, and the cooldown covers re-squeezing
            // within 0.6 s.
            if (!left.Grip.Down && !right.Grip.Down)
                return;

            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.hands == null || player.hands.Length < 2)
                return;

            for (int i = 0; i < 2; i++)
            {
                ENT_Player.Hand hand = player.hands[i];
                if (hand == null)
                    return;
                // Never swap while a hand is holding on.
                if (hand.interactState == ENT_Player.InteractType.HOLD_ONE)
                    return;
                // An empty hand must not be in any other interaction.
                if (hand.GetHandItem() == null && hand.interactState != ENT_Player.InteractType.BOTH_HANDS)
                    return;
            }

            // Something must actually be held, otherwise the swap is a no-op.
            if (player.hands[0].GetHandItem() == null && player.hands[1].GetHandItem() == null)
                return;

            float separation = Vector3.Distance(left.WorldPosition, right.WorldPosition);
            if (separation > settings.handSwapDistance)
                return;

            swapRequested = true;
            cooldownExpiry = Time.unscaledTime + CooldownSeconds;
            // Suppresses throws on both hands for 0.5 s so releasing the grips after a swap does
            // not count as a throw.
            VRThrowGesture.Suppress(VRHand.LeftId, ThrowSuppressSeconds);
            VRThrowGesture.Suppress(VRHand.RightId, ThrowSuppressSeconds);

            VRLog.Verbose(string.Format("[handswap] fired separation={0:0.000}m (max {1:0.00}m) ", separation, settings.handSwapDistance)
                          + "left=" + (player.hands[0].GetHandItem()?.name ?? "empty")
                          + " right=" + (player.hands[1].GetHandItem()?.name ?? "empty"));
        }

        public static void WriteSwapInput()
        {
            if (!swapRequested || InputManager.instance == null)
                return;

            // Writes into the game's own Hand-Swap button, so the swap goes through the game's
            // normal input path.
            InputManager.ButtonInput button = InputManager.GetButton("Hand-Swap");
            if (button == null)
                return;

            button.Down = true;
            button.Pressed = true;
        }
    }
}
