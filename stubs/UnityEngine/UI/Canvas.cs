// Stand-in for the Unity engine's Canvas, RenderMode and CanvasGroup.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    /// <summary>
    /// A root canvas in a screen-space mode drives its own RectTransform, as Unity does: the rect
    /// is the screen divided by scaleFactor, placed so its world corners are screen pixels (overlay)
    /// or fill the worldCamera's view at planeDistance (camera). A world-space canvas is left alone.
    /// </summary>
    public class Canvas : Behaviour
    {
        private RenderMode mode = RenderMode.ScreenSpaceOverlay;
        private float scale = 1f;
        private int layerId;
        private int order;

        public RenderMode renderMode
        {
            get => mode;
            set
            {
                mode = value;
                DriveScreenRect();
            }
        }

        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool overrideSorting { get; }

        public float scaleFactor
        {
            get => scale;
            set
            {
                scale = value;
                DriveScreenRect();
            }
        }

        /// <summary>A nested canvas without overrideSorting sorts with its root.</summary>
        public int sortingLayerID => isRootCanvas || overrideSorting ? layerId : rootCanvas.sortingLayerID;

        public int sortingOrder => isRootCanvas || overrideSorting ? order : rootCanvas.sortingOrder;

        public bool isRootCanvas => ParentCanvas() == null;

        /// <summary>The topmost canvas up the hierarchy (this one when it is the root).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas c = ParentCanvas(); c != null; c = c.ParentCanvas())
                    root = c;
                return root;
            }
        }

        private Canvas ParentCanvas()
        {
            for (Transform t = transform?.parent; t != null; t = t.parent)
            {
                Canvas c = t.gameObject.GetComponent<Canvas>();
                if (c != null)
                    return c;
            }
            return null;
        }

        private void OnEnable() => DriveScreenRect();

        /// <summary>Lays a root screen-space canvas over the screen; called again by its raycaster before hit tests.</summary>
        internal void DriveScreenRect()
        {
            if (gameObject == null || mode == RenderMode.WorldSpace || !isRootCanvas || !(transform is RectTransform rt))
                return;
            float factor = scale > 0f ? scale : 1f;
            var screen = new Vector2(Screen.width, Screen.height);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = screen / factor;
            if (mode == RenderMode.ScreenSpaceCamera && worldCamera != null)
            {
                Transform cam = worldCamera.transform;
                float unitsPerPixel = 2f * planeDistance * Mathf.Tan(worldCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Screen.height;
                rt.position = cam.position + cam.forward * planeDistance;
                rt.rotation = cam.rotation;
                SetWorldScale(rt, unitsPerPixel * factor);
            }
            else
            {
                rt.position = new Vector3(screen.x * 0.5f, screen.y * 0.5f, 0f);
                rt.rotation = Quaternion.identity;
                SetWorldScale(rt, factor);
            }
            rt.Sync();
        }

        private static void SetWorldScale(Transform t, float s)
        {
            Vector3 parentScale = t.parent == null ? Vector3.one : t.parent.lossyScale;
            t.localScale = new Vector3(
                parentScale.x != 0f ? s / parentScale.x : s,
                parentScale.y != 0f ? s / parentScale.y : s,
                parentScale.z != 0f ? s / parentScale.z : s);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; }
    }
}
