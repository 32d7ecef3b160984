using UnityEngine;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// Detects a vigorous downward pump on a hanging hand and converts it into a climb boost.
    /// When an armed hand releases its grab, the game's button is held down for a short time so
    /// the boost can fire in the direction of the pump before the hand lets go.
    /// </summary>
    internal static class VRDyno
    {
        /// <summary>
        /// Blend factor between the hand's chord speed over the travel window and the speed
        /// recorded when arming, used when launching:
        /// <code>launchSpeed = Lerp(chordSpeed, armSpeed, k)</code>
        /// with <c>k = 0.5f</c>.
        /// </summary>
        private const float DynoPeakSpeedBlend = 0.50f;

        // Whether each hand is currently hanging from a hold.
        private static readonly bool[] hanging = new bool[2];

        // Whether the game's grab release is currently being held back for each hand.
        private static readonly bool[] releaseHeld = new bool[2];

        // Whether the next filtered button event for each hand is forced to a release.
        private static readonly bool[] forceRelease = new bool[2];

        // Time at which the release hold began, used to enforce dynoReleaseHold.
        private static readonly float[] releaseHoldStart = new float[2];

        // Peak speed this hand reached while hanging, in m/s.
        private static readonly float[] peakSpeed = new float[2];
        // Velocity vector at the peak speed moment, in world space.
        private static readonly Vector3[] peakVelocity = new Vector3[2];

        // Time at which the dyno was last armed.
        private static float armTime = -100f;
        // The velocity recorded when arming, used as the launch velocity.
        private static Vector3 armVelocity = Vector3.zero;
        // Which handId armed the dyno, or -1 when no hand did.
        private static int armHandId = -1;
        // Time of the last fired dyno, used for the cooldown.
        private static float lastFireTime = -100f;

        /// <summary>
        /// Tracks a hand while it hangs from a hold: records its peak speed and arms the dyno
        /// when the hand moves fast enough downward and has travelled far enough downward.
        /// </summary>
        public static void TrackHand(int handId, bool isHanging, VRSettings settings)
        {
            // The hanging flag is stored before anything else so that a hand which has just let go
            // stops counting toward the all-hands check in ShouldFire on this same call.
            hanging[handId] = isHanging;
            if (!isHanging)
            {
                // Leaving the hold drops any release hold and resets the peak, so the next grab
                // measures from zero and cannot inherit an earlier burst.
                releaseHeld[handId] = false;
                peakSpeed[handId] = 0f;
                peakVelocity[handId] = Vector3.zero;
                return;
            }

            var hand = VRHandInput.ForHandId(handId);

            Vector3 velocity = hand.GetPhysicalVelocity(settings.dynoSampleWindow);
            float speed = velocity.magnitude;
            if (speed > peakSpeed[handId])
            {
                peakSpeed[handId] = speed;
                peakVelocity[handId] = velocity;
            }

            // The sample must be both fast enough and moving downward. An upward or sideways flick
            // never arms, however fast it is.
            if (speed < settings.dynoSpeedThreshold)
                return;
            if (velocity.y >= 0)
                return;

            // The hand must also have travelled far enough downward over the arm window.
            Vector3 travel;
            float travelDuration;
            // When travel cannot be measured, even a fast sample does not arm.
            if (!hand.GetPhysicalTravel(settings.dynoArmTravelWindow, out travel, out travelDuration))
                return;
            float travelMagnitude = travel.magnitude;
            if (travelMagnitude < settings.dynoTravelThreshold)
                return;
            if (travel.y >= 0)
                return;

            var now = Time.time;
            // armTime is refreshed by every qualifying sample, so a continuing pump keeps the arm
            // alive. With a 0.3 s window, samples at 0.0, 0.2 and 0.4 s stay armed throughout,
            // while a gap longer than 0.3 s starts a fresh arm.
            var armNow = now - armTime > settings.dynoArmWindow;
            armTime = now;
            // While already armed, only a faster sample replaces the recorded velocity.
            if (!armNow && speed <= armVelocity.magnitude)
                return;

            armVelocity = velocity;
            armHandId = handId;
            if (armNow)
            {
                // This logs only on a fresh arm, not on each refresh of an existing one.
                VRLog.Verbose($"[VRDyno] armed hand={handId} speed={speed:0.00} down={-velocity.y:0.00} downRatio={-velocity.y / speed:0.00}");
            }
        }

        /// <summary>
        /// Filters the real grab-button state for a climbing hand. When an armed hand releases,
        /// the game's button is held down for up to dynoReleaseHold so the boost can fire first;
        /// after a fire the release is forced through.
        /// </summary>
        public static void FilterGrabButton(int handId, InputManager.ButtonInput button)
        {
            if (button == null || !VRRenderingPipeline.vrInitialized)
                return;

            var settings = VRRenderingPipeline.Settings;

            // Consume sets forceRelease. It is honoured exactly once and bypasses the hold logic,
            // so a hand that has just fired lets go instead of being held again.
            if (forceRelease[handId])
            {
                forceRelease[handId] = false;
                button.Up = true;
                return;
            }

            if (releaseHeld[handId])
            {
                // Keep the button down while the hand still hangs and the hold time has not run out.
                bool hold = hanging[handId] &&
                    Time.time - releaseHoldStart[handId] <= settings.dynoReleaseHold;
                // Once the hold time runs out or the hand stops hanging, the real release passes
                // through and the hold ends. The log fires only when the hold timed out while the
                // hand still hangs.
                if (hold)
                {
                    button.Up = false;
                    return;
                }

                releaseHeld[handId] = false;
                button.Up = true;
                if (hanging[handId])
                {
                    VRLog.Verbose($"[VRDyno] release not confirmed hand={handId}, letting go");
                }
                return;
            }

            // Only a release on a hanging hand can be held. Presses, and buttons of free hands,
            // are left untouched.
            if (!button.Up || !hanging[handId])
                return;
            if (!settings.dynoEnabled)
                return;

            var now = Time.time;

            // TryArmFromTravel runs only when the arm is stale, because && short-circuits. It
            // gives a slow but long downward pull one last chance at release time.
            if (now - armTime > settings.dynoArmWindow && !TryArmFromTravel(handId, settings))
            {
                LogUnarmedRelease(handId, settings);
                return;
            }

            // During the cooldown the release passes through unheld.
            if (now - lastFireTime < settings.dynoCooldown)
                return;

            // Reporting the button as still down keeps the hand on the hold. It also marks this
            // hand as claimed for ShouldFire.
            releaseHeld[handId] = true;
            releaseHoldStart[handId] = now;
            button.Up = false;
        }

        /// <summary>
        /// Arms the dyno at release time from the hand's downward travel over the arm window,
        /// using the chord velocity of that travel.
        /// </summary>
        private static bool TryArmFromTravel(int handId, VRSettings settings)
        {
            Vector3 travel;
            float travelDuration;
            if (!VRHandInput.ForHandId(handId).GetPhysicalTravel(
                settings.dynoArmTravelWindow, out travel, out travelDuration))
                return false;

            float travelMagnitude = travel.magnitude;
            if (travelMagnitude < settings.dynoTravelThreshold)
                return false;
            if (travel.y >= 0)
                return false;

            armTime = Time.time;
            // This is the chord velocity. For example, a travel of 0.3 m down over 0.15 s gives 2
            // m/s.
            armVelocity = travel / travelDuration;
            armHandId = handId;
            VRLog.Verbose($"[VRDyno] armed by travel hand={handId} travel={travelMagnitude:0.00}m over {travelDuration:0.00}s " +
                $"chordSpeed={armVelocity.magnitude:0.00} down={-travel.y:0.00}");
            return true;
        }

        private static void LogUnarmedRelease(int handId, VRSettings settings)
        {
            Vector3 burst = peakVelocity[handId];
            // The ratio is guarded against dividing by a zero peak, which is the case after a
            // reset.
            float peakDownRatio = peakSpeed[handId] > 0.0001f ? -burst.y / peakSpeed[handId] : 0f;
            Vector3 travel;
            float travelDuration;
            VRHandInput.ForHandId(handId).GetPhysicalTravel(
                settings.dynoArmTravelWindow, out travel, out travelDuration);
            VRLog.Verbose($"[VRDyno] no arm on release hand={handId} peakSpeed={peakSpeed[handId]:0.00} (need {settings.dynoSpeedThreshold:0.00}) " +
                $"peakDown={-burst.y:0.00} peakDownRatio={peakDownRatio:0.00} " +
                $"travel={travel.magnitude:0.00}m (need {settings.dynoTravelThreshold:0.00}) travelDown={-travel.y:0.00}");
        }

        /// <summary>
        /// Launch velocity: along the arming hand's travel direction, with a speed blended from
        /// the travel's chord speed and the armed speed. Falls back to the armed velocity when
        /// no travel is available.
        /// </summary>
        private static Vector3 ResolveLaunchVelocity(VRSettings settings)
        {
            // After Consume clears armHandId, this falls back to the stored armed velocity.
            if (armHandId < 0)
                return armVelocity;

            Vector3 travel;
            float travelDuration;
            if (!VRHandInput.ForHandId(armHandId).GetPhysicalTravel(
                settings.dynoArmTravelWindow, out travel, out travelDuration))
                return armVelocity;

            float travelMagnitude = travel.magnitude;
            // A near-zero travel would produce a non-finite direction when divided below, so the
            // armed velocity is used instead.
            if (travelMagnitude < 0.0001f)
                return armVelocity;

            float chordSpeed = travelMagnitude / travelDuration;
            float baseline = armVelocity.magnitude;
            // For example, a chordSpeed of 2 m/s and a baseline of 3 m/s give a launchSpeed of 2.5
            // m/s.
            float launchSpeed = Mathf.Lerp(chordSpeed, baseline, DynoPeakSpeedBlend);
            VRLog.Verbose($"[VRDyno] chord travel={travelMagnitude:0.00}m over {travelDuration:0.00}s chordSpeed={chordSpeed:0.00} " +
                $"peakSpeed={baseline:0.00} launchSpeed={launchSpeed:0.00}");
            // The unit travel direction is scaled to the blended speed.
            return travel / travelMagnitude * launchSpeed;
        }

        /// <summary>
        /// Returns true with the launch velocity when every hanging hand has its release held,
        /// otherwise returns false.
        /// </summary>
        public static bool ShouldFire(VRSettings settings, out Vector3 velocity)
        {
            // The out value is set even when this returns false.
            velocity = armVelocity;
            int hangingCount = 0;
            int releaseHeldCount = 0;

            for (int i = 0; i < 2; i++)
            {
                if (hanging[i])
                {
                    hangingCount++;
                    if (releaseHeld[i])
                        releaseHeldCount++;
                }
            }

            // This also covers the case of no hanging hands, where 0 == 0 would otherwise count as
            // every hand claimed.
            if (releaseHeldCount == 0)
                return false;

            // Firing waits until every hanging hand has its release held. If one hand still grips
            // normally, nothing fires.
            bool allClaimed = releaseHeldCount == hangingCount;
            if (!allClaimed)
                return false;

            velocity = ResolveLaunchVelocity(settings);
            return true;
        }

        /// <summary>
        /// Call when the climb actually fires. Starts the cooldown, disarms the dyno and forces
        /// the release of every held hand.
        /// </summary>
        public static void Consume()
        {
            // Clearing armTime makes the next release in FilterGrabButton see a stale arm, so that
            // release needs a new pump or enough travel.
            lastFireTime = Time.time;
            armTime = -100f; // the burst is spent: the next genuine shake re-arms
            armHandId = -1;
            for (int i = 0; i < 2; i++)
            {
                // The |= keeps a forced release that was set by an earlier fire and has not yet
                // been delivered.
                forceRelease[i] |= releaseHeld[i];
                releaseHeld[i] = false;
            }
        }
    }
}
