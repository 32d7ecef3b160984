using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.OpenXR.Features.Interactions;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// Detects whether a Valve Index controller is connected and decides which button the
    /// climb path uses.
    /// </summary>
    internal static class VRControllerProfile
    {
        /// <summary>
        /// indexDetected changes only inside Refresh. Until the first scan, "auto" reads false and
        /// climbs on grip.
        /// </summary>
        private static bool indexDetected;
        private static bool hasScanned;
        private static float lastScanTime = float.NegativeInfinity;

        private const float RescanInterval = 1.0f;

        private static string lastLoggedState;

        /// <summary>
        /// True when the climb path should be driven from the trigger: an explicitly chosen
        /// scheme wins, and "auto" follows whether a Valve Index controller is connected.
        /// </summary>
        public static bool TriggerClimbs
        {
            get
            {
                // The comparison is exact and case-sensitive. Any other value, "auto" included,
                // falls through to detection.
                var scheme = VRRenderingPipeline.Settings.gripScheme;
                if (scheme == "trigger")
                    return true;
                if (scheme == "grip")
                    return false;
                return indexDetected;
            }
        }

        /// <summary>
        /// True when the climb is not driven from the trigger.
        /// </summary>
        public static bool DualTargetPaths => !TriggerClimbs;

        /// <summary>
        /// Re-scans the connected input devices for a Valve Index controller at most once a
        /// second and logs the resulting state whenever it changes.
        /// </summary>
        public static void Refresh(ManualLogSource logger)
        {
            // hasScanned forces the first call to scan. Using unscaled time keeps rescans going
            // when the game's time scale is slowed or zero.
            if (hasScanned && Time.unscaledTime - lastScanTime < RescanInterval)
                return;
            lastScanTime = Time.unscaledTime;
            hasScanned = true;

            // Any connected ValveIndexController device switches "auto" to trigger climbing.
            indexDetected = InputSystem.devices.Any(device => device is ValveIndexControllerProfile.ValveIndexController);

            var state = (indexDetected ? "ValveIndexController" : "no Index controller")
                        + $" scheme={VRRenderingPipeline.Settings.gripScheme}"
                        + $" climbOn={(TriggerClimbs ? "trigger" : "grip")}"
                        + $" dualTargets={DualTargetPaths}";

            // The state is logged only when it changes, so once-a-second rescans do not flood the
            // log. Because the scheme is part of the string, a settings change also gets logged.
            if (state == lastLoggedState)
                return;
            lastLoggedState = state;

            logger.LogInfo($"Controller profile: {state}");
        }
    }
}
