using System.Collections.Generic;
using UnityEngine;

namespace WhiteKnuckleVRMod {
    // The game's vignettes are screen-space overlay Canvas Images, which render
    // in no camera in VR. They are mirrored here as one unlit quad parented to
    // the VR camera and sized from its frustum; the vanilla images are hidden.
    // The full-screen cover vignettes (fade, whiteout) are not mirrored.
    internal static class VRVignetteOverlay {
        /// <summary>
        /// At 5 cm the quad sits in front of almost all world geometry, and the frustum is measured
        /// at this distance.
        /// </summary>
        private const float QuadDistance = 0.05f;

        // FOV coverage margin, so asymmetric eye frusta are still fully covered.
        private const float FovMargin = 1.6f;

        // Draws after the regular overlay queue.
        private const int OverlayRenderQueue = 4999;

        /// <summary>
        /// Cover vignettes are skipped by name in compositing. They are still hidden along with the
        /// rest.
        /// </summary>
        private static readonly HashSet<string> FullScreenCoverVignettes =
            new HashSet<string> { "fade", "whiteout" };

        // The frustum is measured across the whole framebuffer, not the
        // render viewport.
        private static readonly Rect FullViewport = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// This buffer is reused by CalculateFrustumCorners to avoid allocating each frame.
        /// </summary>
        private static readonly Vector3[] frustumCorners = new Vector3[4];

        private static GameObject quad;
        private static MeshRenderer quadRenderer;
        private static Material quadMaterial;
        /// <summary>
        /// The vanilla images are hidden once per UI manager. A new instance, for example after a
        /// scene load, is hidden again.
        /// </summary>
        private static CL_UIManager lastHiddenInstance;
        private static Sprite appliedSprite;

        public static void Reset() {
            if (quad != null) {
                Object.Destroy(quad);
            }
            if (quadMaterial != null) {
                Object.Destroy(quadMaterial);
            }
            quad = null;
            quadRenderer = null;
            quadMaterial = null;
            lastHiddenInstance = null;
            appliedSprite = null;
        }

        public static void HideVanillaVignetteImagesNow() {
            CL_UIManager uiManager = CL_UIManager.instance;
            if (uiManager == null || uiManager.vignettes == null) {
                return;
            }

            HideVanillaVignetteImages(uiManager);
        }

        public static void Advance(Camera vrCamera) {
            if (vrCamera == null) {
                return;
            }

            CL_UIManager uiManager = CL_UIManager.instance;
            if (uiManager == null || uiManager.vignettes == null) {
                return;
            }

            EnsureQuad(vrCamera.transform);
            HideVanillaVignetteImages(uiManager);

            Color composite = CompositeVignettes(uiManager.vignettes, out Sprite topSprite);
            ApplyFovCoverage(vrCamera, SpriteAspect(topSprite));

            if (quadRenderer != null && quadMaterial != null) {
                // The quad is drawn only when some vignette is visible.
                quadRenderer.enabled = composite.a > 0.001f;

                ApplyQuadSprite(topSprite);
                quadMaterial.color = composite;
            }
        }

        // Composites every active vignette bottom-up with Porter-Duff "over"
        // and returns the un-premultiplied colour. The top sprite is the one
        // of the most opaque layer.
        private static Color CompositeVignettes(List<CL_UIManager.Vignette> vignettes, out Sprite topSprite) {
            topSprite = null;
            // The most opaque layer's sprite is used for the whole quad. Colours of the other
            // layers are blended, but their shapes are not.
            float topAlpha = 0f;
            Vector3 premultiplied = Vector3.zero;
            float alpha = 0f;

            foreach (CL_UIManager.Vignette vignette in vignettes) {
                if (vignette == null || vignette.image == null) {
                    continue;
                }
                if (FullScreenCoverVignettes.Contains(vignette.name)) {
                    continue;
                }

                Color layer = vignette.image.color;

                // Dormant layers can keep stale colours; skip them.
                if (layer.a <= 0.0001f) {
                    continue;
                }

                if (vignette.image.sprite != null && layer.a > topAlpha) {
                    topSprite = vignette.image.sprite;
                    topAlpha = layer.a;
                }

                Vector3 rgb = new Vector3(layer.r, layer.g, layer.b) * layer.a;
                // This is "over" on premultiplied colour. The current layer covers what has been
                // built up from the earlier list entries.
                premultiplied = rgb + premultiplied * (1f - layer.a);
                alpha = layer.a + alpha * (1f - layer.a);
            }

            if (alpha <= 0.0001f) {
                return Color.clear;
            }

            // Un-premultiplies the colour. For example, one layer of red at alpha 0.5 gives
            // premultiplied 0.5 and returns (1,0,0,0.5).
            Vector3 color = premultiplied / alpha;
            return new Color(color.x, color.y, color.z, alpha);
        }

        // Hides the vanilla overlay images once per UI manager instance.
        private static void HideVanillaVignetteImages(CL_UIManager uiManager) {
            if (lastHiddenInstance == uiManager) {
                return;
            }

            foreach (CL_UIManager.Vignette vignette in uiManager.vignettes) {
                if (vignette?.image != null) {
                    vignette.image.enabled = false;
                }
            }

            lastHiddenInstance = uiManager;
        }

