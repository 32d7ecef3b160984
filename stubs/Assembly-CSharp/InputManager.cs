// Stand-in for the game's InputManager: named buttons and vectors that the player reads each frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rewired;
using UnityEngine;

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public static ControllerMap defaultControllerMap;

    public Dictionary<string, ButtonInput> buttons = new Dictionary<string, ButtonInput>();
    public Dictionary<string, VectorInput> vectors = new Dictionary<string, VectorInput>();

    public class ButtonInput
    {
        public string name;
        public object action;
        public bool Down;
        public bool Up;
        public bool Pressed;
    }

    public class VectorInput
    {
        public string name;
        public Vector2 vector;
    }

    private void Awake()
    {
        instance = this;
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
            vector = new VectorInput { name = name };
            instance.vectors[name] = vector;
        }
        return vector;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsGamepad() => false;
}
