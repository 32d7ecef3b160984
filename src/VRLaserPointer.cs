/*
 * Casts a ray from each tracked hand against world-space UI canvases, draws a line to the hit or
 * to the nearest canvas plane, and puts a dot on the hit graphic. UpdateFrame runs once per frame.
 * TryRaycastUI meets the ray with each canvas plane, turns the meeting point into a screen
 * position through the canvas camera, asks that raycaster for graphics there, and keeps the best
 * hit using SortsAbove. The winning hit feeds enter and exit events through a reused per-hand
 * PointerEventData. A static owner hand id lets only one hand promote its hovered Selectable to
 * the EventSystem selection.
 */
namespace WhiteKnuckleVRMod;

using System.Collections.Generic;
using DarkMachine.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Per-hand aim ray for menus. Lines and dots use the same overlay material, with
/// ZTest forced to Always and the Overlay render queue, so both stay visible
/// through the menu geometry.
/// </summary>
internal class VRLaserPointer
{
    /// <summary>
    /// Canvas planes farther than this along the ray are skipped in TryRaycastUI, both for hits and
    /// for the visual line length.
    /// </summary>
    private const float MaxDistance = 6f;
    /// <summary>
    /// Line length used when no canvas plane lies within MaxDistance in front of the hand.
    /// </summary>
    private const float DefaultVisualLength = 3f;
    private const float DotSize = 0.007f;
    /// <summary>
    /// The dot is pulled back toward the hand by this much from the hit point.
    /// </summary>
    private const float DotSurfaceOffset = 0.002f;
    /// <summary>
    /// Fraction of the start alpha kept at the line's far end. For example, a start alpha of 1
    /// fades to 0.12.
    /// </summary>
    private const float LineTailAlpha = 0.12f;
    /// <summary>
    /// Source of the ray origin, the aim axes, the tracking state and the id used for pointer ids
    /// and selection ownership.
    /// </summary>
    private readonly VRHand hand;
    private readonly LineRenderer line;
    private readonly Transform dot;
    private readonly MeshRenderer dotRenderer;
    private int appliedSortingLayer;

    /// <summary>Id of the hand whose hover owns the selection - see AssertSelection.</summary>
    private static int selectionOwnerHandId = -1;
    /// <summary>
    /// EventSystem the cached pointer was built for. ResolvePointer rebuilds the pointer when
    /// EventSystem.current no longer matches it.
    /// </summary>
    private EventSystem pointerOwner;
    private PointerEventData pointer;
    /// <summary>
    /// The raw hit object, which may be any graphic. hoveredSelectable below can be null while this
    /// is set, for example over a disabled or click-only control.
    /// </summary>
    private GameObject hoveredObject;
    private Selectable hoveredSelectable;
    /// <summary>
    /// Starts at int.MinValue so the first SortAboveCanvas call sees a different pair from the
    /// cached one and writes the sorting values.
    /// </summary>
    private int appliedSortingOrder = int.MinValue;

    /// <summary>Whether the ray rests on a control (a selectable) this frame.</summary>
    public bool IsHoveringControl => this.hoveredSelectable != null;

    /// <summary>
    /// Builds the line and the dot under the given parent. Both stay hidden until UpdateFrame finds
    /// the hand tracked.
    /// </summary>
    public VRLaserPointer(VRHand hand, Transform parent, Color color)
    {
        this.hand = hand;
        var lineObject = new GameObject("VR Laser " + (hand.Id == VRHand.LeftId ? "Left" : "Right"));
        lineObject.transform.SetParent(parent, false);
        this.line = lineObject.AddComponent<LineRenderer>();
        this.line.useWorldSpace = true;
        this.line.positionCount = 2;
        this.line.widthMultiplier = 0.004f;
        this.line.receiveShadows = false;
        this.line.shadowCastingMode = ShadowCastingMode.Off;
        this.line.material = BuildOverlayMaterial(color);
        this.line.startColor = color;
        // Same RGB, but the tail alpha is scaled down so the line fades away from the hand.
        this.line.endColor = new Color(color.r, color.g, color.b, color.a * LineTailAlpha);
        this.line.enabled = false;

        var dotObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        dotObject.name = "VR Laser Dot " + (hand.Id == VRHand.LeftId ? "Left" : "Right");
        // The sphere primitive comes with a collider; removing it leaves the dot as a purely
        // visual mesh.
        Object.Destroy(dotObject.GetComponent<Collider>());
        dotObject.transform.SetParent(parent, false);
        dotObject.transform.localScale = Vector3.one * DotSize;
        this.dotRenderer = dotObject.GetComponent<MeshRenderer>();
        // Alpha is forced to 1, so the dot stays opaque even when the laser color is translucent.
        this.dotRenderer.material = BuildOverlayMaterial(new Color(color.r, color.g, color.b, 1f));
        this.dotRenderer.receiveShadows = false;
        this.dotRenderer.shadowCastingMode = ShadowCastingMode.Off;
        this.dot = dotObject.transform;
        dotObject.SetActive(false);
    }

