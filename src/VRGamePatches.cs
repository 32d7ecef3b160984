using HarmonyLib;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// A terminal's camera takeover moves the VR head to the terminal camera while it lasts.
    /// </summary>
    [HarmonyPatch(typeof(UT_CameraTakeover))]
    internal static class UT_CameraTakeover_Patch
    {
        [HarmonyPostfix]
        [HarmonyPatch("OnEnable")]
        private static void BeginTakeover(UT_CameraTakeover __instance)
        {
            VRTerminalView.BeginTakeover(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnDisable")]
        private static void EndTakeover(UT_CameraTakeover __instance)
        {
            VRTerminalView.EndTakeover(__instance);
        }
    }

    /// <summary>
    /// The game's own screen vignettes are hidden as soon as its UI manager starts; the VR
    /// overlay draws them instead.
    /// </summary>
    [HarmonyPatch(typeof(CL_UIManager), "Start")]
    internal static class CL_UIManager_Patch
    {
        [HarmonyPostfix]
        private static void HideVanillaVignettes()
        {
            VRVignetteOverlay.HideVanillaVignetteImagesNow();
        }
    }
}
