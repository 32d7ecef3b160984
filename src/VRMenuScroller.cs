namespace WhiteKnuckleVRMod;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Keeps the settings menu's selected button in view by scrolling its ScrollRect
/// content. Watches EventSystem.currentSelectedGameObject - the laser's hover is
/// what drives that, see <see cref="VRLaserPointer"/> - and brings whichever direct
/// child of the content contains it into view, only once it drops past the
/// viewport edge.
/// </summary>
internal class VRMenuScroller : MonoBehaviour
{
    private ScrollRect scroll;
    private RectTransform content;
    private RectTransform viewport;
    private GameObject lastSelected;
    private readonly Vector3[] worldCorners = new Vector3[4];

    public void Initialize(ScrollRect scrollRect, RectTransform contentRect, RectTransform viewportRect)
    {
        this.scroll = scrollRect;
        this.content = contentRect;
        this.viewport = viewportRect;
    }

    private void Update()
    {
        if (this.scroll == null || this.content == null || this.viewport == null)
        {
            return;
        }
        if (EventSystem.current == null)
        {
            return;
        }
        GameObject selected = EventSystem.current.currentSelectedGameObject;
        // Scrolls only when the selection changes, so the player can still scroll freely
        // afterward.
        if (selected == null || ReferenceEquals(selected, this.lastSelected))
        {
            return;
        }
        this.lastSelected = selected;

        if (!(selected.transform is RectTransform selectedRect) ||
            !selectedRect.IsChildOf(this.content))
        {
            return;
        }

        float viewportHeight = this.viewport.rect.height;
        // Content that fits within the viewport never scrolls.
        float overflow = this.content.rect.height - viewportHeight;
        if (overflow <= 0f)
        {
            return;
        }

        RectTransform child = DirectChildOfContent(selectedRect, this.content);

        // Work in the content rect's own coordinate space: distance of the child's
        // top edge / bottom edge below the content's top.
        child.GetWorldCorners(this.worldCorners);
        // Corner 1 is top-left and corner 0 is bottom-left. Both become distances below the
        // content's top edge, in the same units as anchoredPosition.y.
        float childTopY = this.content.rect.yMax - this.content.InverseTransformPoint(this.worldCorners[1]).y;
        float childBottomY = this.content.rect.yMax - this.content.InverseTransformPoint(this.worldCorners[0]).y;

        float offset = this.content.anchoredPosition.y;
        // A row above the view scrolls so its top is flush with the viewport; a row below scrolls
        // so its bottom is flush. A row already in view leaves the offset unchanged.
        if (childTopY < offset)
        {
            offset = childTopY;
        }
        else if (childBottomY > offset + viewportHeight)
        {
            offset = childBottomY - viewportHeight;
        }

        this.content.anchoredPosition = new Vector2(
            this.content.anchoredPosition.x,
            Mathf.Clamp(offset, 0f, overflow));
    }

    /// <summary>
    /// Walks up from the descendant until its parent is the content root, stopping
    /// early at a parent that is not a RectTransform.
    /// </summary>
    private static RectTransform DirectChildOfContent(RectTransform descendant, RectTransform contentRect)
    {
        RectTransform current = descendant;
        // Walking also stops at the root of the hierarchy; if the content is never reached, the
        // topmost RectTransform found is used.
        while (current.parent != null && current.parent != contentRect)
        {
            if (!(current.parent is RectTransform parentRect))
            {
                break;
            }
            current = parentRect;
        }
        return current;
    }
}
