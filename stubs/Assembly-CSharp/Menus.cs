// Stand-in for the game's menu scripts: menus of buttons that open screens, and the slider that
// takes submit presses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UI_Menu : MonoBehaviour
{
    public List<UI_MenuButton> menuButtons = new List<UI_MenuButton>();

    /// <summary>Set once the menu has woken and taken its buttons.</summary>
    public object group;

    private void Awake()
    {
        group = this;
        foreach (UI_MenuButton button in menuButtons)
            button.Initialize(this);
    }
}

/// <summary>A menu button that opens its screen when clicked.</summary>
public class UI_MenuButton : MonoBehaviour
{
    public UI_MenuScreen screen;
    public UI_Menu menu;

    public void Initialize(UI_Menu owner)
    {
        menu = owner;
        Button button = GetComponent<Button>();
        button?.onClick.AddListener(() => screen?.OpenScreen());
    }
}

public class UI_MenuScreen : MonoBehaviour
{
    public bool startEnabled;
    public UnityEvent openEvent = new UnityEvent();
    public UnityEvent closeEvent = new UnityEvent();

    private void Start()
    {
        gameObject.SetActive(startEnabled || gameObject.activeSelf);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenScreen()
    {
        gameObject.SetActive(true);
        openEvent.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseScreen()
    {
        closeEvent.Invoke();
        gameObject.SetActive(false);
    }
}

public class UI_FirstSelect : MonoBehaviour
{
}

public class UI_CloseButtonOnBack : MonoBehaviour
{
}

namespace DarkMachine.UI
{
    public class SubmitSlider : MonoBehaviour
    {
    }
}
