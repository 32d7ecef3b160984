namespace WhiteKnuckleVRMod;

using UnityEngine;

/// <summary>
/// Hold the left primary button, or a hold on the crouch stick's own click, to open the
/// full pause menu from inside the bag. Quick close is the short press.
/// </summary>
internal static class VRMenuHold
{
    /// <summary>How long the menu=true pulse is held once a hold fires. Long enough
    /// to be seen in the frame the bag closes, short enough that nothing breaks if
    /// the pulse outlives a bag close.</summary>
    private const float MenuPulseSeconds = 0.1f;
    /// <summary>
    /// -1 means no hold in progress; the hold check requires a non-negative value.
    /// </summary>
    private static float primaryHoldStart = -1f;
    private static float stickHoldStart = -1f;
    private static bool primaryMenuFired;
    private static bool stickMenuFired;
    private static float menuPulseUntil = float.NegativeInfinity;

    /// <summary>True while a committed menu hold's forced-open pulse is in its
    /// window. Reads the clock live, so a pulse that outlives its window dies by
    /// itself.</summary>
    public static bool MenuPulseActive => Time.unscaledTime < menuPulseUntil;

    public static void Advance()
    {
        // Hold-to-open owns the primary's press/release pair, and the release of a
        // long hold is what closes the bag - handing the same button read to the
        // close gesture too would let one hold both open and immediately close it.
        if (VRBackpack.HoldToOpenInventory)
        {
            primaryHoldStart = -1f;
        }
        else
        {
            VRHand left = VRHandInput.Left;
            if (left.IsTracked)
            {
                // The hold is only tracked while the hand is tracked; losing tracking cancels it.
                AdvanceHold(left.Primary, ref primaryHoldStart, ref primaryMenuFired, "Left primary");
            }
            else
            {
                primaryHoldStart = -1f;
            }
        }

        // The second gesture rides the crouch stick's click, a separate button from
        // the crouch bind. Only with toggle crouch: with hold-to-crouch the stick is
        // held for the whole crouch.
        if (!VRRenderingPipeline.Settings.toggleCrouch)
        {
            stickHoldStart = -1f;
            return;
        }
        VRHand crouchHand = VRHandInput.CrouchHand;
        if (crouchHand.IsTracked)
        {
            AdvanceHold(crouchHand.StickClick, ref stickHoldStart, ref stickMenuFired, "Crouch stick click");
        }
        else
        {
            stickHoldStart = -1f;
        }
    }

    private static void AdvanceHold(VRButton button, ref float holdStart, ref bool menuFired, string logLabel)
    {
        if (button.Down)
        {
            holdStart = Time.unscaledTime;
            menuFired = false;
        }
        // menuFired stops one long hold from firing again every frame after the threshold is
        // reached.
        if (button.Pressed && !menuFired && holdStart >= 0f
            && Time.unscaledTime - holdStart >= VRRenderingPipeline.Settings.menuHoldSeconds)
        {
            menuFired = true;
            // Measured with unscaled time so the pulse still expires while the game's time scale
            // is 0.
            menuPulseUntil = Time.unscaledTime + MenuPulseSeconds;
            // The bag is closed first, so the inventory leaves the screen before the
            // menu is asked to open.
            VRBackpack.RequestClose();
            VRLog.Verbose($"[menu] {logLabel} held - closing bag and opening pause menu");
        }
        if (button.Up)
        {
            holdStart = -1f;
        }
    }
}
