using Rewired;
using UnityEngine;

namespace WhiteKnuckleVRMod {
    /// <summary>
    /// Drives climbing from hand position: each hanging hand contributes its
    /// offset from a neutral shoulder pose, weighted by its size, and the
    /// smoothed opposite of that offset becomes the climb intent written to
    /// the movement input. Hand flicks while hanging launch dynos; on the
    /// ground, hand gestures trigger jumps and sprinting.
    /// </summary>
    internal static class VRClimbControl {
        /// <summary>
        /// Seconds of hand velocity added to the pose offset, so the intent leads the hand. For
        /// example, 1 m/s adds 0.05 m.
        /// </summary>
        private const float ClimbVelocityLead = 0.05f;
        private const float ClimbVelocitySampleWindow = 0.06f;

        /// <summary>
        /// Indexed by hand id 0 and 1; used to detect the step a hold begins.
        /// </summary>
        private static readonly bool[] wasHanging = new bool[2];
        private static Vector3 smoothedIntent = Vector3.zero;
        private static Vector3 smoothedVerticalIntent = Vector3.zero;
        private static Vector3 smoothedLateralIntent = Vector3.zero;
        private static float jumpGestureCooldownTimer;
        private static float sprintGestureEnergy;
        private static Vector3 boostDirection = Vector3.zero;
        private static float boostMagnitude01;
        /// <summary>
        /// Starts at 1 so the envelope division never sees zero before the first boost request.
        /// </summary>
        private static float boostDuration = 1f;
        private static float boostTimer;
        private static float nextDiagnosticTime;

        /// <summary>World direction of the last hand-driven climb intent,
        /// including any lateral boost. Zero when not hanging, when the
        /// intent is negligible, or while the joystick drives the climb.</summary>
        public static Vector3 LastClimbIntentDirection { get; private set; }

        /// <summary>True while hanging and climb motion is left to the
        /// joystick instead of being written from hand pose.</summary>
        public static bool JoystickClimbActive { get; private set; }

        public static void RequestLateralBoost(Vector3 worldDirection, float magnitude01, float duration) {
            boostDirection = worldDirection;
            boostMagnitude01 = Mathf.Clamp01(magnitude01);
            // Floored so the envelope division in ConsumeBoostVector stays finite.
            boostDuration = Mathf.Max(0.01f, duration);
            boostTimer = boostDuration;
        }

        public static void Apply(ENT_Player player) {
            if (!VRRenderingPipeline.vrInitialized) return;

            VRHandState.ReleaseStaleHolds(player);

            VRSettings settings = VRRenderingPipeline.Settings;
            bool inputAllowed = CL_GameManager.gMan == null
                || (!CL_GameManager.gMan.lockPlayer
                    && !CL_GameManager.gMan.freecam
                    && !CL_GameManager.gMan.lockPlayerInput);

            bool hanging = ComputeClimbIntent(player, settings, inputAllowed, out Vector3 climbIntent);
            Vector3 boostVector = ConsumeBoostVector();
            // Computed after ComputeClimbIntent so dyno tracking and intent smoothing run even
            // when the joystick takes over.
            JoystickClimbActive = hanging && JoystickDrivesClimb(settings);

            if (JoystickClimbActive) {
                LastClimbIntentDirection = Vector3.zero;
                LogClimbDiagnostics(player, settings, climbIntent, 0f);
            } else if (hanging) {
                Vector3 combinedIntent = climbIntent + boostVector;
                float magnitude = combinedIntent.magnitude;
                // Hand intent plus boost can exceed 1, so it is capped to a unit move command.
                if (magnitude > 1f) {
                    combinedIntent /= magnitude;
                    magnitude = 1f;
                }

                LastClimbIntentDirection = magnitude > 0.0001f ? combinedIntent / magnitude : Vector3.zero;
                // Only forward move magnitude is written; the direction goes out through
                // LastClimbIntentDirection.
                InputManager.GetVector("Move").vector = new Vector2(0f, magnitude);
                LogClimbDiagnostics(player, settings, climbIntent, magnitude);
            } else {
                LastClimbIntentDirection = Vector3.zero;
                // Off the wall a pending boost is mapped onto the player's right and forward axes
                // as ordinary move input.
                if (boostVector != Vector3.zero) {
                    Vector2 boostInput = new Vector2(
                        Vector3.Dot(boostVector, player.transform.right),
                        Vector3.Dot(boostVector, player.transform.forward));
                    if (boostInput.sqrMagnitude > 1f) boostInput.Normalize();
                    InputManager.GetVector("Move").vector = boostInput;
                }
            }

            // Intent and boosts above still run while input is locked, but jumps, dynos and sprint
            // do not.
            if (!inputAllowed) return;
            if (hanging) {
                ApplyDyno(player, settings);
            } else {
                ApplyGroundGestures(player, settings);
            }
        }

