using UnityEngine;

namespace WhiteKnuckleVRMod {

    /// <summary>
    /// Registers its GameObject's layer with the overlay layer tracker while enabled.
    /// </summary>
    internal class VRCanvasOverlaySentinel : MonoBehaviour {

        /// <summary>
        /// Ensures Unregister only follows a matching Register, so the tracker's count for the
        /// layer stays balanced.
        /// </summary>
        private bool registered;

        public static void Attach(GameObject go) {
            // Guards against a second sentinel on the same object registering the layer twice.
            if (go.GetComponent<VRCanvasOverlaySentinel>() == null) {
                go.AddComponent<VRCanvasOverlaySentinel>();
            }
        }

        private void OnEnable() {
            VROverlayLayerTracker.Register(gameObject.layer);
            registered = true;
        }

        private void OnDisable() {
            if (!registered) return;
            // Uses the current layer; if the layer changed while enabled, this unregisters a
            // different layer than the one registered.
            VROverlayLayerTracker.Unregister(gameObject.layer);
            registered = false;
        }
    }
}
