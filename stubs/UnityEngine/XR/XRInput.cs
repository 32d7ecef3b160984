// Stand-in for Unity's XR input devices: head and hand devices whose poses and controls the host sets.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    /// <summary>
    /// Only the head and two hands exist here, numbered from zero. Unity's XRNode also has eye,
    /// game controller and tracker nodes, and its Head is not the first value.
    /// </summary>
    public enum XRNode
    {
        Head,
        LeftHand,
        RightHand
    }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public static class CommonUsages
    {
        public static InputFeatureUsage<Vector3> devicePosition = new InputFeatureUsage<Vector3>("DevicePosition");
        public static InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
        public static InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
        public static InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
    }

    /// <summary>A handle on the device at a node; it reads the values the host set on its XRDeviceState.</summary>
    public struct InputDevice
    {
        private readonly XRDeviceState state;

        internal InputDevice(XRDeviceState state)
        {
            this.state = state;
        }

        public bool isValid => state != null && state.connected;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector3> usage, out Vector3 value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) => TryGet(usage, out value);

        private bool TryGet<T>(InputFeatureUsage<T> usage, out T value)
        {
            value = default;
            return isValid && state.TryGet(usage, out value);
        }
    }

    /// <summary>Stand-in only: the host's side of one XR device, whose feature values it sets each frame.</summary>
    public sealed class XRDeviceState
    {
        private readonly Dictionary<(string, Type), object> features = new Dictionary<(string, Type), object>();

        internal XRDeviceState()
        {
            connected = true;
        }

        public bool connected { get; internal set; }

        public XRDeviceState Set<T>(InputFeatureUsage<T> usage, T value)
        {
            features[(usage.name, typeof(T))] = value;
            return this;
        }

        internal bool TryGet<T>(InputFeatureUsage<T> usage, out T value)
        {
            if (features.TryGetValue((usage.name, typeof(T)), out object boxed))
            {
                value = (T)boxed;
                return true;
            }
            value = default;
            return false;
        }
    }

    public static class InputDevices
    {
        private static readonly Dictionary<XRNode, XRDeviceState> devices = new Dictionary<XRNode, XRDeviceState>();

        static InputDevices()
        {
            Engine.Resetting += DisconnectAll;
        }

        public static InputDevice GetDeviceAtXRNode(XRNode node) =>
            new InputDevice(devices.TryGetValue(node, out XRDeviceState state) ? state : null);

        /// <summary>Stand-in only: connects a device at the node (or returns the one already there).</summary>
        public static XRDeviceState Connect(XRNode node)
        {
            if (!devices.TryGetValue(node, out XRDeviceState state))
            {
                state = new XRDeviceState();
                devices[node] = state;
            }
            return state;
        }

        public static void DisconnectAll()
        {
            // Handles taken earlier keep their own XRDeviceState, so marking each one disconnected
            // before the clear makes their isValid false; a later Connect builds a fresh state
            // instead of reviving the old one.
            foreach (XRDeviceState state in devices.Values)
                state.connected = false;
            devices.Clear();
        }
    }
}
