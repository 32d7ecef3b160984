/*
 * Shows the game's inventory as a world-space bag in front of the VR head while it is open.
 * Tracked hands can reach into it to aim at or place items, and game time slows while it is open.
 * Advance runs the per-frame toggle request, time dilation and hand-reach test. PlaceBag detaches
 * the bag from its camera parent and sets its position, rotation and scale from the head pose. The
 * toggle request reaches the game only through BeginInventoryButtonOverride, and
 * EndInventoryButtonOverride must follow it to restore the real button. Nested
 * BeginBagAim/EndBagAim calls hold a camera spoof aimed from the item root, and choosing that aim
 * fills the hover state read by TryGetHoverPoint.
 */
using UnityEngine;

namespace WhiteKnuckleVRMod
{
    // Places the inventory in the world in front of the VR player while it is open, lets a
    // tracked hand reaching into it aim at and place items, and slows time while it is open.
    internal static class VRBackpack
    {
        /// <summary>
        /// How long a toggle request is held before AdvanceToggleRequest lets desiredOpen fall back
        /// to the game's actual state. Example: a close requested at t=10.0 is kept until unscaled
        /// time passes 10.25.
        /// </summary>
        private const float ToggleRequestSeconds = 0.25f;

        // Radius of the item shell in the item root's local space.
        private const float ItemShellLocalRadius = 1.6f;
        /// <summary>
        /// Keeps reach and aim points just inside the shell. With local radius 1.6 at scale 1,
        /// reach is 1.568, and AimAtPlanePoint keeps a forward part of at least sqrt(2.56 − 2.4586)
        /// ≈ 0.32, so no aim lies flat in the plane.
        /// </summary>
        private const float PlacementClampFraction = 0.98f;

        // Latched by the toggle logic and serviced every frame through the Inventory
        // button override.
        private static bool desiredOpen;

        /// <summary>
        /// -1 means no pending request; unscaled time is used so the bag's own time dilation
        /// doesn't stretch the window.
        /// </summary>
        private static float desiredOpenExpiry = -1f;

        /// <summary>
        /// True while this class holds the game's timescale multiplier; it stops later open frames
        /// from saving the dilated value as the one to restore.
        /// </summary>
        static bool timeDilationApplied;
        // Snapshotted when time dilation is first entered and restored on exit.
        static float timescaleMultBeforeBag = 1f;

        // === Placement state ===
        // The bag's local scale when its baseline is captured; PlaceBag multiplies its
        // scaling onto this baseline rather than the current localScale.
        static Vector3 originalBagScale = Vector3.one;
        /// <summary>
        /// Item shell radius in world units at the captured baseline scale. PlaceBag divides the
        /// configured radius by it and does nothing while it is near zero.
        /// </summary>
        private static float unscaledShellRadius;
        private static bool bagBaselineCaptured;
        /// <summary>
        /// Bag transform already unparented; a different transform causes a fresh detach and
        /// baseline capture.
        /// </summary>
        private static Transform detachedBag;

        /// <summary>
        /// False until PlaceBag seeds bagYaw from the head; it is cleared whenever the inventory is
        /// closed, so each opening faces the current look.
        /// </summary>
        private static bool bagPlaced;
        /// <summary>
        /// Degrees about world up that the bag faces, kept apart from head yaw so the bag turns
        /// only through AdvanceBagFollow.
        /// </summary>
        private static float bagYaw;
        /// <summary>
        /// True while the bag turns to catch up with the head; placement and use presses through
        /// the bag are blocked during that turn.
        /// </summary>
        private static bool bagFollowingLook;

        /// <summary>
        /// Once the bag is within this many degrees of its follow target, following stops until the
        /// look leaves the deadzone again.
        /// </summary>
        private const float BagFollowSettleDegrees = 0.5f;

        private static VRCameraSpoof bagAimSpoof;
        /// <summary>
        /// Nesting count of BeginBagAim/EndBagAim; only the first Begin creates the spoof and only
        /// the outermost End disposes it.
        /// </summary>
        private static int bagAimDepth;
        private static float lastDiagnosticTime;

