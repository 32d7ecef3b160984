using System.Collections.Generic;
using UnityEngine;

namespace WhiteKnuckleVRMod {
    // SHDR_SoftEffect's soft-particle fade uses an authored _Depth that assumes
    // the vanilla clip planes (near 0.1, far 1000). The VR camera uses its own,
    // so each soft-effect material in a hierarchy is rescaled by the ratio of
    // near * far / (far - near) between the vanilla planes and the VR camera's.
    // The vanilla _Depth is captured once per material so repeated compensation
    // never compounds.
    internal static class VRSoftDepth {
        private const string SoftEffectShaderName = "Dark Machine/SHDR_SoftEffect";
        private const float VanillaNearClipPlane = 0.1f;
        private const float VanillaFarClipPlane = 1000f;

        private static readonly int DepthId = Shader.PropertyToID("_Depth");
        /// <summary>
        /// Keyed by material instance ID. The first _Depth read is kept, so every later call scales
        /// from the authored value rather than the last compensated one.
        /// </summary>
        private static readonly Dictionary<int, float> VanillaDepthByMaterial = new Dictionary<int, float>();

        private static float ReversedDepthScale(float nearClipPlane, float farClipPlane) {
            // For vanilla planes this is 0.1*1000/999.9, about 0.10001. Equal planes divide by
            // zero.
            return nearClipPlane * farClipPlane / (farClipPlane - nearClipPlane);
        }

        // 1 when there is no VR camera or its depth scale is degenerate.
        private static float CorrectionFactor() {
            Camera vrCamera = VRRenderingPipeline.VrCamera;
            if (vrCamera == null) {
                return 1f;
            }
            float vrScale = ReversedDepthScale(vrCamera.nearClipPlane, vrCamera.farClipPlane);
            // Also catches a zero or negative scale, such as far <= near giving a non-positive
            // result.
            if (vrScale < 1e-09f) {
                return 1f;
            }
            // For example, a VR camera with near 0.01 and far 1000 has a scale of about 0.01,
            // which gives a factor of about 10.
            return ReversedDepthScale(VanillaNearClipPlane, VanillaFarClipPlane) / vrScale;
        }

        public static void CompensateHierarchy(Transform root) {
            if (!VRRenderingPipeline.vrInitialized || root == null) {
                return;
            }
            float factor = CorrectionFactor();
            // Includes inactive children, so pieces enabled later are already compensated.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) {
                foreach (Material material in renderer.sharedMaterials) {
                    if (material == null || material.shader == null) {
                        continue;
                    }
                    if (material.shader.name != SoftEffectShaderName || !material.HasProperty(DepthId)) {
                        continue;
                    }
                    int id = material.GetInstanceID();
                    if (!VanillaDepthByMaterial.TryGetValue(id, out float vanillaDepth)) {
                        vanillaDepth = material.GetFloat(DepthId);
                        VanillaDepthByMaterial[id] = vanillaDepth;
                    }
                    // Always written from the cached vanilla value. Calling this again after the
                    // VR clip planes change re-targets instead of compounding.
                    material.SetFloat(DepthId, vanillaDepth * factor);
                }
            }
        }
    }
}
