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
        /// <summary>
        /// The layer given to Register, so a layer change while enabled still unregisters it.
        /// </summary>
        private int registeredLayer;

        public static void Attach(GameObject go) {
            // Guards against a second sentinel on the same object registering the layer twice.
            if (go.GetComponent<VRCanvasOverlaySentinel>() == null) {
                go.AddComponent<VRCanvasOverlaySentinel>();
            }
        }

        private void OnEnable() {
            registeredLayer = gameObject.layer;
            VROverlayLayerTracker.Register(registeredLayer);
            registered = true;
        }

        private void OnDisable() {
            if (!registered) return;
            VROverlayLayerTracker.Unregister(registeredLayer);
            registered = false;
        }
    }
}