        /// <summary>
        /// Button overwritten this frame, or null when Begin changed nothing, so End knows whether
        /// there is anything to restore.
        /// </summary>
        private static InputManager.ButtonInput overriddenInventoryButton;
        private static bool savedInventoryDown;
        private static bool savedInventoryUp;
        private static bool savedInventoryPressed;

        // Hand-presence test for reaching the bag, re-evaluated every frame: the hand's
        // projection onto the bag's plane must land within the reach radius +
        // bagReachTolerance, and within bagPlaneDepth of it.
        private static readonly bool[] handReachingIn = new bool[2];
        /// <summary>
        /// The per-hand arrays below are indexed by hand id 0 or 1.
        /// </summary>
        private static readonly bool[] hoverValid = new bool[2];
        private static readonly Vector3[] hoverPoint = new Vector3[2];
        private static readonly bool[] placementValid = new bool[2];
        private static readonly Vector3[] placementPoint = new Vector3[2];
        /// <summary>
        /// Item root rotation from the last frame the bag was open; it is returned alongside
        /// placement points.
        /// </summary>
        private static Quaternion bagPlaneRotation = Quaternion.identity;

        public static bool IsOpen => Inventory.instance != null && Inventory.instance.showingInventory;

        /// <summary>
        /// Returns all bag state to closed. detachedBag is forgotten, so the next PlaceBag detaches
        /// the bag again and captures a new baseline.
        /// </summary>
        public static void Reset()
        {
            desiredOpen = false;
            desiredOpenExpiry = -1f;
            bagPlaced = false;
            bagBaselineCaptured = false;
            detachedBag = null;
            bagAimDepth = 0;
            bagAimSpoof.Dispose();
            for (int handId = 0; handId < handReachingIn.Length; handId++)
            {
                handReachingIn[handId] = false;
                hoverValid[handId] = false;
                placementValid[handId] = false;
            }

            // Restored before the snapshot is set to 1, so an active dilation goes back to the
            // multiplier from before the bag, and no stale snapshot is kept for later.
            RestoreTimescale();
            timescaleMultBeforeBag = 1f;
        }

        // Per-frame work: toggle request, time dilation, hand reach and diagnostics. The
        // transform placement lives in PlaceBag.
        public static void Advance()
        {
            // Both checks gate all per-frame work; while either fails, the toggle request and
            // reach flags keep their last values.
            if (!VRRenderingPipeline.MotionControlsActive)
            {
                return;
            }

            if (!VRRenderingPipeline.vrInitialized)
            {
                return;
            }

            VRCameraSpoof.LogTransformIdentityOnce();
            // First, so everything downstream this frame sees the toggle request.
            AdvanceToggleRequest();
            SyncTimeDilation();
            UpdateReachState();
            LogDiagnostics();
        }

        /// <summary>
        /// Requests a close only while the inventory is open, and holds it for ToggleRequestSeconds
        /// until BeginInventoryButtonOverride turns it into a button transition. In hold mode the
        /// next AdvanceToggleRequest overwrites it from the held button.
        /// </summary>
        public static void RequestClose()
        {
            if (!IsOpen)
            {
                return;
            }

            desiredOpen = false;
            desiredOpenExpiry = Time.unscaledTime + ToggleRequestSeconds;
        }

        public static bool HoldToOpenInventory
        {
            get
            {
                // Reads the mod's setting; BeginInventoryButtonOverride instead picks the button
                // shape from the game's SettingsManager toggleInventory.
                return !VRRenderingPipeline.Settings.toggleInventory;
            }
        }

        /// <summary>
        /// Decides desiredOpen for this frame. Hold mode mirrors the left primary button. Toggle
        /// mode flips against the actual state on a fresh press; otherwise, once the request
        /// expires, it re-syncs to the actual state. Example: a press at t=5.0 while closed wants
        /// open until 5.25, then reverts to closed if the game never opened.
        /// </summary>
        private static void AdvanceToggleRequest()
        {
            bool openNow = IsOpen;
            VRHand leftHand = VRHandInput.Left;

            if (HoldToOpenInventory)
            {
                // An untracked left hand counts as released, so losing tracking closes a bag held
                // open.
                desiredOpen = leftHand.IsTracked && leftHand.Primary.Pressed;
                desiredOpenExpiry = Time.unscaledTime + ToggleRequestSeconds;
                return;
            }

            if (leftHand.IsTracked && leftHand.Primary.Down)
            {
                desiredOpen = !openNow;
                desiredOpenExpiry = Time.unscaledTime + ToggleRequestSeconds;
                return;
            }

            if (Time.unscaledTime > desiredOpenExpiry)
            {
                desiredOpen = openNow;
            }
        }

