/*
 * Swaps the shaders of loaded materials onto replacements taken from an asset bundle in the plugin
 * folder. TryLoadBundle must run first. It loads the bundle once and fills a table of replacements
 * keyed by shader name. If any listed asset is missing, it unloads the bundle and clears the
 * table, so the table is either complete or empty. PatchLoadedMaterials then reassigns every
 * loaded material whose shader name has an entry, and does nothing while no bundle is held.
 * LogShaderCensus reads the same table to report, once per shader name, which shaders in use have
 * a replacement.
 */
using BepInEx;
using BepInEx.Logging;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace WhiteKnuckleVRMod
{
    // Loads stereo-instanced replacements for the game's shaders from an asset
    // bundle and swaps loaded materials onto them.
    internal static class ShaderPatcher
    {
        private const string BundleFileName = "wkvr_patched_shaders";

        // Asset names inside the bundle.
        private static readonly string[] PatchedShaderAssetNames =
        {
            "SHDR_Base",
            "SHDR_Base_FixedTransparency",
            "SHDR_Base_Inventory",
            "SHDR_Outline",
            "SHDR_SoftEffect",
            "SHDR_WaterShader"
        };

        // Keyed by the patched shader's own name, which is matched against a
        // material's `.shader.name`.
        private static readonly Dictionary<string, Shader> PatchedShadersByName = new Dictionary<string, Shader>();
        /// <summary>
        /// Non-null only after a load in which every listed asset was found; the early return in
        /// TryLoadBundle and the BundleLoaded check both depend on this.
        /// </summary>
        private static AssetBundle loadedBundle;

        public static bool BundleLoaded => loadedBundle != null;

        /// <summary>
        /// Loads the patched-shader bundle from the plugin folder.
        /// </summary>
        public static bool TryLoadBundle(ManualLogSource logger)
        {
            // A call after a successful load returns at once, so the table is built only once.
            if (loadedBundle != null)
            {
                return true;
            }

            string bundlePath = Path.Combine(Paths.PluginPath, BundleFileName);
            if (!File.Exists(bundlePath))
            {
                logger.LogWarning($"Patched shader bundle not found at {bundlePath} - " +
                                  "SinglePassInstanced stays unavailable. Build it via " +
                                  "Tools/ShaderBundleProject and drop the file next to the mod DLL.");
                return false;
            }

            // LoadFromFile gives null instead of throwing when the file can't be read as a bundle,
            // and the next check handles that case.
            loadedBundle = AssetBundle.LoadFromFile(bundlePath);
            if (loadedBundle == null)
            {
                logger.LogError($"Failed to load patched shader bundle from {bundlePath} - " +
                                "it may be built for a different Unity version.");
                return false;
            }

            foreach (var assetName in PatchedShaderAssetNames)
            {
                var shader = loadedBundle.LoadAsset<Shader>(assetName);
                if (shader == null)
                {
                    logger.LogError($"Patched shader bundle is missing '{assetName}' - SinglePassInstanced stays unavailable.");
                    // Unloading with true also destroys shaders already loaded from the bundle, so
                    // the table is cleared as well and no partial set stays usable; a later call
                    // can retry from the start.
                    loadedBundle.Unload(true);
                    loadedBundle = null;
                    PatchedShadersByName.Clear();
                    return false;
                }

                // Keyed by the shader's own name rather than the asset name, because lookups
                // compare against material.shader.name.
                PatchedShadersByName[shader.name] = shader;
            }

            logger.LogInfo($"Loaded {PatchedShadersByName.Count} patched shaders from {bundlePath}.");
            return true;
        }

        /// <summary>
        /// Names already logged by the census; the set is never cleared, so each shader name is
        /// reported at most once per session.
        /// </summary>
        private static readonly HashSet<string> CensusReportedShaders = new HashSet<string>();

        /// <summary>
        /// Diagnostics: logs every shader that has showed up on a loaded material
        /// since the last call, once per shader name per session, and whether our
        /// bundle covers it.
        /// </summary>
        public static void LogShaderCensus(ManualLogSource logger)
        {
            var materialsPerShader = new Dictionary<string, int>();
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (material == null || material.shader == null)
                {
                    continue;
                }

                string shaderName = material.shader.name;
                // TryGetValue leaves count at 0 for a new name, so the first material for a shader
                // records 1.
                materialsPerShader.TryGetValue(shaderName, out int count);
                materialsPerShader[shaderName] = count + 1;
            }

            // Keeps only names not logged before, most-used first; a scan that finds only known
            // shaders logs nothing at all.
            var unreported = materialsPerShader
                .Where(entry => !CensusReportedShaders.Contains(entry.Key))
                .OrderByDescending(entry => entry.Value)
                .ToList();
            if (unreported.Count == 0)
            {
                return;
            }

            int covered = 0;
            foreach (var entry in unreported)
            {
                CensusReportedShaders.Add(entry.Key);
                bool isPatched = PatchedShadersByName.ContainsKey(entry.Key);
                if (isPatched)
                {
                    covered++;
                }

                logger.LogInfo($"[shader-census] {(isPatched ? "COVERED  " : "UNCOVERED")} {entry.Value,5} material(s)  {entry.Key}");
            }

            logger.LogInfo($"[shader-census] {unreported.Count} newly-seen shader(s): {covered} covered by our bundle, {unreported.Count - covered} not. " +
                           $"{CensusReportedShaders.Count} distinct shader(s) seen so far.");
        }

        /// <summary>
        /// Swaps every loaded material whose shader has a patched counterpart onto
        /// that counterpart. Returns the number of materials changed.
        /// </summary>
        public static int PatchLoadedMaterials(ManualLogSource logger)
        {
            if (loadedBundle == null)
            {
                return 0;
            }

            int patched = 0;
            // FindObjectsOfTypeAll also returns loaded materials that no active scene object uses,
            // so those are patched too.
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (material == null || material.shader == null)
                {
                    continue;
                }

                // A patched material keeps the same shader name, so the reference check stops it
                // from being reassigned and counted again on every call.
                if (PatchedShadersByName.TryGetValue(material.shader.name, out var patchedShader) &&
                    material.shader != patchedShader)
                {
                    material.shader = patchedShader;
                    patched++;
                }
            }

            if (patched > 0)
            {
                logger.LogInfo($"Patched {patched} material(s) onto stereo-instanced shaders.");
            }

            return patched;
        }
    }
}
