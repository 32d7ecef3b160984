/*
 * Starts a game in its test level and drives the fake head and controllers frame by frame, then
 * measures the VR camera, the player body and the hand models. TestGame.Seconds converts time into
 * whole 90 Hz frames, so 0.5 s runs 45 frames, and each input set on a device holds until it is
 * set again. Several tests change VRSettings fields in the middle of a run, which makes the next
 * frames use the new style without restarting. Yaw and Pitch turn a direction into degrees so
 * asserts can use angle ranges.
 */
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.OpenXR;
using Xunit;

namespace WhiteKnuckleVRMod.Tests
{
    public class ViewTests
    {
        /// <summary>
        /// Measures the angle from +z toward +x, so straight ahead is 0 and facing +x is 90.
        /// </summary>
        private static float Yaw(Vector3 forward) => Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;

        /// <summary>
        /// Takes asin of the forward vector's vertical part, so looking up is positive and level is
        /// 0.
        /// </summary>
        private static float Pitch(Camera camera) => Mathf.Asin(camera.transform.forward.y) * Mathf.Rad2Deg;

        /// <summary>
        /// Compares whole vectors by distance, with 1 cm of tolerance by default.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

        [Fact]
        public void VRCameraFollowsTheHeadOnTheBodyAndOnlySustainedTurnsSwingTheFacing()
        {
            using TestGame game = TestGame.InLevel();
            ENT_Player player = ENT_Player.playerObject;
            Camera camera = VRRenderingPipeline.VrCamera;
            // With the head at its starting pose and the feet at the origin, the camera sits 1.6 m
            // above the feet.
            AssertNear(new Vector3(0f, 1.6f, 0f), camera.transform.position);

            // Walking with the move stick carries the view and the hands along.
            game.Host.LeftHand.Set(CommonUsages.primary2DAxis, new Vector2(0.5f, 0.8f));
            // 0.5 s of stick input at (0.5, 0.8) is 45 frames, enough to carry the feet more than
            // 1 m along +z.
            game.Seconds(0.5f);
            Vector3 feet = player.transform.position;
            Assert.True(feet.z > 1f, feet.ToString());
            // The camera and the right hand keep the same offsets from the moved feet as they had
            // from the origin.
            AssertNear(feet + new Vector3(0f, 1.6f, 0f), camera.transform.position);
            AssertNear(feet + new Vector3(0.2f, 1.1f, 0.3f), VRHandInput.Right.WorldPosition);
            game.Host.LeftHand.Set(CommonUsages.primary2DAxis, Vector2.zero);

            // A glance: the view turns with the head, the facing and the body stay.
            game.Host.Head.Set(CommonUsages.deviceRotation, Quaternion.Euler(0f, 60f, 0f));
            game.Seconds(0.3f);
            // The camera turns with the head at once: 0.3 s is 27 frames, and the yaw must already
            // be about 60.
            Assert.InRange(Yaw(camera.transform.forward), 59f, 61f);
            game.Host.Head.Set(CommonUsages.deviceRotation, Quaternion.identity);
            game.Seconds(0.5f);
            // After the head comes back, the body's yaw is still within 3 degrees of 0, so a brief
            // glance does not turn it.
            Assert.InRange(Yaw(player.transform.forward), -3f, 3f);

            // A sustained turn: the facing and the body come round, the view stays where the head looks.
            game.Host.Head.Set(CommonUsages.deviceRotation, Quaternion.Euler(0f, 90f, 0f));
            game.Seconds(3f);
            // After 3 s (270 frames) at 90 degrees, the body has swung round to within a few
            // degrees, and the camera still shows the head's 90.
            Assert.InRange(Yaw(player.transform.forward), 85f, 91f);
            Assert.InRange(Yaw(camera.transform.forward), 89f, 91f);
        }