        // Gives the game one coherent synthetic Inventory button for the frame;
        // EndInventoryButtonOverride restores the real controller state.
        public static void BeginInventoryButtonOverride()
        {
            overriddenInventoryButton = null;

            if (!VRRenderingPipeline.vrInitialized)
            {
                return;
            }

            if (InputManager.instance == null || InputManager.instance.buttons == null)
            {
                return;
            }

            if (!InputManager.instance.buttons.TryGetValue("Inventory", out var button) || button == null)
            {
                return;
            }

            overriddenInventoryButton = button;
            savedInventoryDown = button.Down;
            savedInventoryUp = button.Up;
            savedInventoryPressed = button.Pressed;

            bool openNow = IsOpen;
            // True only while the wanted state differs from the game's; once the game opens or
            // closes, the synthetic press stops.
            bool transition = desiredOpen != openNow;

            // Game toggle mode: Down and Pressed are set while a change is wanted and Up stays
            // false. Because transition clears as soon as IsOpen changes, the press lasts only
            // until the game reacts.
            if (SettingsManager.settings != null && SettingsManager.settings.toggleInventory)
            {
                button.Down = transition;
                button.Up = false;
                button.Pressed = transition;
                return;
            }

            // Hold mode: Pressed follows the wanted state. Down is set while open is wanted but
            // the inventory is closed, and Up while closed is wanted but it is open.
            button.Down = transition && desiredOpen;
            button.Up = transition && !desiredOpen;
            button.Pressed = desiredOpen;
        }

        /// <summary>
        /// Writes back the values saved in Begin and clears the reference, so a second End, or one
        /// with no override made, changes nothing.
        /// </summary>
        public static void EndInventoryButtonOverride()
        {
            if (overriddenInventoryButton == null)
            {
                return;
            }

            overriddenInventoryButton.Down = savedInventoryDown;
            overriddenInventoryButton.Up = savedInventoryUp;
            overriddenInventoryButton.Pressed = savedInventoryPressed;
            overriddenInventoryButton = null;
        }

        /// <summary>
        /// Saves the game's multiplier only on the first open frame, and later frames return early.
        /// Example: multiplier 1.0 and bagTimeDilation 0.2 give 0.2 while open and 1.0 again on the
        /// first closed frame.
        /// </summary>
        private static void SyncTimeDilation()
        {
            if (IsOpen)
            {
                if (timeDilationApplied)
                {
                    return;
                }

                timescaleMultBeforeBag = CL_GameManager.timeScaleMult;
                CL_GameManager.SetTimescaleMult(VRRenderingPipeline.Settings.bagTimeDilation);
                timeDilationApplied = true;
                return;
            }

            RestoreTimescale();
        }

        private static void RestoreTimescale()
        {
            if (!timeDilationApplied)
            {
                return;
            }

            timeDilationApplied = false;
            CL_GameManager.SetTimescaleMult(timescaleMultBeforeBag);
        }

        /// <summary>
        /// Falls back to the inventory transform when itemRoot is unset; returns null only when
        /// there is no Inventory instance.
        /// </summary>
        private static Transform GetItemRoot()
        {
            Inventory inventory = Inventory.instance;
            if (inventory == null)
            {
                return null;
            }

            if (inventory.itemRoot == null)
            {
                return inventory.inventory;
            }

            return inventory.itemRoot;
        }

        /// <summary>
        /// World length of a local 1.6 vector along forward, so every parent scale applies; e.g. a
        /// lossy forward scale of 0.25 gives 0.4.
        /// </summary>
        private static float GetItemShellRadius(Transform itemRoot)
        {
            return itemRoot.TransformVector(Vector3.forward * ItemShellLocalRadius).magnitude;
        }

        private static float GetBagReachRadius(Transform itemRoot)
        {
            return GetItemShellRadius(itemRoot) * PlacementClampFraction;
        }

