// Stand-in for Rewired's players: their joysticks, maps and action queries, read from the joysticks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Rewired
{
    public sealed class Player
    {
        private const float DefaultButtonDeadZone = 0.5f;

        private readonly Dictionary<int, Reading> previous = new Dictionary<int, Reading>();

        internal Player(int id)
        {
            this.id = id;
            controllers = new ControllerHelper();
        }

        public int id { get; }
        public ControllerHelper controllers { get; }

        // The mod patches these seven by name with an (int actionId) parameter.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetButton(int actionId)
        {
            return Read(actionId).positive;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetButtonDown(int actionId)
        {
            // Down and Up compare with the state kept by LatchFrame, so the host must call it once
            // per frame; Rewired tracks the previous frame itself.
            return Read(actionId).positive && !Previous(actionId).positive;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetButtonUp(int actionId)
        {
            return !Read(actionId).positive && Previous(actionId).positive;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetNegativeButton(int actionId)
        {
            return Read(actionId).negative;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetNegativeButtonDown(int actionId)
        {
            return Read(actionId).negative && !Previous(actionId).negative;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetNegativeButtonUp(int actionId)
        {
            return !Read(actionId).negative && Previous(actionId).negative;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetAxis(int actionId)
        {
            return Read(actionId).value;
        }

        /// <summary>Keeps this frame's state of every action as the previous frame's.</summary>
        internal void LatchFrame()
        {
            foreach (InputAction action in ReInput.mapping.Actions)
                previous[action.id] = Read(action.id);
        }

        private Reading Previous(int actionId)
        {
            Reading reading;
            return previous.TryGetValue(actionId, out reading) ? reading : default(Reading);
        }

        // Every enabled binding of the action on a connected joystick, through enabled maps: the
        // value is the contribution of largest magnitude, and each direction is pressed when some
        // contribution passes the action's button dead zone that way.
        private Reading Read(int actionId)
        {
            Reading reading = default(Reading);
            if (ReInput.InputBlocked)
            {
                return reading;
            }
            float deadZone = ButtonDeadZone(actionId);
            // Only joysticks are read in this stub; Rewired also reads the keyboard, mouse and
            // other controllers assigned to the player, through their maps.
            foreach (Joystick joystick in controllers.Joysticks)
            {
                if (!joystick.isConnected)
                {
                    continue;
                }
                foreach (ControllerMap map in controllers.maps.JoystickMapsOf(joystick))
                {
                    if (!map.enabled)
                    {
                        continue;
                    }
                    foreach (ActionElementMap elementMap in map.AllMaps)
                    {
                        if (!elementMap.enabled || elementMap.actionId != actionId)
                        {
                            continue;
                        }
                        float contribution = elementMap.ContributionOf(joystick.GetElementValue(elementMap.elementIdentifierId));
                        if (Math.Abs(contribution) > Math.Abs(reading.value))
                        {
                            reading.value = contribution;
                        }
                        reading.positive |= contribution > deadZone;
                        reading.negative |= contribution < -deadZone;
                    }
                }
            }
            return reading;
        }

        private float ButtonDeadZone(int actionId)
        {
            InputAction action = ReInput.mapping.GetAction(actionId);
            InputBehavior behavior = action == null ? null : ReInput.mapping.GetInputBehavior(id, action.behaviorId);
            return behavior == null ? DefaultButtonDeadZone : behavior.buttonDeadZone;
        }

        private struct Reading
        {
            public float value;
            public bool positive;
            public bool negative;
        }

        public sealed class ControllerHelper
        {
            private readonly List<Joystick> joysticks = new List<Joystick>();

            internal ControllerHelper()
            {
                maps = new MapHelper(this);
            }

            public MapHelper maps { get; }

            public IList<Joystick> Joysticks => joysticks.AsReadOnly();

            public void AddController(Joystick joystick, bool removeFromOtherPlayers)
            {
                if (removeFromOtherPlayers)
                {
                    foreach (Player other in ReInput.players.Players)
                    {
                        other.controllers.RemoveController(joystick);
                    }
                }
                if (!joysticks.Contains(joystick))
                {
                    joysticks.Add(joystick);
                }
            }

            public void RemoveController(Joystick joystick)
            {
                joysticks.Remove(joystick);
            }

            /// <summary>Per player and controller: a keyboard map (controller id 0, no bindings) for
            /// each defined category, and for each assigned joystick a copy of the category's default
            /// joystick map. Made enabled on first use.</summary>
            public sealed class MapHelper
            {
                private readonly ControllerHelper owner;
                private readonly Dictionary<(ControllerType, int, int), ControllerMap> maps = new Dictionary<(ControllerType, int, int), ControllerMap>();

                internal MapHelper(ControllerHelper owner)
                {
                    this.owner = owner;
                }

                /// <summary>
                /// layoutId is ignored in this stub, and a map not yet held is built from the
                /// defaults and enabled on demand; Rewired's GetMap returns only maps the player
                /// already has loaded, or null.
                /// </summary>
                public ControllerMap GetMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
                {
                    ControllerMap map;
                    if (maps.TryGetValue((controllerType, controllerId, categoryId), out map))
                    {
                        return map;
                    }
                    if (!ReInput.mapping.HasCategory(categoryId))
                    {
                        return null;
                    }
                    if (controllerType == ControllerType.Keyboard && controllerId == 0)
                    {
                        map = new ControllerMap(ControllerType.Keyboard, categoryId, null);
                    }
                    else if (controllerType == ControllerType.Joystick)
                    {
                        Joystick joystick = owner.joysticks.Find(j => j.id == controllerId);
                        map = joystick == null ? null : ReInput.mapping.FindJoystickMap(joystick.hardwareTypeGuid, categoryId)?.CopyFor();
                    }
                    if (map == null)
                    {
                        return null;
                    }
                    map.enabled = true;
                    maps[(controllerType, controllerId, categoryId)] = map;
                    return map;
                }

                internal IEnumerable<ControllerMap> JoystickMapsOf(Joystick joystick)
                {
                    foreach (InputMapCategory category in ReInput.mapping.MapCategories)
                    {
                        ControllerMap map = GetMap(ControllerType.Joystick, joystick.id, category.id, 0);
                        if (map != null)
                        {
                            yield return map;
                        }
                    }
                }
            }
        }
    }
}