        [Fact]
        public void LookUpOffsetFollowsTheChosenStyle()
        {
            using TestGame game = TestGame.InLevel();
            VRSettings settings = VRRenderingPipeline.Settings;
            Camera camera = VRRenderingPipeline.VrCamera;

            settings.lookUpStyle = "smooth";
            // Paused, the stick drives the menu and raises nothing.
            CL_GameManager.gMan.isPaused = true;
            game.Host.RightHand.Set(CommonUsages.primary2DAxis, new Vector2(0f, 1f));
            game.Seconds(0.3f);
            Assert.Equal(0f, VRLookOffset.AccumulatedDegrees);
            CL_GameManager.gMan.isPaused = false;
            // Unpaused, the same full upward stick raises the view to between 35 and 39 degrees in
            // 0.5 s.
            game.Seconds(0.5f);
            Assert.InRange(Pitch(camera), 35f, 39f);
            // A hard downward flick snaps back to level.
            game.Host.RightHand.Set(CommonUsages.primary2DAxis, new Vector2(0f, -1f));
            // Two frames of full downward stick must bring the pitch back within half a degree of
            // level.
            game.Frames(2);
            Assert.InRange(Pitch(camera), -0.5f, 0.5f);

            settings.lookUpStyle = "snap";
            game.Host.RightHand.Set(CommonUsages.primary2DAxis, Vector2.zero);
            // One frame with the stick at rest comes first, so the first flick starts from a stick
            // that is already centred.
            game.Frames(1);
            // The stick returns to zero between the two flicks, so each one counts as a separate
            // step, and together they must land near 30 degrees.
            for (int flick = 0; flick < 2; flick++)
            {
                game.Host.RightHand.Set(CommonUsages.primary2DAxis, new Vector2(0f, 0.7f));
                game.Frames(5);
                game.Host.RightHand.Set(CommonUsages.primary2DAxis, Vector2.zero);
                game.Frames(5);
            }
            Assert.InRange(Pitch(camera), 29.5f, 30.5f);

            // Multiplier: 22.5 degrees of real pitch with multiplier 2 gains about 9.3 more.
            settings.lookUpStyle = "multiplier";
            // The real head pitch is 22.5 degrees; Euler x is negated because a negative x
            // rotation tilts forward upward here.
            game.Host.Head.Set(CommonUsages.deviceRotation, Quaternion.Euler(-22.5f, 0f, 0f));
            game.Frames(2);
            Assert.InRange(Pitch(camera), 31.3f, 32.3f);

            settings.lookUpStyle = "disabled";
            game.Frames(2);
            // With the style disabled, only the real 22.5 degrees remain, so the raise from the
            // earlier styles no longer shows.
            Assert.InRange(Pitch(camera), 22f, 23f);
        }

        [Fact]
        public void TurnStickTurnsByStyleAndPlatformYawFollowsTheSetting()
        {
            using TestGame game = TestGame.InLevel();
            VRSettings settings = VRRenderingPipeline.Settings;
            Transform body = ENT_Player.playerObject.transform;
            Camera camera = VRRenderingPipeline.VrCamera;

            // At 90 degrees per second, full right stick for 1 s (90 frames) should turn the body
            // about 90 degrees.
            settings.smoothTurnSpeed = 90f;
            game.Host.RightHand.Set(CommonUsages.primary2DAxis, new Vector2(1f, 0f));
            game.Seconds(1f);
            Assert.InRange(Yaw(body.forward), 88f, 92f);

            settings.turnStyle = "snap";
            game.Host.RightHand.Set(CommonUsages.primary2DAxis, Vector2.zero);
            // Two frames at rest let snap turning start from a centred stick.
            game.Frames(2);
            float before = Yaw(body.forward);
            game.Host.RightHand.Set(CommonUsages.primary2DAxis, new Vector2(0.6f, 0f));
            game.Seconds(0.5f);
            // One held deflection of 0.6 gives a single step of about 60 degrees, not a repeat
            // each frame over the 45 frames.
            Assert.InRange(Mathf.DeltaAngle(before, Yaw(body.forward)), 59.5f, 60.5f);
            // Under the deadzone re-arms, and the next flick steps again.
            game.Host.RightHand.Set(CommonUsages.primary2DAxis, new Vector2(0.4f, 0f));
            game.Frames(2);
            game.Host.RightHand.Set(CommonUsages.primary2DAxis, new Vector2(-0.9f, 0f));
            game.Frames(5);
            // The opposite flick steps back by the same amount, so the total change from the start
            // is about 0.
            Assert.InRange(Mathf.DeltaAngle(before, Yaw(body.forward)), -0.5f, 0.5f);

            settings.turnStyle = "disabled";
            // The stick is still held at -0.9 here, so any turn would have to come from the
            // disabled style.
            game.Seconds(0.5f);
            Assert.InRange(Mathf.DeltaAngle(before, Yaw(body.forward)), -0.5f, 0.5f);

            // A platform turning the body does not turn the view with Follow Platform Rotation off.
            settings.followPlatformRotation = false;
            game.Frames(1);
            float view = Yaw(camera.transform.forward);
            // The body is turned directly, as a moving platform would turn it, and not through the
            // turn stick.
            body.rotation = Quaternion.AngleAxis(45f, Vector3.up) * body.rotation;
            game.Frames(3);
            Assert.InRange(Mathf.DeltaAngle(view, Yaw(camera.transform.forward)), -0.5f, 0.5f);
            settings.followPlatformRotation = true;
            game.Frames(1);
            // Turning the setting back on makes the view take up the body's 45 degrees within one
            // frame.
            Assert.InRange(Mathf.DeltaAngle(view, Yaw(camera.transform.forward)), 44.5f, 45.5f);
        }