        /// <summary>
        /// Removes the part of an intent direction that points into the surface
        /// the player last hit. Returns the fallback when nothing is left.
        /// </summary>
        public static Vector3 ProjectIntentOffSurface(ENT_Player player, Vector3 intentDirection, Vector3 fallback) {
            if (!player.hasHit) return intentDirection;
            Vector3 normal = player.hitNormal;
            if (normal.sqrMagnitude < 0.0001f) return intentDirection;
            normal.Normalize();
            float intoSurface = Vector3.Dot(intentDirection, -normal);
            if (intoSurface <= 0f) return intentDirection;
            // Adds back the into-surface component, leaving only the part along the surface.
            Vector3 projected = intentDirection + normal * intoSurface;
            if (projected.sqrMagnitude < 0.0001f) return fallback;
            return projected.normalized;
        }

        /// <summary>
        /// True when climb motion comes from the joystick: always in "joystick"
        /// mode, never in "gesture" mode, and otherwise while the tracked left
        /// stick is past the climb deadzone.
        /// </summary>
        private static bool JoystickDrivesClimb(VRSettings settings) {
            switch (settings.climbMode) {
                case "joystick": return true;
                case "gesture": return false;
                default:
                    if (VRHandInput.Left.IsTracked) {
                        return VRHandInput.Left.Stick.magnitude > settings.climbJoystickDeadzone;
                    }
                    return false;
            }
        }

        // Gated by the verboseLogging setting and rate-limited: mode, stick,
        // smoothed pose magnitude, intent, move command, direction, and planar body speed.
        private static void LogClimbDiagnostics(ENT_Player player, VRSettings settings, Vector3 climbIntent, float magnitude) {
            if (!settings.verboseLogging || Time.time < nextDiagnosticTime) return;
            nextDiagnosticTime = Time.time + 0.2f;
            Vector3 planarVelocity = new Vector3(player.cCon.velocity.x, 0f, player.cCon.velocity.z);
            string driver = JoystickClimbActive ? "joystick" : "gesture";
            VRLog.Verbose($"[VRClimb] mode={settings.climbMode} driver={driver} stick={VRHandInput.Left.Stick.magnitude:0.00} " +
                       $"pose={smoothedIntent.magnitude:0.00}m intent={climbIntent.magnitude:0.00} move.y={magnitude:0.00} " +
                       $"dir={LastClimbIntentDirection} bodyLateral={planarVelocity.magnitude:0.00}m/s");
        }

        private static Vector3 ConsumeBoostVector() {
            if (boostTimer <= 0f) return Vector3.zero;

            float stick = VRHandInput.Left.Stick.magnitude;
            if (stick > VRRenderingPipeline.Settings.dynoStickCancelDeadzone) {
                boostTimer = 0f;
                return Vector3.zero;
            }

            // Counted in fixed steps, so Apply is expected to run once per physics step.
            boostTimer -= Time.fixedDeltaTime;
            // Linear decay: at half the duration the boost is at half strength.
            float envelope = Mathf.Clamp01(boostTimer / boostDuration);
            float amount = boostMagnitude01 * envelope;
            return amount <= 0.001f ? Vector3.zero : boostDirection * amount;
        }

        // Offset of the tracked hand from its neutral shoulder pose, measured in the
        // hand's playspace frame, with the lateral and depth axes rescaled to the
        // vertical full offset, then turned back into world space.
        private static Vector3 HandPoseOffset(Vector3 headWorld, VRHand vrHand, int handId, VRSettings settings) {
            // Hand id 0 is on the negative x side of the neutral pose.
            float side = handId == VRHand.LeftId ? -1f : 1f;
            Vector3 neutralLocal = new Vector3(
                side * settings.shoulderHalfWidth,
                -settings.shoulderDrop,
                settings.climbNeutralForward);
            Quaternion playspaceRotation = vrHand.RigRotation * VRFacing.PlayspaceRotation;
            Vector3 localHand = Quaternion.Inverse(playspaceRotation) * (vrHand.WorldPosition - headWorld);
            Vector3 pulledHand = localHand - neutralLocal;
            // Lateral and depth offsets are rescaled so each axis reaches full intent at its own
            // distance. For example, a full offset of 0.3 and a lateral full offset of 0.6 halve
            // x.
            pulledHand.x *= settings.climbPoseFullOffset
                / settings.climbPoseLateralFullOffset;
            pulledHand.z *= settings.climbPoseFullOffset
                / settings.climbPoseDepthFullOffset;
            return playspaceRotation * pulledHand;
        }

