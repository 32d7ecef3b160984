/*
 * Each frame Sync maps the two tracked controllers onto six named entries in the InputManager
 * button dictionary, so game code that looks buttons up by name sees per-hand grab, use and drop.
 * For each hand, Resolve first makes sure the named entry exists. The write helpers then set its
 * Pressed, Down and Up flags. Finally VRDyno and VRBackpack receive the finished grab and use
 * buttons. The three button arrays keep the registered instances between calls.
 */
namespace WhiteKnuckleVRMod
{
    // Synthesizes per-hand grab, use and drop buttons in the game's
    // InputManager from the tracked controllers.
    internal static partial class VRHandButtons
    {
        /// <summary>
        /// Entries are ordered by handId, 0 then 1, matching the loop in Sync and the indexing of
        /// VRHandInput.Hands.
        /// </summary>
        private static readonly string[] GrabNames = { "VRGrabLeft", "VRGrabRight" };
        private static readonly string[] UseNames = { "VRUseLeft", "VRUseRight" };
        private static readonly string[] DropNames = { "VRDropLeft", "VRDropRight" };

        /// <summary>
        /// A handId outside 0..1 throws IndexOutOfRangeException; every caller here passes only 0
        /// or 1.
        /// </summary>
        private static string GrabName(int handId) => GrabNames[handId];
        private static string UseName(int handId) => UseNames[handId];
        private static string DropName(int handId) => DropNames[handId];

        /// <summary>
        /// Null for a hand until the first Sync that gets past the InputManager check.
        /// </summary>
        private static readonly InputManager.ButtonInput[] grabButtons =
            new InputManager.ButtonInput[2];
        private static readonly InputManager.ButtonInput[] useButtons =
            new InputManager.ButtonInput[2];
        private static readonly InputManager.ButtonInput[] dropButtons =
            new InputManager.ButtonInput[2];

        public static void Sync()
        {
            // With no InputManager or button dictionary nothing can be registered, so the frame is
            // skipped and the cached buttons keep their last flags.
            if (InputManager.instance == null || InputManager.instance.buttons == null)
                return;

            for (int handId = 0; handId < 2; handId++)
            {
                // Resolve runs every frame rather than once, so an entry that was removed or
                // replaced in the dictionary is picked up or re-registered on the next Sync.
                grabButtons[handId] = Resolve(GrabName(handId), grabButtons[handId]);
                useButtons[handId] = Resolve(UseName(handId), useButtons[handId]);
                dropButtons[handId] = Resolve(DropName(handId), dropButtons[handId]);

                VRHand hand = VRHandInput.Hands[handId];
                WriteGrab(grabButtons[handId], hand);
                Write(useButtons[handId], hand.IsTracked, hand.Trigger);
                WriteDrop(dropButtons[handId], handId);

                // Filters run after the writes.
                VRDyno.FilterGrabButton(handId, grabButtons[handId]);
                // The filters get the same objects that sit in the dictionary, so whatever they
                // change is what the game reads.
                VRBackpack.FilterUseButton(handId, useButtons[handId]);
            }
        }

        private static InputManager.ButtonInput Resolve(string name, InputManager.ButtonInput cached)
        {
            InputManager.ButtonInput existing;
            // A non-null entry already under this name takes precedence over the cache, and that
            // object is the one written to from then on.
            if (InputManager.instance.buttons.TryGetValue(name, out existing) && existing != null)
                return existing;

            // Registers the cached button, or a fresh unbound one.
            InputManager.ButtonInput synthesized =
                cached ?? new InputManager.ButtonInput { name = name, action = null };
            // The indexer adds the key or overwrites it, which covers both a missing key and a key
            // mapped to null.
            InputManager.instance.buttons[name] = synthesized;
            return synthesized;
        }

        // Drop is pressed while the hand holds its pocket button or a throw
        // is requested.
        private static void WriteDrop(InputManager.ButtonInput target, int handId)
        {
            if (target == null)
                return;

            bool fireDrop = VRPocketDrop.IsHolding(handId) ||
                            VRThrowGesture.ThrowRequested(handId);
            // Its sources give a level rather than edges, so Down and Up come from the previous
            // Pressed. For example, false then true gives Down for one frame, and true then false
            // gives Up.
            bool wasPressed = target.Pressed;
            target.Pressed = fireDrop;
            target.Down = fireDrop && !wasPressed;
            target.Up = !fireDrop && wasPressed;
        }

        private static void Write(InputManager.ButtonInput target, bool tracked, VRButton source)
        {
            if (target == null)
                return;

            // Down and Up are copied from the controller button, not recomputed against
            // target.Pressed. An untracked hand reads as released on all three flags.
            target.Pressed = tracked && source.Pressed;
            target.Down = tracked && source.Down;
            target.Up = tracked && source.Up;
        }

        // Grab follows the grip, or with trigger climbing the trigger (plus the
        // grip when grip ledge grabs are enabled).
        private static void WriteGrab(InputManager.ButtonInput target, VRHand hand)
        {
            if (target == null)
                return;

            if (!VRControllerProfile.TriggerClimbs)
            {
                Write(target, hand.IsTracked, hand.Grip);
                return;
            }

            bool grabbing = hand.Trigger.Pressed ||
                            (VRRenderingPipeline.Settings.indexGripGrabsLedges && hand.Grip.Pressed);
            // Two sources feed one button here, so edges come from the button's own previous
            // state. For example, with grip ledge grabs on, holding the grip and then also pulling
            // the trigger keeps Pressed true and raises no second Down.
            bool wasPressed = target.Pressed;
            target.Pressed = hand.IsTracked && grabbing;
            target.Down = target.Pressed && !wasPressed;
            target.Up = !target.Pressed && wasPressed;
        }
    }
}