        /// <summary>
        /// Larger of the bag renderer's x and y half-extents in world units, or the shell radius
        /// when there is no renderer; within this class only diagnostics use it.
        /// </summary>
        private static float GetBagDiscRadius(Transform itemRoot)
        {
            Inventory inventory = Inventory.instance;
            if (inventory == null || inventory.bagRenderer == null)
            {
                return GetItemShellRadius(itemRoot);
            }

            Vector3 extents = inventory.bagRenderer.localBounds.extents;
            Vector3 scale = inventory.bagRenderer.transform.lossyScale;
            return Mathf.Max(extents.x * scale.x, extents.y * scale.y);
        }

        /// <summary>
        /// Splits the offset from the item root into a signed depth along its forward axis and the
        /// remaining in-plane vector. Example: root at the origin facing +z and point (0.3, 0,
        /// -0.1) give depth -0.1 and inPlane (0.3, 0, 0).
        /// </summary>
        private static void ProjectOntoBagPlane(Transform itemRoot, Vector3 worldPoint, out Vector3 inPlane, out float depth)
        {
            Vector3 offset = worldPoint - itemRoot.position;
            depth = Vector3.Dot(offset, itemRoot.forward);
            inPlane = offset - itemRoot.forward * depth;
        }

        /// <summary>
        /// Per hand, decides whether the hand is reaching in and, if it holds an item, where
        /// placement would land. Example: reach 0.5, tolerance 0.1 and depth limit 0.15; a hand
        /// 0.55 out in-plane and 0.05 behind the plane counts as reaching in.
        /// </summary>
        private static void UpdateReachState()
        {
            Transform itemRoot = GetItemRoot();
            bool open = IsOpen && itemRoot != null;
            VRSettings settings = VRRenderingPipeline.Settings;
            float reachRadius = open ? GetBagReachRadius(itemRoot) : 0f;
            ENT_Player player = ENT_Player.playerObject;

            if (open)
            {
                // Refreshed only while open, so TryGetPlacementPoint returns the last open
                // rotation otherwise.
                bagPlaneRotation = itemRoot.rotation;
            }

            for (int handId = 0; handId < handReachingIn.Length; handId++)
            {
                VRHand hand = VRHandInput.Hands[handId];
                // Every flag is cleared for a closed bag or an untracked hand, so no stale result
                // is reported.
                if (!open || !hand.IsTracked)
                {
                    handReachingIn[handId] = false;
                    hoverValid[handId] = false;
                    placementValid[handId] = false;
                    continue;
                }

                ProjectOntoBagPlane(itemRoot, hand.WorldPosition, out Vector3 inPlane, out float depth);
                handReachingIn[handId] = inPlane.magnitude <= reachRadius + settings.bagReachTolerance &&
                                         Mathf.Abs(depth) <= settings.bagPlaneDepth;

                bool holdingItem = player != null && handId < player.hands.Length && player.hands[handId].GetHandItem() != null;
                placementValid[handId] = handReachingIn[handId] && holdingItem && !bagFollowingLook;
                if (placementValid[handId])
                {
                    // The aim vector has shell-radius length, so this world point lies on the item
                    // shell.
                    placementPoint[handId] = itemRoot.position + AimAtPlanePoint(itemRoot, inPlane);
                }
            }
        }

        /// <summary>
        /// handId must be 0 or 1; the outputs are meaningful only when it returns true.
        /// </summary>
        public static bool TryGetPlacementPoint(int handId, out Vector3 worldPoint, out Quaternion planeRotation)
        {
            worldPoint = placementPoint[handId];
            planeRotation = bagPlaneRotation;
            return placementValid[handId];
        }