    private static Material BuildOverlayMaterial(Color color)
    {
        // Falls back through the chain because Shader.Find returns null for a shader that isn't
        // loaded.
        Shader shader = Shader.Find("UI/Default")
                        ?? Shader.Find("Sprites/Default")
                        ?? Shader.Find("Standard");
        var material = new Material(shader);
        material.color = color;
        // UI shaders read their depth test from this property. It is set without checking, because
        // setting a property the shader lacks has no effect.
        material.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
        if (material.HasProperty("_ZTest"))
        {
            material.SetInt("_ZTest", (int)CompareFunction.Always);
        }
        material.renderQueue = (int)RenderQueue.Overlay;
        return material;
    }

    /// <summary>
    /// Showing only enables the line. The dot and hover state wait for the next UpdateFrame. Hiding
    /// also sends a pointer exit to whatever was hovered.
    /// </summary>
    public void SetVisible(bool visible)
    {
        this.line.enabled = visible;
        if (!visible)
        {
            this.dot.gameObject.SetActive(false);
            this.ClearHover();
        }
    }

    public void UpdateFrame(List<GraphicRaycaster> raycasters, float pitchOffsetDegrees)
    {
        // An untracked hand hides everything and ends its hover before any raycast is attempted.
        if (!this.hand.IsTracked)
        {
            this.line.enabled = false;
            this.dot.gameObject.SetActive(false);
            this.ClearHover();
            return;
        }

        Vector3 origin = this.hand.WorldPosition;
        // Tilts the aim about the hand's right axis. In Unity's left-handed frame, a positive
        // angle turns forward toward the hand's down.
        Vector3 direction = Quaternion.AngleAxis(pitchOffsetDegrees, this.hand.Right) * this.hand.Forward;

        RaycastResult uiHit;
        float uiDistance;
        float nearestPlaneDistance;
        bool hitUi = TryRaycastUI(origin, direction, raycasters, out uiHit, out uiDistance, out nearestPlaneDistance);
        this.line.enabled = true;

        // If no canvas plane is in range, nearestPlaneDistance stays infinite and the default 3 is
        // used. For example, with no graphic hit but a canvas plane 1.8 away, the line ends at
        // 1.8.
        float visualLength = float.IsPositiveInfinity(nearestPlaneDistance) ? DefaultVisualLength : nearestPlaneDistance;
        Vector3 end = origin + direction * (hitUi ? uiDistance : visualLength);
        this.line.SetPosition(0, origin);
        this.line.SetPosition(1, end);

        GameObject target = hitUi ? uiHit.gameObject : null;
        this.dot.gameObject.SetActive(target != null);
        if (target != null)
        {
            Transform surface = target.transform;
            this.dot.position = end - direction * DotSurfaceOffset; // stop the dot z-fighting the surface
            // Matches the dot's orientation to the hit graphic's own forward and up.
            this.dot.rotation = Quaternion.LookRotation(surface.forward, surface.up);

            // Sort the line and dot one step above the hit's root canvas, so they draw
            // over the UI they point at. The queue and ZTest the materials keep cover
            // the 3D scene.
            Canvas hitCanvas = (uiHit.module as GraphicRaycaster)?.GetComponent<Canvas>();
            if (hitCanvas != null)
            {
                SortAboveCanvas(hitCanvas);
            }
        }

        // Feed this hand's pointer with the hit so the enter/exit events it carries
        // report the ray's screen position and raycast.
        PointerEventData data = this.ResolvePointer();
        if (hitUi)
        {
            // The delta is taken before position is overwritten, so it is the movement since the
            // previous hit.
            data.delta = uiHit.screenPosition - data.position;
            data.position = uiHit.screenPosition;
            data.pointerCurrentRaycast = uiHit;
        }
        else
        {
            data.delta = Vector2.zero;
            // On a miss, the last position is kept and only the raycast and delta are cleared.
            data.pointerCurrentRaycast = default;
        }

        // Events fire only when the target changes. Exit goes to the old object before enter goes
        // to the new one.
        if (target != this.hoveredObject)
        {
            if (this.hoveredObject != null)
            {
                ExecuteEvents.Execute(this.hoveredObject, data, ExecuteEvents.pointerExitHandler);
            }
            if (target != null)
            {
                ExecuteEvents.Execute(target, data, ExecuteEvents.pointerEnterHandler);
            }
            this.hoveredObject = target;
            this.hoveredSelectable = ResolveSelectable(target);
            if (this.hoveredSelectable != null)
            {
                // A hand that starts hovering a selectable takes ownership from the other hand,
                // even if the other hand is still hovering.
                selectionOwnerHandId = this.hand.Id;
            }
        }
        // pointerEnter is refreshed every frame, not only on change.
        data.pointerEnter = target;

        // Hover promotes the hovered Selectable to the EventSystem's selection, the
        // same result as keyboard navigation, and re-asserts it every frame.
        this.AssertSelection();
    }

