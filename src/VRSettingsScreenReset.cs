namespace WhiteKnuckleVRMod;

using UnityEngine;

/// <summary>
/// Puts each VR screen's CanvasGroup back to its pre-show state - invisible,
/// non-interactable, not blocking raycasts - every time the screen's GameObject is
/// enabled, and invalidates the menu's cached canvas groups.
/// </summary>
internal class VRSettingsScreenReset : MonoBehaviour
{
    public CanvasGroup group;

    private void OnEnable()
    {
        // This runs before the null check, so the cache is invalidated even when no group is
        // assigned.
        VRRenderingPipeline.InvalidateMenuCanvasGroupCache();
        if (this.group == null)
        {
            return;
        }
        this.group.alpha = 0f;
        this.group.interactable = false;
        this.group.blocksRaycasts = false;
    }
}
