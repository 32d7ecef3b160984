// Stand-in for Unity UI's Graphic, Image, RectMask2D, CanvasScaler and ScrollRect.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Nothing is drawn; a graphic is a colored rect that the GraphicRaycaster can hit.</summary>
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        /// <summary>The nearest enabled Canvas at or above this graphic.</summary>
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.gameObject.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled)
                        return c;
                }
                return null;
            }
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    /// <summary>Clips raycasts (and, in Unity, drawing) of the graphics below it to its rect.</summary>
    public class RectMask2D : UIBehaviour
    {
    }

    /// <summary>Sets its root screen-space canvas' scaleFactor from the screen size every frame while enabled.</summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
            Expand,
            Shrink
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        /// <summary>
        /// No setter here, so the constant factor stays 1 and matchWidthOrHeight below stays 0;
        /// Unity lets both be set, with the same defaults.
        /// </summary>
        public float scaleFactor { get; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; }

        protected virtual void OnEnable() => Handle();

        protected virtual void Update() => Handle();

        protected virtual void OnDisable()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null)
                canvas.scaleFactor = 1f;
        }

        private void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace)
                return;
            // ConstantPhysicalSize falls through to the fixed scaleFactor here; Unity derives that
            // mode's factor from the screen DPI.
            float factor = uiScaleMode == ScaleMode.ScaleWithScreenSize ? ScreenSizeFactor() : scaleFactor;
            if (canvas.scaleFactor != factor)
                canvas.scaleFactor = factor;
        }

        private float ScreenSizeFactor()
        {
            float byWidth = Screen.width / referenceResolution.x;
            float byHeight = Screen.height / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand:
                    return Mathf.Min(byWidth, byHeight);
                case ScreenMatchMode.Shrink:
                    return Mathf.Max(byWidth, byHeight);
                default:
                    return Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(byWidth, 2f), Mathf.Log(byHeight, 2f), matchWidthOrHeight));
            }
        }
    }

    /// <summary>
    /// Holds the scroll settings; with Clamped, LateUpdate keeps the content inside the viewport by
    /// clamping its normalized position on each scrolling axis (0 = left/bottom, 1 = right/top).
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;

        protected virtual void LateUpdate()
        {
            // Only Clamped has an effect; Unity's ScrollRect also eases Elastic content back,
            // carries inertia and handles drag and scroll-wheel events, while scrollSensitivity
            // and inertia are never read in this stub.
            if (movementType != MovementType.Clamped || content == null || View == null)
                return;
            for (int axis = 0; axis < 2; axis++)
            {
                if ((axis == 0 ? horizontal : vertical) && Hidden(axis, out _, out _) > 0f)
                {
                    float position = GetNormalized(axis);
                    if (position < 0f || position > 1f)
                        SetNormalized(axis, Mathf.Clamp01(position));
                }
            }
        }

        /// <summary>Content size beyond the viewport along the axis, with both minimum edges in viewport space.</summary>
        private float Hidden(int axis, out float contentMin, out float viewMin)
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector3 a = View.InverseTransformPoint(corners[0]);
            Vector3 b = View.InverseTransformPoint(corners[2]);
            Rect view = View.rect;
            contentMin = axis == 0 ? Mathf.Min(a.x, b.x) : Mathf.Min(a.y, b.y);
            float contentSize = axis == 0 ? Mathf.Abs(b.x - a.x) : Mathf.Abs(b.y - a.y);
            viewMin = axis == 0 ? view.xMin : view.yMin;
            return contentSize - (axis == 0 ? view.width : view.height);
        }

        private float GetNormalized(int axis)
        {
            if (content == null || View == null)
                return 0f;
            float hidden = Hidden(axis, out float contentMin, out float viewMin);
            if (hidden <= 0f)
                return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / hidden;
        }

        private void SetNormalized(int axis, float value)
        {
            if (content == null || View == null)
                return;
            float hidden = Hidden(axis, out float contentMin, out float viewMin);
            float shift = viewMin - value * hidden - contentMin;
            Vector3 worldShift = View.TransformVector(axis == 0 ? new Vector3(shift, 0f, 0f) : new Vector3(0f, shift, 0f));
            Vector3 localShift = content.parent != null ? content.parent.InverseTransformVector(worldShift) : worldShift;
            content.anchoredPosition = content.anchoredPosition + new Vector2(localShift.x, localShift.y);
        }
    }
}
