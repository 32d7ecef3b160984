// Stand-in for the game's InputManager: named buttons and vectors, filled each frame from the Rewired
// actions they name, that the player reads.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Rewired;
using UnityEngine;

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public static ControllerMap defaultControllerMap;

    /// <summary>The game's buttons and the Rewired action each reads.</summary>
    private static readonly string[] ButtonNames = { "Jump", "Crouch", "Sprint", "Inventory", "Pause", "Hand-Swap", "Pocket-Left", "Pocket-Right" };

    public Dictionary<string, ButtonInput> buttons = new Dictionary<string, ButtonInput>();
    public Dictionary<string, VectorInput> vectors = new Dictionary<string, VectorInput>();

    public class ButtonInput
    {
        public string name;
        public object action;
        public bool Down;
        public bool Up;
        public bool Pressed;

        /// <summary>The action's state last frame; the button changes only when it changes.</summary>
        internal bool actionPressed;
    }

    public class VectorInput
    {
        public Vector2 vector;
        internal InputAction x;
        internal InputAction y;
    }

    private void Awake()
    {
        instance = this;
        foreach (string name in ButtonNames)
        {
            buttons[name] = new ButtonInput { name = name, action = Action(name) };
        }
        vectors["Move"] = new VectorInput { x = Action("Move Horizontal"), y = Action("Move Vertical") };
        vectors["Look"] = new VectorInput { x = Action("Look Horizontal"), y = Action("Look Vertical") };
    }

    private static InputAction Action(string name) =>
        ReInput.isReady ? ReInput.mapping.Actions.FirstOrDefault(action => action.name == name) : null;

    /// <summary>
    /// A button follows its action's press and release; between them it keeps what was last
    /// written to it, and its Down and Up last one frame.
    /// </summary>
    private void Update()
    {
        Player player = ReInput.isReady ? ReInput.players.GetPlayer(0) : null;
        foreach (ButtonInput button in buttons.Values)
        {
            button.Down = false;
            button.Up = false;
            if (player == null || !(button.action is InputAction action))
            {
                continue;
            }
            bool pressed = player.GetButton(action.id);
            if (pressed != button.actionPressed)
            {
                button.actionPressed = pressed;
                button.Down = pressed;
                button.Up = !pressed;
                button.Pressed = pressed;
            }
        }
        foreach (VectorInput vector in vectors.Values)
        {
            vector.vector = player == null || vector.x == null || vector.y == null
                ? Vector2.zero
                : new Vector2(player.GetAxis(vector.x.id), player.GetAxis(vector.y.id));
        }
    }

    public static ButtonInput GetButton(string name)
    {
        if (!instance.buttons.TryGetValue(name, out ButtonInput button))
        {
            button = new ButtonInput { name = name };
            instance.buttons[name] = button;
        }
        return button;
    }

    public static VectorInput GetVector(string name)
    {
        if (!instance.vectors.TryGetValue(name, out VectorInput vector))
        {
            vector = new VectorInput();
            instance.vectors[name] = vector;
        }
        return vector;
    }

    /// <summary>Whether the last input came from a gamepad; the host has only keyboard and mouse.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsGamepad() => false;
}
