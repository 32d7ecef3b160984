// Stand-in for Unity's Input System: the device list, gamepads, queued state events and PlayerInput pairing.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Users;

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        public string name { get; internal set; }
        public bool added { get; internal set; }
        public int deviceId { get; internal set; }
        public double lastUpdateTime { get; internal set; }

        /// <summary>Stand-in only: the state struct last queued for this device (boxed), null before any.</summary>
        public object lastQueuedState { get; internal set; }

        /// <summary>Stand-in only: how many state events were queued for this device.</summary>
        public int stateEventCount { get; internal set; }
    }

    public class Gamepad : InputDevice
    {
        internal static readonly List<Gamepad> gamepads = new List<Gamepad>();

        public static Gamepad current { get; internal set; }
        public static IReadOnlyList<Gamepad> all => gamepads;

        /// <summary>Stand-in only: the last GamepadState queued for this pad (default before any).</summary>
        public GamepadState state => lastQueuedState is GamepadState s ? s : default;
    }

    public class InputSettings
    {
        public enum BackgroundBehavior
        {
            ResetAndDisableNonBackgroundDevices,
            ResetAndDisableAllDevices,
            IgnoreFocus
        }

        /// <summary>
        /// Only stored: nothing in this stub reads it, so losing focus never resets or disables
        /// devices, unlike the Input System, where this setting decides which devices are reset or
        /// disabled when the application goes to the background.
        /// </summary>
        public BackgroundBehavior backgroundBehavior { get; set; } = BackgroundBehavior.ResetAndDisableNonBackgroundDevices;
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> deviceList = new List<InputDevice>();
        private static int nextDeviceId = 1;

        static InputSystem()
        {
            Engine.Resetting += Reset;
        }

        public static InputSettings settings { get; set; } = new InputSettings();
        public static IReadOnlyList<InputDevice> devices => deviceList;

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            device.name = name ?? typeof(TDevice).Name;
            device.deviceId = nextDeviceId++;
            device.added = true;
            device.lastUpdateTime = Time.realtimeSinceStartup;
            deviceList.Add(device);
            if (device is Gamepad pad)
            {
                Gamepad.gamepads.Add(pad);
                Gamepad.current = pad;
            }
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !deviceList.Remove(device))
                return;
            device.added = false;
            if (device is Gamepad pad)
            {
                Gamepad.gamepads.Remove(pad);
                if (Gamepad.current == pad)
                    Gamepad.current = Gamepad.gamepads.Count > 0 ? Gamepad.gamepads[Gamepad.gamepads.Count - 1] : null;
            }
        }

        /// <summary>Applies the state at once (no deferred update): stores it, stamps the time, makes a pad current.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state) where TState : struct
        {
            if (device == null || !device.added)
                throw new InvalidOperationException("Device is not added to the input system");
            device.lastQueuedState = state;
            device.stateEventCount++;
            device.lastUpdateTime = Time.realtimeSinceStartup;
            if (device is Gamepad pad)
                Gamepad.current = pad;
        }

        private static void Reset()
        {
            foreach (InputDevice device in deviceList)
                device.added = false;
            deviceList.Clear();
            Gamepad.gamepads.Clear();
            Gamepad.current = null;
            nextDeviceId = 1;
            settings = new InputSettings();
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public string currentControlScheme { get; private set; }
        public InputUser user { get; private set; }
        /// <summary>
        /// Has no effect in this stub: the scheme changes only through SwitchCurrentControlScheme.
        /// </summary>
        public bool neverAutoSwitchControlSchemes { get; set; }

        /// <summary>Stand-in only: how many times the scheme was switched.</summary>
        public int schemeSwitchCount { get; private set; }

        /// <summary>
        /// Accepts any scheme name, pairs exactly the devices passed and always returns true, where
        /// the Input System's PlayerInput looks the scheme up in its actions asset.
        /// </summary>
        public bool SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            currentControlScheme = controlScheme;
            user = new InputUser(devices ?? new InputDevice[0]);
            schemeSwitchCount++;
            return true;
        }
    }
}

namespace UnityEngine.InputSystem.Users
{
    public struct InputUser
    {
        private readonly InputDevice[] devices;

        internal InputUser(InputDevice[] devices)
        {
            this.devices = (InputDevice[])devices.Clone();
        }

        public IReadOnlyList<InputDevice> pairedDevices => devices ?? new InputDevice[0];
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton
    {
        DpadUp,
        DpadDown,
        DpadLeft,
        DpadRight,
        North,
        East,
        South,
        West,
        LeftStick,
        RightStick,
        LeftShoulder,
        RightShoulder,
        Start,
        Select
    }

    public struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            uint bit = 1u << (int)button;
            GamepadState copy = this;
            copy.buttons = value ? buttons | bit : buttons & ~bit;
            return copy;
        }

        /// <summary>Stand-in only: reads one button bit.</summary>
        public bool IsPressed(GamepadButton button) => (buttons & (1u << (int)button)) != 0;
    }
}