        /// <summary>
        /// Each open frame, detaches the bag and captures its scale baseline once. It scales the
        /// bag so the shell matches bagShellRadius, faces it along bagYaw, and moves it so the item
        /// root sits bagDistance ahead of the head and bagVerticalOffset above it.
        /// </summary>
        public static void PlaceBag()
        {
            Inventory inventory = Inventory.instance;
            if (inventory == null || inventory.inventory == null)
            {
                return;
            }

            if (!inventory.showingInventory)
            {
                // Cleared on close so the next opening seeds bagYaw from the head again.
                bagPlaced = false;
                return;
            }

            Camera vrCamera = VRRenderingPipeline.VrCamera;
            Transform itemRoot = GetItemRoot();
            if (vrCamera == null || itemRoot == null)
            {
                return;
            }

            Transform bag = inventory.inventory;
            DetachBagFromCamera(bag);

            if (!bagBaselineCaptured)
            {
                originalBagScale = bag.localScale;
                unscaledShellRadius = GetItemShellRadius(itemRoot);
                bagBaselineCaptured = true;
            }

            if (unscaledShellRadius < 0.0001f)
            {
                return;
            }

            Vector3 headPosition = vrCamera.transform.position;
            // Only yaw is used, so looking up or down doesn't tilt the bag.
            float headYaw = MathUtils.RotationAroundAxis(vrCamera.transform.rotation, Vector3.up);

            if (!bagPlaced)
            {
                bagYaw = headYaw;
                bagPlaced = true;
                bagFollowingLook = false;
            }

            VRSettings settings = VRRenderingPipeline.Settings;
            if (settings.bagFollowYaw)
            {
                AdvanceBagFollow(headYaw, settings);
            }

            Quaternion bagRotation = Quaternion.AngleAxis(bagYaw, Vector3.up);
            bag.rotation = bagRotation;
            // Scales from the captured baseline, not the current scale, so frames don't compound.
            // Example: baseline shell 0.4 and bagShellRadius 0.3 give 0.75 times the baseline
            // scale.
            bag.localScale = originalBagScale * (settings.bagShellRadius / unscaledShellRadius);

            Vector3 targetPosition = headPosition + bagRotation * new Vector3(0f, settings.bagVerticalOffset, settings.bagDistance);
            // Shifts the whole bag by the item root's offset, so the item root lands on the target
            // even when it isn't at the bag's pivot.
            bag.position += targetPosition - itemRoot.position;

            AlignPouchItemsToEyeLine(itemRoot, headPosition);
        }

        // Turns the bag toward the head's yaw once the look leaves the deadzone, and stops
        // following once it has settled at the deadzone's edge.
        private static void AdvanceBagFollow(float headYaw, VRSettings settings)
        {
            // Example: deadzone 30, bagYaw 0 and head yaw 50 give delta 50, so following starts
            // toward 50 − 30 = 20. The bag eases there and stops within 0.5 degrees, leaving the
            // head at the deadzone's edge.
            float delta = Mathf.DeltaAngle(bagYaw, headYaw);
            float deadzone = settings.menuFollowYawDeadzoneDegrees;
            if (Mathf.Abs(delta) > deadzone)
            {
                bagFollowingLook = true;
            }

            if (!bagFollowingLook)
            {
                return;
            }

            float targetYaw = headYaw - Mathf.Sign(delta) * deadzone;
            // Frame-rate independent easing: speed 5 at 0.02 s gives 1 − e^−0.1 ≈ 0.095. Unscaled
            // time keeps the dilated game clock from slowing the turn.
            float blend = 1f - Mathf.Exp(-settings.menuFollowSpeed * Time.unscaledDeltaTime);
            bagYaw = Mathf.LerpAngle(bagYaw, targetYaw, blend);

            if (Mathf.Abs(Mathf.DeltaAngle(bagYaw, targetYaw)) < BagFollowSettleDegrees)
            {
                bagFollowingLook = false;
            }
        }

