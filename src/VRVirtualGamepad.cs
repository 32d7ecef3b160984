/*
 * Drives the game from VR controllers in two ways: through a virtual Input System gamepad that the
 * UI reads, and through Harmony postfixes that merge VR-derived action states into Rewired player
 * queries. Ensure is called repeatedly to set focus behaviour, add the virtual device, latch
 * whether hand tracking has been seen, decide whether VR or a physical joystick is the active
 * controller, and pair the scene's PlayerInput. Submit runs at most once a frame. It samples hand
 * state into an array indexed by Xbox One element ids, evaluates every enabled category's Xbox One
 * joystick map into per-action values and edge flags, then queues the UI device state. The
 * postfixes use those stored states only for player 0 while VR is active. Remove takes the device
 * away and clears the mode flags and stored values.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace WhiteKnuckleVRMod
{
    internal static class VRVirtualGamepad
    {
        /// <summary>
        /// Stick magnitude, or a physical joystick's absolute axis value, at or above which input
        /// counts as deliberate when choosing the active controller.
        /// </summary>
        private const float StickActivationThreshold = 0.7f;
        /// <summary>
        /// Trigger or grip amount at or above which a tracked hand counts as giving deliberate
        /// input.
        /// </summary>
        private const float AnalogActivationThreshold = 0.6f;
        /// <summary>
        /// Stick magnitude at or below which CalibrateStick returns zero; magnitudes above it are
        /// rescaled from 0.2..1 onto 0..1.
        /// </summary>
        private const float StickCalibrationDeadZone = 0.2f;
        /// <summary>
        /// Trigger value at or below which CalibrateTrigger returns zero; values above it are
        /// rescaled from 0.05..1 onto 0..1.
        /// </summary>
        private const float TriggerCalibrationDeadZone = 0.05f;
        /// <summary>
        /// Fallback for ButtonDeadZoneFor when there is no player, action or input behavior to read
        /// a dead zone from.
        /// </summary>
        private const float DefaultButtonDeadZone = 0.5f;

        // Element identifier ids of the Xbox One joystick map; elementValues is indexed by them.
        private const int LeftStickX = 0;
        private const int LeftStickY = 1;
        private const int RightStickX = 2;
        private const int RightStickY = 3;
        private const int LeftTrigger = 4;
        private const int RightTrigger = 5;
        private const int ButtonA = 6;
        private const int ButtonB = 7;
        private const int ButtonX = 8;
        private const int LeftShoulder = 10;
        private const int RightShoulder = 11;
        private const int ButtonView = 12;
        private const int ButtonMenu = 13;
        private const int LeftStickButton = 14;
        private const int RightStickButton = 15;
        private const int DpadRight = 17;
        private const int DpadLeft = 19;
        /// <summary>
        /// Length of elementValues; AccumulateMap skips any mapped element id outside 0..24, so ids
        /// at or beyond this never index the array.
        /// </summary>
        private const int ElementCount = 25;

        // Rewired's Xbox One controller; its joystick maps are the ones mirrored here.
        private static readonly Guid XboxOneControllerGuid = new Guid("19002688-7406-4f4a-8340-8d25335406c8");
        /// <summary>
        /// Passed with the Guid above in RefreshGamepadMaps to ask Rewired for the saved or default
        /// joystick map of that controller type.
        /// </summary>
        private const string XboxOneHardwareIdentifier = "WindowsWindowsGamingInputGamepad0b12045e";

        /// <summary>
        /// Values for this frame: sticks as calibrated components, triggers in 0..1, buttons as 0
        /// or 1. Slots that SampleElements doesn't set stay 0 because the array is cleared first.
        /// </summary>
        private static readonly float[] elementValues = new float[ElementCount];
        /// <summary>
        /// Keyed by Rewired action id. An entry is created the first time any map element feeds
        /// that action and is kept afterwards, so an action that stops being fed decays to 0 and is
        /// not removed.
        /// </summary>
        private static readonly Dictionary<int, ActionState> actionStates = new Dictionary<int, ActionState>();
        /// <summary>
        /// Keyed by map category id and filled lazily by RefreshGamepadMaps; a category already
        /// present is not fetched again until Remove clears the cache.
        /// </summary>
        private static readonly Dictionary<int, ControllerMap> gamepadMapsByCategory = new Dictionary<int, ControllerMap>();
        /// <summary>
        /// Action ids that received a contribution this frame. The first contribution overwrites
        /// the previous frame's value, and later ones replace it only when larger in magnitude.
        /// </summary>
        private static readonly HashSet<int> actionsSeenThisFrame = new HashSet<int>();

        /// <summary>
        /// The virtual gamepad; null, or no longer added, until Ensure adds it, and Ensure re-adds
        /// it whenever it has been removed.
        /// </summary>
        private static Gamepad uiDevice;

        // Set once the hardware shows itself. Until it does, Rewired is left untouched.
        private static bool hasSeenVrTracking;

        // Submit runs once per frame, however many callers ask for it.
        private static int lastSubmittedFrame = -1;

        /// <summary>
        /// True while the VR controllers are the active controller. StateFor returns null
        /// otherwise, so every Rewired postfix except IsGamepad leaves results alone.
        /// </summary>
        public static bool VrIsActive => vrIsActive;
        public static Gamepad Device => uiDevice;

        /// <summary>
        /// Follows motion controls rather than vrIsActive, so IsGamepad can report true even while
        /// a physical joystick is the active controller.
        /// </summary>
        public static bool DrivesGamepadScheme => VRRenderingPipeline.MotionControlsActive;

        private static bool vrIsActive;

        /// <summary>
        /// Set by the first Ensure call that gets past the tracking and Rewired checks; Remove
        /// resets it, so the next session starts with VR active again.
        /// </summary>
        private static bool activeControllerChosen;

        // Whether InputSettings.backgroundBehavior has been set for this run.
        private static bool appliedIgnoreFocus;

        /// <summary>
        /// Cached PlayerInput from the scene; a null cache triggers a new search, throttled by
        /// nextPlayerInputSearchTime, which is in unscaled seconds.
        /// </summary>
        private static PlayerInput scenePlayerInput;
        private static float nextPlayerInputSearchTime;

        /// <summary>
        /// Each step checks the current state first, so repeated calls change settings and devices
        /// only when they differ from what is wanted. Tracking is latched before the Rewired gate,
        /// so a frame with tracking but with Rewired not ready still counts once Rewired is ready.
        /// </summary>
        public static void Ensure(ManualLogSource logger)
        {
            // The input system otherwise resets devices that don't declare background support
            // when the window loses focus, including the device added here.
            if (!appliedIgnoreFocus)
            {
                InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                appliedIgnoreFocus = true;
                logger.LogInfo("[vrpad] InputSystem backgroundBehavior set to IgnoreFocus - VR input no longer requires window focus");
            }

            // The UI input module reads this device rather than Rewired.
            if (uiDevice == null || !uiDevice.added)
            {
                uiDevice = InputSystem.AddDevice<Gamepad>("VR Controllers");
                logger.LogInfo($"[vrpad] Added virtual Input System Gamepad '{uiDevice.name}' deviceId={uiDevice.deviceId} for InputSystemUIInputModule");
            }

            // Latching rather than sampling: once tracking has been seen, it counts as seen.
            if (VRHandInput.AnyTracked)
            {
                hasSeenVrTracking = true;
            }

            // Until both hold, vrIsActive stays false and no controller is chosen, although the UI
            // device has already been added above.
            if (!hasSeenVrTracking || !ReInput.isReady)
            {
                return;
            }

            // Rewired would otherwise drop input while the window isn't focused.
            if (ReInput.configuration.ignoreInputWhenAppNotInFocus)
            {
                ReInput.configuration.ignoreInputWhenAppNotInFocus = false;
                logger.LogInfo("[vrpad] Rewired ignoreInputWhenAppNotInFocus set to false - menus no longer require window focus");
            }

            // First frame with a live device: start with VR active. This doesn't return early, so the
            // checks below still run.
            if (!activeControllerChosen)
            {
                activeControllerChosen = true;
                vrIsActive = true;
                if (VRLog.VerboseEnabled)
                {
                    logger.LogInfo("[vrpad] Active controller -> VR controllers");
                }
            }

            // Deliberate VR input takes control; deliberate input on a joystick hands it back.
            if (HasDeliberateVrInput())
            {
                if (!vrIsActive && VRLog.VerboseEnabled)
                {
                    logger.LogInfo("[vrpad] Active controller -> VR controllers");
                }
                vrIsActive = true;
            }
            else if (vrIsActive)
            {
                // Only checked while VR is active; once a joystick has taken over, it keeps
                // control until VR input crosses the thresholds again.
                Rewired.Joystick leaving = FirstJoystickWithDeliberateInput();
                if (leaving != null)
                {
                    if (VRLog.VerboseEnabled)
                    {
                        logger.LogInfo($"[vrpad] Active controller -> '{leaving.name}'");
                    }
                    vrIsActive = false;
                }
            }

            // Re-asserted on every call, since a scene load brings a new PlayerInput.
            PairScenePlayerInput(logger);
        }

        /// <summary>
        /// Resets the state Ensure builds up, but leaves the background-behaviour and Rewired focus
        /// settings as they were. lastSubmittedFrame is kept, so a Submit later in the same frame
        /// still returns early.
        /// </summary>
        public static void Remove()
        {
            if (uiDevice != null && uiDevice.added)
            {
                InputSystem.RemoveDevice(uiDevice);
            }
            scenePlayerInput = null;
            uiDevice = null;
            hasSeenVrTracking = false;
            vrIsActive = false;
            activeControllerChosen = false;

            // Clear the last virtual state so it doesn't read back as input later.
            Array.Clear(elementValues, 0, elementValues.Length);
            // With no stored states, StateFor returns null for every action until maps are
            // accumulated again after tracking is seen anew.
            actionStates.Clear();
            // Forces the maps to be fetched from Rewired again on the next refresh.
            gamepadMapsByCategory.Clear();
        }

        /// <summary>
        /// The order matters: EvaluateActions reads the elementValues that SampleElements writes in
        /// the same call, so swapping them would make actions lag one frame behind the hands.
        /// </summary>
        public static void Submit()
        {
            // Comparing against Time.frameCount makes a second call in the same frame a no-op, so
            // edge flags are not recomputed and the Down and Up pulses are not cleared early.
            if (lastSubmittedFrame == Time.frameCount)
            {
                return;
            }
            lastSubmittedFrame = Time.frameCount;
            SampleElements();
            EvaluateActions();
            QueueUiDeviceState();
        }

        private static void QueueUiDeviceState()
        {
            if (uiDevice == null || !uiDevice.added)
            {
                return;
            }
            // With no tracking, a neutral state is queued, so no button or stick stays held.
            if (!VRHandInput.AnyTracked)
            {
                InputSystem.QueueStateEvent(uiDevice, new GamepadState());
                return;
            }

            // The trigger and face buttons are fixed to the left or right hand. The sticks follow
            // the move and turn hand choices, and the stick clicks follow the sprint and crouch
            // hands.
            VRHand left = VRHandInput.Left;
            VRHand right = VRHandInput.Right;
            VRHand moveHand = VRHandInput.MoveHand;
            VRHand turnHand = VRHandInput.TurnHand;

            // Unlike the Rewired elements, the sticks go through here uncalibrated.
            GamepadState state = new GamepadState
            {
                leftStick = moveHand.IsTracked ? ApplyMovementFrame(moveHand.Stick) : Vector2.zero,
                rightStick = turnHand.IsTracked ? turnHand.Stick : Vector2.zero,
                leftTrigger = left.TriggerAmount,
                rightTrigger = right.TriggerAmount,
            }
            .WithButton(GamepadButton.South, right.Primary.Pressed)
            .WithButton(GamepadButton.West, left.Secondary.Pressed)
            .WithButton(GamepadButton.East, right.Secondary.Pressed)
            .WithButton(GamepadButton.Start, left.Menu.Pressed || VRMenuHold.MenuPulseActive)
            .WithButton(GamepadButton.Select, right.Menu.Pressed)
            .WithButton(GamepadButton.LeftStick, VRHandInput.SprintHand.StickClick.Pressed)
            .WithButton(GamepadButton.RightStick, VRHandInput.CrouchHand.StickClick.Pressed)
            .WithButton(GamepadButton.LeftShoulder, left.Grip.Pressed)
            .WithButton(GamepadButton.RightShoulder, right.Grip.Pressed)
            .WithButton(GamepadButton.DpadLeft, VRThrowGesture.ThrowRequested(VRHand.LeftId))
            .WithButton(GamepadButton.DpadRight, VRThrowGesture.ThrowRequested(VRHand.RightId));

            // The Input System applies queued state events on its next update, not during this
            // call.
            InputSystem.QueueStateEvent(uiDevice, state);
        }

        // The physical gamepad used most recently, never the virtual one; null when none is connected.
        public static Gamepad MostRecentPhysicalGamepad()
        {
            // Gamepad.current is the gamepad the Input System saw used most recently; when that is
            // the virtual device, the scan below looks for another.
            Gamepad current = Gamepad.current;
            if (current != null && current != uiDevice)
            {
                return current;
            }

            // Picks the largest lastUpdateTime among non-virtual pads; on a tie the earlier pad in
            // Gamepad.all wins, because the comparison is strict. It returns null when the virtual
            // device is the only pad.
            Gamepad best = null;
            foreach (Gamepad pad in Gamepad.all)
            {
                if (pad != uiDevice)
                {
                    if (best == null || pad.lastUpdateTime > best.lastUpdateTime)
                    {
                        best = pad;
                    }
                }
            }
            return best;
        }

        private static void PairScenePlayerInput(ManualLogSource logger)
        {
            // Searched for at most once a second until one turns up.
            if (scenePlayerInput == null && Time.unscaledTime >= nextPlayerInputSearchTime)
            {
                // The next search time is set before searching, so a search that finds nothing
                // waits a full second before trying again.
                nextPlayerInputSearchTime = Time.unscaledTime + 1f;
                scenePlayerInput = UnityEngine.Object.FindObjectOfType<PlayerInput>();
            }
            if (scenePlayerInput == null || uiDevice == null || !uiDevice.added)
            {
                return;
            }

            // With VR inactive and no physical gamepad connected, this falls back to the virtual
            // device, so the PlayerInput always has a device to pair with.
            Gamepad target = vrIsActive ? uiDevice : (MostRecentPhysicalGamepad() ?? uiDevice);
            // Pairing counts as done only under the Gamepad scheme with exactly one paired device
            // that is the target; any extra paired device forces a re-pair.
            bool alreadyPaired = scenePlayerInput.currentControlScheme == "Gamepad"
                && scenePlayerInput.user.pairedDevices.Count == 1
                && scenePlayerInput.user.pairedDevices[0] == target;
            if (alreadyPaired)
            {
                return;
            }

            try
            {
                // Stops PlayerInput switching schemes on its own when another device is used, so
                // the pairing chosen here holds until the next call changes it.
                scenePlayerInput.neverAutoSwitchControlSchemes = true;
                scenePlayerInput.SwitchCurrentControlScheme("Gamepad", new InputDevice[] { target });
                if (VRLog.VerboseEnabled)
                {
                    logger.LogInfo($"[vrpad] Scene PlayerInput '{scenePlayerInput.name}' paired to '{target.name}' under the Gamepad scheme");
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown; since the pairing still won't match, the
                // next Ensure call tries again.
                logger.LogError($"[vrpad] Failed to pair scene PlayerInput to '{target.name}': {ex}");
            }
        }

        /// <summary>
        /// Returns null before Rewired is ready; EvaluateActions then skips accumulation and
        /// ButtonDeadZoneFor uses the default.
        /// </summary>
        private static Rewired.Player PlayerZero()
        {
            if (!ReInput.isReady)
            {
                return null;
            }
            return ReInput.players.GetPlayer(0);
        }

        /// <summary>
        /// Returns the first match in Rewired's joystick order, or null when no connected joystick
        /// has deliberate input.
        /// </summary>
        private static Rewired.Joystick FirstJoystickWithDeliberateInput()
        {
            foreach (Rewired.Joystick joystick in ReInput.controllers.Joysticks)
            {
                if (JoystickHasDeliberateInput(joystick))
                {
                    return joystick;
                }
            }
            return null;
        }

        /// <summary>
        /// A connected joystick counts when any button is held or any axis reaches 0.7 in either
        /// direction; for example, an axis at -0.75 counts and one at 0.69 does not.
        /// </summary>
        private static bool JoystickHasDeliberateInput(Rewired.Joystick joystick)
        {
            if (!joystick.isConnected)
            {
                return false;
            }
            if (joystick.GetAnyButton())
            {
                return true;
            }
            for (int axis = 0; axis < joystick.axisCount; axis++)
            {
                if (Mathf.Abs(joystick.GetAxis(axis)) >= StickActivationThreshold)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HasDeliberateVrInput()
        {
            return HasDeliberateVrInput(VRHandInput.Left) || HasDeliberateVrInput(VRHandInput.Right);
        }

        /// <summary>
        /// An untracked hand never counts, whatever its last reported values.
        /// </summary>
        private static bool HasDeliberateVrInput(VRHand hand)
        {
            if (!hand.IsTracked)
            {
                return false;
            }
            // Uses the whole stick vector, so a diagonal push of (0.5, 0.5), with magnitude about
            // 0.707, counts even though neither component reaches 0.7.
            if (hand.Stick.magnitude >= StickActivationThreshold)
            {
                return true;
            }
            if (hand.TriggerAmount >= AnalogActivationThreshold)
            {
                return true;
            }
            if (hand.GripAmount >= AnalogActivationThreshold)
            {
                return true;
            }
            return hand.Primary.Pressed || hand.Secondary.Pressed || hand.StickClick.Pressed || hand.Menu.Pressed;
        }

        // Turns the movement stick from the chosen hand's frame into the headset's frame.
        private static Vector2 ApplyMovementFrame(Vector2 stick)
        {
            // A stick with magnitude under 0.01 is passed through unrotated.
            if (stick.sqrMagnitude < 0.0001f)
            {
                return stick;
            }
            // While a menu is open the stick stays in its raw frame.
            if (VRRenderingPipeline.MenuOpen)
            {
                return stick;
            }

            // Only "left_hand_relative" uses the left hand and "hmd_relative" returns the stick
            // unchanged; any other value uses the right hand.
            string mode = VRRenderingPipeline.Settings.movementRelative;
            if (mode == "hmd_relative")
            {
                return stick;
            }

            VRHand frameHand = mode == "left_hand_relative" ? VRHandInput.Left : VRHandInput.Right;
            if (!frameHand.IsTracked)
            {
                return stick;
            }

            Camera camera = VRRenderingPipeline.VrCamera;
            if (camera == null)
            {
                return stick;
            }

            float headYaw = MathUtils.RotationAroundAxis(camera.transform.rotation, Vector3.up);
            float handYaw = MathUtils.RotationAroundAxis(frameHand.WorldRotation, Vector3.up);
            // The stick is rotated by the hand's yaw minus the head's yaw, and Quaternion.Euler
            // takes that difference in degrees. For example, a difference of 90 turns a forward
            // push (0, 1) into (1, 0). The rotation keeps the stick's magnitude.
            Vector3 direction = Quaternion.Euler(0f, handYaw - headYaw, 0f) * new Vector3(stick.x, 0f, stick.y);
            return new Vector2(direction.x, direction.z);
        }

        /// <summary>
        /// Keeps the direction and remaps the length. For example, magnitude 0.6 gives (0.6 - 0.2)
        /// / 0.8 = 0.5 and magnitude 1 gives 1. The division by magnitude only happens above 0.2,
        /// so it is never a division by zero.
        /// </summary>
        private static Vector2 CalibrateStick(Vector2 stick)
        {
            float magnitude = stick.magnitude;
            if (magnitude <= StickCalibrationDeadZone)
            {
                return Vector2.zero;
            }
            float scaled = Mathf.Clamp01((magnitude - StickCalibrationDeadZone) / 0.8f);
            return stick / magnitude * scaled;
        }

        /// <summary>
        /// Remaps linearly after the dead zone; for example, 0.5 gives (0.5 - 0.05) / 0.95 ≈ 0.474
        /// and 1 gives 1.
        /// </summary>
        private static float CalibrateTrigger(float value)
        {
            if (value <= TriggerCalibrationDeadZone)
            {
                return 0f;
            }
            return Mathf.Clamp01((value - TriggerCalibrationDeadZone) / 0.95f);
        }

        /// <summary>
        /// The button assignment here matches the one in QueueUiDeviceState, so the UI device and
        /// the Rewired actions see the same hand as the same button. The move stick is
        /// frame-rotated before calibration, and the rotation leaves the dead-zone test unchanged.
        /// </summary>
        private static void SampleElements()
        {
            Array.Clear(elementValues, 0, elementValues.Length);
            if (!VRHandInput.AnyTracked)
            {
                return;
            }

            VRHand left = VRHandInput.Left;
            VRHand right = VRHandInput.Right;
            VRHand moveHand = VRHandInput.MoveHand;
            VRHand turnHand = VRHandInput.TurnHand;

            Vector2 moveStick = CalibrateStick(moveHand.IsTracked ? ApplyMovementFrame(moveHand.Stick) : Vector2.zero);
            Vector2 turnStick = CalibrateStick(turnHand.IsTracked ? turnHand.Stick : Vector2.zero);

            elementValues[LeftStickX] = moveStick.x;
            elementValues[LeftStickY] = moveStick.y;
            elementValues[RightStickX] = turnStick.x;
            elementValues[RightStickY] = turnStick.y;
            elementValues[LeftTrigger] = CalibrateTrigger(left.TriggerAmount);
            elementValues[RightTrigger] = CalibrateTrigger(right.TriggerAmount);

            SetButton(ButtonA, right.Primary.Pressed);
            SetButton(ButtonX, left.Secondary.Pressed);
            SetButton(ButtonB, right.Secondary.Pressed);
            SetButton(ButtonMenu, left.Menu.Pressed || VRMenuHold.MenuPulseActive);
            SetButton(ButtonView, right.Menu.Pressed);
            SetButton(LeftStickButton, VRHandInput.SprintHand.StickClick.Pressed);
            SetButton(RightStickButton, VRHandInput.CrouchHand.StickClick.Pressed);
            SetButton(LeftShoulder, left.Grip.Pressed);
            SetButton(RightShoulder, right.Grip.Pressed);
            SetButton(DpadLeft, VRThrowGesture.ThrowRequested(VRHand.LeftId));
            SetButton(DpadRight, VRThrowGesture.ThrowRequested(VRHand.RightId));
        }

        private static void SetButton(int elementId, bool pressed)
        {
            elementValues[elementId] = pressed ? 1f : 0f;
        }

        /// <summary>
        /// The second loop runs over every known action even when accumulation was skipped, so
        /// actions no longer fed fall to 0. For example, an action held last frame and not seen now
        /// gets value 0, positive false and positiveUp true for exactly this frame.
        /// </summary>
        private static void EvaluateActions()
        {
            actionsSeenThisFrame.Clear();
            Rewired.Player player = PlayerZero();
            if (player != null && hasSeenVrTracking)
            {
                RefreshGamepadMaps(player);
                foreach (KeyValuePair<int, ControllerMap> entry in gamepadMapsByCategory)
                {
                    if (IsCategoryEnabled(player, entry.Key))
                    {
                        AccumulateMap(entry.Value);
                    }
                }
            }

            foreach (KeyValuePair<int, ActionState> entry in actionStates)
            {
                ActionState state = entry.Value;
                bool wasPositive = state.positive;
                bool wasNegative = state.negative;
                if (!actionsSeenThisFrame.Contains(entry.Key))
                {
                    state.value = 0f;
                }
                // The comparisons are strict. For example, with a dead zone of 0.5, a value of 0.6
                // is positive, -0.6 is negative, and exactly 0.5 is neither.
                float deadZone = ButtonDeadZoneFor(player, entry.Key);
                state.positive = state.value > deadZone;
                state.negative = state.value < -deadZone;
                state.positiveDown = state.positive && !wasPositive;
                state.positiveUp = !state.positive && wasPositive;
                state.negativeDown = state.negative && !wasNegative;
                state.negativeUp = !state.negative && wasNegative;
            }
        }

        /// <summary>
        /// Only categories missing from the cache are requested, using controller id -1 and the
        /// Xbox One identity. The default controller map, when set, replaces its category's entry
        /// on every call.
        /// </summary>
        private static void RefreshGamepadMaps(Rewired.Player player)
        {
            ControllerIdentifier identifier = new ControllerIdentifier
            {
                controllerId = -1,
                controllerType = ControllerType.Joystick,
                hardwareIdentifier = XboxOneHardwareIdentifier,
                hardwareTypeGuid = XboxOneControllerGuid
            };

            foreach (InputMapCategory category in ReInput.mapping.MapCategories)
            {
                if (!gamepadMapsByCategory.ContainsKey(category.id))
                {
                    ControllerMap map = ReInput.mapping.GetJoystickMapInstanceSavedOrDefault(player.id, identifier, category.id, 0);
                    if (map != null)
                    {
                        gamepadMapsByCategory[category.id] = map;
                    }
                }
            }

            if (InputManager.defaultControllerMap != null)
            {
                gamepadMapsByCategory[InputManager.defaultControllerMap.categoryId] = InputManager.defaultControllerMap;
            }
        }

        // A category counts as enabled unless the player's keyboard map for it is disabled.
        private static bool IsCategoryEnabled(Rewired.Player player, int categoryId)
        {
            ControllerMap keyboardMap = player.controllers.maps.GetMap(ControllerType.Keyboard, 0, categoryId, 0);
            return keyboardMap == null || keyboardMap.enabled;
        }

        /// <summary>
        /// Disabled entries and element ids outside the array are skipped. When several elements
        /// feed one action, the value with the largest magnitude wins. For example, -0.3 then 0.8
        /// gives 0.8, while 0.8 then -0.8 keeps 0.8 because the comparison is strict.
        /// </summary>
        private static void AccumulateMap(ControllerMap map)
        {
            foreach (ActionElementMap elementMap in map.AllMaps)
            {
                if (!elementMap.enabled)
                {
                    continue;
                }

                int elementId = elementMap.elementIdentifierId;
                if (elementId < 0 || elementId >= ElementCount)
                {
                    continue;
                }

                float contribution = ContributionOf(elementMap, elementValues[elementId]);
                ActionState state;
                if (!actionStates.TryGetValue(elementMap.actionId, out state))
                {
                    state = new ActionState();
                    actionStates[elementMap.actionId] = state;
                }

                // HashSet.Add is true only the first time this frame, so last frame's value is
                // replaced instead of competing with this frame's contributions.
                if (actionsSeenThisFrame.Add(elementMap.actionId))
                {
                    state.value = contribution;
                }
                else if (Mathf.Abs(contribution) > Mathf.Abs(state.value))
                {
                    state.value = contribution;
                }
            }
        }

        /// <summary>
        /// A button element gives ±1 when its value exceeds 0.5. An axis keeps only the selected
        /// half for a Positive or Negative range, or the whole value, possibly inverted, for a full
        /// range. The result is then signed by the pole. For example, a stick Y of -0.6 with a
        /// Negative range and a Negative pole gives 0.6 × -1 = -0.6.
        /// </summary>
        private static float ContributionOf(ActionElementMap elementMap, float elementValue)
        {
            float sign = elementMap.axisContribution == Pole.Negative ? -1f : 1f;
            if (elementMap.elementType == ControllerElementType.Button)
            {
                return elementValue > 0.5f ? sign : 0f;
            }

            float value;
            switch (elementMap.axisRange)
            {
                case AxisRange.Positive:
                    value = Mathf.Max(elementValue, 0f);
                    break;
                case AxisRange.Negative:
                    value = Mathf.Max(-elementValue, 0f);
                    break;
                default:
                    value = elementMap.invert ? -elementValue : elementValue;
                    break;
            }
            return value * sign;
        }

        /// <summary>
        /// Falls back to 0.5 at each missing link: no player, no action with that id, or no input
        /// behavior for the player.
        /// </summary>
        private static float ButtonDeadZoneFor(Rewired.Player player, int actionId)
        {
            if (player == null)
            {
                return DefaultButtonDeadZone;
            }
            Rewired.InputAction action = ReInput.mapping.GetAction(actionId);
            if (action == null)
            {
                return DefaultButtonDeadZone;
            }
            InputBehavior behavior = ReInput.mapping.GetInputBehavior(player.id, action.behaviorId);
            if (behavior == null)
            {
                return DefaultButtonDeadZone;
            }
            return behavior.buttonDeadZone;
        }

        /// <summary>
        /// A null return makes every postfix leave Rewired's result unchanged. A state exists only
        /// once some map element has fed that action.
        /// </summary>
        private static ActionState StateFor(Rewired.Player player, int actionId)
        {
            if (!vrIsActive || player.id != 0)
            {
                return null;
            }
            ActionState state;
            if (!actionStates.TryGetValue(actionId, out state))
            {
                return null;
            }
            return state;
        }

        /// <summary>
        /// A class rather than a struct, so EvaluateActions can update entries in place while
        /// iterating the dictionary's values.
        /// </summary>
        private sealed class ActionState
        {
            public float value;
            public bool positive;
            public bool negative;
            public bool positiveDown;
            public bool positiveUp;
            public bool negativeDown;
            public bool negativeUp;
        }

        /// <summary>
        /// Each postfix runs after Rewired's own method. Button results are OR'ed, so real input
        /// still registers while VR input adds to it.
        /// </summary>
        [HarmonyPatch]
        internal static class RewiredPlayer_Patch
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Rewired.Player), "GetButton", typeof(int))]
            private static void GetButton_Postfix(Rewired.Player __instance, int actionId, ref bool __result)
            {
                ActionState state = StateFor(__instance, actionId);
                if (state != null)
                {
                    __result |= state.positive;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Rewired.Player), "GetButtonDown", typeof(int))]
            private static void GetButtonDown_Postfix(Rewired.Player __instance, int actionId, ref bool __result)
            {
                ActionState state = StateFor(__instance, actionId);
                if (state != null)
                {
                    __result |= state.positiveDown;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Rewired.Player), "GetButtonUp", typeof(int))]
            private static void GetButtonUp_Postfix(Rewired.Player __instance, int actionId, ref bool __result)
            {
                ActionState state = StateFor(__instance, actionId);
                if (state != null)
                {
                    __result |= state.positiveUp;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Rewired.Player), "GetNegativeButton", typeof(int))]
            private static void GetNegativeButton_Postfix(Rewired.Player __instance, int actionId, ref bool __result)
            {
                ActionState state = StateFor(__instance, actionId);
                if (state != null)
                {
                    __result |= state.negative;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Rewired.Player), "GetNegativeButtonDown", typeof(int))]
            private static void GetNegativeButtonDown_Postfix(Rewired.Player __instance, int actionId, ref bool __result)
            {
                ActionState state = StateFor(__instance, actionId);
                if (state != null)
                {
                    __result |= state.negativeDown;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Rewired.Player), "GetNegativeButtonUp", typeof(int))]
            private static void GetNegativeButtonUp_Postfix(Rewired.Player __instance, int actionId, ref bool __result)
            {
                ActionState state = StateFor(__instance, actionId);
                if (state != null)
                {
                    __result |= state.negativeUp;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Rewired.Player), "GetAxis", typeof(int))]
            private static void GetAxis_Postfix(Rewired.Player __instance, int actionId, ref float __result)
            {
                ActionState state = StateFor(__instance, actionId);
                // The VR value replaces Rewired's only when larger in magnitude; for example, a
                // real 0.3 against a VR -0.8 becomes -0.8, and a real -0.9 against a VR 0.5 stays
                // -0.9.
                if (state != null && Mathf.Abs(state.value) > Mathf.Abs(__result))
                {
                    __result = state.value;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(InputManager), "IsGamepad")]
            private static void IsGamepad_Postfix(ref bool __result)
            {
                // Forces true only while motion controls are active, whichever controller is
                // currently active; otherwise the original result stands.
                if (DrivesGamepadScheme)
                {
                    __result = true;
                }
            }
        }

    }
}
