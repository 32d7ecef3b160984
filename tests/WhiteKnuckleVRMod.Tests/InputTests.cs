using Rewired;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.XR;
using UnityEngine.XR.OpenXR.Features.Interactions;
using Xunit;

namespace WhiteKnuckleVRMod.Tests
{
    public class InputTests
    {
        private static readonly Vector3 LeftRest = new Vector3(-0.2f, 1.2f, 0.3f);
        private static readonly Vector3 PumpStart = new Vector3(-0.18f, 1.5f, 0.3f);

        private static InputManager.ButtonInput Button(string name) => InputManager.GetButton(name);

        /// <summary>Moves a controller in a straight line, one step a frame.</summary>
        private static void Sweep(TestGame game, XRDeviceState hand, Vector3 from, Vector3 to, int frames)
        {
            for (int i = 1; i <= frames; i++)
            {
                hand.Set(CommonUsages.devicePosition, Vector3.Lerp(from, to, (float)i / frames));
                game.Frames(1);
            }
        }

        /// <summary>Hangs the left hand on the level's handhold, gripping.</summary>
        private static void HangLeft(TestGame game, ENT_Player player)
        {
            game.Host.LeftHand.Set(CommonUsages.grip, 1f);
            game.Frames(1);
            player.hands[0].currentInteract = GameObject.Find("Handhold").GetComponent<CL_Handhold>();
            player.hands[0].interactState = ENT_Player.InteractType.HOLD_ONE;
        }

        /// <summary>A pump of the hanging left hand down and to the right over some frames, then the grip opens.</summary>
        private static void PumpAndRelease(TestGame game, int frames, Vector3 start)
        {
            Sweep(game, game.Host.LeftHand, start, start + new Vector3(0.3f, -0.6f, 0f), frames);
            game.Host.LeftHand.Set(CommonUsages.grip, 0f);
            game.Frames(1);
        }

        private static void AssertEdges(TestGame game, string button, System.Action press, System.Action release)
        {
            press();
            game.Frames(1);
            Assert.True(Button(button).Pressed && Button(button).Down, button + " down");
            game.Frames(1);
            Assert.True(Button(button).Pressed && !Button(button).Down, button + " held");
            release();
            game.Frames(1);
            Assert.True(!Button(button).Pressed && Button(button).Up, button + " up");
            game.Frames(1);
            Assert.False(Button(button).Up, button + " released");
        }

        [Fact]
        public void GripAndTriggerReachTheGamesHandButtonsWithOneFrameEdges()
        {
            using TestGame game = TestGame.InLevel();
            XRDeviceState left = game.Host.LeftHand;
            AssertEdges(game, "VRGrabLeft", () => left.Set(CommonUsages.grip, 1f), () => left.Set(CommonUsages.grip, 0f));
            AssertEdges(game, "VRUseLeft", () => left.Set(CommonUsages.trigger, 1f), () => left.Set(CommonUsages.trigger, 0f));

            VRRenderingPipeline.Settings.gripScheme = "trigger";
            AssertEdges(game, "VRGrabLeft", () => left.Set(CommonUsages.trigger, 1f), () => left.Set(CommonUsages.trigger, 0f));

            // "auto" climbs on the trigger once an Index controller shows up.
            VRRenderingPipeline.Settings.gripScheme = "auto";
            left.Set(CommonUsages.trigger, 1f);
            game.Frames(1);
            Assert.False(Button("VRGrabLeft").Pressed);
            InputSystem.AddDevice<ValveIndexControllerProfile.ValveIndexController>("Index");
            game.Seconds(1.1f);
            Assert.True(Button("VRGrabLeft").Pressed);
        }

        [Fact]
        public void CrouchHoldsTheGamesCrouchButtonWithOneFrameEdges()
        {
            using TestGame game = TestGame.InLevel();
            XRDeviceState right = game.Host.RightHand;
            VRRenderingPipeline.Settings.toggleCrouch = false;
            AssertEdges(game, "Crouch", () => right.Set(CommonUsages.primary2DAxisClick, true), () => right.Set(CommonUsages.primary2DAxisClick, false));

            // The physical crouch holds it the same way, and the game crouches.
            game.Host.Head.Set(CommonUsages.devicePosition, new Vector3(0f, 1.3f, 0f));
            game.Seconds(0.5f);
            Assert.True(Button("Crouch").Pressed && !Button("Crouch").Down);
            Assert.True(ENT_Player.playerObject.crouching);
            game.Host.Head.Set(CommonUsages.devicePosition, new Vector3(0f, 1.7f, 0f));
            game.Frames(1);
            Assert.True(!Button("Crouch").Pressed && Button("Crouch").Up);
        }