        /// <summary>First-order low-pass coefficient for the fixed time step
        /// and the given smoothing time constant.</summary>
        private static float SmoothingAlpha(float smoothingSeconds) {
            float tau = Mathf.Max(0.001f, smoothingSeconds);
            // The exact discrete form keeps smoothing the same at any fixed step. For example,
            // with a 0.02 s step and a 0.1 s constant, alpha is about 0.18.
            return 1f - Mathf.Exp(-Time.fixedDeltaTime / tau);
        }

        private static bool ComputeClimbIntent(ENT_Player player, VRSettings settings, bool inputAllowed, out Vector3 worldIntent) {
            worldIntent = Vector3.zero;
            Camera vrCamera = VRRenderingPipeline.VrCamera;
            Vector3 headWorld = vrCamera != null ? vrCamera.transform.position : player.transform.position;

            Vector3 weightedDir = Vector3.zero;
            float weightSum = 0f;
            bool anyHanging = false;

            for (int handIndex = 0; handIndex < 2; handIndex++) {
                ENT_Player.Hand hand = player.hands[handIndex];
                bool hanging = inputAllowed
                    && VRHandState.IsGrippingState(hand.interactState)
                    && VRHandState.IsInteractAlive(hand.currentInteract);
                VRHand vrHand = VRHandInput.ForHandId(handIndex);

                // A fresh hold gets a one-shot hold time boost.
                if (hanging && !wasHanging[handIndex]) {
                    // Raises the hold time without ever lowering it.
                    hand.holdTime = Mathf.Max(hand.holdTime, settings.climbGripRampBoost);
                }
                // Dyno tracking runs for both hands every step, hanging or not.
                wasHanging[handIndex] = hanging;
                VRDyno.TrackHand(handIndex, hanging, settings);

                if (!hanging) continue;
                anyHanging = true;

                Vector3 handPose = HandPoseOffset(headWorld, vrHand, handIndex, settings);
                handPose += vrHand.GetPhysicalVelocity(ClimbVelocitySampleWindow) * ClimbVelocityLead;

                // The bias exponent makes hands farther from neutral dominate; a bias of 0 weights
                // both hands equally.
                float weight = Mathf.Pow(handPose.magnitude, settings.climbHandWeightBias);
                weightedDir += handPose * weight;
                weightSum += weight;
            }

            if (!anyHanging) {
                // Smoothing restarts from zero on the next hold instead of carrying the old
                // intent.
                smoothedIntent = Vector3.zero;
                smoothedVerticalIntent = Vector3.zero;
                smoothedLateralIntent = Vector3.zero;
                return false;
            }

            // Negated: the body moves opposite to where the hands pull.
            Vector3 rawIntent = weightSum > 0.0001f ? -weightedDir / weightSum : Vector3.zero;
            Vector3 rawVerticalIntent = new Vector3(0f, rawIntent.y, 0f);
            Vector3 rawLateralIntent = rawIntent - rawVerticalIntent;

            // Vertical and lateral parts are smoothed separately so each can have its own response
            // time.
            smoothedVerticalIntent = Vector3.Lerp(smoothedVerticalIntent, rawVerticalIntent, SmoothingAlpha(settings.climbIntentSmoothing));
            smoothedLateralIntent = Vector3.Lerp(smoothedLateralIntent, rawLateralIntent, SmoothingAlpha(settings.climbLateralSmoothing));
            smoothedIntent = smoothedVerticalIntent + smoothedLateralIntent;

            float mag = smoothedIntent.magnitude;
            float deadzone = settings.climbPoseDeadzone;
            // Full is kept above the deadzone so the ramp denominator is at least 0.01. For
            // example, with a deadzone of 0.05 and full of 0.25, a 0.15 m offset gives 0.5.
            float full = Mathf.Max(deadzone + 0.01f, settings.climbPoseFullOffset);
            float scale = Mathf.Clamp01((mag - deadzone) / (full - deadzone));
            if (scale > 0f && mag > 0.0001f) {
                Vector3 direction = smoothedIntent / mag;
                if (!settings.climbAllowLateralIntent) {
                    // Without lateral intent, the direction is projected onto the game's climb
                    // direction, which can reverse it or shrink it to zero.
                    Vector3 allowed = player.climbDir.normalized;
                    direction = allowed * Vector3.Dot(direction, allowed);
                }
                worldIntent = direction * scale;
            }
            return true;
        }

        private static void ApplyDyno(ENT_Player player, VRSettings settings) {
            // While hanging, the jump cooldown is held full and sprint energy cleared, so leaving
            // a wall never fires a ground gesture straight away.
            jumpGestureCooldownTimer = settings.gestureJumpCooldown;
            sprintGestureEnergy = 0f;

            if (!VRDyno.ShouldFire(settings, out Vector3 handVelocity)) return;

            // Consumed before launching so the same flick cannot fire again on the next step.
            VRDyno.Consume();
            Launch(settings, handVelocity, true);
        }

