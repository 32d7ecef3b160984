using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// The plugin: loads the settings, stages and starts the XR runtime, patches the game, and
    /// drives the VR parts from the scene loads and the frame loop.
    /// </summary>
    [BepInPlugin(VRPluginInfo.PLUGIN_GUID, VRPluginInfo.PLUGIN_NAME, VRPluginInfo.PLUGIN_VERSION)]
    public class VRRenderingPipeline : BaseUnityPlugin
    {
        public static VRSettings Settings;
        public static ManualLogSource StaticLogger;
        public static bool vrInitialized;
        public static Camera VrCamera;
        public static Camera mainCamera;

        /// <summary>
        /// Patches are applied once per process; a second plugin instance reuses them rather than
        /// stacking another copy of every patch.
        /// </summary>
        private static Harmony harmony;

        private static readonly List<CanvasGroup> registeredMenuGroups = new List<CanvasGroup>();
        private static List<CanvasGroup> menuGroupCache;

        public static bool MotionControlsActive => vrInitialized && Settings.useMotionControls;

        /// <summary>
        /// True while paused, in the main menu, or while any menu canvas group shows.
        /// </summary>
        public static bool MenuOpen
        {
            get
            {
                if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)
                {
                    return true;
                }

                if (SceneManager.GetActiveScene().name == Scenes.MainMenu)
                {
                    return true;
                }

                // The scene's menu screens are looked up once and kept until the cache is
                // invalidated, so the per-frame check costs no object search.
                if (menuGroupCache == null)
                {
                    menuGroupCache = FindObjectsOfType<UI_MenuScreen>()
                        .Select(screen => screen.GetComponent<CanvasGroup>())
                        .Where(group => group != null)
                        .ToList();
                }

                return registeredMenuGroups.Concat(menuGroupCache).Any(group => group != null && group.alpha > 0f);
            }
        }

        public static void RegisterMenuCanvasGroup(CanvasGroup group)
        {
            if (group != null && !registeredMenuGroups.Contains(group))
            {
                registeredMenuGroups.Add(group);
            }
        }

        public static void InvalidateMenuCanvasGroupCache()
        {
            menuGroupCache = null;
        }

        private void Awake()
        {
            StaticLogger = Logger;
            vrInitialized = false;
            Settings = VRSettingsManager.Load(Logger);
            BepInExConfigGuard.EnsureManagerObjectHidden(Logger);

            // With VR switched off the game runs flat: nothing is staged, patched or started.
            if (!Settings.activateVR)
            {
                Logger.LogInfo("activateVR is false in VRToggle.json - VR stays off and the game runs unmodified.");
                return;
            }

            VRDataFolderGuard.EnsureRedistFilesPresent(Logger);
            XRLibraryInjector.ForceLoadDLLs(Logger);
            ShaderPatcher.TryLoadBundle(Logger);

            if (harmony == null)
            {
                harmony = new Harmony(VRPluginInfo.PLUGIN_GUID);
                harmony.PatchAll(typeof(VRRenderingPipeline).Assembly);
            }

            SceneManager.sceneLoaded += OnSceneLoaded;
            StartCoroutine(StartXR());
        }

        /// <summary>
        /// Runs the XR start, then marks VR live only if a display subsystem is running.
        /// </summary>
        private IEnumerator StartXR()
        {
            yield return VRDeviceLoader.InitializeXRSubsystems(Logger, ShaderPatcher.BundleLoaded);

            var displays = new List<XRDisplaySubsystem>();
            SubsystemManager.GetInstances(displays);
            if (!displays.Any(display => display.running))
            {
                yield break;
            }

            vrInitialized = true;
            XRSettings.eyeTextureResolutionScale = Settings.renderScale;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            registeredMenuGroups.Clear();
            InvalidateMenuCanvasGroupCache();
        }

        private void OnApplicationQuit()
        {
            VRDeviceLoader.ShutdownXR(Logger);
            VRVirtualGamepad.Remove();
        }
    }
}
