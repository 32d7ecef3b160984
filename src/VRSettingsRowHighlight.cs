namespace WhiteKnuckleVRMod;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Paints a row's background while any member of its selectable set is currently the
/// EventSystem's selected object - which the laser's hover assertion (see
/// VRLaserPointer) drives.
/// </summary>
internal class VRSettingsRowHighlight : MonoBehaviour
{
    public Image background;
    public Selectable[] members;
    public Color normalColor;
    public Color selectedColor;

    private void Update()
    {
        if (this.background == null || this.members == null)
        {
            return;
        }
        // No EventSystem counts as nothing selected, so every row shows the normal color.
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        bool isSelected = false;
        foreach (Selectable member in this.members)
        {
            if (member != null && ReferenceEquals(selected, member.gameObject))
            {
                isSelected = true;
                break;
            }
        }
        // The color is written every frame, so it also overrides any other code that changes the
        // background color.
        this.background.color = isSelected ? this.selectedColor : this.normalColor;
    }
}
