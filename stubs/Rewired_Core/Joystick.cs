// Stand-in for Rewired's joysticks, whose axis and button values the host sets.
using System;

namespace Rewired
{
    public sealed class Joystick
    {
        private readonly float[] axes;
        private readonly bool[] buttons;

        internal Joystick(int id, string name, int axisCount, int buttonCount)
        {
            this.id = id;
            this.name = name;
            axes = new float[axisCount];
            buttons = new bool[buttonCount];
        }

        public int id { get; }
        public string name { get; }
        /// <summary>A disconnected joystick reads as all zero.</summary>
        public bool isConnected { get; } = true;
        /// <summary>Host-settable; picks which default joystick maps a player gets for it.</summary>
        public Guid hardwareTypeGuid { get; set; }
        public int axisCount => axes.Length;

        public bool GetAnyButton()
        {
            return isConnected && Array.IndexOf(buttons, true) >= 0;
        }

        public float GetAxis(int axisIndex)
        {
            return isConnected && axisIndex >= 0 && axisIndex < axes.Length ? axes[axisIndex] : 0f;
        }

        public bool GetButton(int buttonIndex)
        {
            return isConnected && buttonIndex >= 0 && buttonIndex < buttons.Length && buttons[buttonIndex];
        }

        /// <summary>Host: sets an axis, clamped to -1..1.</summary>
        public void SetAxis(int axisIndex, float value)
        {
            axes[axisIndex] = Math.Clamp(value, -1f, 1f);
        }

        public void SetButton(int buttonIndex, bool pressed)
        {
            buttons[buttonIndex] = pressed;
        }

        /// <summary>Element identifier ids are the axes first, then the buttons (1 or 0).</summary>
        internal float GetElementValue(int elementIdentifierId)
        {
            if (elementIdentifierId < axes.Length)
            {
                return GetAxis(elementIdentifierId);
            }
            return GetButton(elementIdentifierId - axes.Length) ? 1f : 0f;
        }
    }
}
