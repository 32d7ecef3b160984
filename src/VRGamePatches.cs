using System.Collections.Generic;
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

            // The turn stick already turned the body in the pipeline; while the controllers drive
            // the game's pad input, the game must not turn it a second time from the same stick.
            if (VRVirtualGamepad.VrIsActive)
            {
                InputManager.GetVector("Look").vector = Vector2.zero;
            }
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
        internal struct StepState
        {
            public VRCameraSpoof Spoof;
            public Transform Camera;
            public Vector3 CameraLocalPosition;
            public Quaternion CameraLocalRotation;
        }

        [HarmonyPrefix]
        private static void AimMovement(ENT_Player __instance, out StepState __state)
        {
            __state = default;
            if (!VRRenderingPipeline.vrInitialized || InputManager.instance == null)
            {
                return;
            }

            // The step moves the player; the spoof restores the camera's world pose, so its place
            // on the player is kept to be put back after the step.
            __state.Camera = __instance.camTransform;
            if (__state.Camera != null)
            {
                __state.CameraLocalPosition = __state.Camera.localPosition;
                __state.CameraLocalRotation = __state.Camera.localRotation;
            }
            VRClimbControl.Apply(__instance);
            Vector3 intent = VRClimbControl.LastClimbIntentDirection;
            Camera vrCamera = VRRenderingPipeline.VrCamera;
            if (intent != Vector3.zero)
            {
                Vector3 direction = VRClimbControl.ProjectIntentOffSurface(__instance, intent, Vector3.up);
                __state.Spoof = VRCameraSpoof.FaceDirection(direction, __instance.transform.up);
            }
            else if (vrCamera != null)
            {
                Transform eye = vrCamera.transform;
                __state.Spoof = VRCameraSpoof.LookFrom(eye.position, eye.forward, eye.up);
            }
        }

        [HarmonyPostfix]
        private static void RestoreCamera(StepState __state)
        {
            __state.Spoof.Dispose();
            if (__state.Camera != null)
            {
                __state.Camera.localPosition = __state.CameraLocalPosition;
                __state.Camera.localRotation = __state.CameraLocalRotation;
            }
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

    /// <summary>
    /// The game picks what a hand takes with its camera's ray. For that call the ray is pointed
    /// from the VR hand: into the open bag, along a carried prop's or held item's hand ray, or at
    /// what the hand reaches for.
    /// </summary>
    [HarmonyPatch(typeof(ENT_Player), "HandInteraction")]
    internal static class ENT_Player_HandInteraction_Patch
    {
        private static readonly VRReach.ReachSample[] samples = new VRReach.ReachSample[VRReach.MaxSamples];

        internal struct AimState
        {
            public VRCameraSpoof Spoof;
            public bool BagAim;
            public bool CarriedProp;
            public int InteractMask;
        }

        [HarmonyPrefix]
        private static void AimHand(ENT_Player __instance, int hand, out AimState __state)
        {
            __state = default;
            ENT_Player.Hand gameHand = __instance.hands[hand];
            __state.CarriedProp = CarriesProp(gameHand);
            __state.InteractMask = __instance.interactMask;
            if (!VRRenderingPipeline.MotionControlsActive)
            {
                return;
            }

            // A hand that does not reach keeps no reach results, so it shows no reach marker.
            VRReach.ClearHand(hand);
            HandItem handItem = gameHand.GetHandItem();
            if (VRBackpack.IsOpen)
            {
                VRBackpack.BeginBagAim(hand);
                __state.BagAim = true;
            }
            else if (__state.CarriedProp)
            {
                __state.Spoof = VRPropGrab.AimHeldProp(__instance, hand);
            }
            else if (handItem != null)
            {
                __state.Spoof = VRAimRay.AimFromHand(handItem);
            }
            else
            {
                __state.Spoof = Reach(__instance, hand);
            }
        }

        [HarmonyPostfix]
        private static void RestoreCamera(ENT_Player __instance, int hand, AimState __state)
        {
            // An item the game aimed during the call keeps that aim when the camera it may hang
            // under is put back.
            HandItem heldItem = __instance.hands[hand].GetHandItem();
            Quaternion aim = heldItem != null ? heldItem.transform.rotation : Quaternion.identity;
            __state.Spoof.Dispose();
            __instance.interactMask = __state.InteractMask;
            if (heldItem != null)
            {
                heldItem.transform.rotation = aim;
            }
            if (__state.BagAim)
            {
                VRBackpack.EndBagAim();
            }
            bool carried = CarriesProp(__instance.hands[hand]);
            if (carried && !__state.CarriedProp)
            {
                VRPropGrab.RecordGrabDistance(hand, VRReach.LastCastHitPoint[hand]);
            }
            else if (!carried && __state.CarriedProp)
            {
                VRPropGrab.ClearGrabDistance(hand);
            }
        }

        /// <summary>A prop is a physics object the hand carries.</summary>
        private static bool CarriesProp(ENT_Player.Hand hand)
        {
            return hand.currentInteract != null && hand.currentInteract.GetComponent<Rigidbody>() != null;
        }

        /// <summary>
        /// Sphere casts along the hand's reach samples. Among the hits on something the game can
        /// take, within the angle tolerance of the arm's axis, the one picked sits between the
        /// nearest and the farthest by the farthest bias; handholds and items are also picked
        /// separately for the indicators. The camera then looks at the pick from the sample that
        /// found it.
        /// </summary>
        private static VRCameraSpoof Reach(ENT_Player player, int hand)
        {
            int count = VRReach.BuildReachSamples(player, hand, samples);
            if (count == 0)
            {
                return default;
            }

            VRSettings settings = VRRenderingPipeline.Settings;
            Vector3 shoulder = VRReach.LastAxisOrigin[hand];
            Vector3 axis = VRReach.LastAxisDirection[hand];
            var hits = new List<(RaycastHit hit, int sample, bool isItem)>();
            for (int i = 0; i < count; i++)
            {
                VRReach.ReachSample sample = samples[i];
                if (!Physics.SphereCast(sample.Origin, sample.Radius, sample.Direction, out RaycastHit hit,
                        sample.Distance, player.interactMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                Clickable target = hit.collider.GetComponentInParent<Clickable>();
                if (target == null || Vector3.Angle(hit.point - shoulder, axis) > settings.reachAngleTolerance)
                {
                    continue;
                }
                hits.Add((hit, i, target is Item_Object));
            }

            int handhold = Pick(hits, shoulder, false, settings.reachFarthestBias);
            int item = Pick(hits, shoulder, true, settings.reachFarthestBias);
            int best = Pick(hits, shoulder, null, settings.reachFarthestBias);
            if (handhold >= 0)
            {
                VRReach.HasHandhold[hand] = true;
                VRReach.HandholdPoint[hand] = hits[handhold].hit.point;
            }
            if (item >= 0)
            {
                VRReach.HasItem[hand] = true;
                VRReach.ItemPoint[hand] = hits[item].hit.point;
            }
            if (best < 0)
            {
                // The game's ray is as long as its interact distance, which a short reach does
                // not cover: laid along the arm it would run behind the shoulder or past the
                // reach. The game's ray is masked off for this call instead, so it finds nothing
                // the reach did not.
                player.interactMask = 0;
                return default;
            }

            RaycastHit picked = hits[best].hit;
            VRReach.HasLastCastHit[hand] = true;
            VRReach.LastCastHitPoint[hand] = picked.point;
            VRReach.LastCastHitNormal[hand] = picked.normal;
            VRReach.LastCastHitIsHandhold[hand] = !hits[best].isItem;
            Vector3 origin = samples[hits[best].sample].Origin;
            return VRCameraSpoof.LookFrom(origin, picked.point - origin, Vector3.up);
        }

        /// <summary>
        /// The hit closest to the distance that lies the farthest bias of the way from the
        /// nearest hit to the farthest; items only, handholds only, or either (null).
        /// </summary>
        private static int Pick(List<(RaycastHit hit, int sample, bool isItem)> hits, Vector3 shoulder, bool? items, float farthestBias)
        {
            float nearest = float.MaxValue;
            float farthest = 0f;
            foreach (var entry in hits)
            {
                if (items == null || entry.isItem == items)
                {
                    float distance = Vector3.Distance(shoulder, entry.hit.point);
                    nearest = Mathf.Min(nearest, distance);
                    farthest = Mathf.Max(farthest, distance);
                }
            }

            float wanted = Mathf.Lerp(nearest, farthest, farthestBias);
            int pick = -1;
            float pickError = float.MaxValue;
            for (int i = 0; i < hits.Count; i++)
            {
                if (items != null && hits[i].isItem != items)
                {
                    continue;
                }
                float error = Mathf.Abs(Vector3.Distance(shoulder, hits[i].hit.point) - wanted);
                if (error < pickError)
                {
                    pick = i;
                    pickError = error;
                }
            }
            return pick;
        }
    }

    /// <summary>
    /// Under motion controls the game's inventory script sees one synthetic Inventory button and
    /// the pocket taps for its run; the real button states come back after it, even when it
    /// throws. Without them the game's own buttons pass untouched.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Update")]
    internal static class Inventory_Patch
    {
        [HarmonyPrefix]
        private static void OverrideButtons()
        {
            if (!VRRenderingPipeline.MotionControlsActive)
            {
                return;
            }

            VRBackpack.BeginInventoryButtonOverride();
            VRPocketDrop.BeginPocketButtonOverride();
        }

        [HarmonyFinalizer]
        private static void RestoreButtons()
        {
            VRPocketDrop.EndPocketButtonOverride();
            VRBackpack.EndInventoryButtonOverride();
        }
    }

    /// <summary>
    /// A menu screen opened under motion controls selects its first control, so the lasers and
    /// the stick have a starting point; closing it releases a slider engaged in it.
    /// </summary>
    [HarmonyPatch(typeof(UI_MenuScreen))]
    internal static class UI_MenuScreen_Patch
    {
        [HarmonyPostfix]
        [HarmonyPatch("OpenScreen")]
        private static void SelectFirst(UI_MenuScreen __instance)
        {
            if (VRRenderingPipeline.MotionControlsActive)
            {
                VRMenuSelection.SelectFirstInteractable(__instance.gameObject);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch("CloseScreen")]
        private static void ReleaseSliders(UI_MenuScreen __instance)
        {
            foreach (DarkMachine.UI.SubmitSlider slider in __instance.GetComponentsInChildren<DarkMachine.UI.SubmitSlider>(true))
            {
                VRMenuSelection.ReleaseSliderEngagement(slider);
            }
        }
    }

    /// <summary>A held lever follows the ray of the hand holding it.</summary>
    [HarmonyPatch(typeof(CL_HoldLever), "Update")]
    internal static class CL_HoldLever_Patch
    {
        [HarmonyPrefix]
        private static void AimLever(CL_HoldLever __instance, out VRCameraSpoof __state)
        {
            __state = VRPropGrab.AimLever(__instance);
        }

        [HarmonyPostfix]
        private static void RestoreCamera(VRCameraSpoof __state)
        {
            __state.Dispose();
        }
    }

    /// <summary>
    /// The game's handhold shimmer is phased on the screen; while its extra shimmer is on it is
    /// replaced by a wave fixed in the world.
    /// </summary>
    [HarmonyPatch(typeof(CL_Handhold), "Update")]
    internal static class CL_Handhold_Patch
    {
        [HarmonyPostfix]
        private static void ApplyWorldSpaceWave(CL_Handhold __instance)
        {
            Renderer renderer = __instance.GetComponent<Renderer>();
            if (VRShimmer.HandholdShimmerEnabled && renderer != null)
            {
                VRShimmer.ApplyWorldSpaceWave(renderer);
            }
        }
    }
}