        [Fact]
        public void PullingAHangingHandDownClimbsUpAlongTheIntent()
        {
            using TestGame game = TestGame.InLevel();
            ENT_Player player = ENT_Player.playerObject;
            HangLeft(game, player);

            // Within the deadzone of the neutral pose nothing moves.
            game.Host.LeftHand.Set(CommonUsages.devicePosition, new Vector3(-0.18f, 1.4f, 0.3f));
            game.Seconds(0.3f);
            Assert.Equal(0f, player.cCon.velocity.magnitude, 3);

            // Smoothing ramps the move in; then it is a full forward move with the camera facing
            // up, so the player climbs at the game's full climb speed.
            game.Host.LeftHand.Set(CommonUsages.devicePosition, new Vector3(-0.18f, 1.05f, 0.3f));
            game.Frames(3);
            float early = player.cCon.velocity.y;
            game.Seconds(0.5f);
            Assert.InRange(early, 0.01f, 0.8f * player.climbSpeed);
            Assert.InRange(player.cCon.velocity.y, 0.95f * player.climbSpeed, 1.001f * player.climbSpeed);
            Assert.True(Vector3.Dot(VRClimbControl.LastClimbIntentDirection, Vector3.up) > 0.99f);
            Assert.True(player.transform.position.y > 0.5f);
            // The game's camera is back on the body after each step.
            Assert.Equal(Vector3.forward, player.camTransform.forward);

            // "joystick" mode, or a stick past the deadzone in "either" mode, leaves the climb to the stick.
            VRRenderingPipeline.Settings.climbMode = "joystick";
            game.Frames(3);
            Assert.True(VRClimbControl.JoystickClimbActive);
            Assert.Equal(Vector3.zero, VRClimbControl.LastClimbIntentDirection);
            VRRenderingPipeline.Settings.climbMode = "either";
            game.Host.LeftHand.Set(CommonUsages.primary2DAxis, new Vector2(0f, 0.5f));
            game.Frames(3);
            Assert.True(VRClimbControl.JoystickClimbActive);
        }

        [Fact]
        public void DynoHoldsTheReleaseThenLeapsOppositeTheFlickOncePerCooldown()
        {
            using TestGame game = TestGame.InLevel();
            ENT_Player player = ENT_Player.playerObject;
            HangLeft(game, player);
            game.Host.LeftHand.Set(CommonUsages.devicePosition, PumpStart);
            game.Frames(3);

            // A fast pump down and to the right, then the grip opens.
            PumpAndRelease(game, 12, PumpStart);
            Assert.NotNull(player.hands[0].currentInteract);
            // It fires: the player lets go, jumps, and is boosted left, against the flick.
            game.Frames(4);
            Assert.Null(player.hands[0].currentInteract);
            Assert.True(player.cCon.velocity.y > 0f);
            Assert.True(player.cCon.velocity.x < 0f);

            // A second full pump, on from where the first ended, arms, but within the cooldown
            // it lets go at once.
            HangLeft(game, player);
            PumpAndRelease(game, 12, PumpStart + new Vector3(0.3f, -0.6f, 0f));
            Assert.Null(player.hands[0].currentInteract);
        }

        [Fact]
        public void DynoOffLetsGoAtOnce()
        {
            using TestGame game = TestGame.InLevel();
            ENT_Player player = ENT_Player.playerObject;
            VRRenderingPipeline.Settings.dynoEnabled = false;
            VRRenderingPipeline.Settings.climbPoseDeadzone = 0.3f;
            HangLeft(game, player);
            game.Host.LeftHand.Set(CommonUsages.devicePosition, PumpStart);
            game.Frames(3);
            PumpAndRelease(game, 12, PumpStart);
            Assert.Null(player.hands[0].currentInteract);
            game.Seconds(0.5f);
            Assert.Equal(0f, player.transform.position.y, 2);
        }

