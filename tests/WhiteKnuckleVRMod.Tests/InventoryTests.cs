/*
 * These tests drive a simulated game in a level: they set button, axis and pose values on the
 * host's XR device states, step frames or seconds, and then assert on the Inventory singleton, the
 * player's hands and pockets, the time scale and objects under the VR camera rig. Tap presses a
 * button and releases it, and most cases are built from it. Each test reads and changes game-wide
 * static settings (SettingsManager.settings, VRRenderingPipeline.Settings) and pause flags in the
 * middle of the test. Each TestGame sits in a using block, so it is disposed when its test ends.
 */
using Rewired;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace WhiteKnuckleVRMod.Tests
{
    public class InventoryTests
    {
        /// <summary>
        /// The button stays held for the given number of frames, two by default.
        /// SecondaryTapFiresThePocketAndAHoldDropsInstead passes 30 to hold past the drop
        /// threshold. The two frames after the release let the release register before the caller
        /// asserts.
        /// </summary>
        private static void Tap(TestGame game, XRDeviceState hand, InputFeatureUsage<bool> button, int frames = 2)
        {
            hand.Set(button, true);
            game.Frames(frames);
            hand.Set(button, false);
            game.Frames(2);
        }

        /// <summary>
        /// Read afresh on each access, so it reflects the state after the last stepped frame.
        /// </summary>
        private static bool Open => Inventory.instance.showingInventory;

        [Fact]
        public void LeftPrimaryOpensAndClosesTheBagInEitherOfTheGamesModes()
        {
            using TestGame game = TestGame.InLevel();
            XRDeviceState left = game.Host.LeftHand;
            // The real button held: the game sees the synthetic press, then the real state again.
            InputManager.GetButton("Inventory").Pressed = true;
            Tap(game, left, CommonUsages.primaryButton);
            Assert.True(Open);
            Assert.True(InputManager.GetButton("Inventory").Pressed);
            InputManager.GetButton("Inventory").Pressed = false;
            Tap(game, left, CommonUsages.primaryButton);
            Assert.False(Open);

            // The game's hold mode is held open for as long as the request stands.
            SettingsManager.settings.toggleInventory = false;
            Tap(game, left, CommonUsages.primaryButton);
            game.Seconds(0.5f);
            Assert.True(Open);
            Tap(game, left, CommonUsages.primaryButton);
            Assert.False(Open);

            // Holding to open: open while held.
            VRRenderingPipeline.Settings.toggleInventory = false;
            left.Set(CommonUsages.primaryButton, true);
            game.Frames(2);
            Assert.True(Open);
            left.Set(CommonUsages.primaryButton, false);
            game.Frames(2);
            Assert.False(Open);
        }

        [Fact]
        public void WithMotionControlsOffTheGamesOwnInventoryAndPocketKeysReachIt()
        {
            using var game = new TestGame();
            // The config is written before StartInLevel. The test expects motion controls to be
            // off in the level that follows.
            game.WriteConfig("VRToggle.json", "{ \"activateVR\": true, \"useMotionControls\": false }");
            game.StartInLevel();
            // A keyboard, as a controller whose map has the bag and the left pocket.
            ReInput.SetJoystickMap(0, new[] { ActionElementMap.Button(0, 7), ActionElementMap.Button(1, 10) });
            Joystick keys = ReInput.AddJoystick("Keyboard", 0, 2, ReInput.players.GetPlayer(0));
            var flare = new Item { itemName = "Flare" };
            // The flare goes into hand 0, so the pocket press has an item to move into pockets[0].
            ENT_Player.playerObject.GiveItem(0, flare);
            game.Frames(2);

            keys.SetButton(0, true);
            game.Frames(2);
            Assert.True(Open);
            // Button 0 is still held here; the pocket press comes while the bag is open.
            keys.SetButton(1, true);
            game.Frames(2);
            Assert.Equal(flare, Inventory.instance.pockets[0].item);
        }

        [Fact]
        public void ALapsedRequestFollowsTheGamesOwnState()
        {
            using TestGame game = TestGame.InLevel();
            // The tap opens the bag. The game's own flag is then cleared behind the request, and
            // after another half second the test expects the bag to stay shut rather than be
            // reopened.
            Tap(game, game.Host.LeftHand, CommonUsages.primaryButton);
            game.Seconds(0.5f);
            Inventory.instance.showingInventory = false;
            game.Seconds(0.5f);
            Assert.False(Open);
        }

        [Fact]
        public void OpenBagIsPlacedBeforeTheHeadAndFollowsItsYaw()
        {
            using TestGame game = TestGame.InLevel();
            Inventory inventory = Inventory.instance;
            // The camera is taken before the tap, because opening the bag detaches
            // inventory.inventory from this parent (asserted null below).
            Camera bagCamera = inventory.inventory.parent.GetComponent<Camera>();
            Tap(game, game.Host.LeftHand, CommonUsages.primaryButton);

            Assert.Null(inventory.inventory.parent);
            Assert.False(bagCamera.enabled);
            // bagDistance ahead of and bagVerticalOffset below the head at (0, 1.6, 0).
            Assert.True(Vector3.Distance(new Vector3(0f, 1.4f, 0.45f), inventory.itemRoot.position) < 0.001f, inventory.itemRoot.position.ToString());
            // A 1.6 local-unit forward vector comes out 0.65 m long, so itemRoot's scale along
            // forward is about 0.406.
            Assert.Equal(0.65f, inventory.itemRoot.TransformVector(Vector3.forward * 1.6f).magnitude, 3);
            // The pouch's item sits on the shell where the eye line through the pouch meets it.
            Transform rope = inventory.pouches[0].pouchItems[0].GetDropObject(false).transform;
            // The eye, the pouch and the rope are all compared in itemRoot's local space. The rope
            // must lie at radius 1.6 and within 0.1° of the ray from the eye through the pouch.
            Vector3 eye = inventory.itemRoot.InverseTransformPoint(VRRenderingPipeline.VrCamera.transform.position);
            Vector3 pouch = inventory.pouches[0].pouchVisual.transform.localPosition;
            Assert.Equal(1.6f, rope.localPosition.magnitude, 3);
            Assert.True(Vector3.Angle(pouch - eye, rope.localPosition - eye) < 0.1f);

            // A look 60 degrees aside drags the bag round to the deadzone's edge, 30 degrees.
            game.Host.Head.Set(CommonUsages.deviceRotation, Quaternion.Euler(0f, 60f, 0f));
            // The two waits give 2.2 s in all for the bag to settle after the head turn.
            game.Seconds(0.2f);
            game.Seconds(2f);
            Vector3 toBag = inventory.itemRoot.position - VRRenderingPipeline.VrCamera.transform.position;
            // Atan2(x, z) is the bag's yaw seen from the head. With the head at 60°, a result near
            // 30° means the bag trails the gaze by 30°.
            Assert.InRange(Mathf.Atan2(toBag.x, toBag.z) * Mathf.Rad2Deg, 29f, 31f);
        }

        [Fact]
        public void OpenBagDilatesTimeAndClosingRestoresTheEarlierMultiplier()
        {
            using TestGame game = TestGame.InLevel();
            // A multiplier other than 1 is set before opening, so the restore on close can be told
            // apart from a reset to 1.
            CL_GameManager.SetTimescaleMult(0.8f);
            Tap(game, game.Host.LeftHand, CommonUsages.primaryButton);
            Assert.Equal(VRRenderingPipeline.Settings.bagTimeDilation, CL_GameManager.timeScaleMult);
            Assert.Equal(VRRenderingPipeline.Settings.bagTimeDilation, Time.timeScale);
            Tap(game, game.Host.LeftHand, CommonUsages.primaryButton);
            Assert.Equal(0.8f, CL_GameManager.timeScaleMult);
        }

        [Fact]
        public void AHandReachingIntoTheBagTakesTheNearestItemAndShowsWhereAHeldOneWouldGo()
        {
            using TestGame game = TestGame.InLevel();
            Inventory inventory = Inventory.instance;
            ENT_Player player = ENT_Player.playerObject;
            XRDeviceState right = game.Host.RightHand;
            Tap(game, game.Host.LeftHand, CommonUsages.primaryButton);

            // Outside the bag (held back by the hip) a use press is swallowed while it is open.
            right.Set(CommonUsages.devicePosition, new Vector3(0.2f, 1.2f, -0.3f));
            game.Frames(1);
            right.Set(CommonUsages.trigger, 1f);
            game.Frames(1);
            Assert.False(InputManager.GetButton("VRUseRight").Down);
            right.Set(CommonUsages.trigger, 0f);

            // The hand on the bag's plane over the rope, with a flare 10 cm off, also in
            // bagGrabRadius but after it: gripping takes the nearer rope.
            Item rope = inventory.pouches[0].pouchItems[0];
            Transform itemRoot = inventory.itemRoot;
            // The copied layer lets the grab look-up treat the flare the same way as the rope.
            Transform flare = new Item { itemName = "Flare" }.GetDropObject(true).transform;
            flare.gameObject.layer = rope.GetDropObject(false).gameObject.layer;
            flare.SetParent(itemRoot, false);
            // 0.25 local units at a scale of about 0.406 is roughly 0.10 m in the world: the "10
            // cm off" in the comment above.
            flare.localPosition = rope.GetDropObject(false).transform.localPosition + Vector3.up * 0.25f;
            flare.gameObject.SetActive(true);
            Vector3 toRope = rope.GetDropObject(false).transform.position - itemRoot.position;
            // The part of toRope along itemRoot.forward is removed, which lays the rope's point
            // onto the bag's plane through itemRoot.
            Vector3 overRope = itemRoot.position + toRope - itemRoot.forward * Vector3.Dot(toRope, itemRoot.forward);
            // This converts world to device space: it subtracts the head's world position (0, 1.6,
            // 0) and adds the tracked head's height of 1.7.
            right.Set(CommonUsages.devicePosition, overRope - new Vector3(0f, 1.6f, 0f) + new Vector3(0f, 1.7f, 0f));
            game.Frames(2);
            right.Set(CommonUsages.grip, 1f);
            game.Frames(2);
            // Hand index 1 is the right hand, the one that gripped.
            Assert.Equal(rope, player.hands[1].GetHandItem()?.item);

            // Holding it in the bag shows the ring where it would go, with a stem to the hand.
            game.Frames(1);
            Transform rig = VRRenderingPipeline.VrCamera.transform.parent;
            LineRenderer ring = rig.Find("VR Bag Placement Ring").GetComponent<LineRenderer>();
            LineRenderer stem = rig.Find("VR Bag Placement Stem").GetComponent<LineRenderer>();
            Assert.True(ring.enabled);
            // The distance from the ring's first point to the stem's far end equals the marker
            // radius, so the stem ends at the ring's centre.
            Assert.Equal(VRRenderingPipeline.Settings.bagPlacementMarkerRadius, Vector3.Distance(ring.GetPosition(0), stem.GetPosition(1)), 3);
            Assert.Equal(VRHandInput.Right.WorldPosition, stem.GetPosition(0));
        }

        [Fact]
        public void SecondaryTapFiresThePocketAndAHoldDropsInstead()
        {
            using TestGame game = TestGame.InLevel();
            ENT_Player player = ENT_Player.playerObject;
            XRDeviceState left = game.Host.LeftHand;
            var flare = new Item { itemName = "Flare" };
            player.GiveItem(0, flare);

            // The first tap moves the flare from hand 0 into pocket 0, and the second tap brings
            // it back.
            Tap(game, left, CommonUsages.secondaryButton);
            Assert.Equal(flare, Inventory.instance.pockets[0].item);
            Assert.Null(player.hands[0].GetHandItem());
            Tap(game, left, CommonUsages.secondaryButton);
            Assert.Equal(flare, player.hands[0].GetHandItem().item);

            // Held past pocketDropHoldSeconds: a drop, not the pocket.
            Tap(game, left, CommonUsages.secondaryButton, 30);
            Assert.Null(player.hands[0].GetHandItem());
            Assert.Null(Inventory.instance.pockets[0].item);
            Assert.True(flare.GetDropObject(false).gameObject.activeSelf);

            // Nothing fires while paused.
            player.GiveItem(0, flare);
            CL_GameManager.gMan.isPaused = true;
            Tap(game, left, CommonUsages.secondaryButton);
            Assert.NotNull(player.hands[0].GetHandItem());
        }

        [Fact]
        public void HoldingTheMenuGestureClosesTheBagAndPausesTheGame()
        {
            using TestGame game = TestGame.InLevel();
            XRDeviceState left = game.Host.LeftHand;
            // The button is held through 2 frames and then 0.6 s. The bag opens early, and the
            // long hold then closes it and pauses the game.
            left.Set(CommonUsages.primaryButton, true);
            game.Frames(2);
            Assert.True(Open);
            game.Seconds(0.6f);
            left.Set(CommonUsages.primaryButton, false);
            game.Frames(2);
            Assert.False(Open);
            Assert.True(CL_GameManager.gMan.isPaused);

            // The crouch stick's click held works the same (with toggle crouch).
            CL_GameManager.gMan.isPaused = false;
            Tap(game, left, CommonUsages.primaryButton);
            Assert.True(Open);
            // The right stick click, held for the same 0.6 s, is expected to close the open bag
            // and pause the game.
            game.Host.RightHand.Set(CommonUsages.primary2DAxisClick, true);
            game.Seconds(0.6f);
            Assert.False(Open);
            Assert.True(CL_GameManager.gMan.isPaused);
        }
    }
}
