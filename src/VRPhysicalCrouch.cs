using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

namespace WhiteKnuckleVRMod
{
    // Physical crouching: once the headset drops far enough below the
    // recalibratable standing height, the game's Crouch button is held. The
    // crouch hand's stick click also crouches, as a held or toggled button.
    internal static class VRPhysicalCrouch
    {
        // Hysteresis: the physical crouch holds until the drop falls below this
        // fraction of the engage depth.
        private const float ReleaseFraction = 0.6f;
        /// <summary>
        /// Used while ENT_Player.playerObject is null, so a drop can still be measured and clamped
        /// before the game spawns the player.
        /// </summary>
        private const float MaxDropBeforePlayerExists = 0.75f;
        private const float DiagnosticInterval = 2f;

        private static float standingHeightPlayspace;
        private static bool hasStandingHeight;
        private static bool physicallyCrouched;
        private static bool buttonCrouched;
        private static float physicalDrop;

        /// <summary>
        /// Negative means the drop is not currently past the engage depth; otherwise the unscaled
        /// time it first got there.
        /// </summary>
        private static float depthAboveEngageSince = -1f;
        private static float cameraOffset;
        /// <summary>
        /// NegativeInfinity after Reset means no blend is running, so RefreshCameraOffset snaps
        /// straight to its target.
        /// </summary>
        private static float blendUntil;

        public static bool Crouched
        {
            get { return physicallyCrouched || buttonCrouched; }
        }

        // Camera height offset: zero standing, negative while crouched.
        public static float CameraHeightOffset
        {
            get { return cameraOffset; }
        }

        public static void Reset()
        {
            hasStandingHeight = false;
            physicallyCrouched = false;
            buttonCrouched = false;
            physicalDrop = 0f;
            cameraOffset = 0f;
            // Any past time works here; RefreshCameraOffset only blends while the current time is
            // before blendUntil.
            blendUntil = float.NegativeInfinity;
            depthAboveEngageSince = -1f;
        }

        // The standing height is re-sampled from the next head pose.
        public static void Recalibrate()
        {
            hasStandingHeight = false;
            VRLog.Verbose("[crouch] standing height recalibrated");
        }

