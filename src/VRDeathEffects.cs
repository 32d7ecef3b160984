using System.Collections.Generic;
using UnityEngine;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// Keeps death effects off the face of the player in the headset: while the player is
    /// dead, particle renderers close to the head and, optionally, the rising death mass are
    /// hidden. Everything hidden is restored once the player is no longer dead.
    /// </summary>
    internal static class VRDeathEffects
    {
        // Minimum time between scans while dead, in seconds.
        private const float RescanInterval = 0.1f;

        // Every renderer this class has switched off, re-enabled once the player is no longer dead.
        private static readonly List<Renderer> suppressedRenderers = new List<Renderer>();

        /// <summary>
        /// A value of 0 makes the first dead frame scan at once, because unscaled time is almost
        /// always at least 0.1 s by then.
        /// </summary>
        private static float lastScanTime;
        private static bool wasDead;

        // Forget everything between sessions.
        public static void Reset()
        {
            // Renderers are restored before the state is cleared. Otherwise anything hidden when
            // the session ended would stay switched off.
            RestoreSuppressed();
            wasDead = false;
            lastScanTime = 0f;
        }

        /// <summary>
        /// Per-frame step while in-session. Scans for effects to hide at a fixed rate while the
        /// player is dead.
        /// </summary>
        public static void Advance(Camera vrCamera)
        {
            var dead = CL_GameManager.isDead();

            if (!dead)
            {
                // The restore happens once, on the transition from dead to alive. While alive, the
                // list stays empty.
                if (wasDead)
                    RestoreSuppressed();
                wasDead = false;
                return;
            }

            // First frame of a death: scan straight away, then back off to the rescan interval.
            if (!wasDead)
                lastScanTime = 0f;
            wasDead = true;

            // Death effects keep spawning, so the scan repeats every 0.1 s. Unscaled time keeps it
            // running when the game slows or stops time on death.
            if (Time.unscaledTime - lastScanTime < RescanInterval)
                return;

            lastScanTime = Time.unscaledTime;
            HideParticlesNearHead(vrCamera);
            HideRisingMass();
        }

        // Hides every enabled particle renderer whose bounds centre lies within the configured
        // radius of the head.
        private static void HideParticlesNearHead(Camera vrCamera)
        {
            if (vrCamera == null)
                return;

            // A radius of zero or below turns off particle hiding. The mass hiding still runs.
            float radius = VRRenderingPipeline.Settings.deathEffectCullRadius;
            if (radius <= 0f)
                return;

            var headPosition = vrCamera.transform.position;
            // This scans every active particle renderer in the scene, which is why the rescan
            // interval throttles it.
            foreach (var renderer in Object.FindObjectsOfType<ParticleSystemRenderer>())
            {
                // Skipping disabled renderers stops the same renderer being listed twice across
                // scans. It also stops renderers the game turned off being turned on by the
                // restore.
                if (!renderer.enabled)
                    continue;
                // The test uses the bounds centre only, so a large effect centred outside the
                // radius stays visible even where it reaches the head.
                if (Vector3.Distance(renderer.bounds.center, headPosition) > radius)
                    continue;

                Hide(renderer, "gore particle");
            }
        }

        // Hides the renderers under the death floor's visualRoot and, when one is set,
        // under currentGooVisualOverride.
        private static void HideRisingMass()
        {
            if (!VRRenderingPipeline.Settings.hideMassOnDeath)
                return;

            var floor = DEN_DeathFloor.instance;
            if (floor == null)
                return;

            if (floor.visualRoot != null)
                HideRenderersUnder(floor.visualRoot.transform);

            var overrideVisual = DEN_DeathFloor.currentGooVisualOverride;
            if (overrideVisual != null)
                HideRenderersUnder(overrideVisual.transform);
        }

        private static void HideRenderersUnder(Transform root)
        {
            // Passing true includes inactive children, so their renderers are already off if the
            // game activates them during death.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.enabled)
                    continue;

                Hide(renderer, "mass");
            }
        }

        private static void Hide(Renderer renderer, string reason)
        {
            renderer.enabled = false;
            // The list can hold renderers that are destroyed before the restore happens.
            suppressedRenderers.Add(renderer);
        }

        private static void RestoreSuppressed()
        {
            foreach (var renderer in suppressedRenderers)
            {
                // Destroyed Unity objects compare equal to null, so renderers destroyed while the
                // player was dead are skipped.
                if (renderer != null)
                    renderer.enabled = true;
            }
            suppressedRenderers.Clear();
        }
    }
}
