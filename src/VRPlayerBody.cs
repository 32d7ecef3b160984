/*
 * Advance runs repeatedly for the current player object. It rescans the player's renderers every
 * half second until the renderer count has matched the previous scan three times in a row. It
 * hides the captured renderers on every call, including after scanning stops. Three lists share
 * indexes: bodyRenderers[i] pairs with originalShadowModes[i] and originalEnabled[i]. Restoring
 * reads those saved values, so the lists may only be cleared after RestoreCaptured has run.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WhiteKnuckleVRMod
{
    // Hides the player's own body renderers in VR. Renderers that cast shadows
    // become shadows-only, the rest are disabled; everything under the
    // player's camera is left alone. The original state is restored on reset
    // or when the player object changes. Scans repeat until the renderer count
    // stays unchanged for a few scans.
    internal static class VRPlayerBody
    {
        private const float SettleScanInterval = 0.5f;
        /// <summary>
        /// The first scan that finds renderers resets the counter. Three more equal scans follow,
        /// so settling takes at least about 1.5 s after that first scan. A player with no renderers
        /// at all settles after three scans.
        /// </summary>
        private const int ScansWithoutChangeToSettle = 3;

        /// <summary>
        /// Insertion order defines the shared index into the two original-state lists.
        /// </summary>
        private static readonly List<Renderer> bodyRenderers = new List<Renderer>();
        /// <summary>
        /// Each scan returns every renderer again, including those already captured, so this set is
        /// what stops duplicates from entering the parallel lists.
        /// </summary>
        private static readonly HashSet<Renderer> capturedRenderers = new HashSet<Renderer>();
        private static readonly List<ShadowCastingMode> originalShadowModes = new List<ShadowCastingMode>();
        private static readonly List<bool> originalEnabled = new List<bool>();
        /// <summary>
        /// Compared by reference with the current player's transform. Because it starts as null,
        /// the first Advance with a player always enters the new-player branch.
        /// </summary>
        private static Transform scannedPlayerRoot;
        private static float lastScanTime;
        private static bool loggedScan;
        private static bool scanSettled;
        private static int scansWithoutChange;

        public static void Reset()
        {
            // Restore the captured renderers before forgetting them.
            RestoreCaptured();
            bodyRenderers.Clear();
            capturedRenderers.Clear();
            originalShadowModes.Clear();
            originalEnabled.Clear();
            scannedPlayerRoot = null;
            // A zero timestamp lets the next scan run as soon as unscaledTime is at least the scan
            // interval, normally at once.
            lastScanTime = 0f;
            loggedScan = false;
            scanSettled = false;
            scansWithoutChange = 0;
        }

        public static void Advance()
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null)
                return;

            Transform playerRoot = player.transform;
            if (playerRoot != scannedPlayerRoot)
            {
                // A new player object gets its own scan cycle; the old one's
                // renderers are restored first.
                RestoreCaptured();
                bodyRenderers.Clear();
                capturedRenderers.Clear();
                originalShadowModes.Clear();
                originalEnabled.Clear();
                scannedPlayerRoot = playerRoot;
                loggedScan = false;
                lastScanTime = 0f;
                scanSettled = false;
                scansWithoutChange = 0;
            }

            if (!scanSettled &&
                Time.unscaledTime - lastScanTime >= SettleScanInterval)
            {
                lastScanTime = Time.unscaledTime;
                int before = bodyRenderers.Count;
                CaptureBodyRenderers(player);
                // Renderers are never removed from the set, so an unchanged count means no new
                // renderer appeared. For example, counts 12, 12, 12 after 12 settle; a 13th
                // renderer starts the count over.
                scansWithoutChange = bodyRenderers.Count == before
                    ? scansWithoutChange + 1
                    : 0;
                if (scansWithoutChange >= ScansWithoutChangeToSettle)
                {
                    scanSettled = true;
                    VRLog.Verbose("[playerbody] settled on " + bodyRenderers.Count +
                                  " renderers under '" +
                                  player.transform.name + "', scanning stopped");
                }
            }

            // Applying the hidden state on every call forces renderers back after anything
            // re-enables them or changes their shadow mode.
            ApplyVisibility(true);
        }

        private static void CaptureBodyRenderers(ENT_Player player)
        {
            // Every renderer under the player object except those under the
            // player's camera; new ones join the set without resetting it.
            Transform own = player.cam != null ? player.cam.transform : null;
            // Passing true includes inactive children, so their renderers are captured with
            // whatever state they have at that moment.
            foreach (Renderer renderer in player.transform.GetComponentsInChildren<Renderer>(true))
            {
                // Sprite and line renderers are not body geometry.
                if (renderer is SpriteRenderer || renderer is LineRenderer)
                    continue;
                if (own != null && IsDescendantOf(renderer.transform, own))
                    continue;

                if (capturedRenderers.Add(renderer))
                {
                    bodyRenderers.Add(renderer);
                    // Original state is recorded only on first capture. A restore therefore
                    // returns each renderer to its state at that moment.
                    originalShadowModes.Add(renderer.shadowCastingMode);
                    originalEnabled.Add(renderer.enabled);
                }
            }

            if (!loggedScan)
            {
                loggedScan = true;
                VRLog.Verbose("[playerbody] captured " + bodyRenderers.Count +
                              " body renderers under '" + player.transform.name + "'");
            }
        }

        private static bool IsDescendantOf(Transform node, Transform candidateAncestor)
        {
            // The walk starts at the node itself, so a renderer on the camera object itself is
            // excluded too.
            for (Transform current = node; current != null; current = current.parent)
            {
                if (current == candidateAncestor)
                    return true;
            }
            return false;
        }

        private static void ApplyVisibility(bool hidden)
        {
            for (int i = 0; i < bodyRenderers.Count; i++)
            {
                Renderer renderer = bodyRenderers[i];
                // Destroyed renderers compare equal to null under Unity's == and are skipped.
                // Their slots remain, so indexes stay aligned with the original-state lists.
                if (renderer == null)
                    continue;

                if (!hidden)
                {
                    renderer.shadowCastingMode = originalShadowModes[i];
                    renderer.enabled = originalEnabled[i];
                    continue;
                }

                // A renderer that casts no shadows would draw nothing as shadows-only, so it is
                // disabled instead. Shadow casters keep their enabled flag and only their shadow
                // is drawn.
                if (originalShadowModes[i] == ShadowCastingMode.Off)
                {
                    renderer.enabled = false;
                    continue;
                }

                // The property is written only when it differs.
                if (renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
                    renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }

        private static void RestoreCaptured()
        {
            ApplyVisibility(false);
        }
    }
}