        public static void Launch(VRSettings settings, Vector3 handVelocity, bool allowJump) {
            // The body goes opposite to the hand flick, just as for climbing.
            Vector3 requestedVelocity = -handVelocity;
            float speed = requestedVelocity.magnitude;
            if (speed < 0.0001f) {
                return;
            }

            float vertical = requestedVelocity.y;
            Vector3 lateral = new Vector3(requestedVelocity.x, 0f, requestedVelocity.z);
            float lateralSpeed = lateral.magnitude;
            bool upward = vertical > 0f;
            VRLog.Verbose($"[VRDyno] launch speed={speed:0.00} up={vertical:0.00} lateral={lateralSpeed:0.00} " +
                       $"upRatio={vertical / speed:0.00} allowJump={allowJump} jumping={allowJump && upward}");

            // An upward launch presses Jump when jumping is allowed.
            if (allowJump && upward) {
                InputManager.ButtonInput jumpInput = InputManager.GetButton("Jump");
                jumpInput.Pressed = true;
                jumpInput.Down = true;
            }

            // Past the minimum launch angle from vertical, the horizontal part of the
            // launch ramps up a lateral boost in that direction.
            if (lateralSpeed <= 0.05f) return;
            // Angle from vertical: 0 is straight up or down and 90 is purely horizontal.
            float lateralAngle = Mathf.Atan2(lateralSpeed, Mathf.Abs(vertical)) * Mathf.Rad2Deg;
            float lateralSpan = Mathf.Max(0.01f, settings.dynoLateralMaxAngle - settings.dynoLateralMinAngle);
            float magnitude01 = Mathf.Clamp01((lateralAngle - settings.dynoLateralMinAngle) / lateralSpan);
            VRLog.Verbose($"[VRDyno] lateral angle={lateralAngle:0.0}deg ramp={magnitude01:0.00} " +
                       $"({settings.dynoLateralMinAngle:0}deg..{settings.dynoLateralMaxAngle:0}deg)");
            if (magnitude01 <= 0f) return;
            RequestLateralBoost(
                lateral / lateralSpeed,
                magnitude01 * settings.dynoForceGain,
                settings.dynoBoostDuration);
        }

        // On the ground: both hands moving up fast jumps, hands swinging in opposite vertical directions sprints.
        private static void ApplyGroundGestures(ENT_Player player, VRSettings settings) {
            float window = settings.gestureVelocityWindow;
            float leftVy = VRHandInput.Left.GetPhysicalVelocity(window).y;
            float rightVy = VRHandInput.Right.GetPhysicalVelocity(window).y;

            // Counts as grounded while extra jumps remain, so gesture jumps also work in the air.
            bool grounded = player.IsGrounded(true) || player.extraJumpsRemaining > 0 || player.temporaryExtraJumpsRemaining > 0;

            // Counted in fixed steps, matching ApplyDyno, which resets it.
            jumpGestureCooldownTimer -= Time.fixedDeltaTime;
            if (settings.gestureJumpEnabled && grounded && jumpGestureCooldownTimer <= 0f
                && leftVy > settings.gestureJumpVelocityThreshold
                && rightVy > settings.gestureJumpVelocityThreshold) {
                InputManager.ButtonInput jumpInput = InputManager.GetButton("Jump");
                jumpInput.Pressed = true;
                jumpInput.Down = true;
                jumpGestureCooldownTimer = settings.gestureJumpCooldown;
            }

            // A negative product means the hands move in opposite vertical directions.
            bool bothBackwards = leftVy * rightVy < 0f
                && Mathf.Abs(leftVy) > settings.gestureSprintVelocityThreshold
                && Mathf.Abs(rightVy) > settings.gestureSprintVelocityThreshold;
            // Opposing arm swings build sprint energy, which decays otherwise. Sprint is
            // pressed above half energy unless the game's always-sprint setting is on.
            float gestureRate = bothBackwards ? (1f / Mathf.Max(0.01f, settings.gestureSprintEngageSeconds)) : (-1f / Mathf.Max(0.01f, settings.gestureSprintDecaySeconds));
            // For example, with 0.5 s to engage, a sustained swing fills energy from 0 to 1 in
            // half a second, and sprint engages past 0.25 s.
            sprintGestureEnergy = Mathf.Clamp01(sprintGestureEnergy + gestureRate * Time.fixedDeltaTime);
            if (settings.gestureSprintEnabled && sprintGestureEnergy > 0.5f && !SettingsManager.settings.alwaysSprint) {
                InputManager.GetButton("Sprint").Pressed = true;
            }
        }
    }
}