    private static Selectable ResolveSelectable(GameObject target)
    {
        if (target == null)
        {
            return null;
        }
        // Searches up the parents, so hitting a child graphic such as a label resolves to its
        // enclosing control.
        Selectable selectable = target.GetComponentInParent<Selectable>();
        if (selectable == null)
        {
            return null;
        }
        if (!selectable.IsInteractable())
        {
            return null;
        }
        // Selectables without navigation are click-only, and hovering one must not
        // restyle it.
        if (selectable.navigation.mode == Navigation.Mode.None)
        {
            return null;
        }
        return selectable;
    }

    /// <summary>
    /// Only the owning hand writes the selection. A hand hovering nothing selectable gives up
    /// ownership only if it holds it, and leaves the current selection in place.
    /// </summary>
    private void AssertSelection()
    {
        if (this.hoveredSelectable == null)
        {
            if (selectionOwnerHandId == this.hand.Id)
            {
                selectionOwnerHandId = -1;
            }
            return;
        }
        if (selectionOwnerHandId != this.hand.Id)
        {
            return;
        }
        EventSystem es = EventSystem.current;
        if (es == null)
        {
            return;
        }
        if (VRMenuSelection.SliderEngaged)
        {
            // The trigger-engaged slider is being stepped by the stick - re-asserting
            // hover selection here would yank the highlight off it for the duration
            // of the engagement.
            return;
        }
        // Checked again because the control can stop being interactable after the hover began.
        if (!this.hoveredSelectable.IsInteractable())
        {
            return;
        }
        // Skips the call when the hovered control is already selected, so the selection is not set
        // again every frame.
        if (ReferenceEquals(es.currentSelectedGameObject, this.hoveredSelectable.gameObject))
        {
            return;
        }
        es.SetSelectedGameObject(this.hoveredSelectable.gameObject);
    }

    /// <summary>
    /// Puts the laser renderers on the sorting layer of the hit canvas' root canvas,
    /// one order step above it.
    /// </summary>
    private void SortAboveCanvas(Canvas canvas)
    {
        // Sorts against the root canvas, the one GraphicRaycaster results sort through.
        Canvas root = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
        int layer = root.sortingLayerID;
        int order = root.sortingOrder + 1;
        // Unchanged layer and order skip the renderer writes.
        if (layer == this.appliedSortingLayer && order == this.appliedSortingOrder)
        {
            return;
        }
        this.appliedSortingLayer = layer;
        this.appliedSortingOrder = order;
        this.line.sortingLayerID = layer;
        this.line.sortingOrder = order;
        this.dotRenderer.sortingLayerID = layer;
        this.dotRenderer.sortingOrder = order;
    }

    /// <summary>
    /// One reused PointerEventData per hand, invalidated when the current EventSystem
    /// instance changes (scene transitions).
    /// </summary>
    private PointerEventData ResolvePointer()
    {
        // Reuses the cached pointer while the same EventSystem is current, so hover state carried
        // on it survives between frames.
        if (this.pointer != null && ReferenceEquals(this.pointerOwner, EventSystem.current))
        {
            return this.pointer;
        }
        this.pointerOwner = EventSystem.current;
        // The pointer id is negative and differs per hand. For example, hand id 1 gives -101.
        this.pointer = new PointerEventData(this.pointerOwner)
        {
            pointerId = -100 - this.hand.Id,
            button = PointerEventData.InputButton.Left,
        };
        return this.pointer;
    }

    private void ClearHover()
    {
        if (this.hoveredObject == null)
        {
            return;
        }
        // Exit uses the hand's own pointer, so handlers see the same pointer that entered.
        ExecuteEvents.Execute(this.hoveredObject, this.ResolvePointer(), ExecuteEvents.pointerExitHandler);
        this.hoveredObject = null;
        this.hoveredSelectable = null;
    }

