/*
 * Injects a VR settings entry into each pause menu found in loaded scenes by cloning the native
 * Settings button and building a matching full-screen submenu in code. InjectAllInScene finds the
 * roots and hands each to InjectOne. InjectOne checks the expected hierarchy, skips roots that
 * already hold a VR button, calls BuildScreen, and points the cloned button's UI_MenuButton at the
 * resulting UI_MenuScreen. BuildScreen lays out a title, a clipped scrolling viewport, rows made
 * by BuildSliderRow and BuildCycleRow, and a Back button, then wires explicit controller
 * navigation between them. Each row keeps its current value in a closure, writes it into the
 * shared VRSettings object on every [<] or [>] press, and saves through VRSettingsManager. The
 * screen's CanvasGroup starts hidden and is shown or hidden by the UI_MenuScreen open and close
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace WhiteKnuckleVRMod
{
    /// <summary>
    /// Adds a "VR" tab to the vanilla game's Pause Menu, next to the native Settings button, opening a screen
    /// built in code with one [Text] [&lt;/&gt;] row per VR setting and a Back button. The Render Scale row
    /// drives XRSettings.eyeTextureResolutionScale directly; every change is saved immediately.
    /// </summary>
    internal static class VRPauseMenuTab
    {
        /// <summary>
        /// The Pause Menu root the tab was last injected into, kept so other parts of the mod can find it at runtime.
        /// </summary>
        public static Transform PauseMenuRoot;
        /// <summary>
        /// Name given to the cloned pause button and its label text. InjectOne also looks for this
        /// name in menuButtons to tell whether a root already carries the tab.
        /// </summary>
        private const string BUTTON_NAME = "VR";
        private const string SCREEN_NAME = "VR Settings Menu";

        /// <summary>
        /// Render Scale bounds and step: the row clamps to 0.1–1 and snaps to multiples of 0.05, so
        /// the readout moves 0.50, 0.55, 0.60 and so on.
        /// </summary>
        private const float RENDER_SCALE_MIN = 0.1f;
        private const float RENDER_SCALE_MAX = 1f;
        private const float RENDER_SCALE_STEP = 0.05f;

        /// <summary>
        /// Range and step pairs for the other slider rows; Smooth Look Up Speed reuses the
        /// smooth-turn pair. ApplyDelta snaps to multiples of the step, not to min plus whole
        /// steps. So a minimum that isn't a multiple is left on the first press: Smooth Turn Speed
        /// at 10 with [&gt;] becomes 25, and 25/15 rounds to 2, giving 30.
        /// </summary>
        private const float SMOOTH_TURN_SPEED_MIN = 10f;
        private const float SMOOTH_TURN_SPEED_MAX = 360f;
        private const float SMOOTH_TURN_SPEED_STEP = 15f;
        private const float SNAP_TURN_ANGLE_MIN = 10f;
        private const float SNAP_TURN_ANGLE_MAX = 180f;
        private const float SNAP_TURN_ANGLE_STEP = 15f;
        private const float SNAP_LOOK_UP_ANGLE_MIN = 5f;
        private const float SNAP_LOOK_UP_ANGLE_MAX = 45f;
        private const float SNAP_LOOK_UP_ANGLE_STEP = 5f;
        private const float HEAD_PITCH_MULTIPLIER_MIN = 1f;
        private const float HEAD_PITCH_MULTIPLIER_MAX = 10f;
        private const float HEAD_PITCH_MULTIPLIER_STEP = 0.25f;
        /// <summary>
        /// Bag Time Dilation takes only its step from here; its min and max are read from
        /// VRSettings.
        /// </summary>
        private const float BAG_TIME_DILATION_STEP = 0.05f;

        /// <summary>
        /// Read on every access, so each row callback writes into whatever VRSettings object
        /// VRRenderingPipeline holds when the button is pressed, not the one present when the
        /// screen was built.
        /// </summary>
        private static VRSettings Settings => VRRenderingPipeline.Settings;

        /// <summary>
        /// Pixel sizes for BuildScreen's layout. The header sits HEADER_TOP_MARGIN below the top,
        /// and the viewport begins right under it and stops VIEWPORT_BOTTOM_MARGIN above the
        /// bottom. The scroll content reserves CONTENT_TOP_PADDING above the first row and
        /// FOOTER_HEIGHT below the last one for the Back button.
        /// </summary>
        private const float TITLE_HEIGHT = 60f;
        private const float HEADER_TOP_MARGIN = 40f;
        private const float VIEWPORT_BOTTOM_MARGIN = 40f;
        private const float CONTENT_TOP_PADDING = 10f;
        private const float FOOTER_HEIGHT = 90f;
        private const float CONTENT_WIDTH = 820f;

        /// <summary>
        /// Each Options array holds the strings stored in VRSettings, and its Labels twin holds the
        /// text shown at the same index. The two must keep the same length and order, because
        /// BuildCycleRow indexes displayLabels with the position found in values.
        /// </summary>
        private static readonly string[] TurnStyleOptions = new string[] { "smooth", "snap", "disabled" };
        private static readonly string[] TurnStyleLabels = new string[] { "Smooth", "Snap", "Disabled" };
        private static readonly string[] LookUpStyleOptions = new string[] { "disabled", "smooth", "snap", "multiplier" };
        private static readonly string[] LookUpStyleLabels = new string[] { "Disabled", "Smooth", "Snap", "Multiplier" };
        private static readonly string[] OffOnOptions = new string[] { "off", "on" };
        private static readonly string[] OffOnLabels = new string[] { "Off", "On" };
        private static readonly string[] MovementRelativeOptions = new string[] { "hmd_relative", "left_hand_relative", "right_hand_relative" };
        private static readonly string[] MovementRelativeLabels = new string[] { "Headset", "Left Hand", "Right Hand" };
        private static readonly string[] ClimbModeOptions = new string[] { "either", "gesture", "joystick" };
        private static readonly string[] ClimbModeLabels = new string[] { "Either", "Gesture Only", "Joystick Only" };

        /// <summary>
        /// Finds every "Pause Menu" object that belongs to a loaded scene (including disabled ones) and injects
        /// the VR tab into each of them.
        /// </summary>
        public static void InjectAllInScene(ManualLogSource logger)
        {
            // FindObjectsOfTypeAll also returns inactive objects and prefab assets. The
            // scene.IsValid filter keeps only objects that live in a loaded scene, since assets
            // are not in one.
            Transform[] pauseMenuRoots = Resources.FindObjectsOfTypeAll<Transform>()
                .Where(t => t.name == "Pause Menu" && t.gameObject.scene.IsValid())
                .ToArray();

            if (VRLog.VerboseEnabled)
            {
                logger.LogInfo("VR pause menu: found " + pauseMenuRoots.Length + " 'Pause Menu' root(s) in the active scene.");
            }

            // Each root is injected inside its own try, so one malformed menu is logged and the
            // remaining roots are still processed.
            foreach (Transform pauseMenuRoot in pauseMenuRoots)
            {
                try
                {
                    InjectOne(pauseMenuRoot, logger);
                }
                catch (Exception e)
                {
                    logger.LogError("VR pause menu: injection threw for '" + pauseMenuRoot.name + "': " + e);
                }
            }
        }

        /// <summary>
        /// Patches one pause menu in place. If any piece of the expected hierarchy is missing
        /// (Pause Buttons with a UI_Menu, Pause Layout/Settings, any TextMeshProUGUI), it logs a
        /// warning and returns before anything is created, so the menu is left as it was.
        /// PauseMenuRoot is only updated after a successful injection.
        /// </summary>
        private static void InjectOne(Transform pauseMenuRoot, ManualLogSource logger)
        {
            // Both the visual button row and the functional UI_Menu.menuButtons list are patched, so that
            // navigation between the pause buttons includes the new one.
            Transform pauseButtonsRoot = pauseMenuRoot.Find("Pause Buttons");
            UI_Menu pauseButtonsUiMenu = pauseButtonsRoot != null ? pauseButtonsRoot.GetComponent<UI_Menu>() : null;

            if (pauseButtonsRoot == null || pauseButtonsUiMenu == null)
            {
                logger.LogWarning("VR pause menu: could not find 'Pause Buttons'/UI_Menu under '" + pauseMenuRoot.name + "'.");
                return;
            }

            // A button already named VR in menuButtons means this root was patched earlier, so
            // calling again for the same scene does not stack a second button and screen.
            if (pauseButtonsUiMenu.menuButtons.Any(b => b != null && b.gameObject.name == BUTTON_NAME))
            {
                if (VRLog.VerboseEnabled)
                {
                    logger.LogInfo("VR pause menu: already injected into this Pause Menu, skipping.");
                }
                return;
            }

            Transform pauseLayout = pauseButtonsRoot.Find("Pause Layout");
            Transform settingsTemplate = pauseLayout != null ? pauseLayout.Find("Settings") : null;
            // The native Settings button is the template for the VR button, so its look and
            // components carry over to the clone.
            if (pauseLayout == null || settingsTemplate == null)
            {
                logger.LogWarning("VR pause menu: could not find 'Pause Layout/Settings' button template under '" + pauseButtonsRoot.name + "'.");
                return;
            }

            // Any text in the menu, active or not, serves as the style source; its font and shared
            // material are copied into every label BuildScreen creates.
            TextMeshProUGUI fontSource = pauseMenuRoot.GetComponentInChildren<TextMeshProUGUI>(true);
            if (fontSource == null)
            {
                logger.LogWarning("VR pause menu: could not find a TextMeshProUGUI in the scene to sample a font from.");
                return;
            }

            // Prefer the native "Settings Menu" pause submenu as the full-screen rect template, so the new
            // screen occupies the same place every other pause submenu does, falling back to a plain
            // full-stretch rect if it is absent.
            Transform nativeSettingsMenu = pauseMenuRoot.Find("Settings Menu");
            RectTransform fullScreenRectTemplate = nativeSettingsMenu != null ? nativeSettingsMenu.GetComponent<RectTransform>() : null;

            // The screen is built before the button is cloned because the button's screen field
            // needs the UI_MenuScreen that BuildScreen attaches.
            GameObject vrSettingsScreen = BuildScreen(pauseMenuRoot, fontSource, fullScreenRectTemplate, logger);
            UI_MenuScreen newScreen = vrSettingsScreen.GetComponent<UI_MenuScreen>();

            // Cloned next to the native "Settings" button with worldPositionStays=false so it takes the layout
            // slot of its parent rather than the template's saved world transform.
            GameObject vrButtonObject = UnityEngine.Object.Instantiate(settingsTemplate.gameObject, pauseLayout, false);
            vrButtonObject.name = BUTTON_NAME;
            // One past the template's index puts the VR button directly after Settings in the
            // layout's order.
            vrButtonObject.transform.SetSiblingIndex(settingsTemplate.GetSiblingIndex() + 1);

            // The pause menu is usually hidden here, so inactive children are included.
            TextMeshProUGUI vrButtonLabel = vrButtonObject.GetComponentInChildren<TextMeshProUGUI>(true);
            if (vrButtonLabel != null)
            {
                vrButtonLabel.text = BUTTON_NAME;
            }

            // The clone carries the template's UI_MenuButton, which is retargeted from the native
            // settings screen to the new one.
            UI_MenuButton vrMenuButton = vrButtonObject.GetComponent<UI_MenuButton>();
            vrMenuButton.screen = newScreen;

            // If the menu has already run its Awake (its group exists), the new button must be initialized and
            // registered by hand; otherwise the menu's own Awake picks it up.
            bool menuAlreadyAwake = pauseButtonsUiMenu.group != null;
            if (menuAlreadyAwake)
            {
                vrMenuButton.Initialize(pauseButtonsUiMenu);
                pauseButtonsUiMenu.menuButtons.Add(vrMenuButton);
            }

            PauseMenuRoot = pauseMenuRoot;

            if (VRLog.VerboseEnabled)
            {
                logger.LogInfo("VR pause menu: injected '" + BUTTON_NAME + "' button and screen into '" + pauseMenuRoot.name + "' (menuAlreadyAwake=" + menuAlreadyAwake + ").");
            }
        }

        /// <summary>
        /// Builds the VR Settings screen in code: a title, a scrollable content area holding one row per
        /// setting, and a Back button. Text styling is copied off an existing native label, and the native
        /// Settings Menu's rect serves as the full-screen size/position template.
        /// </summary>
        private static GameObject BuildScreen(Transform pauseMenuRoot, TextMeshProUGUI fontSource, RectTransform fullScreenRectTemplate, ManualLogSource logger)
        {
            // The screen is parented directly under the Pause Menu root, beside the native
            // submenus.
            RectTransform screenRoot = CreateChild(SCREEN_NAME, pauseMenuRoot);
            // Copying anchors, pivot, size, position and scale makes the new screen cover exactly
            // the rect the native Settings Menu covers.
            if (fullScreenRectTemplate != null)
            {
                screenRoot.anchorMin = fullScreenRectTemplate.anchorMin;
                screenRoot.anchorMax = fullScreenRectTemplate.anchorMax;
                screenRoot.pivot = fullScreenRectTemplate.pivot;
                screenRoot.sizeDelta = fullScreenRectTemplate.sizeDelta;
                screenRoot.anchoredPosition = fullScreenRectTemplate.anchoredPosition;
                screenRoot.localScale = fullScreenRectTemplate.localScale;
            }
            else
            {
                logger.LogWarning("VR pause menu: 'Settings Menu' rect template not found - falling back to a plain full-stretch rect.");
                // Anchors at the corners with zero offsets stretch the screen over its parent's
                // full rect.
                screenRoot.anchorMin = Vector2.zero;
                screenRoot.anchorMax = Vector2.one;
                screenRoot.offsetMin = Vector2.zero;
                screenRoot.offsetMax = Vector2.zero;
            }

            Image background = screenRoot.gameObject.AddComponent<Image>();
            background.color = PanelColor;

            // The group starts fully hidden and ignores input. Only the openEvent listener added
            // at the end of this method makes it visible and raycastable again, and the closeEvent
            // listener below undoes that.
            CanvasGroup canvasGroup = screenRoot.gameObject.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            // startEnabled is false so the screen starts closed; fresh UnityEvents are assigned
            // before any listener is added to them.
            UI_MenuScreen menuScreen = screenRoot.gameObject.AddComponent<UI_MenuScreen>();
            menuScreen.startEnabled = false;
            menuScreen.openEvent = new UnityEvent();
            menuScreen.closeEvent = new UnityEvent();
            menuScreen.closeEvent.AddListener(() => { canvasGroup.alpha = 0f; canvasGroup.blocksRaycasts = false; });

            screenRoot.gameObject.AddComponent<VRSettingsScreenReset>().group = canvasGroup;

            VRRenderingPipeline.RegisterMenuCanvasGroup(canvasGroup);

            // The header is anchored across the top edge, pivoted at its top centre, 60 tall and
            // pushed 40 down, so it spans from 40 to 100 below the screen's top.
            RectTransform header = CreateChild("Header", screenRoot);
            header.anchorMin = new Vector2(0f, 1f);
            header.anchorMax = new Vector2(1f, 1f);
            header.pivot = new Vector2(0.5f, 1f);
            header.sizeDelta = new Vector2(0f, TITLE_HEIGHT);
            header.anchoredPosition = new Vector2(0f, -HEADER_TOP_MARGIN);

            TextMeshProUGUI title = CreateText(header, "Title", fontSource, 42, TextAlignmentOptions.Center);
            RectTransform titleRect = (RectTransform)title.transform;
            titleRect.anchorMin = Vector2.zero;
            titleRect.anchorMax = Vector2.one;
            titleRect.offsetMin = Vector2.zero;
            titleRect.offsetMax = Vector2.zero;
            title.text = "VR Settings";
            title.fontStyle = FontStyles.Bold;

            // Viewport + scroll-content split: the viewport clips, the content holds every row.
            RectTransform container = CreateChild("Viewport", screenRoot);
            // Anchors stretch only vertically and sit at the horizontal centre, so the width is
            // the fixed CONTENT_WIDTH of 820 while the height follows the screen.
            container.anchorMin = new Vector2(0.5f, 0f);
            container.anchorMax = new Vector2(0.5f, 1f);
            container.pivot = new Vector2(0.5f, 1f);
            // The viewport starts just below the title.
            container.anchoredPosition = new Vector2(0f, -(HEADER_TOP_MARGIN + TITLE_HEIGHT));
            // With vertical anchors 0..1, sizeDelta.y is added to the parent height: -40 - 40 - 60
            // = -140. A 1080-tall screen therefore gives a 940-tall viewport, running from 100
            // below the top to 40 above the bottom.
            container.sizeDelta = new Vector2(CONTENT_WIDTH, -VIEWPORT_BOTTOM_MARGIN - HEADER_TOP_MARGIN - TITLE_HEIGHT);
            // RectMask2D hides rows that are scrolled outside the viewport.
            container.gameObject.AddComponent<RectMask2D>();

            RectTransform content = CreateChild("Content", container);
            // Content spans the viewport's width (sizeDelta.x stays 0) and grows downward from its
            // top edge; its height is set later by ResizeContentForRows.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;

            // Scrolling is vertical only, clamped and without inertia, so the list stops exactly
            // at its ends and does not drift after a drag.
            ScrollRect scrollRect = container.gameObject.AddComponent<ScrollRect>();
            scrollRect.content = content;
            scrollRect.viewport = container;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 45f;
            scrollRect.inertia = false;

            // Each entry builds one row at the given y and returns its left/right selectables for navigation wiring.
            List<Func<float, (Selectable left, Selectable right)>> rowAdders = new List<Func<float, (Selectable left, Selectable right)>>
            {
                (float y) => BuildSliderRow(content, fontSource, y, "Render Scale", RENDER_SCALE_MIN, RENDER_SCALE_MAX, RENDER_SCALE_STEP,
                    Settings.renderScale, "0.00", "x",
                    value =>
                    {
                        Settings.renderScale = value;
                        UnityEngine.XR.XRSettings.eyeTextureResolutionScale = value;
                        SaveSettings(logger);
                    }),

                (float y) => BuildCycleRow(content, fontSource, y, "Turn Style", TurnStyleOptions, TurnStyleLabels,
                    Array.IndexOf(TurnStyleOptions, Settings.turnStyle),
                    index => { if (index >= 0 && index < TurnStyleOptions.Length) { Settings.turnStyle = TurnStyleOptions[index]; SaveSettings(logger); } }),

                (float y) => BuildSliderRow(content, fontSource, y, "Smooth Turn Speed", SMOOTH_TURN_SPEED_MIN, SMOOTH_TURN_SPEED_MAX, SMOOTH_TURN_SPEED_STEP,
                    Settings.smoothTurnSpeed, "0", " deg/s",
                    value => { Settings.smoothTurnSpeed = value; SaveSettings(logger); }),

                (float y) => BuildSliderRow(content, fontSource, y, "Snap Turn Angle", SNAP_TURN_ANGLE_MIN, SNAP_TURN_ANGLE_MAX, SNAP_TURN_ANGLE_STEP,
                    Settings.snapTurnAngle, "0", " deg",
                    value => { Settings.snapTurnAngle = value; SaveSettings(logger); }),

                (float y) => BuildCycleRow(content, fontSource, y, "Look Up Offset", LookUpStyleOptions, LookUpStyleLabels,
                    Array.IndexOf(LookUpStyleOptions, Settings.lookUpStyle),
                    index => { if (index >= 0 && index < LookUpStyleOptions.Length) { Settings.lookUpStyle = LookUpStyleOptions[index]; SaveSettings(logger); } }),

                (float y) => BuildSliderRow(content, fontSource, y, "Smooth Look Up Speed", SMOOTH_TURN_SPEED_MIN, SMOOTH_TURN_SPEED_MAX, SMOOTH_TURN_SPEED_STEP,
                    Settings.smoothLookUpSpeed, "0", " deg/s",
                    value => { Settings.smoothLookUpSpeed = value; SaveSettings(logger); }),

                (float y) => BuildSliderRow(content, fontSource, y, "Snap Look Up Angle", SNAP_LOOK_UP_ANGLE_MIN, SNAP_LOOK_UP_ANGLE_MAX, SNAP_LOOK_UP_ANGLE_STEP,
                    Settings.snapLookUpAngle, "0", " deg",
                    value => { Settings.snapLookUpAngle = value; SaveSettings(logger); }),

                (float y) => BuildSliderRow(content, fontSource, y, "Head Pitch Multiplier", HEAD_PITCH_MULTIPLIER_MIN, HEAD_PITCH_MULTIPLIER_MAX, HEAD_PITCH_MULTIPLIER_STEP,
                    Settings.headPitchMultiplier, "0.00", "x",
                    value => { Settings.headPitchMultiplier = value; SaveSettings(logger); }),

                (float y) => BuildCycleRow(content, fontSource, y, "Look Up Snap Back", OffOnOptions, OffOnLabels,
                    Settings.lookUpSnapBack ? 1 : 0,
                    index => { Settings.lookUpSnapBack = index == 1; SaveSettings(logger); }),

                (float y) => BuildCycleRow(content, fontSource, y, "Movement Relative To", MovementRelativeOptions, MovementRelativeLabels,
                    Array.IndexOf(MovementRelativeOptions, Settings.movementRelative),
                    index => { if (index >= 0 && index < MovementRelativeOptions.Length) { Settings.movementRelative = MovementRelativeOptions[index]; SaveSettings(logger); } }),

                (float y) => BuildCycleRow(content, fontSource, y, "Follow Platform Rotation", OffOnOptions, OffOnLabels,
                    Settings.followPlatformRotation ? 1 : 0,
                    index => { Settings.followPlatformRotation = index == 1; SaveSettings(logger); }),

                (float y) => BuildSliderRow(content, fontSource, y, "Bag Time Dilation", VRSettings.BagTimeDilationMin, VRSettings.BagTimeDilationMax, BAG_TIME_DILATION_STEP,
                    Settings.bagTimeDilation, "0.00", "x",
                    value => { Settings.bagTimeDilation = value; SaveSettings(logger); }),

                (float y) => BuildCycleRow(content, fontSource, y, "Climb Mode", ClimbModeOptions, ClimbModeLabels,
                    Array.IndexOf(ClimbModeOptions, Settings.climbMode),
                    index => { if (index >= 0 && index < ClimbModeOptions.Length) { Settings.climbMode = ClimbModeOptions[index]; SaveSettings(logger); } }),

                (float y) => BuildCycleRow(content, fontSource, y, "Swap Move/Turn Sticks", OffOnOptions, OffOnLabels,
                    Settings.swapTurnAndMoveSticks ? 1 : 0,
                    index => { Settings.swapTurnAndMoveSticks = index == 1; SaveSettings(logger); }),

                (float y) => BuildCycleRow(content, fontSource, y, "Swap Stick Buttons", OffOnOptions, OffOnLabels,
                    Settings.swapStickButtons ? 1 : 0,
                    index => { Settings.swapStickButtons = index == 1; SaveSettings(logger); }),

                (float y) => BuildCycleRow(content, fontSource, y, "Toggle Crouch", OffOnOptions, OffOnLabels,
                    Settings.toggleCrouch ? 1 : 0,
                    index => { Settings.toggleCrouch = index == 1; SaveSettings(logger); }),

                (float y) => BuildCycleRow(content, fontSource, y, "Toggle Inventory", OffOnOptions, OffOnLabels,
                    Settings.toggleInventory ? 1 : 0,
                    index => { Settings.toggleInventory = index == 1; SaveSettings(logger); }),
            };

            // Content is sized to only this tab's own rows, so the scroll range matches them.
            ResizeContentForRows(content, rowAdders.Count, 76f);

            // The first row sits just below the top padding.
            float rowRunningY = -CONTENT_TOP_PADDING;

            // Collects each row's [<] and [>] buttons in row order, so the navigation pass can run
            // after the Back button exists.
            List<(Selectable left, Selectable right)> rowWidgets = new List<(Selectable, Selectable)>();
            // Rows are placed 76 apart starting at -10, giving y = -10, -86, -162 and so on, and
            // each 64-tall background leaves a 12-pixel gap. This 76 must match the rowHeight
            // passed to ResizeContentForRows, or the rows and the content height disagree.
            for (int i = 0; i < rowAdders.Count; i++)
            {
                Func<float, (Selectable left, Selectable right)> add = rowAdders[i];
                rowWidgets.Add(add(rowRunningY));
                rowRunningY -= 76f;
            }

            // After the loop, rowRunningY sits one row below the last row, and Back goes 14 lower.
            // With the 17 rows here that is -10 - 17*76 = -1302. Back then spans -1316 to -1372,
            // inside a content that is 10 + 1292 + 90 = 1392 tall.
            Button backButton = BuildBackButton(content, fontSource, rowRunningY - 14f, canvasGroup, menuScreen);

            VRMenuScroller scroller = container.gameObject.AddComponent<VRMenuScroller>();
            scroller.Initialize(scrollRect, content, container);

            // Explicit navigation: left/right within a row, up/down between rows, the last row leading to Back.
            for (int i = 0; i < rowWidgets.Count; i++)
            {
                LinkHorizontal(rowWidgets[i].left, rowWidgets[i].right);
                // For the last row, both buttons lead down to Back. LinkVertical then sets Back's
                // selectOnUp twice and the second call wins, so pressing up from Back lands on the
                // last row's [>] button.
                Selectable nextLeft = i + 1 < rowWidgets.Count ? rowWidgets[i + 1].left : backButton;
                Selectable nextRight = i + 1 < rowWidgets.Count ? rowWidgets[i + 1].right : backButton;
                LinkVertical(rowWidgets[i].left, nextLeft);
                LinkVertical(rowWidgets[i].right, nextRight);
            }

            // rowWidgets[0] requires at least one row. The first row's [<] button gets
            // UI_FirstSelect and is selected each time the screen opens.
            Selectable firstSelectable = rowWidgets[0].left;
            firstSelectable.gameObject.AddComponent<UI_FirstSelect>();
            // Opening shows the group, lets it take raycasts, and moves focus into the screen, so
            // a controller can start navigating from the first row.
            menuScreen.openEvent.AddListener(() =>
            {
                canvasGroup.alpha = 1f;
                canvasGroup.blocksRaycasts = true;
                firstSelectable.Select();
            });

            return screenRoot.gameObject;
        }

        /// <summary>
        /// Sets both directions of a left–right link. Navigation is a struct, so each copy is
        /// edited and assigned back, and Explicit mode stops Unity from choosing neighbours on its
        /// own.
        /// </summary>
        private static void LinkHorizontal(Selectable left, Selectable right)
        {
            var leftNav = left.navigation;
            leftNav.mode = Navigation.Mode.Explicit;
            leftNav.selectOnRight = right;
            left.navigation = leftNav;

            var rightNav = right.navigation;
            rightNav.mode = Navigation.Mode.Explicit;
            rightNav.selectOnLeft = left;
            right.navigation = rightNav;
        }

        /// <summary>
        /// Same pattern vertically: sets up's down neighbour and down's up neighbour. A later call
        /// with the same down overwrites that button's selectOnUp.
        /// </summary>
        private static void LinkVertical(Selectable up, Selectable down)
        {
            var upNav = up.navigation;
            upNav.mode = Navigation.Mode.Explicit;
            upNav.selectOnDown = down;
            up.navigation = upNav;

            var downNav = down.navigation;
            downNav.mode = Navigation.Mode.Explicit;
            downNav.selectOnUp = up;
            down.navigation = downNav;
        }

        /// <summary>
        /// Every row callback goes through here, passing the shared VRSettings object and the
        /// logger to VRSettingsManager.Save.
        /// </summary>
        private static void SaveSettings(ManualLogSource logger)
        {
            VRSettingsManager.Save(Settings, logger);
        }

        /// <summary>
        /// Each colour getter returns a new Color per read, with RGBA in 0–1. The low alpha values
        /// keep rows and idle buttons mostly see-through over the near-opaque panel.
        /// </summary>
        private static Color PanelColor
        {
            get => new Color(0.03f, 0.03f, 0.04f, 0.93f);
        }

        private static Color RowColor
        {
            get => new Color(1f, 1f, 1f, 0.06f);
        }

        /// <summary>
        /// Passed to VRSettingsRowHighlight as selectedColor, the orange tint for a row whose
        /// button is selected.
        /// </summary>
        private static Color RowSelectedColor
        {
            get => new Color(1f, 0.62f, 0.16f, 0.30f);
        }

        private static Color TextColor
        {
            get => new Color(0.92f, 0.92f, 0.92f);
        }

        private static Color ButtonNormalColor
        {
            get => new Color(1f, 1f, 1f, 0.16f);
        }

        /// <summary>
        /// Highlighted and selected share this colour, so a button focused by controller navigation
        /// looks the same as one under the pointer.
        /// </summary>
        private static Color ButtonHighlightColor
        {
            get => new Color(1f, 0.72f, 0.28f, 0.85f);
        }

        private static Color ButtonPressedColor
        {
            get => new Color(1f, 0.85f, 0.55f, 1f);
        }

        private static Color ButtonDisabledColor
        {
            get => new Color(1f, 1f, 1f, 0.05f);
        }

        /// <summary>
        /// Every UI node is created with a RectTransform and attached with worldPositionStays
        /// false. Its local position, rotation and scale therefore start as defaults relative to
        /// the parent instead of being adjusted to keep a world pose.
        /// </summary>
        private static RectTransform CreateChild(string name, Transform parent)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Creates a fresh TMP text child, copying the font and shared material off an already-instantiated
        /// native TextMeshProUGUI.
        /// </summary>
        private static TextMeshProUGUI CreateText(Transform parent, string name, TextMeshProUGUI fontSource, int fontSize, TextAlignmentOptions alignment)
        {
            RectTransform rect = CreateChild(name, parent);
            TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = fontSource.font;
            text.fontSharedMaterial = fontSource.fontSharedMaterial;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = TextColor;
            // Labels don't take raycasts, so a click on a button's text falls through to the
            // button's Image behind it.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Builds a button child (Image + Button + text child) at a caller-supplied size and anchored position.
        /// The Button's targetGraphic is its own Image, so the ColorBlock tint has something to apply to.
        /// </summary>
        private static Button CreateSmallButton(Transform parent, string name, TextMeshProUGUI fontSource,
            string label, Vector2 anchoredPosition, Vector2 size)
        {
            // Callers pass Vector2.zero for the position, then set anchors and position themselves
            // afterwards.
            RectTransform rect = CreateChild(name, parent);
            rect.sizeDelta = size;
            rect.anchoredPosition = anchoredPosition;

            Image background = rect.gameObject.AddComponent<Image>();
            // A white base leaves the ColorBlock tint as the visible colour, because the tint is
            // multiplied into the graphic's colour.
            background.color = Color.white;

            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            button.transition = Selectable.Transition.ColorTint;
            // Starting from defaultColorBlock keeps its remaining fields; every state colour is
            // then replaced.
            ColorBlock colors = ColorBlock.defaultColorBlock;
            colors.normalColor = ButtonNormalColor;
            colors.highlightedColor = ButtonHighlightColor;
            colors.selectedColor = ButtonHighlightColor;
            colors.pressedColor = ButtonPressedColor;
            colors.disabledColor = ButtonDisabledColor;
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.06f;
            button.colors = colors;

            TextMeshProUGUI labelText = CreateText(rect, "Text", fontSource, 26, TextAlignmentOptions.Center);
            RectTransform labelRect = (RectTransform)labelText.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            labelText.text = label;

            return button;
        }

        /// <summary>
        /// Sizes the ScrollRect's content to the rows it holds plus top padding and a footer for the Back button.
        /// </summary>
        private static void ResizeContentForRows(RectTransform content, int rowCount, float rowHeight)
        {
            // Height is CONTENT_TOP_PADDING + rowCount * rowHeight + FOOTER_HEIGHT. A zero x with
            // anchors spanning 0..1 keeps the content exactly as wide as the viewport.
            content.sizeDelta = new Vector2(0f, CONTENT_TOP_PADDING + rowCount * rowHeight + FOOTER_HEIGHT);
        }

        /// <summary>
        /// Creates a row's full-width background panel, top-anchored inside the content at rowY.
        /// </summary>
        private static RectTransform CreateRowBackground(Transform parent, string label, float rowY)
        {
            RectTransform rowBackground = CreateChild("Row - " + label, parent);
            rowBackground.anchorMin = new Vector2(0f, 1f);
            rowBackground.anchorMax = new Vector2(1f, 1f);
            rowBackground.pivot = new Vector2(0.5f, 1f);
            // The background is 64 tall inside the 76-pixel row pitch used by BuildScreen, leaving
            // 12 pixels between backgrounds.
            rowBackground.sizeDelta = new Vector2(0f, 64f);
            rowBackground.anchoredPosition = new Vector2(0f, rowY);
            Image image = rowBackground.gameObject.AddComponent<Image>();
            image.color = RowColor;
            return rowBackground;
        }

        /// <summary>
        /// Wires VRSettingsRowHighlight on a row's background once all of that row's selectables exist, so the
        /// row is tinted while any of them is selected.
        /// </summary>
        private static void AttachRowHighlight(RectTransform row, params Selectable[] members)
        {
            var highlight = row.gameObject.AddComponent<VRSettingsRowHighlight>();
            // The Image added by CreateRowBackground is the graphic that gets recoloured.
            highlight.background = row.GetComponent<Image>();
            highlight.members = members;
            highlight.normalColor = RowColor;
            highlight.selectedColor = RowSelectedColor;
        }

        /// <summary>
        /// Adds a slider row: a label on the left, a value readout in the middle, and [&lt;] / [&gt;] buttons on the
        /// right that step the value, snap it to the step, and clamp it to [min, max]. onChanged receives the new
        /// clamped value after it's applied.
        /// </summary>
        private static (Selectable left, Selectable right) BuildSliderRow(
            Transform parent, TextMeshProUGUI fontSource, float rowY, string label,
            float min, float max, float step, float initialValue, string valueFormat, string valueSuffix,
            Action<float> onChanged)
        {
            var rowBlock = CreateRowBackground(parent, label, rowY);

            // The label takes the left half of the row, inset 20 from the left edge and vertically
            // centred.
            TextMeshProUGUI labelText = CreateText(rowBlock, "Label", fontSource, 26, TextAlignmentOptions.Left | TextAlignmentOptions.Midline);
            RectTransform labelRect = (RectTransform)labelText.transform;
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(0.5f, 1f);
            labelRect.offsetMin = new Vector2(20f, 0f);
            labelRect.offsetMax = Vector2.zero;
            labelText.text = label;

            // The stored value is clamped before display, so an out-of-range saved value shows as
            // the nearest bound. It is not written back until a button is pressed.
            float currentValue = Mathf.Clamp(initialValue, min, max);

            TextMeshProUGUI valueText = CreateText(rowBlock, "Value", fontSource, 26, TextAlignmentOptions.Center);
            RectTransform valueRect = (RectTransform)valueText.transform;
            // The readout occupies 50%–78% of the width, between the label and the buttons.
            valueRect.anchorMin = new Vector2(0.50f, 0f);
            valueRect.anchorMax = new Vector2(0.78f, 1f);
            valueRect.offsetMin = Vector2.zero;
            valueRect.offsetMax = Vector2.zero;
            valueText.text = currentValue.ToString(valueFormat) + valueSuffix;

            // Moves by one step, snaps to the nearest multiple of step, then clamps. For Render
            // Scale at 0.37, [>] gives 0.42; 0.42/0.05 = 8.4 rounds to 8, so the value becomes
            // 0.40 and the readout shows "0.40x". onChanged fires on every press, even when
            // clamping keeps the value at a bound.
            void ApplyDelta(float direction)
            {
                float next = currentValue + direction * step;
                next = Mathf.Round(next / step) * step;
                currentValue = Mathf.Clamp(next, min, max);
                valueText.text = currentValue.ToString(valueFormat) + valueSuffix;
                onChanged(currentValue);
            }

            // The [<] button centres 30 to the right of the 78% mark, at the readout's edge, and
            // [>] centres 30 inside the right edge; both are 48 square.
            Button minusButton = CreateSmallButton(rowBlock, "Minus", fontSource, "<", Vector2.zero, new Vector2(48f, 48f));
            RectTransform minusRect = (RectTransform)minusButton.transform;
            minusRect.anchorMin = new Vector2(0.78f, 0.5f);
            minusRect.anchorMax = new Vector2(0.78f, 0.5f);
            minusRect.anchoredPosition = new Vector2(30f, 0f);
            minusButton.onClick.AddListener(() => ApplyDelta(-1));

            Button plusButton = CreateSmallButton(rowBlock, "Plus", fontSource, ">", Vector2.zero, new Vector2(48f, 48f));
            RectTransform plusRect = (RectTransform)plusButton.transform;
            plusRect.anchorMin = new Vector2(1f, 0.5f);
            plusRect.anchorMax = new Vector2(1f, 0.5f);
            plusRect.anchoredPosition = new Vector2(-30f, 0f);
            plusButton.onClick.AddListener(() => ApplyDelta(1));

            // The two step buttons are both the row's members for highlighting and its left/right
            // pair for navigation.
            AttachRowHighlight(rowBlock, minusButton, plusButton);

            return (minusButton, plusButton);
        }

        /// <summary>
        /// Adds a row that cycles through a fixed ordered set of values with [&lt;] / [&gt;], wrapping at both ends.
        /// values/displayLabels are parallel arrays; onChanged receives the new index after it's applied.
        /// </summary>
        private static (Selectable left, Selectable right) BuildCycleRow(
            Transform parent, TextMeshProUGUI fontSource, float rowY, string label,
            string[] values, string[] displayLabels, int initialIndex, Action<int> onChanged)
        {
            // Cycle rows share the slider rows' layout: label in the left half, readout at
            // 50%–78%, and [<] and [>] in the same spots.
            var rowBlock = CreateRowBackground(parent, label, rowY);

            TextMeshProUGUI labelText = CreateText(rowBlock, "Label", fontSource, 26, TextAlignmentOptions.Left | TextAlignmentOptions.Midline);
            RectTransform labelRect = (RectTransform)labelText.transform;
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(0.5f, 1f);
            labelRect.offsetMin = new Vector2(20f, 0f);
            labelRect.offsetMax = Vector2.zero;
            labelText.text = label;

            TextMeshProUGUI valueText = CreateText(rowBlock, "Value", fontSource, 26, TextAlignmentOptions.Center);
            RectTransform valueRect = (RectTransform)valueText.transform;
            valueRect.anchorMin = new Vector2(0.50f, 0f);
            valueRect.anchorMax = new Vector2(0.78f, 1f);
            valueRect.offsetMin = Vector2.zero;
            valueRect.offsetMax = Vector2.zero;

            // Array.IndexOf returns -1 for a stored string not in values, which clamps to index 0.
            // An unknown setting therefore shows the first option, and nothing is saved until the
            // user cycles.
            int currentIndex = Mathf.Clamp(initialIndex, 0, values.Length - 1);
            valueText.text = displayLabels[currentIndex];

            // C# % keeps the dividend's sign, hence the extra + count. From index 0 of 3 with [<],
            // (-1 % 3 + 3) % 3 = 2, wrapping to the last option; from 2 with [>], 3 % 3 = 0.
            void ApplyDelta(int direction)
            {
                int count = values.Length;
                currentIndex = ((currentIndex + direction) % count + count) % count;
                valueText.text = displayLabels[currentIndex];
                // The callbacks map the index back: string rows store values[index], and the
                // Off/On rows store index == 1.
                onChanged(currentIndex);
            }

            Button minusButton = CreateSmallButton(rowBlock, "Minus", fontSource, "<", Vector2.zero, new Vector2(48f, 48f));
            RectTransform minusRect = (RectTransform)minusButton.transform;
            minusRect.anchorMin = new Vector2(0.78f, 0.5f);
            minusRect.anchorMax = new Vector2(0.78f, 0.5f);
            minusRect.anchoredPosition = new Vector2(30f, 0f);
            minusButton.onClick.AddListener(() => ApplyDelta(-1));

            Button plusButton = CreateSmallButton(rowBlock, "Plus", fontSource, ">", Vector2.zero, new Vector2(48f, 48f));
            RectTransform plusRect = (RectTransform)plusButton.transform;
            plusRect.anchorMin = new Vector2(1f, 0.5f);
            plusRect.anchorMax = new Vector2(1f, 0.5f);
            plusRect.anchoredPosition = new Vector2(-30f, 0f);
            plusButton.onClick.AddListener(() => ApplyDelta(1));

            AttachRowHighlight(rowBlock, minusButton, plusButton);

            return (minusButton, plusButton);
        }

        /// <summary>
        /// The screen's own Back button: makes the CanvasGroup non-interactable and calls
        /// UI_MenuScreen.CloseScreen directly; UI_CloseButtonOnBack lets the back input trigger it too.
        /// </summary>
        private static Button BuildBackButton(Transform parent, TextMeshProUGUI fontSource, float rowY, CanvasGroup canvasGroup, UI_MenuScreen menuScreen)
        {
            // 200 by 56, centred horizontally and hung from its top edge at rowY in the content.
            Button back = CreateSmallButton(parent, "Back", fontSource, "Back", Vector2.zero, new Vector2(200f, 56f));
            RectTransform backRect = (RectTransform)back.transform;
            backRect.anchorMin = new Vector2(0.5f, 1f);
            backRect.anchorMax = new Vector2(0.5f, 1f);
            backRect.pivot = new Vector2(0.5f, 1f);
            backRect.anchoredPosition = new Vector2(0f, rowY);
            // Interactable is cleared before CloseScreen is called. The alpha and raycast changes
            // live in the closeEvent listener added in BuildScreen, not here.
            back.onClick.AddListener(() =>
            {
                canvasGroup.interactable = false;
                menuScreen.CloseScreen();
            });
            back.gameObject.AddComponent<UI_CloseButtonOnBack>();
            return back;
        }

    }
}