        [Fact]
        public void CrouchLowersTheCameraByTheHeadsDropOrTheFullDepthAndRecenterRecalibrates()
        {
            using TestGame game = TestGame.InLevel();
            VRSettings settings = VRRenderingPipeline.Settings;
            Camera camera = VRRenderingPipeline.VrCamera;

            // The head drops 0.3 m from its 1.6 m start; 5 frames are not yet enough to count as a
            // crouch.
            game.Host.Head.Set(CommonUsages.devicePosition, new Vector3(0f, 1.3f, 0f));
            game.Frames(5);
            Assert.False(VRPhysicalCrouch.Crouched);
            game.Seconds(0.5f);
            Assert.True(VRPhysicalCrouch.Crouched);
            // The standing height eases down a little before the crouch engages.
            Assert.InRange(camera.transform.position.y, 1.19f, 1.23f);

            // Recentering makes the lowered head the new standing height.
            OpenXRLoader.Current.InputSubsystem.RaiseTrackingOriginUpdated();
            game.Seconds(0.5f);
            Assert.False(VRPhysicalCrouch.Crouched);
            Assert.InRange(camera.transform.position.y, 1.59f, 1.61f);

            // The stick click crouches by the full depth (standing 1.7 less crouch 1.0): toggled...
            game.Host.RightHand.Set(CommonUsages.primary2DAxisClick, true);
            game.Frames(1);
            game.Host.RightHand.Set(CommonUsages.primary2DAxisClick, false);
            game.Seconds(0.5f);
            Assert.InRange(camera.transform.position.y, 0.89f, 0.91f);
            // A second single press toggles the crouch off again.
            game.Host.RightHand.Set(CommonUsages.primary2DAxisClick, true);
            game.Frames(1);
            game.Host.RightHand.Set(CommonUsages.primary2DAxisClick, false);
            game.Seconds(0.5f);
            Assert.InRange(camera.transform.position.y, 1.59f, 1.61f);

            // ...or held.
            settings.toggleCrouch = false;
            // In hold mode the camera stays lowered only while the click is held, and it rises
            // again once released.
            game.Host.RightHand.Set(CommonUsages.primary2DAxisClick, true);
            game.Seconds(0.5f);
            Assert.InRange(camera.transform.position.y, 0.89f, 0.91f);
            game.Host.RightHand.Set(CommonUsages.primary2DAxisClick, false);
            game.Seconds(0.5f);
            Assert.InRange(camera.transform.position.y, 1.59f, 1.61f);
        }

        [Fact]
        public void TerminalTakeoverBlendsTheViewToItsCameraAndBack()
        {
            using TestGame game = TestGame.InLevel();
            Camera camera = VRRenderingPipeline.VrCamera;
            var terminal = new GameObject("Terminal");
            // The terminal is built inactive and placed first, so the takeover starts only on
            // activation, once its pose is set.
            terminal.SetActive(false);
            terminal.AddComponent<UT_CameraTakeover>();
            terminal.transform.SetPositionAndRotation(new Vector3(0f, 2f, 3f), Quaternion.Euler(0f, 180f, 0f));

            terminal.SetActive(true);
            game.Seconds(1f);
            // Pulled back 0.2 m along the terminal camera's forward.
            AssertNear(new Vector3(0f, 2f, 3.2f), camera.transform.position);
            game.Host.Head.Set(CommonUsages.devicePosition, new Vector3(0.1f, 1.7f, 0f));
            game.Frames(1);
            // Of the head's change from its start, the 0.1 m sideways move carries into the view,
            // while the height stays at the terminal's 2.
            AssertNear(new Vector3(0.1f, 2f, 3.2f), camera.transform.position);

            // The head's offset fades out with the blend instead of snapping to zero.
            terminal.SetActive(false);
            game.Frames(1);
            // One frame after the terminal is turned off, the sideways 0.1 m is still there.
            Assert.InRange(camera.transform.position.x, 0.09f, 0.11f);
            game.Seconds(1f);
            // After a second the view is back at the standing pose above the feet.
            AssertNear(new Vector3(0f, 1.6f, 0f), camera.transform.position);
        }

