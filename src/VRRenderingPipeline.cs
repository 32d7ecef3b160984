using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using DarkMachine.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// The plugin: loads the settings, stages and starts the XR runtime, patches the game, and
    /// drives the VR parts from the scene loads and the frame loop.
    /// </summary>
    [BepInPlugin(VRPluginInfo.PLUGIN_GUID, VRPluginInfo.PLUGIN_NAME, VRPluginInfo.PLUGIN_VERSION)]
    public class VRRenderingPipeline : BaseUnityPlugin
    {
        public static VRSettings Settings;
        public static ManualLogSource StaticLogger;
        public static bool vrInitialized;
        public static Camera VrCamera;
        public static Camera mainCamera;

        /// <summary>
        /// Patches are applied once per process; a second plugin instance reuses them rather than
        /// stacking another copy of every patch.
        /// </summary>
        private static Harmony harmony;

        private static readonly List<CanvasGroup> registeredMenuGroups = new List<CanvasGroup>();
        private static List<CanvasGroup> menuGroupCache;

        /// <summary>
        /// Playspace-to-world rotation of the rig: the view's yaw less the playspace facing, so
        /// RigRotation * VRFacing.PlayspaceRotation is the body's frame.
        /// </summary>
        public static Quaternion RigRotation { get; private set; } = Quaternion.identity;

        private GameObject rig;
        private Vector3 headPlayspace;
        private Quaternion headRotation = Quaternion.identity;

        /// <summary>
        /// The yaw the view is built on. It follows the body's yaw, or with Follow Platform
        /// Rotation off, only the turning and the playspace facing.
        /// </summary>
        private float viewYaw;
        private float lastFacingYaw;
        private Transform viewPlayer;
        private bool snapTurnArmed = true;

        /// <summary>
        /// The terminal view's head position, advanced once a frame in Update and reused when
        /// the camera is placed in LateUpdate.
        /// </summary>
        private bool headFromTerminal;
        private Vector3 terminalHeadWorld;

        /// <summary>
        /// The menus' parent on the rig: at the head, turned to the menu yaw (in the rig's
        /// playspace frame), which follows the head's yaw past the deadzone as the bag does.
        /// </summary>
        private Transform menuAnchor;
        private float menuYaw;
        private bool menuPlaced;
        private bool menuFollowingLook;

        private VRLaserPointer[] lasers;
        private VRItemAimBeam[] aimBeams;
        private VRBagPlacementMarker placementMarker;

        /// <summary>Per hand: the marker on what the hand would take, and on the other candidate.</summary>
        private Renderer[] primaryIndicators;
        private Renderer[] secondaryIndicators;

        public static bool MotionControlsActive => vrInitialized && Settings.useMotionControls;

        /// <summary>
        /// True while paused, in the main menu, or while any menu canvas group shows (active, with
        /// alpha above 0).
        /// </summary>
        public static bool MenuOpen
        {
            get
            {
                if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)
                {
                    return true;
                }

                if (SceneManager.GetActiveScene().name == Scenes.MainMenu)
                {
                    return true;
                }

                // The scene's menu screens are looked up once and kept until the cache is
                // invalidated, so the per-frame check costs no object search.
                if (menuGroupCache == null)
                {
                    // Hidden screens are included, as most screens are closed when the cache is
                    // filled.
                    menuGroupCache = Resources.FindObjectsOfTypeAll<UI_MenuScreen>()
                        .Where(screen => screen.gameObject.scene.IsValid())
                        .Select(screen => screen.GetComponent<CanvasGroup>())
                        .Where(group => group != null)
                        .ToList();
                }

                return registeredMenuGroups.Concat(menuGroupCache)
                    .Any(group => group != null && group.isActiveAndEnabled && group.alpha > 0f);
            }
        }

        public static void RegisterMenuCanvasGroup(CanvasGroup group)
        {
            if (group != null && !registeredMenuGroups.Contains(group))
            {
                registeredMenuGroups.Add(group);
            }
        }

        public static void InvalidateMenuCanvasGroupCache()
        {
            menuGroupCache = null;
        }

        private void Awake()
        {
            StaticLogger = Logger;
            vrInitialized = false;
            Settings = VRSettingsManager.Load(Logger);
            BepInExConfigGuard.EnsureManagerObjectHidden(Logger);

            // With VR switched off the game runs flat: nothing is staged, patched or started.
            if (!Settings.activateVR)
            {
                Logger.LogInfo("activateVR is false in VRToggle.json - VR stays off and the game runs unmodified.");
                return;
            }

            VRDataFolderGuard.EnsureRedistFilesPresent(Logger);
            XRLibraryInjector.ForceLoadDLLs(Logger);
            ShaderPatcher.TryLoadBundle(Logger);

            if (harmony == null)
            {
                harmony = new Harmony(VRPluginInfo.PLUGIN_GUID);
                harmony.PatchAll(typeof(VRRenderingPipeline).Assembly);
            }

            SceneManager.sceneLoaded += OnSceneLoaded;
            StartCoroutine(StartXR());
        }

        /// <summary>
        /// Runs the XR start, then marks VR live only if a display subsystem is running.
        /// </summary>
        private IEnumerator StartXR()
        {
            yield return VRDeviceLoader.InitializeXRSubsystems(Logger, ShaderPatcher.BundleLoaded);

            var displays = new List<XRDisplaySubsystem>();
            SubsystemManager.GetInstances(displays);
            if (!displays.Any(display => display.running))
            {
                yield break;
            }

            vrInitialized = true;
            XRSettings.eyeTextureResolutionScale = Settings.renderScale;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ResetSceneState();
            mainCamera = Camera.main;
            BuildRig();

            // Screen-space canvases show on no headset: each root canvas (hidden ones too) is
            // moved into the world in front of the rig, nested canvases in place.
            foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>())
            {
                if (canvas.gameObject.scene.IsValid() && canvas.rootCanvas == canvas && canvas.renderMode != RenderMode.WorldSpace)
                {
                    CanvasManager.ConvertCanvasHierarchyToWorldSpace(canvas, menuAnchor, VrCamera, Logger);
                }
            }
            VRPauseMenuTab.InjectAllInScene(Logger);
            ShaderPatcher.PatchLoadedMaterials(Logger);
            if (Settings.verboseLogging)
            {
                ShaderPatcher.LogShaderCensus(Logger);
            }
            VRShimmer.FlattenSpatialPhase(Logger);
            VRVignetteOverlay.HideVanillaVignetteImagesNow();
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                VRSoftDepth.CompensateHierarchy(root.transform);
            }
        }

        private void ResetSceneState()
        {
            VRBackpack.Reset();
            VRThrowGesture.Reset();
            VRHandSwapGesture.Reset();
            VRPhysicalCrouch.Reset();
            VRLookOffset.Reset();
            VRTerminalView.Reset();
            VRCameraFade.Reset();
            VRVignetteOverlay.Reset();
            VRDeathEffects.Reset();
            VRPlayerBody.Reset();
            VRHandCollision.Reset();
            VRReach.Clear();
            VROverlayLayerTracker.Clear();
            VRMenuSelection.ClearSliderEngagement();
            VRHandInput.ClearPoseHistory();
            registeredMenuGroups.Clear();
            InvalidateMenuCanvasGroupCache();
            viewPlayer = null;
            headFromTerminal = false;
            menuPlaced = false;
        }

        /// <summary>
        /// The rig root carries the VR camera. Its clip planes are its own; VRSoftDepth rescales
        /// soft effects from the game's planes to these.
        /// </summary>
        private void BuildRig()
        {
            rig = new GameObject("VRRig");
            var cameraObject = new GameObject("VRCamera");
            cameraObject.transform.SetParent(rig.transform, false);
            VrCamera = cameraObject.AddComponent<Camera>();
            VrCamera.nearClipPlane = 0.01f;
            VrCamera.farClipPlane = 1000f;

            menuAnchor = new GameObject("VRMenuAnchor").transform;
            menuAnchor.SetParent(rig.transform, false);
            placementMarker = new VRBagPlacementMarker(rig.transform, new Color(0.4f, 0.9f, 1f, 0.9f));
            lasers = new VRLaserPointer[2];
            aimBeams = new VRItemAimBeam[2];
            primaryIndicators = new Renderer[2];
            secondaryIndicators = new Renderer[2];
            for (int hand = 0; hand < 2; hand++)
            {
                lasers[hand] = new VRLaserPointer(VRHandInput.Hands[hand], rig.transform, new Color(0.55f, 0.8f, 1f, 0.9f));
                aimBeams[hand] = new VRItemAimBeam(rig.transform, new Color(1f, 0.85f, 0.3f, 0.8f));
                primaryIndicators[hand] = CreateIndicator("VR Interact Indicator " + hand);
                secondaryIndicators[hand] = CreateIndicator("VR Secondary Interact Indicator " + hand);
            }
        }

        /// <summary>A small unlit dot that marks a point a hand can take.</summary>
        private Renderer CreateIndicator(string name)
        {
            GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            dot.name = name;
            // Its collider would block the reach casts that place it.
            Destroy(dot.GetComponent<Collider>());
            dot.transform.SetParent(rig.transform, false);
            dot.transform.localScale = Vector3.one * 0.03f;
            Renderer renderer = dot.GetComponent<Renderer>();
            renderer.material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Standard"));
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.enabled = false;
            return renderer;
        }

        private void Update()
        {
            if (!vrInitialized)
            {
                return;
            }

            VRHandInput.Advance();
            VRControllerProfile.Refresh(Logger);

            // A missing pose keeps the last one, so a tracking drop-out freezes the view instead
            // of snapping it to the playspace origin.
            InputDevice head = InputDevices.GetDeviceAtXRNode(XRNode.Head);
            if (head.TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 position))
            {
                headPlayspace = position;
            }
            if (head.TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion rotation))
            {
                headRotation = rotation;
            }
            VRFacing.Advance(headRotation, Time.unscaledTime, Time.unscaledDeltaTime);

            ENT_Player player = ENT_Player.playerObject;
            Turn(player);
            // The turn stick drives menus while one is open, so it raises no look-up offset then.
            VRLookOffset.Advance(MenuOpen ? 0f : VRHandInput.TurnHand.Stick.y, Time.unscaledDeltaTime);
            VRPhysicalCrouch.Advance();
            VRPhysicalCrouch.RefreshCameraOffset(headPlayspace.y);

            Vector3 bodyHead = DefaultHeadWorld(player);
            headFromTerminal = VRTerminalView.TryGetHeadWorldPosition(
                bodyHead, headPlayspace, RigRotation, out terminalHeadWorld);
            Vector3 headWorld = headFromTerminal ? terminalHeadWorld : bodyHead;
            VRHandInput.RefreshWorldPoses(headWorld, headPlayspace, RigRotation, RigRotation);
            VRHandCollision.Solve(headWorld);
            PlaceHandVisuals(player);

            VRVirtualGamepad.Ensure(Logger);
            VRVirtualGamepad.Submit();
            VRThrowGesture.Advance();
            VRHandSwapGesture.Advance();
            VRMenuHold.Advance();
            VRPocketDrop.Advance();
            VRBackpack.Advance();
            VRPlayerBody.Advance();
            VRCameraFade.Advance(VrCamera);
            if (Settings.vignetteEnabled)
            {
                VRVignetteOverlay.Advance(VrCamera);
            }
            VRDeathEffects.Advance(VrCamera);
        }

        /// <summary>
        /// While a menu is open each hand points a laser at the UI; a trigger press from a hand
        /// resting on a control presses the selected control, or engages or releases a slider.
        /// </summary>
        private void UpdateLasers()
        {
            if (lasers == null)
            {
                return;
            }

            bool menuOpen = MenuOpen;
            List<GraphicRaycaster> raycasters = menuOpen ? FindObjectsOfType<GraphicRaycaster>().ToList() : null;
            for (int hand = 0; hand < lasers.Length; hand++)
            {
                if (!menuOpen)
                {
                    lasers[hand].SetVisible(false);
                    continue;
                }

                lasers[hand].UpdateFrame(raycasters, Settings.laserPitchOffsetDegrees);
                if (lasers[hand].IsHoveringControl && VRHandInput.Hands[hand].Trigger.Down)
                {
                    PressSelectedControl();
                }
            }
        }

        private static void PressSelectedControl()
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (selected == null)
            {
                return;
            }

            SubmitSlider slider = selected.GetComponent<SubmitSlider>();
            if (slider != null)
            {
                VRMenuSelection.ToggleSliderEngagement(slider);
            }
            else
            {
                ExecuteEvents.Execute(selected, new BaseEventData(eventSystem), ExecuteEvents.submitHandler);
            }
        }

        /// <summary>
        /// Out of menus: the aim beam of a hand holding an item, the bag placement marker where a
        /// held item would go, and the interact indicators on what each hand would take (in the
        /// bag, the item it would pick), with the other candidate fainter.
        /// </summary>
        private void UpdateHandMarkers(ENT_Player player)
        {
            if (aimBeams == null)
            {
                return;
            }

            bool inMenu = MenuOpen;
            bool placing = false;
            for (int hand = 0; hand < 2 && !inMenu && !placing; hand++)
            {
                if (VRBackpack.TryGetPlacementPoint(hand, out Vector3 point, out Quaternion plane))
                {
                    placementMarker.UpdateFrame(point, plane, Settings.bagPlacementMarkerRadius, VRHandInput.Hands[hand].WorldPosition);
                    placing = true;
                }
            }
            if (!placing)
            {
                placementMarker.SetVisible(false);
            }

            for (int hand = 0; hand < 2; hand++)
            {
                bool holdingItem = player != null && hand < player.hands.Length && player.hands[hand].GetHandItem() != null;
                if (!inMenu && holdingItem && VRAimRay.TryGetHandRay(hand, out Vector3 origin, out Vector3 direction))
                {
                    aimBeams[hand].UpdateFrame(origin, direction);
                }
                else
                {
                    aimBeams[hand].SetVisible(false);
                }

                bool show = !inMenu && Settings.showInteractIndicators && VRReach.HasLastCastHit[hand];
                bool onHandhold = VRReach.LastCastHitIsHandhold[hand];
                if (!inMenu && Settings.showInteractIndicators && VRBackpack.IsOpen)
                {
                    bool hovering = VRBackpack.TryGetHoverPoint(hand, out Vector3 hover);
                    ShowIndicator(primaryIndicators[hand], hovering, hover, 1f);
                    ShowIndicator(secondaryIndicators[hand], false, hover, 1f);
                    continue;
                }
                ShowIndicator(primaryIndicators[hand], show, VRReach.LastCastHitPoint[hand], 1f);
                bool other = onHandhold ? VRReach.HasItem[hand] : VRReach.HasHandhold[hand];
                ShowIndicator(secondaryIndicators[hand], show && other && Settings.showSecondaryInteractIndicator,
                    onHandhold ? VRReach.ItemPoint[hand] : VRReach.HandholdPoint[hand], Settings.secondaryIndicatorAlpha);
            }
        }

        private static void ShowIndicator(Renderer indicator, bool visible, Vector3 point, float alpha)
        {
            indicator.enabled = visible;
            if (visible)
            {
                indicator.transform.position = point;
                indicator.sharedMaterial.color = new Color(1f, 1f, 1f, alpha);
            }
        }

        /// <summary>
        /// The body turns with the playspace facing and with the turn stick, so a sustained real
        /// turn and a stick turn both turn the player. The rig rotation is rebuilt from the view's
        /// yaw.
        /// </summary>
        private void Turn(ENT_Player player)
        {
            float facingDelta = Mathf.DeltaAngle(lastFacingYaw, VRFacing.PlayspaceYawDegrees);
            lastFacingYaw = VRFacing.PlayspaceYawDegrees;
            float turn = TurnDegrees(VRHandInput.TurnHand);

            if (player != null)
            {
                Transform body = player.transform;
                // A new player starts the view at its own yaw, with no carried-over facing change.
                if (body != viewPlayer)
                {
                    viewPlayer = body;
                    viewYaw = MathUtils.YawDegrees(body.rotation);
                    facingDelta = 0f;
                }
                body.rotation = Quaternion.AngleAxis(facingDelta + turn, Vector3.up) * body.rotation;
            }

            if (player != null && Settings.followPlatformRotation)
            {
                viewYaw = MathUtils.YawDegrees(player.transform.rotation);
            }
            else
            {
                viewYaw += facingDelta + turn;
            }
            RigRotation = Quaternion.AngleAxis(viewYaw, Vector3.up) * Quaternion.Inverse(VRFacing.PlayspaceRotation);
        }

        /// <summary>
        /// This frame's stick turn in degrees. The turn stick drives menus while one is open,
        /// so nothing turns then.
        /// </summary>
        private float TurnDegrees(VRHand turnHand)
        {
            float x = turnHand.IsTracked && !MenuOpen ? turnHand.Stick.x : 0f;
            switch (Settings.turnStyle)
            {
                case "smooth":
                    return x * Settings.smoothTurnSpeed * Time.unscaledDeltaTime;
                case "snap":
                    // One step per flick: the stick has to come back inside the deadzone before
                    // the next step arms.
                    if (Mathf.Abs(x) < VRPluginConstants.SNAP_TURN_DEADZONE)
                    {
                        snapTurnArmed = true;
                        return 0f;
                    }
                    if (!snapTurnArmed)
                    {
                        return 0f;
                    }
                    snapTurnArmed = false;
                    return Mathf.Sign(x) * Settings.snapTurnAngle;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// The player's head, lowered by the crouch camera offset. Without a player the game's
        /// camera, or failing that the rig's own origin, stands in for it.
        /// </summary>
        private Vector3 DefaultHeadWorld(ENT_Player player)
        {
            Vector3 head;
            if (player != null && player.camTransform != null)
            {
                head = player.camTransform.position;
            }
            else if (mainCamera != null)
            {
                head = mainCamera.transform.position;
            }
            else
            {
                head = headPlayspace;
            }
            return head + Vector3.up * VRPhysicalCrouch.CameraHeightOffset;
        }

        /// <summary>
        /// The game's hand models follow the solved hands, scaled for VR, and rest a little off
        /// the surface a gripping hand holds.
        /// </summary>
        private static void PlaceHandVisuals(ENT_Player player)
        {
            if (player == null || player.hands == null)
            {
                return;
            }

            for (int i = 0; i < player.hands.Length && i < VRHandInput.Hands.Length; i++)
            {
                ENT_Player.Hand hand = player.hands[i];
                Transform visual = hand?.handModel;
                VRHand vrHand = VRHandInput.Hands[i];
                if (visual == null || !vrHand.IsTracked)
                {
                    continue;
                }

                Vector3 position = VRHandCollision.SolvedPosition(i);
                if (VRHandState.IsGrippingState(hand.interactState))
                {
                    position += VRReach.LastCastHitNormal[i] * Settings.handSurfaceOffset;
                }
                float scale = Settings.defaultHandScale * Settings.vrHandScale;
                if (hand.GetHandItem() != null)
                {
                    scale *= Settings.heldItemScale;
                }
                visual.SetPositionAndRotation(position, vrHand.WorldRotation);
                visual.localScale = Vector3.one * scale;
            }
        }

        /// <summary>
        /// The rig and camera are placed after the game has moved the player this frame; the
        /// lasers and markers under the rig are placed after it, so they do not lag a frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!vrInitialized || rig == null)
            {
                return;
            }

            Vector3 headWorld = headFromTerminal ? terminalHeadWorld : DefaultHeadWorld(ENT_Player.playerObject);
            rig.transform.SetPositionAndRotation(headWorld - RigRotation * headPlayspace, RigRotation);
            Quaternion view = RigRotation * headRotation;
            VrCamera.transform.SetPositionAndRotation(headWorld, VRLookOffset.PitchRotationFor(view) * view);
            PlaceMenuAnchor();
            VRBackpack.PlaceBag();
            UpdateLasers();
            UpdateHandMarkers(ENT_Player.playerObject);
        }

        /// <summary>
        /// Once the head's yaw leaves the deadzone the menus turn after it at menuFollowSpeed, and
        /// settle at the deadzone's edge.
        /// </summary>
        private void PlaceMenuAnchor()
        {
            float headYaw = MathUtils.YawDegrees(headRotation);
            if (!menuPlaced)
            {
                menuYaw = headYaw;
                menuPlaced = true;
            }

            if (Settings.menuFollowYaw)
            {
                float delta = Mathf.DeltaAngle(menuYaw, headYaw);
                float deadzone = Settings.menuFollowYawDeadzoneDegrees;
                menuFollowingLook |= Mathf.Abs(delta) > deadzone;
                if (menuFollowingLook)
                {
                    float targetYaw = headYaw - Mathf.Sign(delta) * deadzone;
                    menuYaw = Mathf.LerpAngle(menuYaw, targetYaw, 1f - Mathf.Exp(-Settings.menuFollowSpeed * Time.unscaledDeltaTime));
                    menuFollowingLook = Mathf.Abs(Mathf.DeltaAngle(menuYaw, targetYaw)) >= 0.5f;
                }
            }
            menuAnchor.localPosition = headPlayspace;
            menuAnchor.localRotation = Quaternion.AngleAxis(menuYaw, Vector3.up);
        }

        private void OnApplicationQuit()
        {
            VRDeviceLoader.ShutdownXR(Logger);
            VRVirtualGamepad.Remove();
        }
    }
}
