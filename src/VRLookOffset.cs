namespace WhiteKnuckleVRMod;

using UnityEngine;

/// <summary>
/// Extra upward pitch layered onto every VR eye and aim pose, driven by the chosen
/// right-stick look-up style. - smooth and snap accumulate an offset the stick raises;
/// multiplier derives an offset from the real head pose every frame, so it needs no
/// accumulator - the head carries it. - none clears everything.
/// </summary>
internal static class VRLookOffset
{
    /// <summary>Lower edge of the deflection that counts as a flick when arming snap steps.</summary>
    private const float SnapDeadzone = 0.5f;

    /// <summary>Deflection snap-back reads, past which the offset wipes back to level.</summary>
    private const float SnapBackDeflection = 0.8f;

    /// <summary>Lower edge of the smooth-glide raise.</summary>
    private const float SmoothDeadzone = 0.15f;

    /// <summary>Hard ceiling regardless of style - straight up.</summary>
    private const float MaxOffsetDegrees = 90f;

    /// <summary>Where Multiplier reaches full strength - at and past this much honest
    /// pitch the configured multiplier applies in full.</summary>
    private const float MultiplierFullEffectDegrees = 45f;

    /// <summary>
    /// Snap fires only when this is true; the stick returning under the deadzone sets it back to
    /// true.
    /// </summary>
    private static bool snapReady = true;

    public static float AccumulatedDegrees { get; private set; }

    public static void Reset()
    {
        AccumulatedDegrees = 0f;
        snapReady = true;
    }

    /// <summary>Upward rotation by the current look-up offset about the head's level
    /// right axis.</summary>
    public static Quaternion PitchRotationFor(Quaternion headRotation)
    {
        Vector3 forward = headRotation * Vector3.forward;
        // Head pitch in degrees, positive when looking up; clamped so Asin never sees a value past
        // ±1 from rounding.
        float headPitchUp = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
        float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        // The rotation axis is the yaw-only right vector, so head roll does not tilt the offset.
        Vector3 flatRight = Quaternion.AngleAxis(yaw, Vector3.up) * Vector3.right;
        // Negative angle because a positive rotation about right pitches the view down in Unity.
        return Quaternion.AngleAxis(-OffsetDegreesFor(headPitchUp), flatRight);
    }

    private static float OffsetDegreesFor(float headPitchUp)
    {
        VRSettings settings = VRRenderingPipeline.Settings;
        float offset;
        switch (settings.lookUpStyle)
        {
            case "smooth":
                offset = AccumulatedDegrees;
                break;
            case "snap":
                offset = AccumulatedDegrees;
                break;
            case "multiplier":
                offset = MultiplierOffset(headPitchUp, settings.headPitchMultiplier);
                break;
            default:
                offset = 0f;
                break;
        }
        return Mathf.Clamp(offset, 0f, MaxOffsetDegrees);
    }

    /// <summary>More honest pitch adds more - the exponent on the configured multiplier
    /// eases in over the first 45 degrees of honest pitch.</summary>
    private static float MultiplierOffset(float headPitchUp, float multiplier)
    {
        // Looking level or down gives no offset.
        if (headPitchUp <= 0f)
        {
            return 0f;
        }
        float ease = Mathf.Clamp01(headPitchUp / MultiplierFullEffectDegrees);
        // For example, at 45° pitch with multiplier 2 the ease is 1, giving 45 × (2 − 1) = 45°
        // extra. At 22.5° the ease is 0.5, giving 22.5 × (√2 − 1) ≈ 9.3°.
        return headPitchUp * (Mathf.Pow(multiplier, ease) - 1f);
    }

    /// <summary>Smooth glides while the stick is deflected, without wiping held pitch. Snap
    /// steps and holds, so one flick is one step of the configured size; the flick
    /// has to come back through the deadzone before the next step arms. Both styles
    /// wipe on a hard downward flick when snap-back is enabled.</summary>
    public static void Advance(float stickY, float deltaTime)
    {
        VRSettings settings = VRRenderingPipeline.Settings;
        if (settings.lookUpStyle != "smooth" && settings.lookUpStyle != "snap")
        {
            AccumulatedDegrees = 0f;
            snapReady = true;
            return;
        }
        if (settings.lookUpSnapBack && stickY <= -SnapBackDeflection)
        {
            AccumulatedDegrees = 0f;
            // Cleared so that releasing from a snap-back cannot fire a snap step on the way back
            // up.
            snapReady = false;
            return;
        }

        if (settings.lookUpStyle == "snap")
        {
            if (Mathf.Abs(stickY) < SnapDeadzone)
            {
                snapReady = true;
                return;
            }
            if (!snapReady)
            {
                return;
            }
            AccumulatedDegrees = Mathf.Clamp(
                AccumulatedDegrees + Mathf.Sign(stickY) * settings.snapLookUpAngle,
                0f, MaxOffsetDegrees);
            snapReady = false;
            return;
        }

        if (Mathf.Abs(stickY) < SmoothDeadzone)
        {
            return;
        }
        AccumulatedDegrees = Mathf.Clamp(
            AccumulatedDegrees + stickY * settings.smoothLookUpSpeed * deltaTime,
            0f, MaxOffsetDegrees);
    }
}