        // Shows the sprite's region of its texture on the quad.
        private static void ApplyQuadSprite(Sprite sprite) {
            // The texture settings are rewritten only when the sprite changes. Null counts as a
            // state, so clearing happens only once.
            if (quadMaterial == null || ReferenceEquals(sprite, appliedSprite)) {
                return;
            }
            appliedSprite = sprite;

            if (sprite == null || sprite.texture == null) {
                quadMaterial.mainTexture = null;
                quadMaterial.mainTextureOffset = Vector2.zero;
                quadMaterial.mainTextureScale = Vector2.one;
                return;
            }

            Texture2D texture = sprite.texture;
            Rect rect = sprite.textureRect;

            quadMaterial.mainTexture = texture;
            // Atlas sprites map to their own region. For example, a 256×256 rect at (512,0) in a
            // 1024×1024 texture gives offset (0.5,0) and scale (0.25,0.25).
            quadMaterial.mainTextureOffset = new Vector2(
                rect.x / texture.width,
                rect.y / texture.height
            );
            quadMaterial.mainTextureScale = new Vector2(
                rect.width / texture.width,
                rect.height / texture.height
            );
        }

        // Aspect of the sprite's texture rect; null when there is none.
        private static float? SpriteAspect(Sprite sprite) {
            if (sprite == null || sprite.texture == null) {
                return null;
            }

            Rect rect = sprite.textureRect;
            // A zero-height rect would make the aspect infinite.
            if (rect.height <= 0f) {
                return null;
            }

            return rect.width / rect.height;
        }

        // Scales the quad to cover the largest frustum extent of both eyes
        // (or the mono view) at the quad's distance. With an aspect lock the
        // width follows the height.
        private static void ApplyFovCoverage(Camera vrCamera, float? lockAspect) {
            if (quad == null) {
                return;
            }

            float maxAbsX = 0f;
            float maxAbsY = 0f;
            if (vrCamera.stereoEnabled) {
                AccumulateMaxAbsExtents(vrCamera, Camera.MonoOrStereoscopicEye.Left, ref maxAbsX, ref maxAbsY);
                AccumulateMaxAbsExtents(vrCamera, Camera.MonoOrStereoscopicEye.Right, ref maxAbsX, ref maxAbsY);
            } else {
                AccumulateMaxAbsExtents(vrCamera, Camera.MonoOrStereoscopicEye.Mono, ref maxAbsX, ref maxAbsY);
            }

            float height = 2f * maxAbsY * FovMargin;
            // With a sprite, the quad takes the sprite's shape so the vignette is not stretched.
            // Without one, it takes the frustum's full width.
            float width = lockAspect.HasValue ? height * lockAspect.Value : 2f * maxAbsX * FovMargin;
            // The quad's position is reset each frame because scale and coverage assume
            // QuadDistance.
            quad.transform.localPosition = new Vector3(0f, 0f, QuadDistance);
            quad.transform.localScale = new Vector3(width, height, 1f);
        }

        private static void AccumulateMaxAbsExtents(Camera vrCamera, Camera.MonoOrStereoscopicEye eye, ref float maxAbsX, ref float maxAbsY) {
            // The corners are in camera-local space, so x and y are half-extents at the quad's
            // distance.
            vrCamera.CalculateFrustumCorners(FullViewport, QuadDistance, eye, frustumCorners);
            foreach (Vector3 corner in frustumCorners) {
                float absX = Mathf.Abs(corner.x);
                float absY = Mathf.Abs(corner.y);
                if (absX > maxAbsX) {
                    maxAbsX = absX;
                }
                if (absY > maxAbsY) {
                    maxAbsY = absY;
                }
            }
        }

        private static void EnsureQuad(Transform cameraTransform) {
            if (quad != null) {
                if (quad.transform.parent != cameraTransform) {
                    // Re-parenting keeps the quad on the current VR camera if the camera is
                    // replaced. worldPositionStays false keeps the local layout.
                    quad.transform.SetParent(cameraTransform, false);
                }
                return;
            }

            quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "VR Vignette Overlay";
            // The collider is removed so the overlay never blocks raycasts or physics at the head.
            Object.Destroy(quad.GetComponent<Collider>());

            quad.transform.SetParent(cameraTransform, false);
            quad.transform.localPosition = new Vector3(0f, 0f, QuadDistance);
            quad.transform.localRotation = Quaternion.identity;

            quadRenderer = quad.GetComponent<MeshRenderer>();
            quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            quadRenderer.receiveShadows = false;
            // The quad stays hidden until Advance finds a visible composite.
            quadRenderer.enabled = false;

            // UI/Default: vertex colour, no lighting, blends over opaque
            // geometry; Sprites/Default has the same unlit behaviour.
            Shader shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
            // A quad destroyed with its camera leaves its material behind, and the new material
            // has no sprite yet.
            if (quadMaterial != null) {
                Object.Destroy(quadMaterial);
            }
            appliedSprite = null;
            quadMaterial = new Material(shader);
            // Starting at alpha 0 shows nothing before the first composite is applied.
            quadMaterial.color = new Color(0f, 0f, 0f, 0f);
            quadMaterial.renderQueue = OverlayRenderQueue;

            // Depth test Always, so the overlay draws over nearby geometry.
            if (quadMaterial.HasProperty("unity_GUIZTestMode")) {
                quadMaterial.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
            }

            quadRenderer.material = quadMaterial;
        }
    }
}
