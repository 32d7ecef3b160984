// Stand-in for Rewired's ReInput entry point, plus the host calls that set it up and advance a frame.
using System;
using System.Collections.Generic;

namespace Rewired
{
    public static class ReInput
    {
        private static int nextJoystickId;

        public static bool isReady { get; set; }
        public static ConfigHelper configuration { get; private set; }
        public static PlayerHelper players { get; private set; }
        public static ControllerHelper controllers { get; private set; }
        public static MappingHelper mapping { get; private set; }

        /// <summary>Host: whether the window has focus. Without focus, and with
        /// configuration.ignoreInputWhenAppNotInFocus on, players read no input.</summary>
        public static bool applicationHasFocus { get; set; }

        static ReInput()
        {
            Reset();
        }

        internal static bool InputBlocked => configuration.ignoreInputWhenAppNotInFocus && !applicationHasFocus;

        /// <summary>Host: drops every player, joystick, action and map; not ready, focused, with
        /// only the Default input behavior (id 0, dead zone 0.5).</summary>
        public static void Reset()
        {
            isReady = false;
            applicationHasFocus = true;
            nextJoystickId = 0;
            configuration = new ConfigHelper();
            players = new PlayerHelper();
            controllers = new ControllerHelper();
            mapping = new MappingHelper();
            AddInputBehavior(0, 0.5f);
        }

        /// <summary>
        /// Host: Reset, then ready, with Rewired's manager object in the frame loop to keep the
        /// previous frame's action states for the Down and Up queries.
        /// </summary>
        public static void Setup()
        {
            Reset();
            isReady = true;
            var manager = new UnityEngine.GameObject("Rewired Input Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<FrameLatch>();
        }

        private sealed class FrameLatch : UnityEngine.MonoBehaviour
        {
            private void LateUpdate()
            {
                foreach (Player player in players.list)
                    player.LatchFrame();
            }
        }

        public static Player AddPlayer(int id, string name)
        {
            Player player = new Player(id);
            players.list.RemoveAll(p => p.id == id);
            players.list.Add(player);
            return player;
        }

        /// <summary>Host: a connected joystick with the next free id, assigned to owner if given.
        /// Its element identifier ids are its axes first, then its buttons.</summary>
        public static Joystick AddJoystick(string name, int axisCount, int buttonCount, Player owner = null)
        {
            Joystick joystick = new Joystick(nextJoystickId++, name, axisCount, buttonCount);
            controllers.list.Add(joystick);
            if (owner != null)
            {
                owner.controllers.AddController(joystick, true);
            }
            return joystick;
        }

        public static InputAction AddAction(int id, string name, int behaviorId = 0)
        {
            InputAction action = new InputAction(id, name, behaviorId);
            mapping.actions[id] = action;
            return action;
        }

        public static InputBehavior AddInputBehavior(int id, float buttonDeadZone)
        {
            InputBehavior behavior = new InputBehavior(buttonDeadZone);
            mapping.behaviors[id] = behavior;
            return behavior;
        }

        public static InputMapCategory AddMapCategory(int id, string name)
        {
            InputMapCategory category = new InputMapCategory(id);
            mapping.categories.RemoveAll(c => c.id == id);
            mapping.categories.Add(category);
            return category;
        }

        /// <summary>Host: the default joystick map of a category, for joysticks whose
        /// hardwareTypeGuid matches (Guid.Empty: any joystick without a more specific map).</summary>
        public static ControllerMap SetJoystickMap(int categoryId, IEnumerable<ActionElementMap> elementMaps, Guid hardwareTypeGuid = default)
        {
            ControllerMap map = new ControllerMap(ControllerType.Joystick, categoryId, elementMaps);
            mapping.joystickMaps[(categoryId, hardwareTypeGuid)] = map;
            return map;
        }

        public sealed class ConfigHelper
        {
            public bool ignoreInputWhenAppNotInFocus { get; set; } = true;
        }

        public sealed class PlayerHelper
        {
            internal readonly List<Player> list = new List<Player>();

            public IList<Player> Players => list.AsReadOnly();

            public Player GetPlayer(int playerId)
            {
                return list.Find(p => p.id == playerId);
            }
        }

        public sealed class ControllerHelper
        {
            internal readonly List<Joystick> list = new List<Joystick>();

            public IList<Joystick> Joysticks => list.AsReadOnly();
        }

        public sealed class MappingHelper
        {
            internal readonly Dictionary<int, InputAction> actions = new Dictionary<int, InputAction>();
            internal readonly Dictionary<int, InputBehavior> behaviors = new Dictionary<int, InputBehavior>();
            internal readonly List<InputMapCategory> categories = new List<InputMapCategory>();
            internal readonly Dictionary<(int, Guid), ControllerMap> joystickMaps = new Dictionary<(int, Guid), ControllerMap>();

            public IEnumerable<InputMapCategory> MapCategories => categories.AsReadOnly();

            public IEnumerable<InputAction> Actions => actions.Values;

            /// <summary>A fresh copy of the category's default map for that hardware, or null.</summary>
            public ControllerMap GetJoystickMapInstanceSavedOrDefault(int playerId, ControllerIdentifier controllerIdentifier, int categoryId, int layoutId)
            {
                ControllerMap source = FindJoystickMap(controllerIdentifier.hardwareTypeGuid, categoryId);
                return source?.CopyFor();
            }

            public InputAction GetAction(int actionId)
            {
                InputAction action;
                return actions.TryGetValue(actionId, out action) ? action : null;
            }

            public InputBehavior GetInputBehavior(int playerId, int behaviorId)
            {
                InputBehavior behavior;
                return behaviors.TryGetValue(behaviorId, out behavior) ? behavior : null;
            }

            internal bool HasCategory(int categoryId)
            {
                return categories.Exists(c => c.id == categoryId);
            }

            internal ControllerMap FindJoystickMap(Guid hardwareTypeGuid, int categoryId)
            {
                if (!HasCategory(categoryId))
                {
                    return null;
                }
                ControllerMap map;
                if (joystickMaps.TryGetValue((categoryId, hardwareTypeGuid), out map))
                {
                    return map;
                }
                return joystickMaps.TryGetValue((categoryId, Guid.Empty), out map) ? map : null;
            }
        }
    }
}
