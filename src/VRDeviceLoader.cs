/*
 * Brings up OpenXR at runtime through Unity's XR Management, reaching every XR Management type by
 * reflection. InitializeXRSubsystems runs as a coroutine: it gets or creates the general settings
 * and their manager, makes a fresh OpenXR loader the manager's only loader, and prepares an
 * OpenXRSettings object with a render mode and the controller interaction profiles. It then
 * initializes the loader, starts the subsystems and checks for a running display. The manager it
 * started is the shared state that lets ShutdownXR stop those subsystems at quit. A Harmony prefix
 * also stops OpenXR's initialize analytics event from running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.OpenXR;
using UnityEngine.XR.OpenXR.Features;
using UnityEngine.XR.OpenXR.Features.Interactions;

namespace WhiteKnuckleVRMod
{
    internal static class VRDeviceLoader
    {
        /// <summary>
        /// The manager whose subsystems we started, kept for shutdown.
        /// </summary>
        private static object initializedManager;

        /// <summary>
        /// Stops the XR subsystems and deinitializes the loader at the start of application quit,
        /// ahead of Rewired's window-hook teardown.
        /// </summary>
        public static void ShutdownXR(ManualLogSource logger)
        {
            // Stays null until InitializeXRSubsystems reaches StartSubsystems, so a call before
            // that point does nothing.
            if (initializedManager == null)
                return;

            var manager = initializedManager;
            // Cleared before the calls below, so a second call returns at once, even if the first
            // one threw.
            initializedManager = null;

            try
            {
                var type = manager.GetType();
                // Both methods are looked up on the manager's runtime type, and a missing method
                // is skipped through the null-conditional. Subsystems are stopped before the
                // loader is deinitialized.
                AccessTools.Method(type, "StopSubsystems")?.Invoke(manager, null);
                AccessTools.Method(type, "DeinitializeLoader")?.Invoke(manager, null);
                logger.LogInfo("XR subsystems stopped and loader deinitialized at the start of quit, ahead of Rewired's window-hook teardown");
            }
            catch (Exception e)
            {
                logger.LogError($"XR shutdown at quit failed: {e}");
            }
        }

        /// <summary>
        /// The caller must run this as a coroutine. It yields one frame after InitializeLoaderSync
        /// and another after StartSubsystems, so the display subsystem is checked a frame after it
        /// was started.
        /// </summary>
        public static IEnumerator InitializeXRSubsystems(ManualLogSource logger, bool useSinglePassInstanced)
        {
            logger.LogInfo("Attempting modern XR initialization via XR Manager...");

            var xrGeneralSettingsType = AccessTools.TypeByName("UnityEngine.XR.Management.XRGeneralSettings");
            var xrManagerSettingsType = AccessTools.TypeByName("UnityEngine.XR.Management.XRManagerSettings");
            var openXRLoaderType = AccessTools.TypeByName("UnityEngine.XR.OpenXR.OpenXRLoader");
            var openXRSettingsType = AccessTools.TypeByName("UnityEngine.XR.OpenXR.OpenXRSettings");

            // If any of the four types cannot be resolved, the coroutine ends without changing
            // anything.
            if (xrGeneralSettingsType == null || xrManagerSettingsType == null || openXRLoaderType == null || openXRSettingsType == null)
            {
                logger.LogError("Required XR Management or OpenXR types not found. Cannot load VR.");
                yield break;
            }

            // Instance is a static property, so the getter is called with a null target.
            var settingsInstance = AccessTools.Property(xrGeneralSettingsType, "Instance").GetValue(null);
            object xrManager = null;

            if (settingsInstance == null)
            {
                logger.LogWarning("XRGeneralSettings.Instance is null. Manually creating settings objects...");

                // With no settings object available, a general settings object and a manager are
                // created and linked through the Manager property.
                settingsInstance = ScriptableObject.CreateInstance(xrGeneralSettingsType);
                xrManager = ScriptableObject.CreateInstance(xrManagerSettingsType);

                AccessTools.Property(xrGeneralSettingsType, "Manager").SetValue(settingsInstance, xrManager);
                logger.LogInfo("Successfully created XR General Settings and Manager Settings objects.");
            }
            else
            {
                xrManager = AccessTools.Property(xrGeneralSettingsType, "Manager").GetValue(settingsInstance);
                if (xrManager == null)
                {
                    xrManager = ScriptableObject.CreateInstance(xrManagerSettingsType);
                    AccessTools.Property(xrGeneralSettingsType, "Manager").SetValue(settingsInstance, xrManager);
                    logger.LogInfo("XR General Settings found, but Manager was null. Created new Manager.");
                }
                logger.LogInfo("Found existing XR General Settings instance.");
            }

            var customLoader = ScriptableObject.CreateInstance(openXRLoaderType);

            var loadersProp = AccessTools.Property(xrManagerSettingsType, "loaders");
            var loaderList = (IList)loadersProp.GetValue(xrManager);

            // With the list cleared, the new loader is the only one InitializeLoaderSync can
            // choose.
            loaderList.Clear();
            loaderList.Add(customLoader);
            logger.LogInfo($"Added custom loader: {openXRLoaderType.Name} to the manager's list.");

            var initCompleteProperty = AccessTools.Property(xrManagerSettingsType, "isInitializationComplete");
            bool isInitComplete = (bool)initCompleteProperty.GetValue(xrManager);

            // When the manager already reports that initialization is complete, the whole
            // configuration block is skipped and the code goes straight to the active loader check
            // and StartSubsystems.
            if (!isInitComplete)
            {
                var initSyncMethod = AccessTools.Method(xrManagerSettingsType, "InitializeLoaderSync");

                object settings = null;
                // When several OpenXRSettings objects are loaded, the first one returned is used.
                var existingSettings = Resources.FindObjectsOfTypeAll(openXRSettingsType);
                if (existingSettings.Length > 0)
                {
                    settings = existingSettings.FirstOrDefault();
                    logger.LogInfo("OpenXR settings asset found in memory.");
                }
                else
                {
                    settings = ScriptableObject.CreateInstance(openXRSettingsType);
                    logger.LogWarning("OpenXRSettings asset not found in memory. Manually created a clean instance.");
                }

                var renderModeEnumType = AccessTools.TypeByName("UnityEngine.XR.OpenXR.OpenXRSettings+RenderMode");
                FieldInfo renderModeField = null;

                // The field is found by its enum type, not by its name, and the first instance
                // field of that type is used.
                if (renderModeEnumType != null)
                    renderModeField = settings.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .FirstOrDefault(f => f.FieldType == renderModeEnumType);

                if (renderModeField != null)
                {
                    var forcedModeName = useSinglePassInstanced ? "SinglePassInstanced" : "MultiPass";

                    // The IsDefined check keeps Enum.Parse from throwing when the enum has no
                    // member with that name. In that case the mode is left as it was.
                    if (Enum.IsDefined(renderModeField.FieldType, forcedModeName))
                    {
                        renderModeField.SetValue(settings, Enum.Parse(renderModeField.FieldType, forcedModeName));
                        logger.LogInfo($"SUCCESS: Forced OpenXRSettings Render Mode field '{renderModeField.Name}' to {forcedModeName} (Found by Type).");
                    }
                    else
                    {
                        logger.LogWarning($"Found render mode field '{renderModeField.Name}', but target mode '{forcedModeName}' not found in enum {renderModeField.FieldType.Name}. Mode not set.");
                    }
                }
                else
                {
                    logger.LogWarning("Cannot find Render Mode field by type. Render mode not set. Proceeding anyway.");
                }

                // This is a direct cast, so an object that is not an OpenXRSettings throws here.
                var openXRSettings = (OpenXRSettings)settings;
                XRFeatureList featureList;
                // The struct is passed by ref, but each call adds to this same list instance.
                featureList.enabledFeatures = new List<OpenXRFeature>();

                // Each of the eight calls adds one newly created, enabled profile feature. The
                // array written below keeps the same order.
                AddFeaturesToSettings<OculusTouchControllerProfile>(ref featureList);
                AddFeaturesToSettings<MetaQuestTouchPlusControllerProfile>(ref featureList);
                AddFeaturesToSettings<MetaQuestTouchProControllerProfile>(ref featureList);
                AddFeaturesToSettings<ValveIndexControllerProfile>(ref featureList);
                AddFeaturesToSettings<HTCViveControllerProfile>(ref featureList);
                AddFeaturesToSettings<MicrosoftMotionControllerProfile>(ref featureList);
                AddFeaturesToSettings<HPReverbG2ControllerProfile>(ref featureList);
                AddFeaturesToSettings<KHRSimpleControllerProfile>(ref featureList);

                var featuresField = AccessTools.Field(openXRSettingsType, "features");
                // The features array is replaced outright. If the field is not found, nothing is
                // assigned, yet the log line below still reports the list's count.
                featuresField?.SetValue(openXRSettings, featureList.enabledFeatures.ToArray());

                logger.LogInfo($"Enabled {featureList.enabledFeatures.Count} OpenXR interaction profile features: {string.Join(", ", featureList.enabledFeatures.Select(f => f.GetType().Name))}");

                // This static field is set so that OpenXRSettings.Instance returns the object that
                // was just configured during initialization.
                var instanceField = AccessTools.Field(openXRSettingsType, "s_RuntimeInstance");
                if (instanceField != null)
                {
                    instanceField.SetValue(null, openXRSettings);
                    logger.LogInfo("Forced OpenXRSettings.Instance to resolve to our configured settings object.");
                }
                else
                {
                    logger.LogWarning("Could not find OpenXRSettings.s_RuntimeInstance by reflection - OpenXRSettings.Instance may return a blank settings object at init time, silently dropping our enabled features.");
                }

                // The private m_Settings field is tried first. The public settings property is
                // only a fallback when that field is missing.
                var settingsField = openXRLoaderType.GetField("m_Settings", BindingFlags.NonPublic | BindingFlags.Instance);
                if (settingsField == null)
                {
                    var settingsProperty = openXRLoaderType.GetProperty("settings", BindingFlags.Public | BindingFlags.Instance);
                    if (settingsProperty != null)
                    {
                        settingsProperty.SetValue(customLoader, settings);
                        logger.LogInfo("SUCCESS: Forcibly assigned OpenXRSettings to OpenXRLoader.settings Property.");
                    }
                    else
                    {
                        logger.LogWarning("Cannot find OpenXRLoader.m_Settings field OR public 'settings' property. Initialization might be unstable.");
                    }
                }
                else
                {
                    settingsField.SetValue(customLoader, settings);
                    logger.LogInfo("SUCCESS: Forcibly assigned OpenXRSettings to OpenXRLoader.m_Settings field.");
                }

                logger.LogInfo("Invoking InitializeLoaderSync...");
                // If InitializeLoaderSync was not found, this call is skipped without any log
                // line, and the activeLoader check below reports the failure.
                initSyncMethod?.Invoke(xrManager, null);

                yield return null;
            }

            // A null active loader means initialization did not complete, so the subsystems are
            // never started and initializedManager stays null.
            var activeLoader = AccessTools.Property(xrManagerSettingsType, "activeLoader").GetValue(xrManager);
            if (activeLoader == null)
            {
                logger.LogError("Failed to set active XR Loader after InitializeLoaderSync.");
                yield break;
            }

            logger.LogInfo($"Starting XR Subsystems via Loader: {activeLoader.GetType().Name}...");
            var startMethod = AccessTools.Method(xrManagerSettingsType, "StartSubsystems");
            startMethod?.Invoke(xrManager, null);

            // Kept so the subsystems can be stopped at quit.
            initializedManager = xrManager;

            yield return null;

            var displays = new List<XRDisplaySubsystem>();
            SubsystemManager.GetInstances(displays);

            bool displayActive = false;
            // Only the first running display is logged. Displays that exist but are not running
            // count as inactive.
            foreach (var display in displays)
            {
                if (display.running)
                {
                    displayActive = true;
                    logger.LogInfo("Active XR Display found: " + display.SubsystemDescriptor.id);
                    break;
                }
            }

            if (displayActive)
            {
                logger.LogInfo("VR fully initialized and active via XR Manager");
            }
            else
            {
                logger.LogError("XR Manager initialized but device is not active/running. Check VR runtime service.");
            }
        }

        /// <summary>
        /// Wraps the feature list so that AddFeaturesToSettings can take it by ref.
        /// </summary>
        private struct XRFeatureList
        {
            public List<OpenXRFeature> enabledFeatures;
        }

        private static void AddFeaturesToSettings<TFeature>(ref XRFeatureList features)
            where TFeature : OpenXRFeature
        {
            // Each call creates a new feature instance rather than reusing a loaded asset.
            var feature = ScriptableObject.CreateInstance<TFeature>();
            feature.enabled = true;
            features.enabledFeatures.Add(feature);
        }
    }

    /// <summary>
    /// Skips OpenXR's initialize analytics event.
    /// </summary>
    [HarmonyPatch]
    internal static class OpenXRAnalytics_Patch
    {
        /// <summary>
        /// Harmony calls TargetMethod to locate the method to patch by its type and name.
        /// </summary>
        private static MethodBase TargetMethod() =>
            AccessTools.Method(
                "UnityEngine.XR.OpenXR.OpenXRAnalytics:SendInitializeEvent");

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method body, so the analytics
        /// event is never sent.
        /// </summary>
        [HarmonyPrefix]
        private static bool SkipAnalyticsBoundToRemovedUnityApi() => false;
    }
}
