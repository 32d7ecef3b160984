namespace WhiteKnuckleVRMod;

using DarkMachine.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Selection arbitration for VR pause menus.
///
/// UnityEngine.UI.Selectable drives its visual state off
/// <c>EventSystem.current.currentSelectedGameObject</c>. The laser's hover is what
/// promotes a Selectable into currentSelectedGameObject - same outcome as a
/// key-nav, just from pointer hover instead of arrow keys; see
/// <see cref="VRLaserPointer"/>.
///
/// A menu slider can be engaged with a trigger press, after which the right stick
/// steps it until the trigger is pressed again; see
/// <see cref="ToggleSliderEngagement"/> below.
/// </summary>
internal static class VRMenuSelection
{
    private static SubmitSlider engagedSlider;

    /// <summary>True while a menu slider has been engaged and is still active -
    /// <see cref="VRLaserPointer"/> checks this before asserting hover selection, so
    /// the engaged slider keeps the selection even while the laser is aimed at some
    /// other button.
    /// </summary>
    public static bool SliderEngaged
    {
        get
        {
            // The getter also drops a destroyed or disabled slider, so a stale engagement never
            // blocks hover selection.
            if (engagedSlider == null || !engagedSlider.isActiveAndEnabled)
            {
                engagedSlider = null;
            }
            return engagedSlider != null;
        }
    }

    /// <summary>Primary-trigger press over a SubmitSlider: engage it (drive it with
    /// the stick from now on), or - if it's already the engaged one - release it.
    /// </summary>
    public static void ToggleSliderEngagement(SubmitSlider slider)
    {
        // Engaging a different slider replaces the current one; there is only ever one engaged
        // slider.
        engagedSlider = ReferenceEquals(engagedSlider, slider) ? null : slider;
    }

    /// <summary>Releases the engagement only if the given slider is the engaged one.
    /// </summary>
    public static void ReleaseSliderEngagement(SubmitSlider slider)
    {
        if (ReferenceEquals(engagedSlider, slider))
        {
            engagedSlider = null;
        }
    }

    /// <summary>Forces the engagement off regardless of which slider (or null) is
    /// currently engaged.
    /// </summary>
    public static void ClearSliderEngagement()
    {
        engagedSlider = null;
    }

    public static void SelectFirstInteractable(GameObject root)
    {
        if (root == null || EventSystem.current == null)
        {
            return;
        }
        // Includes inactive children, then skips them through IsActive, in hierarchy order; the
        // first one that qualifies wins.
        Selectable[] selectables = root.GetComponentsInChildren<Selectable>(true);
        foreach (Selectable selectable in selectables)
        {
            if (selectable == null || !selectable.IsActive() || !selectable.IsInteractable())
            {
                continue;
            }
            // Applies the same rule as hover, so click-only controls never receive focus.
            if (selectable.navigation.mode == Navigation.Mode.None)
            {
                continue;
            }
            EventSystem.current.SetSelectedGameObject(selectable.gameObject);
            return;
        }
    }
}