    private static bool TryRaycastUI(
        Vector3 origin,
        Vector3 direction,
        List<GraphicRaycaster> raycasters,
        out RaycastResult best,
        out float bestRayDistance,
        out float nearestPlaneDistance)
    {
        // On a miss, best stays default and bestRayDistance stays NaN; callers must check the
        // return value before using them.
        best = default;
        bestRayDistance = float.NaN;
        nearestPlaneDistance = float.PositiveInfinity;
        bool found = false;
        foreach (GraphicRaycaster raycaster in raycasters)
        {
            if (raycaster == null || !raycaster.isActiveAndEnabled)
            {
                continue;
            }
            Canvas canvas = raycaster.GetComponent<Canvas>();
            // Only world-space canvases with a camera qualify, because the hit point must be
            // projected through that camera.
            if (canvas == null || canvas.renderMode != RenderMode.WorldSpace || canvas.worldCamera == null)
            {
                continue;
            }

            Transform canvasTransform = canvas.transform;
            Vector3 planeNormal = canvasTransform.forward;
            float denom = Vector3.Dot(direction, planeNormal);
            // A near-zero dot product means the ray runs parallel to the canvas plane and never
            // meets it.
            if (Mathf.Abs(denom) < 1e-5f)
            {
                continue;
            }

            // Ray-plane distance is the dot of (canvas position minus origin) with the normal,
            // divided by the dot of direction with the normal. For example, a canvas 2 ahead with
            // the normal along the ray gives 2 divided by 1, which is 2. The sign cancels, so
            // canvases facing either way work.
            float distance = Vector3.Dot(canvasTransform.position - origin, planeNormal) / denom;
            // Planes behind the hand, or farther than 6, are ignored.
            if (distance <= 0f || distance > MaxDistance)
            {
                continue;
            }
            // The nearest plane is recorded before the graphic raycast, so an empty area of a
            // canvas still stops the visual line.
            if (distance < nearestPlaneDistance)
            {
                nearestPlaneDistance = distance;
            }

            Vector3 worldPoint = origin + direction * distance;
            Vector2 screen = canvas.worldCamera.WorldToScreenPoint(worldPoint);

            var evt = new PointerEventData(EventSystem.current) { position = screen };
            // The buffer is shared across all pointers and cleared before each raycaster fills it.
            ResultsBuffer.Clear();
            raycaster.Raycast(evt, ResultsBuffer);

            if (ResultsBuffer.Count == 0)
            {
                continue;
            }

            // GraphicRaycaster orders its results front-most first, so only the first result is
            // compared across canvases.
            RaycastResult result = ResultsBuffer[0];
            // Replaces the result's screen position with the projected point, which UpdateFrame
            // copies into the pointer.
            result.screenPosition = screen;

            if (!found || SortsAbove(result, best))
            {
                best = result;
                // Stores the plane distance along the ray, which UpdateFrame uses to place the
                // line end and the dot.
                bestRayDistance = distance;
                found = true;
            }
        }

        return found;
    }

    private static readonly List<RaycastResult> ResultsBuffer = new List<RaycastResult>();

    /// <summary>
    /// Whether the candidate sorts strictly above the incumbent: the raycaster modules'
    /// sort and render priorities first, then sorting layer value, sorting order and
    /// depth; distance and index break ties so the result never depends on the
    /// raycaster list order.
    /// </summary>
    private static bool SortsAbove(RaycastResult candidate, RaycastResult incumbent)
    {
        // Module priorities are compared only when both results carry a module. Otherwise
        // comparison starts at the sorting layer.
        if (candidate.module != null && incumbent.module != null)
        {
            if (candidate.module.sortOrderPriority != incumbent.module.sortOrderPriority)
            {
                return candidate.module.sortOrderPriority > incumbent.module.sortOrderPriority;
            }
            if (candidate.module.renderOrderPriority != incumbent.module.renderOrderPriority)
            {
                return candidate.module.renderOrderPriority > incumbent.module.renderOrderPriority;
            }
        }
        if (candidate.sortingLayer != incumbent.sortingLayer)
        {
            // Layer ids are not ordered, so they are compared by their position in the layer list.
            return SortingLayer.GetLayerValueFromID(candidate.sortingLayer)
                 > SortingLayer.GetLayerValueFromID(incumbent.sortingLayer);
        }
        if (candidate.sortingOrder != incumbent.sortingOrder)
        {
            return candidate.sortingOrder > incumbent.sortingOrder;
        }
        if (candidate.depth != incumbent.depth)
        {
            return candidate.depth > incumbent.depth;
        }
        if (!Mathf.Approximately(candidate.distance, incumbent.distance))
        {
            // At equal depth the nearer result wins, and the lower index breaks a remaining tie.
            return candidate.distance < incumbent.distance;
        }
        return candidate.index < incumbent.index;
    }
}
