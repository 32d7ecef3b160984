/*
 * These tests cover reaching beyond arm's length for handholds and items, aiming held items,
 * carrying props, following with levers, handhold shimmer and the markers that show what each hand
 * would take. NearTheWall moves the player to z 0.5, in front of a wall whose face is at z 1.4 and
 * whose handhold front is HandholdFront. PointRightHandAt places the right hand half a metre out
 * from the shoulder towards a target, and Grip closes the right grip. The results are read from
 * per-hand VRReach arrays, where index 1 is the right hand, and from renderers under the VR camera
 * rig.
 */
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace WhiteKnuckleVRMod.Tests
{
    public class ReachTests
    {
        /// <summary>
        /// The property ID is looked up once and used to read values from the handhold's property
        /// block.
        /// </summary>
        private static readonly int ShimmerId = Shader.PropertyToID("_Shimmer");

        /// <summary>In the level with the player half a metre nearer the wall and its handhold.</summary>
        private static TestGame NearTheWall()
        {
            var game = new TestGame();
            game.StartInLevel();
            ENT_Player.playerObject.transform.position = new Vector3(0f, 0f, 0.5f);
            game.Frames(2);
            return game;
        }

        /// <summary>The right shoulder of the player near the wall.</summary>
        private static Vector3 Shoulder => new Vector3(0.18f, 1.4f, 0.5f);

        /// <summary>Points the right arm (from its shoulder) at a world point, half a metre out.</summary>
        private static void PointRightHandAt(TestGame game, Vector3 target)
        {
            // Only the position is set, so the arm's line runs from shoulder to hand. For
            // HandholdFront, the direction (−0.18, 0.8, 0.75) has length ≈ 1.111, which puts the
            // hand at about (0.099, 1.760, 0.838).
            Vector3 hand = Shoulder + (target - Shoulder).normalized * 0.5f;
            // Playspace is the world offset from the head at (0, 1.6, 0.5), with the head at 1.7.
            game.Host.RightHand.Set(CommonUsages.devicePosition, hand - new Vector3(0f, 1.6f, 0.5f) + new Vector3(0f, 1.7f, 0f));
            game.Frames(1);
        }

        private static void Grip(TestGame game)
        {
            game.Host.RightHand.Set(CommonUsages.grip, 1f);
            game.Frames(2);
        }

        private static Vector3 HandholdFront => new Vector3(0f, 2.2f, 1.25f);

        [Fact]
        public void ReachingTowardAFarHandholdGrabsItAndHangs()
        {
            using TestGame game = NearTheWall();
            ENT_Player player = ENT_Player.playerObject;
            PointRightHandAt(game, HandholdFront);
            // The handhold is found before any grip.
            Assert.True(VRReach.HasHandhold[1]);
            Grip(game);
            Assert.Equal(GameObject.Find("Handhold").GetComponent<CL_Handhold>(), player.hands[1].currentInteract);
            Assert.True(player.IsHanging());
        }

        [Fact]
        public void ArmLengthAloneOrAWallInTheWayReachesNothing()
        {
            using (TestGame game = NearTheWall())
            {
                // At a multiplier of 1, the handhold about 1.11 m from the shoulder should stay
                // out of reach.
                VRRenderingPipeline.Settings.reachMultiplier = 1f;
                // Nor does a hold behind the shoulder, on the line of the arm.
                var behind = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // A 0.1 m cube, 0.2 m back along the arm's line from the shoulder, is expected to
                // go untaken.
                behind.transform.position = Shoulder - (HandholdFront - Shoulder).normalized * 0.2f;
                behind.transform.localScale = Vector3.one * 0.1f;
                behind.AddComponent<CL_Handhold>();
                PointRightHandAt(game, HandholdFront);
                Grip(game);
                Assert.Null(ENT_Player.playerObject.hands[1].currentInteract);
            }

            using (TestGame game = NearTheWall())
            {
                var pane = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The pane spans z 1.025 to 1.075 and 2 m on each side, so it lies between the
                // hand (z ≈ 0.84) and the handhold (z 1.25).
                pane.transform.position = new Vector3(0f, 2f, 1.05f);
                pane.transform.localScale = new Vector3(2f, 2f, 0.05f);
                PointRightHandAt(game, HandholdFront);
                Assert.False(VRReach.HasHandhold[1]);
                Grip(game);
                Assert.Null(ENT_Player.playerObject.hands[1].currentInteract);
            }
        }

        [Fact]
        public void HeldItemAimsAlongTheHandRayAndItsBeamStopsAtTheFirstHit()
        {
            using TestGame game = NearTheWall();
            ENT_Player player = ENT_Player.playerObject;
            // The flare lies ahead and below, and the hand is pointed at it so the grip picks it
            // up.
            Item_Object lying = new Item { itemName = "Flare" }.GetDropObject(true);
            lying.transform.position = new Vector3(0.2f, 1f, 1.2f);
            lying.gameObject.SetActive(true);
            PointRightHandAt(game, lying.transform.position);
            Grip(game);
            HandItem flare = player.hands[1].handItem;
            Assert.Equal("Flare", flare.item.itemName);
            game.Frames(1);
            // A hand that holds an item reaches for nothing, so it marks nothing.
            Assert.False(VRRenderingPipeline.VrCamera.transform.parent.Find("VR Interact Indicator 1").GetComponent<Renderer>().enabled);

            // The default 55 degree pitch tilts the ray down about the hand's right axis.
            Vector3 pitched = Quaternion.AngleAxis(55f, Vector3.right) * Vector3.forward;
            Assert.True(Vector3.Angle(pitched, flare.transform.forward) < 0.5f);
            // There is more than one beam with this name, and the test takes the second it finds
            // as the right hand's.
            LineRenderer beam = System.Array.FindAll(VRRenderingPipeline.VrCamera.transform.parent.GetComponentsInChildren<LineRenderer>(true),
                line => line.name == "VR Item Aim Beam")[1];
            Assert.True(beam.enabled);
            // The ray meets the wall's face (z 1.4) first.
            Assert.Equal(VRHandInput.Right.WorldPosition, beam.GetPosition(0));
            // The beam starts at the hand and ends where it meets the wall's face at z 1.4.
            Assert.Equal(1.4f, beam.GetPosition(1).z, 3);

            // Turned away from everything, the beam runs 3 m.
            game.Host.RightHand.Set(CommonUsages.deviceRotation, Quaternion.Euler(0f, 180f, 0f));
            game.Frames(1);
            Assert.Equal(3f, Vector3.Distance(beam.GetPosition(0), beam.GetPosition(1)), 3);

            // Clearing the held item should switch the beam off on the next frame.
            player.hands[1].handItem = null;
            game.Frames(1);
            Assert.False(beam.enabled);
        }

        [Fact]
        public void CarriedPropSitsAtItsGrabDistanceAlongTheHandRayAndALeverFollowsTheHand()
        {
            using TestGame game = NearTheWall();
            ENT_Player player = ENT_Player.playerObject;
            // With zero pitch the carry ray runs along the hand's forward axis, which the expected
            // point below assumes.
            VRRenderingPipeline.Settings.laserPitchOffsetDegrees = 0f;
            var crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The crate is a 0.1 m cube centred at z 1, so its near face is at z 0.95.
            crate.transform.position = new Vector3(0.18f, 1.4f, 1f);
            crate.transform.localScale = Vector3.one * 0.1f;
            crate.AddComponent<Rigidbody>();
            crate.AddComponent<Clickable>();

            // Held out straight at shoulder height, 0.35 m short of the crate's face.
            game.Host.RightHand.Set(CommonUsages.devicePosition, new Vector3(0.18f, 1.5f, 0.1f));
            game.Frames(1);
            Grip(game);
            Assert.Equal(ENT_Player.InteractType.CARRY, player.hands[1].interactState);
            game.Host.RightHand.Set(CommonUsages.deviceRotation, Quaternion.Euler(0f, -30f, 0f));
            game.Frames(1);
            // After a yaw of −30°, the crate's centre should lie 0.35 m along the turned ray from
            // the hand.
            Vector3 expected = VRHandInput.Right.WorldPosition + Quaternion.Euler(0f, -30f, 0f) * Vector3.forward * 0.35f;
            Assert.True(Vector3.Distance(expected, crate.transform.position) < 0.01f, crate.transform.position.ToString());

            // Let go, then take a lever: it turns to the holding hand's ray.
            game.Host.RightHand.Set(CommonUsages.grip, 0f);
            game.Frames(1);
            Object.Destroy(crate);
            var lever = GameObject.CreatePrimitive(PrimitiveType.Cube);
            lever.transform.position = new Vector3(0.18f, 1.4f, 1f);
            lever.transform.localScale = Vector3.one * 0.1f;
            lever.AddComponent<CL_HoldLever>();
            game.Host.RightHand.Set(CommonUsages.deviceRotation, Quaternion.identity);
            game.Frames(1);
            Grip(game);
            // After the grip, a 20° pitch and 10° yaw should swing the lever's forward to the
            // hand's forward, within 0.5°.
            game.Host.RightHand.Set(CommonUsages.deviceRotation, Quaternion.Euler(20f, 10f, 0f));
            game.Frames(1);
            Assert.True(Vector3.Angle(VRHandInput.Right.Forward, lever.transform.forward) < 0.5f);
        }

        [Fact]
        public void HandholdShimmerFollowsAWorldSpaceWaveWhileTheGamesExtraShimmerIsOn()
        {
            using TestGame game = NearTheWall();
            Renderer handhold = GameObject.Find("Handhold").GetComponent<Renderer>();
            var block = new MaterialPropertyBlock();
            game.Frames(1);
            handhold.GetPropertyBlock(block);
            // With the extra shimmer setting off, the block's _Shimmer value is expected to be 0.
            Assert.Equal(0f, block.GetFloat(ShimmerId));

            SettingsManager.settings.extraHandholdShimmer = true;
            // Two samples 20 frames apart check that the value follows Time.time, not just a
            // single value.
            for (int i = 0; i < 2; i++)
            {
                game.Frames(20);
                // Vanilla offset 0.5: the wave (sin + 0.5) * 0.5 + 0.1 over its zero-crossing value 0.35.
                Vector3 center = handhold.bounds.center;
                // The wave repeats every 8 units of x + y + z and every 3 s.
                float phase = (center.x + center.y + center.z) * 2f * Mathf.PI / 8f + Time.time * 2f * Mathf.PI / 3f;
                // At sin 0 the result is (0.5 × 0.5 + 0.1) / 0.35 = 1. At sin 1 it is 0.85 / 0.35
                // ≈ 2.43, and at sin −1, −0.15 clamps to 0.
                float expected = Mathf.Clamp01((Mathf.Sin(phase) + 0.5f) * 0.5f + 0.1f) / 0.35f;
                handhold.GetPropertyBlock(block);
                Assert.Equal(expected, block.GetFloat(ShimmerId), 3);
            }
        }

        [Fact]
        public void IndicatorsMarkWhatEachHandWouldTake()
        {
            using TestGame game = NearTheWall();
            Transform rig = VRRenderingPipeline.VrCamera.transform.parent;
            Renderer primary = rig.Find("VR Interact Indicator 1").GetComponent<Renderer>();
            Renderer secondary = rig.Find("VR Secondary Interact Indicator 1").GetComponent<Renderer>();
            // A wider angle tolerance and cast radius are set for the reach samples that the coin
            // and ledge cases rely on.
            VRRenderingPipeline.Settings.reachAngleTolerance = 30f;
            VRRenderingPipeline.Settings.reachCastRadius = 0.1f;

            // Walking toward the wall, the marker stays on the handhold's face.
            PointRightHandAt(game, HandholdFront);
            // The half-forward stick walks the player towards the wall for three frames while the
            // hand stays pointed at the handhold.
            game.Host.LeftHand.Set(CommonUsages.primary2DAxis, new Vector2(0f, 0.5f));
            game.Frames(3);
            Assert.True(primary.enabled);
            Assert.Equal(HandholdFront.z, primary.transform.position.z, 3);
            // The stick is released and the player put back at z 0.5, so later cases start from
            // the same place.
            game.Host.LeftHand.Set(CommonUsages.primary2DAxis, Vector2.zero);
            game.Frames(2);
            ENT_Player.playerObject.transform.position = new Vector3(0f, 0f, 0.5f);

            // A coin beside the handhold that only the right-tilted reach sample meets, nearer.
            Item_Object coin = new Item { itemName = "Coin" }.GetDropObject(true);
            // At z 1.15 the coin is nearer than the handhold front at 1.25.
            coin.transform.position = new Vector3(0.3f, 2.1f, 1.15f);
            coin.gameObject.SetActive(true);
            PointRightHandAt(game, HandholdFront);
            game.Frames(1);
            Assert.True(primary.enabled);
            Assert.False(VRReach.LastCastHitIsHandhold[1]);
            // The primary marker sits on the item's point, and the dimmer secondary marker on the
            // handhold's point.
            Assert.True(Vector3.Distance(VRReach.ItemPoint[1], primary.transform.position) < 1e-4f);
            Assert.True(secondary.enabled);
            Assert.Equal(VRRenderingPipeline.Settings.secondaryIndicatorAlpha, secondary.sharedMaterial.color.a);

            Assert.True(Vector3.Distance(VRReach.HandholdPoint[1], secondary.transform.position) < 1e-4f);

            // Each indicator setting is turned off in turn and checked one frame later.
            VRRenderingPipeline.Settings.showSecondaryInteractIndicator = false;
            game.Frames(1);
            Assert.False(secondary.enabled);
            VRRenderingPipeline.Settings.showInteractIndicators = false;
            game.Frames(1);
            Assert.False(primary.enabled);

            VRRenderingPipeline.Settings.showInteractIndicators = true;
            // (3, 1.4, 0.5) is out to the side with nothing to reach, so the primary marker must
            // go off.
            PointRightHandAt(game, new Vector3(3f, 1.4f, 0.5f));
            game.Frames(1);
            Assert.False(primary.enabled);

            // A second hold between the coin and the handhold, met by the left-tilted sample: at
            // bias 0.7 the reach takes it, though the handhold is the pick among the holds. The
            // marker is on what the grip takes.
            VRRenderingPipeline.Settings.reachFarthestBias = 0.7f;
            var ledge = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The ledge is a 0.1 m cube set between the coin and the handhold.
            ledge.transform.position = new Vector3(-0.18f, 2.135f, 1.19f);
            ledge.transform.localScale = Vector3.one * 0.1f;
            ledge.AddComponent<CL_Handhold>();
            PointRightHandAt(game, HandholdFront);
            game.Frames(1);
            // The marker sits on the last cast's hit point, and the grip then takes the ledge
            // rather than the handhold.
            Assert.True(Vector3.Distance(VRReach.LastCastHitPoint[1], primary.transform.position) < 1e-4f);
            Grip(game);
            Assert.Equal(ledge.GetComponent<CL_Handhold>(), ENT_Player.playerObject.hands[1].currentInteract);
        }
    }
}
