/*
 * These tests cover the mod's comfort features in a simulated level: a camera fade when the head
 * sinks into geometry, the game's vignette images merged onto one overlay quad in front of the VR
 * camera, nearby particles and the death mass hidden while the player is dead, and the player's
 * own body turned to shadows only. Each test starts a TestGame in a level and changes the scene or
 * VRRenderingPipeline.Settings. It then advances frames or seconds and checks renderers found by
 * name under VrCamera.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace WhiteKnuckleVRMod.Tests
{
    public class ComfortTests
    {
        /// <summary>
        /// Tests that expect no overlay at all call Find directly instead, because this helper goes
        /// on to read a Renderer from whatever it finds.
        /// </summary>
        private static Renderer Overlay(string name) =>
            VRRenderingPipeline.VrCamera.transform.Find(name).GetComponent<Renderer>();

        [Fact]
        public void HeadInsideGeometryFadesTheViewByDepth()
        {
            using TestGame game = TestGame.InLevel();
            // A slab between the capsule centre (y 1.0) and the head (y 1.6): the head is 0.06 m past it.
            GameObject Slab()
            {
                var slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
                slab.transform.position = new Vector3(0f, 1.55f, 0f);
                slab.transform.localScale = new Vector3(1f, 0.02f, 1f);
                return slab;
            }

            GameObject overHead = Slab();
            game.Seconds(0.5f);
            Renderer fade = Overlay("VR Camera Fade");
            Assert.True(fade.enabled);
            // At 0.06 m of depth the fade is expected near 0.6 alpha rather than fully opaque, so
            // its strength follows how far the head is past the surface.
            Assert.InRange(fade.sharedMaterial.color.a, 0.58f, 0.62f);

            // With the slab gone, the overlay is both disabled and reset to zero alpha.
            Object.Destroy(overHead);
            game.Seconds(0.5f);
            Assert.False(fade.enabled);
            Assert.Equal(0f, fade.sharedMaterial.color.a);

            // With cameraFadeOnClip off, the same slab in the same place gives no fade.
            VRRenderingPipeline.Settings.cameraFadeOnClip = false;
            Slab();
            game.Seconds(0.5f);
            Assert.False(fade.enabled);
        }

        [Fact]
        public void GameVignettesAreCompositedOntoOneQuadSizedToTheFrustum()
        {
            using TestGame game = TestGame.InLevel();
            CL_UIManager ui = CL_UIManager.instance;
            // The game's own vignette images stay disabled even before any has a colour, since
            // they would draw in neither eye.
            Assert.All(ui.vignettes, vignette => Assert.False(vignette.image.enabled));

            var texture = new Texture2D(512, 256);
            ui.vignettes[0].image.color = new Color(1f, 0f, 0f, 0.5f);
            ui.vignettes[0].image.sprite = new Sprite { texture = texture, textureRect = new Rect(0f, 0f, 256f, 128f) };
            ui.vignettes[1].image.color = new Color(0f, 0f, 1f, 0.25f);
            // The fade and whiteout covers are full-screen layers of their own, not vignettes.
            ui.vignettes[2].image.color = Color.black;
            ui.vignettes[3].image.color = Color.white;
            game.Frames(1);

            Renderer quad = Overlay("VR Vignette Overlay");
            Assert.True(quad.enabled);
            Color color = quad.sharedMaterial.color;
            // Vignette 1 is laid over vignette 0: alpha is 1 − (1 − 0.5)(1 − 0.25) = 0.625.
            // Premultiplied red is 0.5 × 0.75 = 0.375 and blue is 0.25, and dividing both by 0.625
            // gives 0.6 and 0.4. The black and white covers take no part.
            Assert.Equal(0.6f, color.r, 3);
            Assert.Equal(0.4f, color.b, 3);
            Assert.Equal(0.625f, color.a, 3);
            // The sprite rect is 256 of the texture's 512 pixels wide from the origin, so the quad
            // samples from offset zero at half the texture's width.
            Assert.Equal(new Vector2(0f, 0f), quad.sharedMaterial.mainTextureOffset);
            Assert.Equal(0.5f, quad.sharedMaterial.mainTextureScale.x, 3);
            // Height covers the frustum at 0.05 m with a 1.6 margin; width follows the sprite's 2:1.
            float height = 2f * Mathf.Tan(30f * Mathf.Deg2Rad) * 0.05f * 1.6f;
            Assert.Equal(height, quad.transform.localScale.y, 4);
            Assert.Equal(2f * height, quad.transform.localScale.x, 4);

            // A quad destroyed from outside is rebuilt with the sprite still on it.
            Object.Destroy(quad.gameObject);
            game.Frames(2);
            // The overlay is looked up again because the Renderer held above belonged to the
            // destroyed object.
            Assert.Same(texture, Overlay("VR Vignette Overlay").sharedMaterial.mainTexture);
        }

        [Fact]
        public void VignetteOffShowsNoOverlay()
        {
            using var game = new TestGame();
            // The config is written before the level starts, so the mod reads vignetteEnabled as
            // false from its first frame.
            game.WriteConfig("ModParameters.json", "{ \"vignetteEnabled\": false }");
            game.StartInLevel();
            game.Frames(1);
            CL_UIManager.instance.vignettes[0].image.color = new Color(1f, 0f, 0f, 0.5f);
            game.Frames(2);
            Assert.Null(VRRenderingPipeline.VrCamera.transform.Find("VR Vignette Overlay"));
            // The game's own images are hidden all the same: they would draw in no eye.
            Assert.All(CL_UIManager.instance.vignettes, vignette => Assert.False(vignette.image.enabled));
        }

        [Fact]
        public void DeathHidesNearbyParticlesAndTheMassUntilThePlayerLives()
        {
            using TestGame game = TestGame.InLevel();
            Renderer dust = GameObject.Find("Dust").GetComponent<Renderer>();
            // Five metres ahead of the head, this effect counts as far and must stay visible while
            // the nearby Dust is hidden.
            var farEffect = new GameObject("Far").AddComponent<ParticleSystemRenderer>();
            farEffect.transform.position = new Vector3(0f, 1.6f, 5f);
            Renderer mass = DEN_DeathFloor.instance.visualRoot.GetComponent<Renderer>();

            CL_GameManager.gMan.dead = true;
            game.Frames(2);
            Assert.False(dust.enabled);
            Assert.True(farEffect.enabled);
            Assert.False(mass.enabled);

            // One frame after the player lives again, the hidden renderers are enabled once more.
            CL_GameManager.gMan.dead = false;
            game.Frames(1);
            Assert.True(dust.enabled);
            Assert.True(mass.enabled);
        }

        [Fact]
        public void PlayersOwnBodyRendersShadowsOnlyUntilANewPlayerArrives()
        {
            using TestGame game = TestGame.InLevel();
            ENT_Player player = ENT_Player.playerObject;
            Renderer body = player.transform.Find("Body").GetComponent<Renderer>();
            var badge = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<Renderer>();
            // A renderer added under the player that casts no shadows cannot be turned to
            // shadow-only, so the mod disables it instead.
            badge.shadowCastingMode = ShadowCastingMode.Off;
            badge.transform.SetParent(player.transform, false);
            game.Seconds(0.6f);

            Assert.Equal(ShadowCastingMode.ShadowsOnly, body.shadowCastingMode);
            Assert.True(body.enabled);
            Assert.False(badge.enabled);
            // The hand models stay fully visible while the body is shadow-only.
            Assert.True(player.hands[0].handModel.GetComponent<Renderer>().enabled);

            // A new ENT_Player arriving makes the mod give the old body back its normal shadows
            // and re-enable the badge within one frame.
            new GameObject("Respawned").AddComponent<ENT_Player>();
            game.Frames(1);
            Assert.Equal(ShadowCastingMode.On, body.shadowCastingMode);
            Assert.True(badge.enabled);
        }
    }
}
