// Stand-in for the game's menu scripts: menus of buttons that open screens, screens that show their
// canvas group while open, and the slider that takes submit presses.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UI_Menu : MonoBehaviour
{
    public List<UI_MenuButton> menuButtons = new List<UI_MenuButton>();

    /// <summary>Set once the menu has woken and taken its buttons.</summary>
    public object group;

    /// <summary>Takes every button laid out under the menu.</summary>
    private void Awake()
    {
        group = this;
        menuButtons = GetComponentsInChildren<UI_MenuButton>(true).ToList();
        foreach (UI_MenuButton button in menuButtons)
            button.Initialize(this);
    }
}

/// <summary>A menu button that opens its screen when clicked.</summary>
public class UI_MenuButton : MonoBehaviour
{
    public UI_MenuScreen screen;

    public void Initialize(UI_Menu owner)
    {
        Button button = GetComponent<Button>();
        button?.onClick.AddListener(() => screen?.OpenScreen());
    }
}

public class UI_MenuScreen : MonoBehaviour
{
    public bool startEnabled;
    public UnityEvent openEvent = new UnityEvent();
    public UnityEvent closeEvent = new UnityEvent();

    /// <summary>A screen that does not start enabled wakes hidden; opening it then shows it.</summary>
    private void Awake()
    {
        if (!startEnabled)
            SetShown(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenScreen()
    {
        gameObject.SetActive(true);
        SetShown(true);
        openEvent.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseScreen()
    {
        closeEvent.Invoke();
        SetShown(false);
        gameObject.SetActive(false);
    }

    private void SetShown(bool shown)
    {
        CanvasGroup group = GetComponent<CanvasGroup>();
        if (group == null)
            return;
        group.alpha = shown ? 1f : 0f;
        group.interactable = shown;
        group.blocksRaycasts = shown;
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
    /// <summary>A slider stepped by the stick once a submit press engages it.</summary>
    public class SubmitSlider : Selectable
    {
    }
}