        [Fact]
        public void GroundGesturesJumpAndSprintUnlessTheGameAlwaysSprints()
        {
            using TestGame game = TestGame.InLevel();
            ENT_Player player = ENT_Player.playerObject;
            XRDeviceState left = game.Host.LeftHand;
            XRDeviceState right = game.Host.RightHand;

            // Opposing arm swings, a quarter metre each way a tenth of a second at a time.
            void Swing(int swings)
            {
                for (int swing = 0; swing < swings; swing++)
                {
                    float up = swing % 2 == 0 ? 0.25f : -0.25f;
                    for (int i = 1; i <= 9; i++)
                    {
                        left.Set(CommonUsages.devicePosition, LeftRest + Vector3.up * (up * (i / 9f)));
                        right.Set(CommonUsages.devicePosition, new Vector3(0.2f, 1.2f, 0.3f) - Vector3.up * (up * (i / 9f)));
                        game.Frames(1);
                    }
                }
            }

            // Nothing while the game sprints on its own.
            SettingsManager.settings.alwaysSprint = true;
            Swing(3);
            Assert.False(Button("Sprint").Pressed);
            SettingsManager.settings.alwaysSprint = false;
            Swing(6);
            Assert.True(Button("Sprint").Pressed);

            // Both hands flicked up together jump.
            left.Set(CommonUsages.devicePosition, LeftRest);
            right.Set(CommonUsages.devicePosition, new Vector3(0.2f, 1.2f, 0.3f));
            game.Seconds(0.5f);
            Assert.Equal(0f, player.transform.position.y, 3);
            for (int i = 1; i <= 6; i++)
            {
                left.Set(CommonUsages.devicePosition, LeftRest + Vector3.up * (0.05f * i));
                right.Set(CommonUsages.devicePosition, new Vector3(0.2f, 1.2f, 0.3f) + Vector3.up * (0.05f * i));
                game.Frames(1);
            }
            game.Frames(5);
            Assert.True(player.transform.position.y > 0.1f);
        }

        [Fact]
        public void VirtualGamepadMirrorsControllersIntoRewiredAndTheInputSystem()
        {
            using TestGame game = TestGame.InLevel();
            Player rewired = ReInput.players.GetPlayer(0);
            XRDeviceState right = game.Host.RightHand;
            XRDeviceState left = game.Host.LeftHand;
            Assert.True(InputManager.instance.IsGamepad());

            right.Set(CommonUsages.primaryButton, true);
            game.Frames(1);
            Assert.True(rewired.GetButton(4));
            Assert.True(rewired.GetButtonDown(4));
            Assert.True(VRVirtualGamepad.Device.state.IsPressed(GamepadButton.South));
            right.Set(CommonUsages.primaryButton, false);
            game.Frames(1);
            Assert.False(rewired.GetButton(4));
            Assert.True(rewired.GetButtonUp(4));

            // A press of A jumps at each of the nine phases of the 90 Hz frame against the 50 Hz
            // physics step: each round lands and moves on by one frame (73 frames, 8 cycles and 1).
            for (int phase = 0; phase < 9; phase++)
            {
                game.Frames(63);
                Assert.Equal(0f, ENT_Player.playerObject.transform.position.y, 3);
                right.Set(CommonUsages.primaryButton, true);
                game.Frames(1);
                right.Set(CommonUsages.primaryButton, false);
                game.Frames(9);
                Assert.True(ENT_Player.playerObject.transform.position.y > 0.1f, "press " + phase);
            }

            // The larger axis wins: the controller's stick (0.9 calibrates to 0.875) over the pad's 0.3...
            Joystick pad = ReInput.AddJoystick("Xbox One", 6, 19, rewired);
            pad.hardwareTypeGuid = Host.GameScenes.XboxOneControllerGuid;
            pad.SetAxis(1, 0.3f);
            left.Set(CommonUsages.primary2DAxis, new Vector2(0f, 0.9f));
            game.Frames(1);
            Assert.Equal(0.875f, rewired.GetAxis(1), 3);
            Assert.Equal(0.9f, VRVirtualGamepad.Device.state.leftStick.y, 3);
            // ...and the pad's 0.3 over the controller's 0.3, which calibrates to 0.125.
            left.Set(CommonUsages.primary2DAxis, new Vector2(0f, 0.3f));
            game.Frames(1);
            Assert.Equal(0.3f, rewired.GetAxis(1), 3);

            // While the controllers are in use, a press on the pad still counts.
            left.Set(CommonUsages.trigger, 1f);
            pad.SetButton(0, true);
            game.Frames(1);
            Assert.True(VRVirtualGamepad.VrIsActive);
            Assert.True(rewired.GetButton(4));

            // A deliberate push on the pad alone hands control back to it.
            left.Set(CommonUsages.trigger, 0f);
            left.Set(CommonUsages.primary2DAxis, Vector2.zero);
            pad.SetButton(0, false);
            pad.SetAxis(1, -0.9f);
            game.Frames(2);
            Assert.False(VRVirtualGamepad.VrIsActive);
            Assert.Equal(-0.9f, rewired.GetAxis(1), 3);
        }

