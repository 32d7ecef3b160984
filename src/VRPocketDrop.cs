using UnityEngine;
using UnityEngine.SceneManagement;

namespace WhiteKnuckleVRMod
{
    // Pocket input from each hand's secondary button. A tap (released before
    // the hold threshold) fires the pocket for one frame through a temporary
    // override of the pocket's ButtonInput, restored right after the reading
    // script ran. A press held past the threshold is reported by IsHolding.
    internal static class VRPocketDrop
    {
        private enum HandState
        {
            Idle,
            PossibleTap,
            Holding
        }

        /// <summary>
        /// Indexed by hand id: 0 and 1.
        /// </summary>
        private static readonly HandState[] state = new HandState[2];
        private static readonly float[] pressStart = new[] { -1f, -1f };
        private static readonly bool[] firePocketThisFrame = new bool[2];

        public static bool IsHolding(int handId)
        {
            return state[handId] == HandState.Holding;
        }

        // No pocket input in the terminal view, while paused, or in the main menu.
        private static bool MenuOrTerminalActive()
        {
            if (VRTerminalView.Active)
                return true;
            CL_GameManager manager = CL_GameManager.gMan;
            if (manager != null && manager.isPaused)
                return true;
            return SceneManager.GetActiveScene().name == Scenes.MainMenu;
        }

        // Runs once per Update: detect tap vs. hold, fire taps through the
        // per-frame pocket-button override.
        public static void Advance()
        {
            // Cleared every frame so a tap fires for exactly one frame.
            firePocketThisFrame[0] = false;
            firePocketThisFrame[1] = false;

            // Menu gate: clear all pocket-tap state.
            if (MenuOrTerminalActive())
            {
                // Dropping the state means a press begun in a menu can neither fire nor hold after
                // it closes.
                for (int id = 0; id < 2; id++)
                {
                    state[id] = HandState.Idle;
                    pressStart[id] = -1f;
                }
                return;
            }

            for (int id = 0; id < 2; id++)
            {
                VRHand hand = VRHandInput.ForHandId(id);
                if (!hand.IsTracked)
                {
                    state[id] = HandState.Idle;
                    pressStart[id] = -1f;
                    continue;
                }

                if (hand.Secondary.Down)
                {
                    // A new press always restarts as a possible tap, even after Holding.
                    state[id] = HandState.PossibleTap;
                    pressStart[id] = Time.unscaledTime;
                }

                // Once held past the threshold, the release below no longer fires a tap.
                if (state[id] == HandState.PossibleTap &&
                    hand.Secondary.Pressed &&
                    Time.unscaledTime - pressStart[id] >=
                        VRRenderingPipeline.Settings.pocketDropHoldSeconds)
                    state[id] = HandState.Holding;

                if (hand.Secondary.Up)
                {
                    if (state[id] == HandState.PossibleTap)
                        firePocketThisFrame[id] = true;
                    state[id] = HandState.Idle;
                    pressStart[id] = -1f;
                }
            }
        }

        // Pocket buttons overridden for the current script run, with their
        // saved state.
        private static readonly InputManager.ButtonInput[] overriddenPocketButtons = new InputManager.ButtonInput[2];
        private static readonly bool[] savedDown = new bool[2];
        private static readonly bool[] savedUp = new bool[2];
        private static readonly bool[] savedPressed = new bool[2];

        // Temporarily writes the tap state into the ButtonInput bound to each
        // of the first two pockets; EndPocketButtonOverride restores them.
        public static void BeginPocketButtonOverride()
        {
            // Cleared first so EndPocketButtonOverride restores nothing when this method returns
            // early.
            overriddenPocketButtons[0] = null;
            overriddenPocketButtons[1] = null;

            if (!VRRenderingPipeline.vrInitialized)
                return;
            if (MenuOrTerminalActive())
                return;

            Inventory inventory = Inventory.instance;
            if (inventory == null || inventory.pockets == null)
                return;
            InputManager input = InputManager.instance;
            if (input == null || input.buttons == null)
                return;

            for (int id = 0; id < 2; id++)
            {
                // Hand id i maps to pocket i; fewer than two pockets leaves the rest untouched.
                if (id >= inventory.pockets.Count)
                    break;
                Inventory.Pocket pocket = inventory.pockets[id];
                if (pocket == null || string.IsNullOrEmpty(pocket.key))
                    continue;

                InputManager.ButtonInput button;
                if (!input.buttons.TryGetValue(pocket.key, out button) || button == null)
                    continue;

                overriddenPocketButtons[id] = button;
                savedDown[id] = button.Down;
                savedUp[id] = button.Up;
                savedPressed[id] = button.Pressed;

                bool fire = firePocketThisFrame[id];
                button.Down = fire;
                // Every frame of the override replaces the real key state, so during the script
                // run the pocket sees only the VR tap.
                button.Up = false;
                button.Pressed = fire;
            }
        }

        public static void EndPocketButtonOverride()
        {
            for (int id = 0; id < 2; id++)
            {
                InputManager.ButtonInput button = overriddenPocketButtons[id];
                if (button == null)
                    continue;
                button.Down = savedDown[id];
                button.Up = savedUp[id];
                button.Pressed = savedPressed[id];
                overriddenPocketButtons[id] = null;
            }
        }
    }
}
