using System;
using UnityEngine;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// Tracks the playspace's current notion of "which way is the player facing", so the
    /// facing can follow the player's current direction rather than a mapping frozen at
    /// play-area calibration time.
    ///
    /// The estimate is smoothed rather than taken from the raw head yaw, so short glances
    /// don't swing it while a sustained turn still drags it round over the smoothing time.
    /// Each step moves it by the MEDIAN difference over a rolling window of recent head yaw
    /// samples, so a single spiked sample cannot drag the whole estimate.
    /// </summary>
    internal static class VRFacing
    {
        /// <summary>
        /// The playspace's current facing estimate, in degrees.
        /// </summary>
        public static float PlayspaceYawDegrees { get; private set; }

        /// <summary>
        /// This is a rotation about world up by the estimated yaw.
        /// </summary>
        public static Quaternion PlayspaceRotation => Quaternion.AngleAxis(PlayspaceYawDegrees, Vector3.up);

        private const float SampleRateHz = 30f;

        // 1.5 seconds of samples at 30Hz.
        private const int SampleCount = 45;

        // Time constant of the exponential smoothing toward the median.
        private const float SmoothingSeconds = 0.25f;

        private static float nextSampleTime;

        // Circular buffer of the head's playspace yaw, sampled at SampleRateHz over about the
        // last 1.5 seconds.
        private static readonly float[] yawSamples = new float[SampleCount];

        /// <summary>
        /// This scratch buffer is reused every frame to avoid allocation, and each call overwrites
        /// all of it.
        /// </summary>
        private static readonly float[] sortedDeltas = new float[SampleCount];

        // Index of the most recently written sample; -1 until the first sample is taken.
        private static int newestSampleIndex = -1;

        /// <summary>
        /// Advances the smoothing by one frame. The deltaTime argument keeps the smoothing
        /// strength roughly independent of framerate.
        /// </summary>
        public static void Advance(Quaternion headPlayspaceRotation, float time, float deltaTime)
        {
            float headYaw = MathUtils.YawDegrees(headPlayspaceRotation);

            // The first call only seeds the window and the estimate, with no smoothing step.
            if (newestSampleIndex < 0)
            {
                SeedWith(headYaw, time);
                return;
            }

            if (time >= nextSampleTime)
            {
                // Advancing the index overwrites the oldest sample, so the window always holds the
                // last 45.
                newestSampleIndex = (newestSampleIndex + 1) % yawSamples.Length;
                yawSamples[newestSampleIndex] = headYaw;
                // Max stops a backlog of catch-up samples after a stall. With a sample due at 10.0
                // and a frame at 11.0, the next sample becomes due at 11.0, not at 10.033.
                nextSampleTime = Mathf.Max(nextSampleTime + 1f / SampleRateHz, time);
            }

            // With deltaTime at 1/60 s the blend is about 0.064 per frame. A steady offset is
            // about 63% closed after 0.25 s at any framerate.
            float blend = 1f - Mathf.Exp(-deltaTime / SmoothingSeconds);
            PlayspaceYawDegrees += MedianDeltaFromEstimate() * blend;
        }

        /// <summary>
        /// Fills every sample slot with the same head yaw, so a full window is available from
        /// the very first frame.
        /// </summary>
        private static void SeedWith(float headYaw, float time)
        {
            for (int i = 0; i < yawSamples.Length; i++)
                yawSamples[i] = headYaw;

            newestSampleIndex = 0;
            nextSampleTime = time + 1f / SampleRateHz;
            PlayspaceYawDegrees = headYaw;
        }

        /// <summary>
        /// The median, over every sample in the window, of its yaw's signed angular difference
        /// from the current estimate - so a single badly spiked sample can never drag the whole
        /// thing, which is the point of the median over a mean here.
        /// </summary>
        private static float MedianDeltaFromEstimate()
        {
            // DeltaAngle keeps each difference within ±180°, so crossing 0/360 is not a jump. For
            // example, an estimate of 350 and a sample of 10 give +20, not -340.
            for (int i = 0; i < yawSamples.Length; i++)
                sortedDeltas[i] = Mathf.DeltaAngle(PlayspaceYawDegrees, yawSamples[i]);

            Array.Sort(sortedDeltas);
            // With 45 samples, index 22 is the true middle. A glance covering fewer than half the
            // samples, about 0.75 s, barely moves the median.
            return sortedDeltas[sortedDeltas.Length / 2];
        }
    }
}
