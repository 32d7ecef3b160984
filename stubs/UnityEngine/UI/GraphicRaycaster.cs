// Stand-in for Unity UI's GraphicRaycaster: hit-tests the RectTransforms of a canvas' graphics at a screen point.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Tests the active raycastTarget graphics whose nearest canvas is this one. Overlay canvases
    /// are tested in screen pixels (their world corners are pixels); other canvases project each
    /// graphic's world corners with eventCamera (worldCamera, else Camera.main). Hits are appended
    /// front-most first: the graphic drawn last (deepest, latest sibling) leads.
    /// </summary>
    public class GraphicRaycaster : BaseRaycaster
    {
        /// <summary>
        /// Fixed at true here with no setter; in Unity ignoreReversedGraphics is a settable field
        /// that defaults to true.
        /// </summary>
        public bool ignoreReversedGraphics { get; } = true;

        private Canvas Canvas => GetComponent<Canvas>();

        public override Camera eventCamera
        {
            get
            {
                Canvas canvas = Canvas;
                if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ||
                    (canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera == null))
                    return null;
                return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
            }
        }

        public override int sortOrderPriority =>
            Canvas != null && Canvas.renderMode == RenderMode.ScreenSpaceOverlay ? Canvas.sortingOrder : base.sortOrderPriority;

        /// <summary>
        /// Unity returns the root canvas' renderOrder, its place in the emitted draw order, rather
        /// than its sortingOrder as here.
        /// </summary>
        public override int renderOrderPriority =>
            Canvas != null && Canvas.renderMode == RenderMode.ScreenSpaceOverlay ? Canvas.rootCanvas.sortingOrder : base.renderOrderPriority;

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = Canvas;
            if (canvas == null || !canvas.isActiveAndEnabled)
                return;
            canvas.rootCanvas.DriveScreenRect();
            Camera camera = eventCamera;
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay && camera == null)
                return;
            // Unity also returns early for a point outside the screen or the camera's viewport and
            // can test blockingObjects; this stub does neither.
            Vector2 point = eventData.position;

            var hits = new List<(Graphic graphic, int depth)>();
            int depth = 0;
            foreach (Transform t in canvas.transform.SelfAndDescendants())
            {
                if (!t.gameObject.activeInHierarchy)
                    continue;
                foreach (Graphic graphic in t.gameObject.GetComponents<Graphic>())
                {
                    if (!graphic.isActiveAndEnabled)
                        continue;
                    // Depth here counts active graphics in hierarchy order, raycast targets or
                    // not; Unity reads each graphic's CanvasRenderer depth and skips those at -1.
                    int graphicDepth = depth++;
                    if (!graphic.raycastTarget || graphic.canvas != canvas || !(graphic.transform is RectTransform rect))
                        continue;
                    if (camera != null && camera.WorldToScreenPoint(rect.position).z > camera.farClipPlane)
                        continue;
                    if (ContainsScreenPoint(rect, point, camera) && PassesFilters(graphic, point, camera))
                        hits.Add((graphic, graphicDepth));
                }
            }

            foreach ((Graphic graphic, int graphicDepth) in hits.OrderByDescending(h => h.depth))
            {
                Transform t = graphic.transform;
                Vector3 forward = t.forward;
                float distance = 0f;
                Vector3 origin = new Vector3(point.x, point.y, 0f);
                Vector3 direction = Vector3.forward;
                if (camera != null)
                {
                    ScreenRay(camera, point, out origin, out direction);
                    // The graphic's front faces the camera when its forward points away from it.
                    if (ignoreReversedGraphics && Vector3.Dot(t.position - origin, forward) <= 0f)
                        continue;
                    float along = Vector3.Dot(forward, direction);
                    if (Mathf.Abs(along) < 1e-6f)
                        continue;
                    distance = Vector3.Dot(forward, t.position - origin) / along;
                    if (distance < 0f)
                        continue;
                }
                else if (ignoreReversedGraphics && Vector3.Dot(Vector3.forward, forward) <= 0f)
                {
                    continue;
                }

                resultAppendList.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = this,
                    distance = distance,
                    index = resultAppendList.Count,
                    depth = graphicDepth,
                    sortingLayer = canvas.sortingLayerID,
                    sortingOrder = canvas.sortingOrder,
                    screenPosition = point,
                });
            }
        }

        /// <summary>The camera ray through a screen point, the inverse of Camera.WorldToScreenPoint.</summary>
        private static void ScreenRay(Camera camera, Vector2 point, out Vector3 origin, out Vector3 direction)
        {
            float tanHalf = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3(
                (point.x / Screen.width * 2f - 1f) * tanHalf * camera.aspect,
                (point.y / Screen.height * 2f - 1f) * tanHalf,
                1f);
            origin = camera.transform.position;
            direction = (camera.transform.rotation * local).normalized;
        }

        /// <summary>Whether the screen point falls in the rect's projected quad; false when it is behind the camera.</summary>
        internal static bool ContainsScreenPoint(RectTransform rect, Vector2 point, Camera camera)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            var screen = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                if (camera == null)
                {
                    screen[i] = corners[i];
                    continue;
                }
                Vector3 projected = camera.WorldToScreenPoint(corners[i]);
                if (projected.z <= 0f)
                    return false;
                screen[i] = projected;
            }
            bool anyPositive = false, anyNegative = false;
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = screen[i];
                Vector2 b = screen[(i + 1) % 4];
                float cross = (b.x - a.x) * (point.y - a.y) - (b.y - a.y) * (point.x - a.x);
                anyPositive |= cross > 0f;
                anyNegative |= cross < 0f;
            }
            float area = (screen[2].x - screen[0].x) * (screen[1].y - screen[3].y) - (screen[2].y - screen[0].y) * (screen[1].x - screen[3].x);
            return Mathf.Abs(area) > 1e-9f && !(anyPositive && anyNegative);
        }

        /// <summary>Enabled CanvasGroups up the hierarchy must block raycasts and RectMask2Ds must contain the point.</summary>
        private static bool PassesFilters(Graphic graphic, Vector2 point, Camera camera)
        {
            // Only CanvasGroup and RectMask2D are consulted; Unity's Graphic.Raycast asks every
            // enabled ICanvasRaycastFilter up the hierarchy, so a Mask or an Image with an alpha
            // hit threshold can also reject the point.
            bool ignoreGroups = false;
            for (Transform t = graphic.transform; t != null; t = t.parent)
            {
                bool stopAfterThis = false;
                foreach (Component c in t.gameObject.GetComponents<Component>())
                {
                    if (c is CanvasGroup group)
                    {
                        if (group.isActiveAndEnabled && !ignoreGroups && !group.blocksRaycasts)
                            return false;
                    }
                    else if (c is RectMask2D mask && mask.isActiveAndEnabled)
                    {
                        if (!(mask.transform is RectTransform maskRect) || !ContainsScreenPoint(maskRect, point, camera))
                            return false;
                    }
                    else if (c is Canvas canvas && canvas.overrideSorting)
                    {
                        stopAfterThis = true;
                    }
                }
                if (t.gameObject.GetComponents<CanvasGroup>().Any(g => g.isActiveAndEnabled && g.ignoreParentGroups))
                    ignoreGroups = true;
                if (stopAfterThis)
                    break;
            }
            return true;
        }
    }
}