        [Fact]
        public void HandsFollowTheControllersAndStopAtWalls()
        {
            using TestGame game = TestGame.InLevel();
            VRSettings settings = VRRenderingPipeline.Settings;
            ENT_Player player = ENT_Player.playerObject;
            // Index 1 is the right hand here, matching VRHandInput.Right and SolvedPosition(1)
            // below.
            Transform model = player.hands[1].handModel;

            game.Host.RightHand.Set(CommonUsages.deviceRotation, Quaternion.Euler(0f, 30f, 0f));
            game.Frames(1);
            // Head (0, 1.6, 0) plus the controller's offset from the head, (0.2, -0.5, 0.3).
            AssertNear(new Vector3(0.2f, 1.1f, 0.3f), VRHandInput.Right.WorldPosition);
            AssertNear(new Vector3(0.2f, 1.1f, 0.3f), model.position);
            // The model's forward follows the controller's 30 degree yaw.
            AssertNear(Quaternion.Euler(0f, 30f, 0f) * Vector3.forward, model.forward);
            // The hand model's scale is the product of the two scale settings, compared to four
            // decimal places.
            Assert.Equal(settings.defaultHandScale * settings.vrHandScale, model.localScale.x, 4);

            // Reaching through the wall's face at z = 1.4 stops the hand at the wall.
            game.Host.RightHand.Set(CommonUsages.devicePosition, new Vector3(0.2f, 1.7f, 2f));
            game.Frames(1);
            // The controller asks for z = 2, but the model must stop between 1.2 and the wall face
            // at 1.4.
            Assert.InRange(model.position.z, 1.2f, 1.4f);

            // Pointed from the shoulder at the handhold and gripping it, the hand rests off the
            // handhold's front face, along its normal toward the player.
            game.Host.RightHand.Set(CommonUsages.devicePosition, new Vector3(0.12f, 1.77f, 0.42f));
            game.Frames(1);
            // Grip is applied after the hand is in place, and two frames let it take hold of the
            // handhold.
            game.Host.RightHand.Set(CommonUsages.grip, 1f);
            game.Frames(2);
            Assert.Equal(GameObject.Find("Handhold").GetComponent<CL_Handhold>(), player.hands[1].currentInteract);
            // The model sits handSurfaceOffset back along -z from the solved contact point,
            // checked to 1 mm.
            AssertNear(VRHandCollision.SolvedPosition(1) - Vector3.forward * settings.handSurfaceOffset, model.position, 0.001f);

            // A held item is scaled too.
            player.hands[1].handItem = new GameObject("Item").AddComponent<HandItem>();
            settings.heldItemScale = 2f;
            game.Frames(1);
            // With a hand item set, heldItemScale of 2 doubles the hand model's scale.
            Assert.Equal(2f * settings.defaultHandScale * settings.vrHandScale, model.localScale.x, 4);
        }

        [Fact]
        public void SceneLoadSwapsBundleShadersFlattensHandholdsAndRescalesSoftDepthOnce()
        {
            using var game = new TestGame();
            // The bundle file is written before start, so the plugin loads it while starting.
            System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.PluginPath, "wkvr_patched_shaders"), "");
            // The material is created before start with the game's shader, so the later check can
            // see its shader swapped.
            var gameMaterial = new Material(Shader.Create("SHDR_Base", "_Color"));
            var sharedDust = new Material(Shader.Create("Dark Machine/SHDR_SoftEffect", "_Depth"));
            sharedDust.SetFloat(Shader.PropertyToID("_Depth"), 1f);
            UnityEngine.SceneManagement.SceneManager.RegisterScene("Dusty", () =>
                new GameObject("Dust").AddComponent<ParticleSystemRenderer>().sharedMaterial = sharedDust);
            game.StartInLevel();

            // After loading, the material uses a different shader object with the same name, which
            // is the bundle's copy.
            Assert.NotEqual(gameMaterial.shader, Shader.Find("SHDR_Base"));
            Assert.Equal("SHDR_Base", gameMaterial.shader.name);
            Material handhold = GameObject.Find("Handhold").GetComponent<Renderer>().sharedMaterial;
            Assert.Equal(0f, handhold.GetFloat(Shader.PropertyToID("_ShimmerFrequency")));
            Material dust = GameObject.Find("Dust").GetComponent<Renderer>().sharedMaterial;
            // The soft particle depth, set to 1, reads about 10 after the level load.
            Assert.InRange(dust.GetFloat(Shader.PropertyToID("_Depth")), 9.9f, 10.1f);

            game.Host.LoadScene("Dusty");
            // Loading the scene twice must leave the shared material at about 10, not scale it
            // again.
            game.Host.LoadScene("Dusty");
            Assert.InRange(sharedDust.GetFloat(Shader.PropertyToID("_Depth")), 9.9f, 10.1f);
        }
    }
}