        // Depth between the player's standing and crouch heights; a fixed
        // value before the game has a player object.
        public static float MaxDrop()
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null)
                return MaxDropBeforePlayerExists;
            // The 0.01 floor keeps the drop clamp and the blend speed positive when the game's
            // crouch height is not below its standing height.
            return Mathf.Max(0.01f, player.standingHeight - player.crouchHeight);
        }

        public static void Advance()
        {
            if (!VRRenderingPipeline.vrInitialized ||
                !VRRenderingPipeline.Settings.physicalCrouchEnabled)
            {
                // With VR or the feature off, the crouch flags and camera offset are zeroed so
                // WriteCrouchInput and the camera never act on stale state.
                physicallyCrouched = false;
                buttonCrouched = false;
                physicalDrop = 0f;
                cameraOffset = 0f;
                return;
            }

            EnsureTrackingOriginHook();
            // Runs before the head read so the stick-click crouch still updates on frames where
            // the head pose is unavailable.
            AdvanceButtonCrouch();

            InputDevice head = InputDevices.GetDeviceAtXRNode(XRNode.Head);
            Vector3 headPosition;
            if (!head.TryGetFeatureValue(CommonUsages.devicePosition, out headPosition))
                return;

            // Updates physicalDrop from this frame's head height; the engage and release tests
            // below read the result.
            SampleHeadHeight(headPosition.y);

            float engage = VRRenderingPipeline.Settings.physicalCrouchDepth;
            // Example: an engage depth of 0.30 m gives a release at 0.18 m, so a head hovering
            // near 0.30 m does not flicker the crouch.
            float release = engage * ReleaseFraction;

            // The drop must stay past the engage depth for the sustain time
            // before the crouch engages.
            bool depthAbove = physicalDrop >= engage;
            if (depthAbove)
            {
                // Only the first frame past the engage depth sets the start time; later frames
                // keep it so the sustain time accumulates.
                if (depthAboveEngageSince < 0f)
                    depthAboveEngageSince = Time.unscaledTime;
            }
            else
                depthAboveEngageSince = -1f;

            bool sustained = depthAbove &&
                             (Time.unscaledTime - depthAboveEngageSince) >=
                             VRRenderingPipeline.Settings.crouchEngageSustainSeconds;

            bool wasPhysical = physicallyCrouched;
            // Once crouched only the release depth matters, so the sustain delay applies to
            // engaging and never to releasing.
            physicallyCrouched = physicallyCrouched
                ? physicalDrop > release
                : sustained;

            if (physicallyCrouched != wasPhysical)
            {
                // Standing up physically also clears a toggled button crouch.
                if (wasPhysical && !physicallyCrouched &&
                    VRRenderingPipeline.Settings.toggleCrouch)
                    buttonCrouched = false;
                BeginCameraBlend();
                VRLog.Verbose("[crouch] " +
                              (physicallyCrouched ? "engaged" : "released") +
                              " by movement " +
                              string.Format("drop={0:0.000}m standing={1:0.000}m",
                                  physicalDrop, standingHeightPlayspace));
            }

            // Runs only when a head pose was read this frame.
            LogDiagnostic(engage);
        }

        // Button crouch from the crouch hand's stick click: toggled on Down, or
        // held while Pressed.
        private static void AdvanceButtonCrouch()
        {
            VRHand crouchHand = VRHandInput.CrouchHand;
            // An untracked hand leaves the button crouch as it was, so a toggled crouch survives
            // tracking loss.
            if (!crouchHand.IsTracked)
                return;

            bool wasButton = buttonCrouched;
            if (VRRenderingPipeline.Settings.toggleCrouch)
            {
                if (crouchHand.StickClick.Down)
                    buttonCrouched = !buttonCrouched;
            }
            else
            {
                // In hold mode the crouch follows the stick click every tracked frame.
                buttonCrouched = crouchHand.StickClick.Pressed;
            }
            if (buttonCrouched != wasButton)
            {
                BeginCameraBlend();
                VRLog.Verbose("[crouch] button " +
                              (buttonCrouched ? "engaged" : "released"));
            }
        }

        public static void RefreshCameraOffset(float headPlayspaceY)
        {
            if (!VRRenderingPipeline.Settings.physicalCrouchEnabled)
            {
                cameraOffset = 0f;
                return;
            }

            SampleHeadHeight(headPlayspaceY);

            // A button-only crouch lowers the camera by the full crouch depth; a
            // physical crouch by the head's own drop. Changes blend in over the
            // configured blend time.
            bool wantVirtual = buttonCrouched && !physicallyCrouched;
            // Both values are zero or negative: MaxDrop is at least 0.01 and physicalDrop is
            // clamped to zero or more.
            float target = wantVirtual ? -MaxDrop() : -physicalDrop;

            // With the blend window over, the offset tracks the target directly, following the
            // head during a physical crouch.
            if (Time.unscaledTime >= blendUntil)
            {
                cameraOffset = target;
                return;
            }

            // The 0.01 floor avoids dividing by zero when the blend time is set to zero.
            float duration = Mathf.Max(0.01f,
                                       VRRenderingPipeline.Settings.crouchCameraBlendSeconds);
            // The step covers the full crouch depth over the blend time; example: 0.6 m over 0.2 s
            // moves at most 3 m/s, about 0.033 m per frame at 90 fps.
            cameraOffset = Mathf.MoveTowards(cameraOffset, target,
                                             MaxDrop() / duration * Time.unscaledDeltaTime);
        }

        // The standing height follows the highest head position and recovers
        // downward at the configured speed while not crouched.
        private static void SampleHeadHeight(float headHeight)
        {
            if (!hasStandingHeight)
            {
                standingHeightPlayspace = headHeight;
                hasStandingHeight = true;
                // The first sample defines standing, so the drop starts at zero.
                physicalDrop = 0f;
                return;
            }

            if (headHeight > standingHeightPlayspace)
                standingHeightPlayspace = headHeight;
            else if (!physicallyCrouched && !buttonCrouched)
            {
                float decay = VRRenderingPipeline.Settings.standingHeightRecoverySpeed *
                              Time.unscaledDeltaTime;
                // Example: a recovery speed of 0.1 m/s at 90 fps lowers the standing height by
                // about 0.0011 m per frame, never below the current head height.
                standingHeightPlayspace = Mathf.Max(headHeight,
                                                    standingHeightPlayspace - decay);
            }

            // Clamped to [0, MaxDrop]; a recalibrated or higher head yields zero.
            physicalDrop = Mathf.Clamp(standingHeightPlayspace - headHeight, 0f, MaxDrop());
        }

        private static void BeginCameraBlend()
        {
            blendUntil = Time.unscaledTime +
                         VRRenderingPipeline.Settings.crouchCameraBlendSeconds;
        }

        // A tracking-origin update (recenter) recalibrates the standing height.
        private static bool hookedTrackingOrigin;

        private static void EnsureTrackingOriginHook()
        {
            // hookedTrackingOrigin stays false while no XR input subsystem exists, so the lookup
            // repeats each frame until one appears.
            if (hookedTrackingOrigin)
                return;

            List<XRInputSubsystem> subsystems = new List<XRInputSubsystem>();
            SubsystemManager.GetInstances(subsystems);
            foreach (XRInputSubsystem subsystem in subsystems)
            {
                // Removing before adding keeps the handler attached at most once per subsystem.
                subsystem.trackingOriginUpdated -= OnTrackingOriginUpdated;
                subsystem.trackingOriginUpdated += OnTrackingOriginUpdated;
                hookedTrackingOrigin = true;
            }
        }

        private static void OnTrackingOriginUpdated(XRInputSubsystem subsystem)
        {
            Recalibrate();
        }

        private static float lastDiagnosticTime;

        private static void LogDiagnostic(float engageDepth)
        {
            if (!VRRenderingPipeline.Settings.verboseLogging)
                return;
            // Limits the diagnostic line to one every DiagnosticInterval seconds of unscaled time.
            if (Time.unscaledTime - lastDiagnosticTime < DiagnosticInterval)
                return;
            lastDiagnosticTime = Time.unscaledTime;

            VRLog.Verbose(string.Format(
                "[crouch] standing={0:0.000}m drop={1:0.000}m ",
                standingHeightPlayspace, physicalDrop) +
                string.Format("engage={0:0.00}m max={1:0.00}m physical={2} ",
                    engageDepth, MaxDrop(), physicallyCrouched) +
                string.Format("button={0} crouched={1} camOffset={2:0.000}m",
                    buttonCrouched, Crouched, cameraOffset));
        }

        // Drives the game's Crouch button from the combined crouch state.
        public static void WriteCrouchInput()
        {
            if (!VRRenderingPipeline.vrInitialized)
                return;
            if (!VRRenderingPipeline.Settings.physicalCrouchEnabled)
                return;
            if (InputManager.instance == null)
                return;

            InputManager.ButtonInput crouch = InputManager.GetButton("Crouch");
            if (crouch == null)
                return;

            bool wasPressed = crouch.Pressed;
            // Down and Up are derived from the previous Pressed so each holds for exactly one
            // frame on a state change.
            crouch.Pressed = Crouched;
            crouch.Down = Crouched && !wasPressed;
            crouch.Up = !Crouched && wasPressed;
        }
    }
}
