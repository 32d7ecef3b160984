// Stand-in for Rewired's controller maps, their action-element bindings and the enums they use.
using System;
using System.Collections.Generic;

namespace Rewired
{
    /// <summary>
    /// Keeps controller maps as lists of action-element bindings, copies a map binding by binding
    /// so each copy can change apart from its source, and turns an element's raw value into its
    /// signed contribution to an action.
    /// </summary>
    public enum AxisRange
    {
        Full,
        Positive,
        Negative
    }

    public enum ControllerElementType
    {
        Axis,
        Button
    }

    public enum ControllerType
    {
        Keyboard,
        Mouse,
        Joystick,
        Custom
    }

    public enum Pole
    {
        Positive,
        Negative
    }

    public struct ControllerIdentifier
    {
        public int controllerId { get; set; }
        public ControllerType controllerType { get; set; }
        public string hardwareIdentifier { get; set; }
        public Guid hardwareTypeGuid { get; set; }
    }

    public sealed class ControllerMap
    {
        private readonly List<ActionElementMap> elementMaps = new List<ActionElementMap>();

        /// <summary>Host: a map of one category with its bindings.</summary>
        public ControllerMap(ControllerType controllerType, int categoryId, IEnumerable<ActionElementMap> elementMaps)
        {
            this.controllerType = controllerType;
            this.categoryId = categoryId;
            if (elementMaps != null)
            {
                this.elementMaps.AddRange(elementMaps);
            }
        }

        public bool enabled { get; set; } = true;
        public int categoryId { get; }
        public ControllerType controllerType { get; }
        public IEnumerable<ActionElementMap> AllMaps => elementMaps.AsReadOnly();

        internal ControllerMap CopyFor()
        {
            ControllerMap copy = new ControllerMap(controllerType, categoryId, null);
            copy.enabled = enabled;
            foreach (ActionElementMap elementMap in elementMaps)
            {
                copy.elementMaps.Add(elementMap.Copy());
            }
            return copy;
        }
    }

    public sealed class ActionElementMap
    {
        public bool enabled { get; } = true;
        public int elementIdentifierId { get; set; }
        public int actionId { get; set; }
        public ControllerElementType elementType { get; set; }
        public Pole axisContribution { get; set; }
        public AxisRange axisRange { get; set; }
        public bool invert { get; set; }

        /// <summary>Host: a button element bound to an action, pushing it toward the given pole.</summary>
        public static ActionElementMap Button(int elementIdentifierId, int actionId, Pole axisContribution = Pole.Positive)
        {
            return new ActionElementMap
            {
                elementIdentifierId = elementIdentifierId,
                actionId = actionId,
                elementType = ControllerElementType.Button,
                axisContribution = axisContribution
            };
        }

        /// <summary>Host: an axis element bound to an action, whole or one half of it.</summary>
        public static ActionElementMap Axis(int elementIdentifierId, int actionId, AxisRange axisRange = AxisRange.Full, Pole axisContribution = Pole.Positive, bool invert = false)
        {
            return new ActionElementMap
            {
                elementIdentifierId = elementIdentifierId,
                actionId = actionId,
                elementType = ControllerElementType.Axis,
                axisRange = axisRange,
                axisContribution = axisContribution,
                invert = invert
            };
        }

        internal ActionElementMap Copy()
        {
            return (ActionElementMap)MemberwiseClone();
        }

        // A pressed button gives a full ±1; an axis gives its value (one half only for a Positive
        // or Negative range, sign flipped when inverted); a Negative pole flips the sign.
        internal float ContributionOf(float elementValue)
        {
            float sign = axisContribution == Pole.Negative ? -1f : 1f;
            if (elementType == ControllerElementType.Button)
            {
                return elementValue > 0.5f ? sign : 0f;
            }
            float value = invert ? -elementValue : elementValue;
            switch (axisRange)
            {
                case AxisRange.Positive:
                    value = Math.Max(value, 0f);
                    break;
                case AxisRange.Negative:
                    value = Math.Max(-value, 0f);
                    break;
            }
            return value * sign;
        }
    }
}
