/*
 * Holds every tunable value of the VR mod as public instance fields with defaults, and pairs most
 * numbers with const lower and upper bounds. VRSettingsManager builds a fresh instance, overlays
 * JSON files onto these defaults and then calls Clamp. Clamp pulls each bounded number into its
 * range and resets any unrecognised string option to a fixed fallback. Save calls Clamp again
 * before writing, and a second Clamp changes nothing, so saved values load back unchanged. The
 * manager routes each field to a file by its exact name, so renaming a field moves it to another
 * file and leaves the value stored under the old key unread.
 */
using UnityEngine;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// JsonUtility.FromJsonOverwrite only fills public fields of a serializable plain class, and
    /// the manager's writer reflects over fields too, so values must stay public fields and not
    /// become properties.
    /// </summary>
    [System.Serializable]
    public class VRSettings
    {
        /// <summary>
        /// These two are the only names in the manager's toggle set, so they live in VRToggle.json.
        /// Load reads that file last, so a value there wins over the same key in any other file.
        /// </summary>
        public bool activateVR = true;
        public bool useMotionControls = true;
        /// <summary>
        /// Clamped to 0.1..1, so the default is also the largest allowed value; 1.5 in a file loads
        /// as 1.
        /// </summary>
        public float renderScale = 1f;
        /// <summary>
        /// Clamp accepts only the exact, case-sensitive strings "smooth", "snap" and "disabled";
        /// anything else, including "Snap" or null, becomes "smooth".
        /// </summary>
        public string turnStyle = "smooth";
        /// <summary>
        /// Booleans have no bounds and pass through Clamp unchanged.
        /// </summary>
        public bool toggleCrouch = true;
        public bool toggleInventory = true;
        /// <summary>
        /// Bounded to 10..360 by SmoothTurnSpeedMin and SmoothTurnSpeedMax; smoothLookUpSpeed below
        /// is clamped with these same two constants and has no pair of its own.
        /// </summary>
        public float smoothTurnSpeed = 180f;
        /// <summary>
        /// Bounded to 10..180, so 5 in a file loads as 10.
        /// </summary>
        public float snapTurnAngle = 60f;
        /// <summary>
        /// Falls back to "disabled" rather than "smooth" as turnStyle does. "multiplier" is
        /// accepted here but would be reset if written to turnStyle.
        /// </summary>
        public string lookUpStyle = "disabled";
        public float smoothLookUpSpeed = 75f;
        /// <summary>
        /// Bounded to 5..45 degrees.
        /// </summary>
        public float snapLookUpAngle = 15f;
        public bool lookUpSnapBack = true;
        /// <summary>
        /// Bounded to 1..10, so 0.5 loads as 1.
        /// </summary>
        public float headPitchMultiplier = 2f;
        /// <summary>
        /// Only "hmd_relative", "left_hand_relative" and "right_hand_relative" survive Clamp; any
        /// other value becomes "hmd_relative".
        /// </summary>
        public string movementRelative = "hmd_relative";
        public bool followPlatformRotation = true;
        /// <summary>
        /// Bounded to 0.1..100.
        /// </summary>
        public float maxCombinedPlayspaceSpeed = 3f;

        /// <summary>
        /// Both are in the manager's user-facing set, so they are saved to
        /// WhiteKnuckleVRSettings.json rather than ModParameters.json.
        /// </summary>
        public bool swapTurnAndMoveSticks = false;
        public bool swapStickButtons = false;

        public bool vignetteEnabled = true;
        /// <summary>
        /// Bounded to 0.1..100.
        /// </summary>
        public float vignetteScale = 2.3f;

        public bool cameraFadeOnClip = true;
        /// <summary>
        /// Distance is bounded to 0.01..1 and speed to 0.5..60.
        /// </summary>
        public float cameraFadeDistance = 0.1f;
        public float cameraFadeSpeed = 8f;

        /// <summary>
        /// The two hand scales have very different ranges: defaultHandScale 0.01..100 and
        /// vrHandScale 0.5..2.
        /// </summary>
        public float defaultHandScale = 0.12f;
        public float vrHandScale = 1f;

        /// <summary>
        /// Bounded to -90..90, so a negative offset is kept.
        /// </summary>
        public float laserPitchOffsetDegrees = 55f;
        /// <summary>
        /// Bounded to 0..0.15, so zero is allowed.
        /// </summary>
        public float handSurfaceOffset = 0.03f;

        /// <summary>
        /// Bounded to 1..10.
        /// </summary>
        public float reachMultiplier = 6f;
        /// <summary>
        /// reachCastRadius has no constant upper bound. Clamp caps it at reachCastRadiusMax, so
        /// after Clamp the radius never exceeds the max.
        /// </summary>
        public float reachCastRadius = 0.18f;
        public float reachCastRadiusMax = 0.35f;
        /// <summary>
        /// Half width is bounded to 0.05..0.4 and drop to 0..0.5.
        /// </summary>
        public float shoulderHalfWidth = 0.18f;
        public float shoulderDrop = 0.2f;
        /// <summary>
        /// Cone angle and angle tolerance are both bounded to 0..30 and farthest bias to 0..1.
        /// </summary>
        public float reachConeAngle = 16f;
        public float reachAngleTolerance = 12f;
        public float reachFarthestBias = 0f;

        /// <summary>
        /// The alpha below has no Min/Max pair and Clamp leaves it as loaded.
        /// </summary>
        public bool showInteractIndicators = true;
        public bool showSecondaryInteractIndicator = true;
        public float secondaryIndicatorAlpha = 0.45f;

        /// <summary>
        /// Unlike turnStyle, lookUpStyle, movementRelative and climbMode, Clamp does not check this
        /// string against a list, so any string a file holds is kept.
        /// </summary>
        public string gripScheme = "auto";
        public bool indexGripGrabsLedges = true;
        /// <summary>
        /// Clamp bounds neither grip threshold nor menuHoldSeconds; in this group only
        /// pocketDropHoldSeconds is clamped, to 0.05..2.
        /// </summary>
        public float gripPressThreshold = 0.65f;
        public float gripReleaseThreshold = 0.45f;
        public float menuHoldSeconds = 0.5f;
        public float pocketDropHoldSeconds = 0.25f;

        /// <summary>
        /// Each number here except climbNeutralForward's neighbours' own defaults is clamped to its
        /// own pair: for example climbNeutralForward to 0..0.6 and climbPoseFullOffset to
        /// 0.15..0.9.
        /// </summary>
        public float climbNeutralForward = 0.3f;
        public float climbPoseDeadzone = 0.18f;
        public float climbPoseFullOffset = 0.4f;
        public float climbPoseLateralFullOffset = 0.6f;
        public float climbPoseDepthFullOffset = 0.45f;
        /// <summary>
        /// Bias is bounded to 0..4, intent smoothing to 0..0.6 and lateral smoothing to 0..0.8.
        /// </summary>
        public float climbHandWeightBias = 2f;
        public float climbIntentSmoothing = 0.08f;
        public float climbLateralSmoothing = 0.18f;
        public bool climbAllowLateralIntent = true;
        /// <summary>
        /// Clamp keeps only "either", "gesture" or "joystick" and turns anything else into
        /// "either". It is in the user-facing set, so it is saved to WhiteKnuckleVRSettings.json.
        /// </summary>
        public string climbMode = "either";
        /// <summary>
        /// Joystick deadzone is bounded to 0.05..0.8 and grip ramp boost to 0..2.
        /// </summary>
        public float climbJoystickDeadzone = 0.2f;
        public float climbGripRampBoost = 1f;

        public bool handSwapGestureEnabled = true;
        /// <summary>
        /// Bounded to 0.05..0.5.
        /// </summary>
        public float handSwapDistance = 0.2f;

        /// <summary>
        /// Collision radius is bounded to 0.01..0.2. deathEffectCullRadius has no pair and is kept
        /// as loaded.
        /// </summary>
        public float handCollisionRadius = 0.06f;
        public float deathEffectCullRadius = 1.2f;
        /// <summary>
        /// Each Min/Max const bounds the field of matching name in Clamp. Consts are static, so the
        /// manager's reflection over public instance fields never writes them to a file.
        /// </summary>
        public const float RenderScaleMin = 0.1f;
        public const float RenderScaleMax = 1f;
        public const float SmoothTurnSpeedMin = 10f;
        public const float SmoothTurnSpeedMax = 360f;
        public const float HeadPitchMultiplierMin = 1f;
        public const float HeadPitchMultiplierMax = 10f;
        public const float SnapLookUpAngleMin = 5f;
        public const float SnapLookUpAngleMax = 45f;
        public const float SnapTurnAngleMin = 10f;
        public const float SnapTurnAngleMax = 180f;
        public const float VignetteScaleMin = 0.1f;
        public const float VignetteScaleMax = 100f;
        public const float CameraFadeDistanceMin = 0.01f;
        public const float CameraFadeDistanceMax = 1f;
        public const float CameraFadeSpeedMin = 0.5f;
        public const float CameraFadeSpeedMax = 60f;
        public const float MaxCombinedPlayspaceSpeedMin = 0.1f;
        public const float MaxCombinedPlayspaceSpeedMax = 100f;
        public const float DefaultHandScaleMin = 0.01f;
        public const float DefaultHandScaleMax = 100f;
        public const float VrHandScaleMin = 0.5f;
        public const float VrHandScaleMax = 2f;
        public const float LaserPitchOffsetMin = -90f;
        public const float LaserPitchOffsetMax = 90f;
        public const float HandSurfaceOffsetMin = 0f;
        public const float HandSurfaceOffsetMax = 0.15f;
        public const float ReachMultiplierMin = 1f;
        public const float ReachMultiplierMax = 10f;
        public const float PocketDropHoldSecondsMin = 0.05f;
        public const float PocketDropHoldSecondsMax = 2f;
        /// <summary>
        /// Serves as the lower bound for both reachCastRadiusMax and reachCastRadius.
        /// </summary>
        public const float ReachCastRadiusMin = 0.05f;
        /// <summary>
        /// Upper bound for reachCastRadiusMax only; reachCastRadius is then capped by that clamped
        /// max.
        /// </summary>
        public const float ReachCastRadiusMaxCap = 0.5f;
        public const float ShoulderHalfWidthMin = 0.05f;
        public const float ShoulderHalfWidthMax = 0.4f;
        public const float ShoulderDropMin = 0f;
        public const float ShoulderDropMax = 0.5f;
        public const float ReachConeAngleMin = 0f;
        public const float ReachConeAngleMax = 30f;
        public const float ReachAngleToleranceMin = 0f;
        public const float ReachAngleToleranceMax = 30f;
        public const float ReachFarthestBiasMin = 0f;
        public const float ReachFarthestBiasMax = 1f;
        public const float ClimbNeutralForwardMin = 0f;
        public const float ClimbNeutralForwardMax = 0.6f;
        public const float ClimbPoseDeadzoneMin = 0f;
        public const float ClimbPoseDeadzoneMax = 0.3f;
        public const float ClimbPoseFullOffsetMin = 0.15f;
        public const float ClimbPoseFullOffsetMax = 0.9f;
        public const float ClimbPoseLateralFullOffsetMin = 0.15f;
        public const float ClimbPoseLateralFullOffsetMax = 1.2f;
        public const float ClimbPoseDepthFullOffsetMin = 0.1f;
        public const float ClimbPoseDepthFullOffsetMax = 1.2f;
        public const float ClimbHandWeightBiasMin = 0f;
        public const float ClimbHandWeightBiasMax = 4f;
        public const float ClimbIntentSmoothingMin = 0f;
        public const float ClimbIntentSmoothingMax = 0.6f;
        public const float ClimbLateralSmoothingMin = 0f;
        public const float ClimbLateralSmoothingMax = 0.8f;
        public const float ClimbGripRampBoostMin = 0f;
        public const float ClimbGripRampBoostMax = 2f;
        public const float ClimbJoystickDeadzoneMin = 0.05f;
        public const float ClimbJoystickDeadzoneMax = 0.8f;
        public const float HandSwapDistanceMin = 0.05f;
        public const float HandSwapDistanceMax = 0.5f;
        public const float HandCollisionRadiusMin = 0.01f;
        public const float HandCollisionRadiusMax = 0.2f;
        /// <summary>
        /// The pairs from here down to the gesture window bound fields declared further down the
        /// class; where a field is declared has no effect on Clamp.
        /// </summary>
        public const float PhysicalCrouchDepthMin = 0.05f;
        public const float PhysicalCrouchDepthMax = 0.6f;
        public const float CrouchEngageSustainSecondsMin = 0f;
        public const float CrouchEngageSustainSecondsMax = 0.6f;
        public const float StandingHeightRecoverySpeedMin = 0f;
        public const float StandingHeightRecoverySpeedMax = 0.5f;
        /// <summary>
        /// The lower bound is negative, so the pullback may go down to -0.5.
        /// </summary>
        public const float TerminalCameraPullbackMin = -0.5f;
        public const float TerminalCameraPullbackMax = 1f;
        public const float TerminalCameraBlendSpeedMin = 0.5f;
        public const float TerminalCameraBlendSpeedMax = 20f;
        public const float GestureJumpVelocityThresholdMin = 0.5f;
        public const float GestureJumpVelocityThresholdMax = 5f;
        public const float GestureJumpCooldownMin = 0.1f;
        public const float GestureJumpCooldownMax = 1.5f;
        public const float GestureSprintVelocityThresholdMin = 0.3f;
        public const float GestureSprintVelocityThresholdMax = 4f;
        public const float GestureSprintEngageSecondsMin = 0.05f;
        public const float GestureSprintEngageSecondsMax = 1.5f;
        public const float GestureSprintDecaySecondsMin = 0.05f;
        public const float GestureSprintDecaySecondsMax = 2f;
        public const float GestureVelocityWindowMin = 0.03f;
        public const float GestureVelocityWindowMax = 0.3f;

        /// <summary>
        /// These three have no bounds.
        /// </summary>
        public bool suppressForeignImageEffects = true;
        public bool hideMassOnDeath = true;
        /// <summary>
        /// With no initialiser this defaults to false, as does throwAppliesReleaseVelocity.
        /// </summary>
        public bool verboseLogging;

        public bool physicalCrouchEnabled = true;
        /// <summary>
        /// Depth is bounded to 0.05..0.6, engage sustain to 0..0.6 and recovery speed to 0..0.5.
        /// crouchCameraBlendSeconds has no pair and is kept as loaded.
        /// </summary>
        public float physicalCrouchDepth = 0.25f;
        public float crouchCameraBlendSeconds = 0.25f;
        public float crouchEngageSustainSeconds = 0.2f;
        public float standingHeightRecoverySpeed = 0.05f;
        /// <summary>
        /// Pullback is bounded to -0.5..1 and blend speed to 0.5..20.
        /// </summary>
        public float terminalCameraPullback = 0.2f;
        public float terminalCameraBlendSpeed = 4f;

        public bool gestureJumpEnabled = true;
        /// <summary>
        /// Jump threshold is bounded to 0.5..5 and cooldown to 0.1..1.5.
        /// </summary>
        public float gestureJumpVelocityThreshold = 1.8f;
        public float gestureJumpCooldown = 0.4f;
        public bool gestureSprintEnabled = true;
        /// <summary>
        /// Sprint threshold is bounded to 0.3..4, engage to 0.05..1.5, decay to 0.05..2 and the
        /// shared velocity window to 0.03..0.3.
        /// </summary>
        public float gestureSprintVelocityThreshold = 1.2f;
        public float gestureSprintEngageSeconds = 0.35f;
        public float gestureSprintDecaySeconds = 0.6f;
        public float gestureVelocityWindow = 0.1f;

        /// <summary>
        /// Bounded to 0.2..2.5.
        /// </summary>
        public float heldItemScale = 1f;
        /// <summary>
        /// Each bag value has its own pair; for example shell radius is bounded to 0.08..1.2 and
        /// distance to 0.2..1.2.
        /// </summary>
        public float bagShellRadius = 0.65f;
        public float bagDistance = 0.45f;
        /// <summary>
        /// The default is negative and the range is -0.8..0.4, so offsets below and above zero are
        /// both allowed.
        /// </summary>
        public float bagVerticalOffset = -0.2f;
        public float bagReachTolerance = 0.1f;
        public float bagPlaneDepth = 0.25f;
        public float bagGrabRadius = 0.18f;
        public float bagPlacementMarkerRadius = 0.05f;

        /// <summary>
        /// Bounded to 0.3..3.
        /// </summary>
        public float propHoldDistance = 2f;

        public bool menuFollowYaw = true;
        public bool bagFollowYaw = true;
        /// <summary>
        /// Deadzone is bounded to 5..90 degrees and follow speed to 1..20. The two yaw-follow
        /// booleans are not bounded.
        /// </summary>
        public float menuFollowYawDeadzoneDegrees = 30f;
        public float menuFollowSpeed = 6f;
        /// <summary>
        /// Wavelength is bounded to 0.5..100 and seconds per cycle to 0.25..60.
        /// </summary>
        public float handholdShimmerWavelengthMetres = 8f;
        public float handholdShimmerSecondsPerCycle = 3f;

        public bool throwGestureEnabled = true;
        public bool throwAppliesReleaseVelocity;
        /// <summary>
        /// Speed threshold is bounded to 0.5..8, sample window to 0.02..0.3 and gain to 0.1..3.
        /// </summary>
        public float throwReleaseSpeedThreshold = 2.5f;
        public float throwSampleWindow = 0.08f;
        public float throwVelocityGain = 1f;

        /// <summary>
        /// Bounded to 0.01..1, so it can never reach zero. It is in the user-facing set and is
        /// saved to WhiteKnuckleVRSettings.json.
        /// </summary>
        public float bagTimeDilation = 0.3f;
        /// <summary>
        /// Bounded to 0.05..1.
        /// </summary>
        public float dynoBoostDuration = 0.25f;

        public bool dynoEnabled = true;
        /// <summary>
        /// Speed threshold is bounded to 0.5..8, travel threshold to 0.1..1.2 and force gain to
        /// 0.1..3.
        /// </summary>
        public float dynoSpeedThreshold = 3.5f;
        public float dynoTravelThreshold = 0.45f;
        public float dynoForceGain = 1f;
        public float dynoLateralMinAngle = 10f;
        /// <summary>
        /// Not bounded by DynoLateralAngleMax. Clamp keeps it at least one degree above
        /// dynoLateralMinAngle and at most 90.
        /// </summary>
        public float dynoLateralMaxAngle = 25f;
        public float dynoStickCancelDeadzone = 0.2f;
        public float dynoSampleWindow = 0.06f;
        /// <summary>
        /// Arm window is bounded to 0.1..1, arm travel window to 0.05..1, release hold to 0.03..0.4
        /// and cooldown to 0.05..1.
        /// </summary>
        public float dynoArmWindow = 0.5f;
        public float dynoArmTravelWindow = 0.25f;
        public float dynoReleaseHold = 0.25f;
        public float dynoCooldown = 0.3f;
        /// <summary>
        /// This pair bounds only dynoLateralMinAngle.
        /// </summary>
        public const float DynoLateralAngleMin = 0f;
        public const float DynoLateralAngleMax = 89f;
        public const float DynoStickCancelDeadzoneMin = 0.05f;
        public const float DynoStickCancelDeadzoneMax = 0.9f;
        public const float DynoForceGainMin = 0.1f;
        public const float DynoForceGainMax = 3f;
        public const float DynoSampleWindowMin = 0.03f;
        public const float DynoSampleWindowMax = 0.3f;
        public const float DynoCooldownMin = 0.05f;
        public const float DynoCooldownMax = 1f;
        public const float DynoBoostDurationMin = 0.05f;
        public const float DynoBoostDurationMax = 1f;
        public const float BagTimeDilationMin = 0.01f;
        public const float BagTimeDilationMax = 1f;
        public const float HeldItemScaleMin = 0.2f;
        public const float HeldItemScaleMax = 2.5f;
        public const float HandholdShimmerWavelengthMetresMin = 0.5f;
        public const float HandholdShimmerWavelengthMetresMax = 100f;
        public const float HandholdShimmerSecondsPerCycleMin = 0.25f;
        public const float HandholdShimmerSecondsPerCycleMax = 60f;
        public const float BagShellRadiusMin = 0.08f;
        public const float BagShellRadiusMax = 1.2f;
        public const float BagDistanceMin = 0.2f;
        public const float BagDistanceMax = 1.2f;
        public const float BagVerticalOffsetMin = -0.8f;
        public const float BagVerticalOffsetMax = 0.4f;
        public const float BagReachToleranceMin = 0.05f;
        public const float BagReachToleranceMax = 1f;
        public const float BagPlaneDepthMin = 0.05f;
        public const float BagPlaneDepthMax = 0.6f;
        public const float BagGrabRadiusMin = 0.03f;
        public const float BagGrabRadiusMax = 0.6f;
        public const float BagPlacementMarkerRadiusMin = 0.01f;
        public const float BagPlacementMarkerRadiusMax = 0.25f;
        public const float MenuFollowYawDeadzoneMin = 5f;
        public const float MenuFollowYawDeadzoneMax = 90f;
        public const float MenuFollowSpeedMin = 1f;
        public const float MenuFollowSpeedMax = 20f;
        public const float PropHoldDistanceMin = 0.3f;
        public const float PropHoldDistanceMax = 3f;
        public const float ThrowReleaseSpeedThresholdMin = 0.5f;
        public const float ThrowReleaseSpeedThresholdMax = 8f;
        public const float ThrowSampleWindowMin = 0.02f;
        public const float ThrowSampleWindowMax = 0.3f;
        public const float ThrowVelocityGainMin = 0.1f;
        public const float ThrowVelocityGainMax = 3f;
        public const float DynoSpeedThresholdMin = 0.5f;
        public const float DynoSpeedThresholdMax = 8f;
        public const float DynoTravelThresholdMin = 0.1f;
        public const float DynoTravelThresholdMax = 1.2f;
        public const float DynoArmWindowMin = 0.1f;
        public const float DynoArmWindowMax = 1f;
        public const float DynoArmTravelWindowMin = 0.05f;
        public const float DynoArmTravelWindowMax = 1f;
        public const float DynoReleaseHoldMin = 0.03f;
        public const float DynoReleaseHoldMax = 0.4f;

        /// <summary>
        /// Rewrites fields in place and returns nothing. Running it twice gives the same result,
        /// because each later bound depends only on fields already clamped earlier in the method.
        /// </summary>
        public void Clamp()
        {
            renderScale = Mathf.Clamp(renderScale, RenderScaleMin, RenderScaleMax);
            smoothTurnSpeed = Mathf.Clamp(smoothTurnSpeed, SmoothTurnSpeedMin, SmoothTurnSpeedMax);
            snapTurnAngle = Mathf.Clamp(snapTurnAngle, SnapTurnAngleMin, SnapTurnAngleMax);
            // Uses the turn-speed constants, so look-up speed shares the 10..360 range.
            smoothLookUpSpeed = Mathf.Clamp(smoothLookUpSpeed, SmoothTurnSpeedMin, SmoothTurnSpeedMax);
            snapLookUpAngle = Mathf.Clamp(snapLookUpAngle, SnapLookUpAngleMin, SnapLookUpAngleMax);
            headPitchMultiplier = Mathf.Clamp(headPitchMultiplier, HeadPitchMultiplierMin, HeadPitchMultiplierMax);
            vignetteScale = Mathf.Clamp(vignetteScale, VignetteScaleMin, VignetteScaleMax);
            cameraFadeDistance = Mathf.Clamp(cameraFadeDistance, CameraFadeDistanceMin, CameraFadeDistanceMax);
            cameraFadeSpeed = Mathf.Clamp(cameraFadeSpeed, CameraFadeSpeedMin, CameraFadeSpeedMax);
            maxCombinedPlayspaceSpeed = Mathf.Clamp(maxCombinedPlayspaceSpeed, MaxCombinedPlayspaceSpeedMin, MaxCombinedPlayspaceSpeedMax);
            vrHandScale = Mathf.Clamp(vrHandScale, VrHandScaleMin, VrHandScaleMax);
            defaultHandScale = Mathf.Clamp(defaultHandScale, DefaultHandScaleMin, DefaultHandScaleMax);
            laserPitchOffsetDegrees = Mathf.Clamp(laserPitchOffsetDegrees, LaserPitchOffsetMin, LaserPitchOffsetMax);
            handSurfaceOffset = Mathf.Clamp(handSurfaceOffset, HandSurfaceOffsetMin, HandSurfaceOffsetMax);
            reachMultiplier = Mathf.Clamp(reachMultiplier, ReachMultiplierMin, ReachMultiplierMax);
            // Must run before the next line, because reachCastRadius uses the clamped max as its
            // upper bound.
            reachCastRadiusMax = Mathf.Clamp(reachCastRadiusMax, ReachCastRadiusMin, ReachCastRadiusMaxCap);
            // Example: with max 0.2 and radius 0.3 the radius becomes 0.2. With max 0.8 the max
            // first drops to 0.5 and the radius is then capped there.
            reachCastRadius = Mathf.Clamp(reachCastRadius, ReachCastRadiusMin, reachCastRadiusMax);
            shoulderHalfWidth = Mathf.Clamp(shoulderHalfWidth, ShoulderHalfWidthMin, ShoulderHalfWidthMax);
            shoulderDrop = Mathf.Clamp(shoulderDrop, ShoulderDropMin, ShoulderDropMax);
            reachConeAngle = Mathf.Clamp(reachConeAngle, ReachConeAngleMin, ReachConeAngleMax);
            reachAngleTolerance = Mathf.Clamp(reachAngleTolerance, ReachAngleToleranceMin, ReachAngleToleranceMax);
            reachFarthestBias = Mathf.Clamp(reachFarthestBias, ReachFarthestBiasMin, ReachFarthestBiasMax);
            pocketDropHoldSeconds = Mathf.Clamp(pocketDropHoldSeconds, PocketDropHoldSecondsMin, PocketDropHoldSecondsMax);
            propHoldDistance = Mathf.Clamp(propHoldDistance, PropHoldDistanceMin, PropHoldDistanceMax);
            menuFollowYawDeadzoneDegrees = Mathf.Clamp(menuFollowYawDeadzoneDegrees, MenuFollowYawDeadzoneMin, MenuFollowYawDeadzoneMax);
            menuFollowSpeed = Mathf.Clamp(menuFollowSpeed, MenuFollowSpeedMin, MenuFollowSpeedMax);
            climbNeutralForward = Mathf.Clamp(climbNeutralForward, ClimbNeutralForwardMin, ClimbNeutralForwardMax);
            climbPoseDeadzone = Mathf.Clamp(climbPoseDeadzone, ClimbPoseDeadzoneMin, ClimbPoseDeadzoneMax);
            climbPoseFullOffset = Mathf.Clamp(climbPoseFullOffset, ClimbPoseFullOffsetMin, ClimbPoseFullOffsetMax);
            climbPoseLateralFullOffset = Mathf.Clamp(climbPoseLateralFullOffset, ClimbPoseLateralFullOffsetMin, ClimbPoseLateralFullOffsetMax);
            climbPoseDepthFullOffset = Mathf.Clamp(climbPoseDepthFullOffset, ClimbPoseDepthFullOffsetMin, ClimbPoseDepthFullOffsetMax);
            climbHandWeightBias = Mathf.Clamp(climbHandWeightBias, ClimbHandWeightBiasMin, ClimbHandWeightBiasMax);
            climbIntentSmoothing = Mathf.Clamp(climbIntentSmoothing, ClimbIntentSmoothingMin, ClimbIntentSmoothingMax);
            climbLateralSmoothing = Mathf.Clamp(climbLateralSmoothing, ClimbLateralSmoothingMin, ClimbLateralSmoothingMax);
            climbGripRampBoost = Mathf.Clamp(climbGripRampBoost, ClimbGripRampBoostMin, ClimbGripRampBoostMax);
            climbJoystickDeadzone = Mathf.Clamp(climbJoystickDeadzone, ClimbJoystickDeadzoneMin, ClimbJoystickDeadzoneMax);
            handSwapDistance = Mathf.Clamp(handSwapDistance, HandSwapDistanceMin, HandSwapDistanceMax);
            handCollisionRadius = Mathf.Clamp(handCollisionRadius, HandCollisionRadiusMin, HandCollisionRadiusMax);
            physicalCrouchDepth = Mathf.Clamp(physicalCrouchDepth, PhysicalCrouchDepthMin, PhysicalCrouchDepthMax);
            crouchEngageSustainSeconds = Mathf.Clamp(crouchEngageSustainSeconds, CrouchEngageSustainSecondsMin, CrouchEngageSustainSecondsMax);
            standingHeightRecoverySpeed = Mathf.Clamp(standingHeightRecoverySpeed, StandingHeightRecoverySpeedMin, StandingHeightRecoverySpeedMax);
            terminalCameraPullback = Mathf.Clamp(terminalCameraPullback, TerminalCameraPullbackMin, TerminalCameraPullbackMax);
            terminalCameraBlendSpeed = Mathf.Clamp(terminalCameraBlendSpeed, TerminalCameraBlendSpeedMin, TerminalCameraBlendSpeedMax);
            gestureJumpVelocityThreshold = Mathf.Clamp(gestureJumpVelocityThreshold, GestureJumpVelocityThresholdMin, GestureJumpVelocityThresholdMax);
            gestureJumpCooldown = Mathf.Clamp(gestureJumpCooldown, GestureJumpCooldownMin, GestureJumpCooldownMax);
            gestureSprintVelocityThreshold = Mathf.Clamp(gestureSprintVelocityThreshold, GestureSprintVelocityThresholdMin, GestureSprintVelocityThresholdMax);
            gestureSprintEngageSeconds = Mathf.Clamp(gestureSprintEngageSeconds, GestureSprintEngageSecondsMin, GestureSprintEngageSecondsMax);
            gestureSprintDecaySeconds = Mathf.Clamp(gestureSprintDecaySeconds, GestureSprintDecaySecondsMin, GestureSprintDecaySecondsMax);
            gestureVelocityWindow = Mathf.Clamp(gestureVelocityWindow, GestureVelocityWindowMin, GestureVelocityWindowMax);
            heldItemScale = Mathf.Clamp(heldItemScale, HeldItemScaleMin, HeldItemScaleMax);
            handholdShimmerWavelengthMetres = Mathf.Clamp(handholdShimmerWavelengthMetres, HandholdShimmerWavelengthMetresMin, HandholdShimmerWavelengthMetresMax);
            handholdShimmerSecondsPerCycle = Mathf.Clamp(handholdShimmerSecondsPerCycle, HandholdShimmerSecondsPerCycleMin, HandholdShimmerSecondsPerCycleMax);
            bagTimeDilation = Mathf.Clamp(bagTimeDilation, BagTimeDilationMin, BagTimeDilationMax);
            bagShellRadius = Mathf.Clamp(bagShellRadius, BagShellRadiusMin, BagShellRadiusMax);
            bagDistance = Mathf.Clamp(bagDistance, BagDistanceMin, BagDistanceMax);
            bagVerticalOffset = Mathf.Clamp(bagVerticalOffset, BagVerticalOffsetMin, BagVerticalOffsetMax);
            bagReachTolerance = Mathf.Clamp(bagReachTolerance, BagReachToleranceMin, BagReachToleranceMax);
            bagPlaneDepth = Mathf.Clamp(bagPlaneDepth, BagPlaneDepthMin, BagPlaneDepthMax);
            bagGrabRadius = Mathf.Clamp(bagGrabRadius, BagGrabRadiusMin, BagGrabRadiusMax);
            bagPlacementMarkerRadius = Mathf.Clamp(bagPlacementMarkerRadius, BagPlacementMarkerRadiusMin, BagPlacementMarkerRadiusMax);
            throwReleaseSpeedThreshold = Mathf.Clamp(throwReleaseSpeedThreshold, ThrowReleaseSpeedThresholdMin, ThrowReleaseSpeedThresholdMax);
            throwSampleWindow = Mathf.Clamp(throwSampleWindow, ThrowSampleWindowMin, ThrowSampleWindowMax);
            throwVelocityGain = Mathf.Clamp(throwVelocityGain, ThrowVelocityGainMin, ThrowVelocityGainMax);
            dynoSpeedThreshold = Mathf.Clamp(dynoSpeedThreshold, DynoSpeedThresholdMin, DynoSpeedThresholdMax);
            dynoTravelThreshold = Mathf.Clamp(dynoTravelThreshold, DynoTravelThresholdMin, DynoTravelThresholdMax);
            dynoForceGain = Mathf.Clamp(dynoForceGain, DynoForceGainMin, DynoForceGainMax);
            // The min is clamped first to 0..89, so min + 1 on the next line never exceeds 90 and
            // the range stays valid.
            dynoLateralMinAngle = Mathf.Clamp(dynoLateralMinAngle, DynoLateralAngleMin, DynoLateralAngleMax);
            // Example: min 40 and max 25 give a max of 41. Min 89 forces the max to 90.
            dynoLateralMaxAngle = Mathf.Clamp(dynoLateralMaxAngle, dynoLateralMinAngle + 1f, 90f);
            dynoStickCancelDeadzone = Mathf.Clamp(dynoStickCancelDeadzone, DynoStickCancelDeadzoneMin, DynoStickCancelDeadzoneMax);
            dynoSampleWindow = Mathf.Clamp(dynoSampleWindow, DynoSampleWindowMin, DynoSampleWindowMax);
            dynoArmWindow = Mathf.Clamp(dynoArmWindow, DynoArmWindowMin, DynoArmWindowMax);
            dynoArmTravelWindow = Mathf.Clamp(dynoArmTravelWindow, DynoArmTravelWindowMin, DynoArmTravelWindowMax);
            dynoReleaseHold = Mathf.Clamp(dynoReleaseHold, DynoReleaseHoldMin, DynoReleaseHoldMax);
            dynoCooldown = Mathf.Clamp(dynoCooldown, DynoCooldownMin, DynoCooldownMax);
            dynoBoostDuration = Mathf.Clamp(dynoBoostDuration, DynoBoostDurationMin, DynoBoostDurationMax);

            // The string options are checked after the numbers. The comparisons are exact and
            // case-sensitive, and a null fails every test and is reset.
            if (turnStyle != "smooth" && turnStyle != "snap" && turnStyle != "disabled")
            {
                turnStyle = "smooth";
            }

            // Accepts four values, falling back to "disabled".
            if (lookUpStyle != "smooth" && lookUpStyle != "snap" && lookUpStyle != "multiplier" && lookUpStyle != "disabled")
            {
                lookUpStyle = "disabled";
            }

            // Falls back to "hmd_relative".
            if (movementRelative != "hmd_relative" && movementRelative != "left_hand_relative" && movementRelative != "right_hand_relative")
            {
                movementRelative = "hmd_relative";
            }

            // Older settings files may still carry the retired "contextual"
            // value; map it to the current default.
            if (climbMode == "contextual")
            {
                climbMode = "either";
            }

            // Any other value, including an empty string, becomes "either".
            if (climbMode != "either" && climbMode != "gesture" && climbMode != "joystick")
            {
                climbMode = "either";
            }
        }
    }
}