        /// <summary>
        /// For each pouch whose first item has an active drop object, moves that object out to the
        /// item shell along the eye's line through the pouch visual. Seen from the head, the item
        /// then sits in front of its pouch. The work is done in item-root local space, where the
        /// shell radius is the constant 1.6.
        /// </summary>
        private static void AlignPouchItemsToEyeLine(Transform itemRoot, Vector3 headWorld)
        {
            Inventory inventory = Inventory.instance;
            if (inventory == null || inventory.pouches == null)
            {
                return;
            }

            Vector3 eyeLocal = itemRoot.InverseTransformPoint(headWorld);
            foreach (Inventory.Pouch pouch in inventory.pouches)
            {
                if (pouch == null || pouch.pouchVisual == null || pouch.pouchItems == null || pouch.pouchItems.Count == 0)
                {
                    continue;
                }

                Item item = pouch.pouchItems[0];
                if (item == null)
                {
                    continue;
                }

                Item_Object dropObject = item.GetDropObject(true);
                if (dropObject == null || !dropObject.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Vector3 throughLocal = pouch.pouchVisual.transform.localPosition;
                if (TryProjectShellPointAlongEyeLine(eyeLocal, throughLocal, out Vector3 shellLocal))
                {
                    dropObject.transform.localPosition = shellLocal;
                }
            }
        }

        // Intersects the ray from the eye through the given point with the item shell sphere.
        private static bool TryProjectShellPointAlongEyeLine(Vector3 eyeLocal, Vector3 throughLocal, out Vector3 shellLocal)
        {
            // On failure the output is the unchanged through point.
            shellLocal = throughLocal;
            Vector3 direction = throughLocal - eyeLocal;
            if (direction.sqrMagnitude < 1e-08f)
            {
                return false;
            }

            direction.Normalize();
            // With unit dir, |eye + t·dir|² = r² gives t = −b ± sqrt(b² − c), and the larger root
            // is where the line leaves the sphere. Example: eye at the origin through (0,0,0.5)
            // gives b 0, c −2.56, t 1.6 and the point (0,0,1.6).
            float b = Vector3.Dot(eyeLocal, direction);
            float c = eyeLocal.sqrMagnitude - ItemShellLocalRadius * ItemShellLocalRadius;
            float discriminant = b * b - c;
            if (discriminant < 0f)
            {
                return false;
            }

            float distance = -b + Mathf.Sqrt(discriminant);
            if (distance <= 0f)
            {
                return false;
            }

            shellLocal = eyeLocal + direction * distance;
            return true;
        }

        /// <summary>
        /// Runs once per bag transform. Cameras are found by walking parents, so they are disabled
        /// before SetParent(null) unparents the bag with its world pose kept. Baseline and
        /// placement reset because the old scale was relative to the old parent.
        /// </summary>
        private static void DetachBagFromCamera(Transform bagTransform)
        {
            if (ReferenceEquals(detachedBag, bagTransform))
            {
                return;
            }

            DisableBagLayerCameras(bagTransform);
            bagTransform.SetParent(null, true);
            detachedBag = bagTransform;
            bagBaselineCaptured = false;
            bagPlaced = false;
        }

        private static void DisableBagLayerCameras(Transform bagTransform)
        {
            int bagMask = LayerMaskForBagContents();
            // Only ancestors are checked, so only cameras in the bag's old parent chain are
            // disabled.
            for (Transform parent = bagTransform.parent; parent != null; parent = parent.parent)
            {
                Camera camera = parent.GetComponent<Camera>();
                if (camera != null && camera.enabled && (camera.cullingMask & bagMask) != 0)
                {
                    camera.enabled = false;
                }
            }
        }

        /// <summary>
        /// NameToLayer gives -1 for a layer that doesn't exist, which is left out, so the mask can
        /// be 0.
        /// </summary>
        public static int LayerMaskForBagContents()
        {
            int mask = 0;
            int inventoryLayer = LayerMask.NameToLayer("Inventory");
            int backgroundLayer = LayerMask.NameToLayer("InventoryBackground");
            if (inventoryLayer >= 0)
            {
                mask |= 1 << inventoryLayer;
            }

            if (backgroundLayer >= 0)
            {
                mask |= 1 << backgroundLayer;
            }

            return mask;
        }

        /// <summary>
        /// Creates a camera spoof from VRCameraSpoof.LookFrom at the item root, facing what the
        /// hand targets. Depth counts every call that passes the motion-control check, even ones
        /// that stop early, so each of those needs a matching EndBagAim.
        /// </summary>
        public static void BeginBagAim(int handId)
        {
            if (!VRRenderingPipeline.MotionControlsActive)
            {
                return;
            }

            bagAimDepth++;
            // Nested calls only add depth; the first call's spoof stays.
            if (bagAimDepth != 1)
            {
                return;
            }

            if (!VRRenderingPipeline.vrInitialized || !IsOpen)
            {
                return;
            }

            Transform itemRoot = GetItemRoot();
            if (itemRoot == null)
            {
                return;
            }

            if (handId < 0 || handId >= VRHandInput.Hands.Length)
            {
                return;
            }

            VRHand hand = VRHandInput.Hands[handId];
            if (!hand.IsTracked)
            {
                return;
            }

            ENT_Player player = ENT_Player.playerObject;
            bool holdingItem = player != null && handId < player.hands.Length && player.hands[handId].GetHandItem() != null;
            Vector3 aim = ResolveBagAim(itemRoot, hand, handId, holdingItem);
            bagAimSpoof = VRCameraSpoof.LookFrom(itemRoot.position, aim, itemRoot.up);
        }

        public static bool TryGetHoverPoint(int handId, out Vector3 worldPoint)
        {
            worldPoint = hoverPoint[handId];
            return hoverValid[handId];
        }

        /// <summary>
        /// Aims at the rear when the hand isn't reaching in or no usable item is near, and at the
        /// shell point over the hand when it holds an item. Otherwise it aims at the nearest item
        /// and records it as the hover point. hoverValid is reset first, so a miss clears the old
        /// hover.
        /// </summary>
        private static Vector3 ResolveBagAim(Transform itemRoot, VRHand hand, int handId, bool holdingItem)
        {
            hoverValid[handId] = false;
            if (!handReachingIn[handId])
            {
                return AimIntoEmptyRearHemisphere(itemRoot);
            }

            ProjectOntoBagPlane(itemRoot, hand.WorldPosition, out Vector3 handInPlane, out _);
            if (holdingItem)
            {
                return AimAtPlanePoint(itemRoot, handInPlane);
            }

            if (!TryFindNearestBagItem(itemRoot, handInPlane, out Vector3 nearestPosition))
            {
                return AimIntoEmptyRearHemisphere(itemRoot);
            }

            Vector3 aim = nearestPosition - itemRoot.position;
            if (aim.sqrMagnitude <= 1e-06f)
            {
                return AimIntoEmptyRearHemisphere(itemRoot);
            }

            hoverValid[handId] = true;
            hoverPoint[handId] = nearestPosition;
            return aim;
        }

        /// <summary>
        /// Returns a vector from the item root to the shell point over the hand, with the in-plane
        /// distance capped at 98% of the shell radius. Example: shell 0.4 and hand 0.3 give forward
        /// sqrt(0.16 − 0.09) ≈ 0.265. A near-zero radius or a hand at the centre aims straight
        /// forward.
        /// </summary>
        private static Vector3 AimAtPlanePoint(Transform itemRoot, Vector3 inPlane)
        {
            float shellRadius = GetItemShellRadius(itemRoot);
            if (shellRadius < 0.0001f)
            {
                return itemRoot.forward;
            }

            float planeDistance = Mathf.Min(inPlane.magnitude, shellRadius * PlacementClampFraction);
            if (planeDistance < 0.0001f)
            {
                return itemRoot.forward;
            }

            float forwardDistance = Mathf.Sqrt(shellRadius * shellRadius - planeDistance * planeDistance);
            return inPlane.normalized * planeDistance + itemRoot.forward * forwardDistance;
        }

        /// <summary>
        /// Only in-plane distance counts, so depth is ignored, and only active direct children with
        /// an Item_Object qualify. Starting from bagGrabRadius means items at or beyond it never
        /// win, and strict less-than keeps the first of equally near items.
        /// </summary>
        private static bool TryFindNearestBagItem(Transform itemRoot, Vector3 handInPlane, out Vector3 nearestPosition)
        {
            nearestPosition = Vector3.zero;
            float nearestDistance = VRRenderingPipeline.Settings.bagGrabRadius;
            bool found = false;

            for (int i = 0; i < itemRoot.childCount; i++)
            {
                Transform child = itemRoot.GetChild(i);
                if (!child.gameObject.activeInHierarchy || child.GetComponent<Item_Object>() == null)
                {
                    continue;
                }

                ProjectOntoBagPlane(itemRoot, child.position, out Vector3 childInPlane, out _);
                float distance = Vector3.Distance(childInPlane, handInPlane);
                if (distance >= nearestDistance)
                {
                    continue;
                }

                nearestDistance = distance;
                nearestPosition = child.position;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Opposite to the side where AimAtPlanePoint puts shell points.
        /// </summary>
        private static Vector3 AimIntoEmptyRearHemisphere(Transform itemRoot)
        {
            return -itemRoot.forward;
        }

        /// <summary>
        /// Disposes the spoof only when the outermost call ends; resetting to 0 stops an extra End
        /// from leaving the count negative.
        /// </summary>
        public static void EndBagAim()
        {
            bagAimDepth--;
            if (bagAimDepth > 0)
            {
                return;
            }

            bagAimDepth = 0;
            bagAimSpoof.Dispose();
        }

        // Swallows a use press while the inventory is open unless the hand is reaching into it.
        public static void FilterUseButton(int handId, InputManager.ButtonInput button)
        {
            // Only a fresh press is filtered; Pressed and Up pass through.
            if (button == null || !button.Down)
            {
                return;
            }

            if (!VRRenderingPipeline.vrInitialized || !IsOpen)
            {
                return;
            }

            // Same rule as placement in UpdateReachState: the press is kept only for a reaching
            // hand while the bag isn't turning.
            if (handReachingIn[handId] && !bagFollowingLook)
            {
                return;
            }

            button.Down = false;
        }

        private static void LogDiagnostics()
        {
            if (!VRRenderingPipeline.Settings.verboseLogging)
            {
                return;
            }

            if (!IsOpen)
            {
                return;
            }

            // Reports at most once every 2 unscaled seconds.
            if (Time.unscaledTime - lastDiagnosticTime < 2f)
            {
                return;
            }

            lastDiagnosticTime = Time.unscaledTime;

            Transform itemRoot = GetItemRoot();
            Camera vrCamera = VRRenderingPipeline.VrCamera;
            if (itemRoot == null || vrCamera == null)
            {
                return;
            }

            float shellRadius = GetItemShellRadius(itemRoot);
            float discRadius = GetBagDiscRadius(itemRoot);
            float headToPlane = Vector3.Distance(vrCamera.transform.position, itemRoot.position);

            VRLog.Verbose($"[bag] reachRadius={GetBagReachRadius(itemRoot):0.000}m discRadius={discRadius:0.000}m " +
                          $"shellRadius={shellRadius:0.000}m headToPlane={headToPlane:0.000}m " +
                          $"items={itemRoot.childCount} targetShellRadius={VRRenderingPipeline.Settings.bagShellRadius:0.000}m " +
                          $"planeDepth={VRRenderingPipeline.Settings.bagPlaneDepth:0.000}m " +
                          "left=" + FormatHandReach(VRHand.LeftId, itemRoot) + " right=" + FormatHandReach(VRHand.RightId, itemRoot) + " " +
                          $"timescaleMult={CL_GameManager.timeScaleMult:0.00}");
        }

        private static string FormatHandReach(int handId, Transform itemRoot)
        {
            VRHand hand = VRHandInput.Hands[handId];
            if (!hand.IsTracked)
            {
                return "untracked";
            }

            ProjectOntoBagPlane(itemRoot, hand.WorldPosition, out Vector3 inPlane, out float depth);
            string itemDistance = TryFindNearestBagItem(itemRoot, inPlane, out Vector3 nearestPosition)
                ? $"{Vector3.Distance(nearestPosition, hand.WorldPosition):0.000}m"
                : "none";

            return $"planeR={inPlane.magnitude:0.000}m depth={depth:+0.000;-0.000}m item={itemDistance}" +
                   (handReachingIn[handId] ? " IN" : "") + " ray=" + ProbeBagRay(itemRoot, hand, handId);
        }

        /// <summary>
        /// Calls ResolveBagAim, so logging also refreshes that hand's hover state. It casts along
        /// the aim against the inventory item mask, up to twice the interact distance.
        /// </summary>
        private static string ProbeBagRay(Transform itemRoot, VRHand hand, int handId)
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null)
            {
                return "noplayer";
            }

            bool holdingItem = handId < player.hands.Length && player.hands[handId].GetHandItem() != null;
            Vector3 aim = ResolveBagAim(itemRoot, hand, handId, holdingItem);
            if (!Physics.Raycast(itemRoot.position, aim.normalized, out RaycastHit hit, player.GetInteractDistance(handId) * 2f, player.inventoryItemMask))
            {
                return "miss";
            }

            return $"{hit.collider.name}@{hit.distance:0.000}m";
        }
    }
}
