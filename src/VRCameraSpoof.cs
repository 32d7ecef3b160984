using System;
using UnityEngine;

namespace WhiteKnuckleVRMod {

    /// <summary>
    /// Temporarily moves the game's camera transform to a given pose, for example a VR eye
    /// or a tracked hand. Dispose restores the saved pose.
    /// </summary>
    internal struct VRCameraSpoof : IDisposable {

        private Transform target;
        private Vector3 savedPosition;
        private Quaternion savedRotation;

        // When Camera.main is a different transform than the player's camera, both are
        // moved together and both are restored.
        private Transform secondaryTarget;
        private Vector3 savedSecondaryPosition;
        private Quaternion savedSecondaryRotation;

        /// <summary>
        /// Set once the diagnostic has logged, so it is written a single time per session.
        /// </summary>
        private static bool loggedTransformIdentity;

        /// <summary>
        /// The player's camera transform, falling back to the pipeline's main camera.
        /// </summary>
        public static Transform ResolveCameraTransform() {
            ENT_Player player = ENT_Player.playerObject;
            // The player's camera wins; the pipeline camera is used only before the player or its
            // cam exists.
            if (player != null && player.cam != null) return player.cam.transform;

            Camera main = VRRenderingPipeline.mainCamera;
            return main != null ? main.transform : null;
        }

        /// <summary>
        /// The scene Camera.main transform when it is a different object than the given
        /// transform; otherwise null.
        /// </summary>
        private static Transform ResolveSceneMainCameraTransform(Transform primary) {
            Camera main = Camera.main;
            if (main == null) return null;
            Transform t = main.transform;
            // Null when Camera.main is the same transform, so the caller does not move and restore
            // it twice.
            return t != primary ? t : null;
        }

        private static bool IsAncestorOf(Transform candidate, Transform node) {
            // Starts at the parent, so a node never counts as its own ancestor.
            for (Transform current = node.parent; current != null; current = current.parent) {
                if (current == candidate) return true;
            }
            return false;
        }

        /// <summary>Logs once, deferred until the player exists, whether the player's
        /// cam.transform matches its camTransform and whether the scene Camera.main is a
        /// separate transform that is spoofed as well.</summary>
        public static void LogTransformIdentityOnce() {
            if (loggedTransformIdentity) return;

            ENT_Player player = ENT_Player.playerObject;
            // The flag stays unset here, so a later call logs once the player exists.
            if (player == null || player.cam == null) return; // retry next call

            loggedTransformIdentity = true;
            Transform camTransform = player.cam.transform;
            bool matchesCamTransform = camTransform == player.camTransform;
            Transform sceneMain = ResolveSceneMainCameraTransform(camTransform);
            string mainDescription = sceneMain == null
                ? "single transform covers everything"
                : $"also spoofing Camera.main '{sceneMain.name}'";
            string diagnostic = $"[spoof] cam.transform=='{camTransform.name}' camTransform match={matchesCamTransform} " +
                             $"Camera.main match={(sceneMain == null)} - {mainDescription}";
            // A mismatch is raised to a warning because aiming moves cam.transform only.
            if (matchesCamTransform) {
                VRLog.Verbose(diagnostic);
            } else {
                VRRenderingPipeline.StaticLogger?.LogWarning(diagnostic +
                    " - cam.transform and camTransform differ, aim retargeting may be incomplete.");
            }
        }

        /// <summary>Saves the current camera pose (fields default when there is no camera).
        /// When Camera.main is an ancestor of the player's camera it becomes the primary
        /// target.</summary>
        public static VRCameraSpoof Capture() {
            VRCameraSpoof spoof = default;
            Transform camTransform = ResolveCameraTransform();
            if (camTransform == null) return spoof;

            Transform sceneMain = ResolveSceneMainCameraTransform(camTransform);
            // An ancestor is made the primary target because moving it moves the child too; the
            // child is then set to the same pose directly so it lands exactly on it.
            if (sceneMain != null && IsAncestorOf(sceneMain, camTransform)) {
                spoof.target = sceneMain;
                spoof.secondaryTarget = camTransform;
            } else {
                spoof.target = camTransform;
                spoof.secondaryTarget = sceneMain;
            }
            // World pose is saved, so Dispose restores the world pose even if a parent moved in
            // between.
            spoof.savedPosition = spoof.target.position;
            spoof.savedRotation = spoof.target.rotation;
            if (spoof.secondaryTarget != null) {
                spoof.savedSecondaryPosition = spoof.secondaryTarget.position;
                spoof.savedSecondaryRotation = spoof.secondaryTarget.rotation;
            }
            return spoof;
        }

        /// <summary>Captures the camera pose and places the camera at the given position,
        /// looking along forward.</summary>
        public static VRCameraSpoof LookFrom(Vector3 position, Vector3 forward, Vector3 upHint) {
            VRCameraSpoof spoof = Capture();
            spoof.Aim(position, forward, upHint);
            return spoof;
        }

        /// <summary>Captures the camera pose and turns the camera without moving it.</summary>
        public static VRCameraSpoof FaceDirection(Vector3 forward, Vector3 upHint) {
            VRCameraSpoof spoof = Capture();
            // A default spoof from a missing camera does nothing here and on Dispose.
            if (spoof.target == null) return spoof;
            Quaternion rotation = BuildRotation(forward, upHint);
            spoof.target.rotation = rotation;
            if (spoof.secondaryTarget != null) spoof.secondaryTarget.rotation = rotation;
            return spoof;
        }

        public void Aim(Vector3 position, Vector3 forward) {
            Aim(position, forward, Vector3.up);
        }

        public void Aim(Vector3 position, Vector3 forward, Vector3 upHint) {
            if (target == null) return;
            Quaternion rotation = BuildRotation(forward, upHint);
            // The primary is placed first; if the secondary is its child, its own pose is then
            // overwritten with the same world values.
            target.position = position;
            target.rotation = rotation;
            if (secondaryTarget != null) {
                secondaryTarget.position = position;
                secondaryTarget.rotation = rotation;
            }
        }

        /// <summary>
        /// Look rotation along forward; when forward is nearly parallel to the up hint,
        /// a different up axis is used so the rotation stays well defined.
        /// </summary>
        private static Quaternion BuildRotation(Vector3 forward, Vector3 upHint) {
            if (forward.sqrMagnitude < 1e-08f) forward = Vector3.forward;
            forward.Normalize();
            if (upHint.sqrMagnitude < 1e-08f) upHint = Vector3.up;
            // LookRotation is undefined when forward is parallel to up. For example, forward
            // (0,1,0) with up (0,1,0) falls back to Vector3.forward as up.
            if (Mathf.Abs(Vector3.Dot(forward, upHint.normalized)) > 0.999f) {
                upHint = Mathf.Abs(forward.y) > 0.999f ? Vector3.forward : Vector3.up;
            }
            return Quaternion.LookRotation(forward, upHint);
        }

        public void Dispose() {
            // Clearing target makes a second Dispose do nothing, so a double dispose cannot
            // restore a stale pose.
            if (target == null) return;
            target.position = savedPosition;
            target.rotation = savedRotation;
            target = null;
            if (secondaryTarget != null) {
                secondaryTarget.position = savedSecondaryPosition;
                secondaryTarget.rotation = savedSecondaryRotation;
                secondaryTarget = null;
            }
        }
    }
}
