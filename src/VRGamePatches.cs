using HarmonyLib;
using UnityEngine;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// The controllers' buttons reach the game's input just before the player reads it.
    /// </summary>
    [HarmonyPatch(typeof(ENT_Player), "Update")]
    internal static class ENT_Player_Update_Patch
    {
        [HarmonyPrefix]
        private static void WriteControllerInput()
        {
            if (!VRRenderingPipeline.vrInitialized || InputManager.instance == null)
            {
                return;
            }

            // The turn stick already turned the body in the pipeline; the game must not turn it
            // a second time from the same stick.
            InputManager.GetVector("Look").vector = Vector2.zero;
            VRHandButtons.Sync();
            VRPhysicalCrouch.WriteCrouchInput();
            VRHandSwapGesture.WriteSwapInput();
        }
    }

    /// <summary>
    /// Each physics step the hands' climb intent becomes the move input, and the game's camera
    /// faces the way the player should move for that step: the climb direction while hanging,
    /// otherwise the VR eye, so movement follows the head.
    /// </summary>
    [HarmonyPatch(typeof(ENT_Player), "FixedUpdate")]
    internal static class ENT_Player_FixedUpdate_Patch
    {
        [HarmonyPrefix]
        private static void AimMovement(ENT_Player __instance, out VRCameraSpoof __state)
        {
            __state = default;
            if (!VRRenderingPipeline.vrInitialized || InputManager.instance == null)
            {
                return;
            }

            VRClimbControl.Apply(__instance);
            Vector3 intent = VRClimbControl.LastClimbIntentDirection;
            Camera vrCamera = VRRenderingPipeline.VrCamera;
            if (intent != Vector3.zero)
            {
                Vector3 direction = VRClimbControl.ProjectIntentOffSurface(__instance, intent, Vector3.up);
                __state = VRCameraSpoof.FaceDirection(direction, __instance.transform.up);
            }
            else if (vrCamera != null)
            {
                Transform eye = vrCamera.transform;
                __state = VRCameraSpoof.LookFrom(eye.position, eye.forward, eye.up);
            }
        }

        [HarmonyPostfix]
        private static void RestoreCamera(VRCameraSpoof __state)
        {
            __state.Dispose();
        }
    }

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
