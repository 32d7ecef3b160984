using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace WhiteKnuckleVRMod {
    // The handhold shimmer's wave is phased in screen space, so in VR it slides
    // with every head movement. This zeroes the materials' spatial phase terms
    // and drives _Shimmer per renderer with a WORLD-space sine instead. World
    // position is body-fixed, so the shimmer rides along with the handhold and
    // only the hand's own movement makes it move.
    internal static class VRShimmer {
        private static readonly int ShimmerId = Shader.PropertyToID("_Shimmer");
        private static readonly int ShimmerFrequencyId = Shader.PropertyToID("_ShimmerFrequency");
        private static readonly int ShimmerSpeedId = Shader.PropertyToID("_ShimmerSpeed");
        private static readonly int ShimmerOffsetId = Shader.PropertyToID("_ShimmerOffset");

        /// <summary>
        /// Keyed by material instance ID. An entry marks the material as already flattened and
        /// keeps its original _ShimmerOffset for the world-space wave.
        /// </summary>
        private static readonly Dictionary<int, float> VanillaOffsetByMaterial =
            new Dictionary<int, float>();

        /// <summary>
        /// Created lazily and reused by every renderer. GetPropertyBlock refills it before each
        /// write.
        /// </summary>
        private static MaterialPropertyBlock propertyBlock;

        // Live setting (extraHandholdShimmer).
        public static bool HandholdShimmerEnabled {
            get { return SettingsManager.settings != null && SettingsManager.settings.extraHandholdShimmer; }
        }

        // Flattens the spatial phase of every loaded material that carries a
        // shimmer frequency and has not been handled yet. Returns how many
        // materials were flattened by this call.
        public static int FlattenSpatialPhase(ManualLogSource logger) {
            int flattened = 0;
            foreach (Material material in Resources.FindObjectsOfTypeAll<Material>()) {
                if (material == null || !material.HasProperty(ShimmerFrequencyId)) {
                    continue;
                }
                // Materials already in the dictionary were flattened earlier. Flattening again
                // would cache the zeroed state instead of the original offset.
                int id = material.GetInstanceID();
                if (VanillaOffsetByMaterial.ContainsKey(id)) {
                    continue;
                }
                CaptureAndFlatten(material);
                flattened++;
            }
            if (flattened > 0) {
                logger.LogInfo($"[shimmer] Flattened spatial phase on {flattened} material(s).");
            }
            return flattened;
        }

        // Stashes the material's _ShimmerOffset (once - later calls return the
        // cached value) and zeroes its spatial phase terms.
        private static float CaptureAndFlatten(Material material) {
            int id = material.GetInstanceID();
            if (VanillaOffsetByMaterial.TryGetValue(id, out float cached)) {
                return cached;
            }
            // The offset is read before any write so the cached value is the material's own.
            // Without _ShimmerOffset it counts as 0.
            float offset = material.HasProperty(ShimmerOffsetId) ? material.GetFloat(ShimmerOffsetId) : 0f;
            VanillaOffsetByMaterial[id] = offset;
            // Zeroing frequency and speed leaves the shader's shimmer spatially uniform. The
            // per-renderer _Shimmer value then carries all the variation.
            material.SetFloat(ShimmerFrequencyId, 0f);
            if (material.HasProperty(ShimmerSpeedId)) {
                material.SetFloat(ShimmerSpeedId, 0f);
            }
            return offset;
        }

        // Replaces the handhold's shimmer with a world-space wave. While the
        // material's _Shimmer level is off, the renderer's override is zeroed.
        public static void ApplyWorldSpaceWave(Renderer handholdRenderer) {
            Material material = handholdRenderer.sharedMaterial;
            if (material == null || !material.HasProperty(ShimmerId)) {
                return;
            }

            // _Shimmer is the material's pulse level. The world wave only scales it and never
            // switches it on.
            float pulse = material.GetFloat(ShimmerId);
            if (pulse <= 0f) {
                // A wave written on earlier frames would outlast the material's level otherwise.
                if (propertyBlock != null) {
                    handholdRenderer.GetPropertyBlock(propertyBlock);
                    propertyBlock.SetFloat(ShimmerId, 0f);
                    handholdRenderer.SetPropertyBlock(propertyBlock);
                }
                return;
            }

            // The first wave call on a material that was not swept by FlattenSpatialPhase flattens
            // it here.
            float vanillaOffset = CaptureAndFlatten(material);

            // The wave is 50% of its range above a 10% floor. The ceiling is the
            // wave's value where the sine crosses zero, so dividing by it keeps
            // the pulse level unchanged there.
            const float amplitudeFraction = 0.5f;
            const float floorFraction = 0.1f;
            // For example, an offset of 0.4 gives ceiling 0.4*0.5+0.1 = 0.3. When the sine is 0
            // the wave also equals 0.3, so the pulse is multiplied by 1.
            float ceiling = Mathf.Clamp01(vanillaOffset * amplitudeFraction + floorFraction);
            // A near-zero ceiling would blow up the division below, so the renderer keeps its
            // current value.
            if (ceiling <= 0.0001f) {
                return;
            }

            VRSettings s = VRRenderingPipeline.Settings;
            // Converts wavelength in metres and period in seconds to radians. With 0.5 m, for
            // example, scale is about 12.57 rad/m.
            float scale = (2f * Mathf.PI) / s.handholdShimmerWavelengthMetres;
            float speed = (2f * Mathf.PI) / s.handholdShimmerSecondsPerCycle;

            // Phase from the renderer's world position and time.
            Vector3 center = handholdRenderer.bounds.center;
            // Summing x, y and z gives a wave that runs diagonally through world space. Handholds
            // at the same x+y+z pulse in sync.
            float phase = (center.x + center.y + center.z) * scale + Time.time * speed;

            float wave = (Mathf.Sin(phase) + vanillaOffset) * amplitudeFraction + floorFraction;
            float value = Mathf.Clamp01(wave);

            if (propertyBlock == null) {
                propertyBlock = new MaterialPropertyBlock();
            }

            // Per-renderer override only: the material itself is shared.
            handholdRenderer.GetPropertyBlock(propertyBlock);
            // The result can exceed the material's pulse when the sine is positive, by up to (1
            // offset-free clamp)/ceiling.
            propertyBlock.SetFloat(ShimmerId, pulse * value / ceiling);
            handholdRenderer.SetPropertyBlock(propertyBlock);
        }
    }
}
