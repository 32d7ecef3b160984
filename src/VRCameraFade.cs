using UnityEngine;

namespace WhiteKnuckleVRMod {
    /// <summary>
    /// Black overlay in front of the VR camera that fades the view out
    /// while the head is clipped into level geometry.
    /// </summary>
    internal static class VRCameraFade {
        /// <summary>
        /// At 0.02 units the quad sits inside any near clip plane deeper than that and is clipped,
        /// so the camera's near plane must stay below this distance.
        /// </summary>
        private const float QuadDistance = 0.02f;
        private const float QuadHalfExtent = 0.5f;
        private const int OverlayRenderQueue = 5000;
        private const float DiagnosticInterval = 2.0f;

        /// <summary>
        /// Owned here and created lazily by EnsureQuad; Reset destroys it and the next Advance
        /// builds a fresh one.
        /// </summary>
        private static GameObject quad;
        private static MeshRenderer quadRenderer;
        private static Material quadMaterial;

        /// <summary>
        /// Alpha in 0..1, carried across frames so the fade eases in and out rather than snapping.
        /// </summary>
        private static float currentAlpha;
        private static float lastDiagnosticTime;

        /// <summary>
        /// Clears the fade state and tears down the overlay quad.
        /// </summary>
        public static void Reset() {
            currentAlpha = 0f;
            // Destroy is deferred to the end of the frame, so the fields are nulled straight away;
            // EnsureQuad then builds a new quad instead of reusing the dying one.
            if (quad != null) UnityEngine.Object.Destroy(quad);
            if (quadMaterial != null) UnityEngine.Object.Destroy(quadMaterial);
            quad = null;
            quadRenderer = null;
            quadMaterial = null;
        }

        /// <summary>
        /// Ensures the overlay quad exists and moves its alpha toward the
        /// clip fade target at the configured speed. The target rises with
        /// how deep the head is inside a collider and drops back to zero
        /// once the head is clear.
        /// </summary>
        public static void Advance(Camera vrCamera) {
            if (vrCamera == null) return;
            EnsureQuad(vrCamera.transform);

            VRSettings settings = VRRenderingPipeline.Settings;
            float target = settings.cameraFadeOnClip
                ? MeasureClipFade(vrCamera.transform.position, settings.cameraFadeDistance)
                : 0f;
            // Unscaled time keeps the fade moving while the game is paused or slowed. For example,
            // a speed of 4 at 90 fps moves alpha by about 0.044 per frame, so a full fade takes
            // about a quarter second.
            currentAlpha = Mathf.MoveTowards(currentAlpha, target,
                settings.cameraFadeSpeed * Time.unscaledDeltaTime);

            // The overlay quad hides while fully clear so it never rasterizes.
            if (quadRenderer != null && quadMaterial != null) {
                // Below this threshold the fade is invisible, so the renderer is switched off
                // rather than drawing a transparent quad.
                quadRenderer.enabled = currentAlpha > 0.001f;
                Color color = quadMaterial.color;
                color.a = currentAlpha;
                quadMaterial.color = color;
            }
        }

        /// <summary>
        /// Depth of the head behind geometry on the line from the player's
        /// capsule center to the head, as a fraction of the fade distance.
        /// Returns 0 while the head is clear.
        /// </summary>
        private static float MeasureClipFade(Vector3 headWorld, float fadeDistance) {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.cCon == null) return 0f;
            Vector3 center = player.transform.position + player.cCon.center;
            Vector3 direction = headWorld - center;
            // A head at the capsule center gives no direction to cast along.
            if (direction.sqrMagnitude < 0.0001f) return 0f;

            // Backface hits are turned off for the linecast and restored afterwards.
            bool savedBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = false;
            bool hit;
            RaycastHit rayHit;
            try {
                // Uses the player's jump mask, so only geometry the player can stand on or climb
                // counts as a wall.
                hit = Physics.Linecast(center, headWorld, out rayHit,
                    player.jumpMask, QueryTriggerInteraction.Ignore);
            } finally {
                Physics.queriesHitBackfaces = savedBackfaces;
            }
            if (!hit) return 0f;

            // Distance from the first surface crossed to the head, which is how far the head sits
            // past the wall.
            float penetration = Vector3.Distance(rayHit.point, headWorld);
            LogClipDiagnostic(rayHit, penetration);
            // The divisor is floored so a zero or negative fade distance cannot divide by zero.
            // For example, 0.05 m of penetration with a 0.1 m fade distance gives 0.5, and
            // anything from 0.1 m on clamps to 1.
            return Mathf.Clamp01(penetration / Mathf.Max(fadeDistance, 0.001f));
        }

        private static void LogClipDiagnostic(RaycastHit hit, float penetration) {
            if (!VRRenderingPipeline.Settings.verboseLogging) return;
            // Verbose logging at most once every two seconds, since this runs every frame while
            // clipped.
            if (Time.unscaledTime - lastDiagnosticTime < DiagnosticInterval) return;
            lastDiagnosticTime = Time.unscaledTime;

            string hitName = hit.collider?.name ?? "null";
            VRLog.Verbose($"[camfade] head behind '{hitName}' penetration={penetration:0.000}m " +
                       $"alpha={currentAlpha:0.00}");
        }

        private static void EnsureQuad(Transform cameraTransform) {
            if (quad != null) {
                // Reparent if the camera rig changed (scene swap).
                if (quad.transform.parent != cameraTransform)
                    quad.transform.SetParent(cameraTransform, false);
                return;
            }

            quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "VR Camera Fade";
            // The primitive comes with a collider; removing it keeps the quad out of physics
            // queries such as the clip linecast above.
            UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(cameraTransform, false);
            // Sits just in front of the camera; the overlay render queue and
            // an always-passing depth test draw it over everything else.
            quad.transform.localPosition = new Vector3(0f, 0f, QuadDistance);
            quad.transform.localRotation = Quaternion.identity;
            // Gives a quad 1 unit wide at 0.02 units away, which is wide enough to cover the view.
            quad.transform.localScale = Vector3.one * (2f * QuadHalfExtent);

            quadRenderer = quad.GetComponent<MeshRenderer>();
            quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            quadRenderer.receiveShadows = false;
            // Starts hidden; Advance turns it on only when alpha is above zero.
            quadRenderer.enabled = false;
            // Falls back to a second built-in shader when the first is not included in the build.
            Shader shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
            // A quad destroyed with the scene leaves its material behind.
            if (quadMaterial != null) UnityEngine.Object.Destroy(quadMaterial);
            quadMaterial = new Material(shader);
            quadMaterial.color = new Color(0f, 0f, 0f, 0f);
            quadMaterial.renderQueue = OverlayRenderQueue;
            // The always-pass depth test is set only when the shader exposes this property;
            // without it the quad would still be clipped by nearer geometry.
            if (quadMaterial.HasProperty("unity_GUIZTestMode"))
                quadMaterial.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
            quadRenderer.material = quadMaterial;
        }
    }
}
