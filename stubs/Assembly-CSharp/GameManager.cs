// Stand-in for the game's managers: game state, settings, the UI manager's vignettes, the death
// floor and the terminal camera takeover.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public static float timeScaleMult = 1f;

    public bool lockPlayer;
    public bool freecam;
    public bool lockPlayerInput;
    public bool isPaused;
    public bool dead;

    /// <summary>Shown while paused.</summary>
    public GameObject pauseMenu;

    private void Awake()
    {
        gMan = this;
        timeScaleMult = 1f;
    }

    /// <summary>The Pause button pauses and unpauses.</summary>
    private void Update()
    {
        if (InputManager.instance != null && InputManager.GetButton("Pause").Down)
        {
            isPaused = !isPaused;
            SetTimescaleMult(timeScaleMult);
            if (pauseMenu != null)
                pauseMenu.SetActive(isPaused);
        }
    }

    /// <summary>The game's time scale is its multiplier while not paused.</summary>
    public static void SetTimescaleMult(float mult)
    {
        timeScaleMult = mult;
        Time.timeScale = gMan != null && gMan.isPaused ? 0f : mult;
    }

    public static bool isDead() => gMan != null && gMan.dead;
}

public class SettingsManager : MonoBehaviour
{
    public static Settings settings = new Settings();

    /// <summary>A new game reads its settings afresh.</summary>
    static SettingsManager()
    {
        Engine.Resetting += () => settings = new Settings();
    }

    public class Settings
    {
        public bool toggleInventory = true;
        public bool alwaysSprint;
        public bool extraHandholdShimmer;
    }
}

public class CL_UIManager : MonoBehaviour
{
    public static CL_UIManager instance;

    public List<Vignette> vignettes = new List<Vignette>();

    public class Vignette
    {
        public string name;
        public Image image;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        instance = this;
    }
}

public class DEN_DeathFloor : MonoBehaviour
{
    public static DEN_DeathFloor instance;
    public static GameObject currentGooVisualOverride;

    static DEN_DeathFloor()
    {
        Engine.Resetting += () => currentGooVisualOverride = null;
    }

    public GameObject visualRoot;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>A terminal's camera: while enabled the game views through this transform.</summary>
public class UT_CameraTakeover : MonoBehaviour
{
    public float fov = 60f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
    }
}