        [Fact]
        public void MoveStickFollowsTheChosenHandsFrame()
        {
            using TestGame game = TestGame.InLevel();
            VRRenderingPipeline.Settings.movementRelative = "left_hand_relative";
            game.Host.LeftHand.Set(CommonUsages.deviceRotation, Quaternion.Euler(0f, 90f, 0f));
            game.Host.LeftHand.Set(CommonUsages.primary2DAxis, new Vector2(0f, 1f));
            game.Frames(2);
            // Forward on a stick whose hand points right moves right.
            Vector2 stick = VRVirtualGamepad.Device.state.leftStick;
            Assert.Equal(1f, stick.x, 3);
            Assert.Equal(0f, stick.y, 3);
        }

        [Fact]
        public void FastGripReleaseThrowsTheItemAndASqueezeSwapsItems()
        {
            using TestGame game = TestGame.InLevel();
            ENT_Player player = ENT_Player.playerObject;
            VRRenderingPipeline.Settings.throwAppliesReleaseVelocity = true;
            Item rock = new Item { itemName = "Rock" };
            Item_Object rockObject = rock.GetDropObject(true);
            // In reach straight ahead of the left hand, which is held out at shoulder height.
            rockObject.transform.position = new Vector3(-0.18f, 1.4f, 1f);
            rockObject.gameObject.SetActive(true);
            XRDeviceState left = game.Host.LeftHand;
            Vector3 heldOut = new Vector3(-0.18f, 1.5f, 0.6f);
            left.Set(CommonUsages.devicePosition, heldOut);
            game.Frames(1);
            left.Set(CommonUsages.grip, 1f);
            game.Frames(2);
            Assert.Equal(rock, player.hands[0].GetHandItem().item);

            // Swung forward at 4.5 m/s and let go: the item drops for one frame's VRDrop, with the hand's speed.
            Sweep(game, left, heldOut, heldOut + new Vector3(0f, 0f, 0.5f), 10);
            left.Set(CommonUsages.grip, 0f);
            game.Frames(1);
            Assert.True(Button("VRDropLeft").Down);
            game.Frames(1);
            Assert.False(Button("VRDropLeft").Pressed);
            Assert.Null(player.hands[0].GetHandItem());
            Assert.True(rockObject.gameObject.activeSelf);
            Assert.InRange(rockObject.GetComponent<Rigidbody>().velocity.z, 3.5f, 5.5f);

            // Both hands holding, together, both grips: the items change hands through Hand-Swap.
            var stone = new Item { itemName = "Stone" };
            player.hands[0].handItem = new GameObject("Rock").AddComponent<HandItem>();
            player.hands[0].handItem.item = rock;
            player.hands[1].handItem = new GameObject("Stone").AddComponent<HandItem>();
            player.hands[1].handItem.item = stone;
            left.Set(CommonUsages.devicePosition, new Vector3(-0.05f, 1.2f, 0.3f));
            game.Host.RightHand.Set(CommonUsages.devicePosition, new Vector3(0.05f, 1.2f, 0.3f));
            game.Frames(1);
            left.Set(CommonUsages.grip, 1f);
            game.Host.RightHand.Set(CommonUsages.grip, 1f);
            game.Frames(1);
            Assert.Equal(stone, player.hands[0].GetHandItem().item);
            Assert.Equal(rock, player.hands[1].GetHandItem().item);

            // Letting go fast right after the swap is not a throw.
            Sweep(game, left, new Vector3(-0.05f, 1.2f, 0.3f), new Vector3(-0.05f, 1.2f, 0.8f), 10);
            left.Set(CommonUsages.grip, 0f);
            game.Frames(2);
            Assert.NotNull(player.hands[0].GetHandItem());
        }
    }
}
