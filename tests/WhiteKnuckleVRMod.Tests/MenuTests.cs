/*
 * These tests cover how screen-space menus become world-space panels and how controller lasers
 * hover, select and press their controls. Paused() starts a level, zeroes the laser pitch and
 * pauses. Aim then turns a controller so that its forward ray passes through a world point, Centre
 * gives a UI element's world centre, and Click pulses the trigger for one frame. Selection is read
 * from EventSystem.current, and hover counts come from a PointerProbe added to a control.
 * MenuOpen, the VR settings screen, slider engagement and movement-stick handling are checked
 * through the same helpers.
 */
using System.IO;
using System.Linq;
using DarkMachine.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.XR;
using Xunit;

namespace WhiteKnuckleVRMod.Tests
{
    public class MenuTests
    {
        /// <summary>Counts the pointer enter and exit events its object receives.</summary>
        private class PointerProbe : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// These are public so the test can read the counts straight from the added component.
            /// </summary>
            public int Enters;
            public int Exits;

            public void OnPointerEnter(PointerEventData eventData) => Enters++;

            public void OnPointerExit(PointerEventData eventData) => Exits++;
        }

        /// <summary>In the level, paused, with level lasers (no pitch) to aim by hand.</summary>
        private static TestGame Paused()
        {
            var game = new TestGame();
            game.StartInLevel();
            // With zero pitch the laser runs along the controller's forward axis, which is what
            // Aim's LookRotation sets.
            VRRenderingPipeline.Settings.laserPitchOffsetDegrees = 0f;
            game.Frames(2);
            Pause(game);
            return game;
        }

        private static void Pause(TestGame game)
        {
            // The pause flag is set and the pause menu shown directly, and one frame lets the
            // menus react.
            CL_GameManager.gMan.isPaused = true;
            CL_GameManager.gMan.pauseMenu.SetActive(true);
            game.Frames(1);
        }

        /// <summary>
        /// Paths are relative to the "Pause Menu" object. Transform.Find returns null for a path
        /// that does not exist.
        /// </summary>
        private static Transform Find(string path) => GameObject.Find("Pause Menu").transform.Find(path);

        private static Vector3 Centre(Transform ui)
        {
            var corners = new Vector3[4];
            ((RectTransform)ui).GetWorldCorners(corners);
            // GetWorldCorners gives bottom-left, top-left, top-right and bottom-right. The
            // midpoint of corners 0 and 2 is the rect's centre.
            return (corners[0] + corners[2]) * 0.5f;
        }

        /// <summary>Turns a controller, held where it rests, to point at a world point.</summary>
        private static void Aim(TestGame game, XRDeviceState hand, Vector3 target)
        {
            // Index 0 is the left hand and 1 the right, matching VRHandInput.Hands.
            int id = hand == game.Host.LeftHand ? 0 : 1;
            Vector3 from = VRHandInput.Hands[id].WorldPosition;
            // The world-space look direction is premultiplied by the inverse rig rotation to give
            // the device-space rotation. Only the rotation changes; the position stays as it was.
            hand.Set(CommonUsages.deviceRotation, Quaternion.Inverse(VRRenderingPipeline.RigRotation) * Quaternion.LookRotation(target - from));
            game.Frames(1);
        }

        private static void Click(TestGame game, XRDeviceState hand)
        {
            hand.Set(CommonUsages.trigger, 1f);
            game.Frames(1);
            hand.Set(CommonUsages.trigger, 0f);
            game.Frames(1);
        }

        private static GameObject Selected => EventSystem.current.currentSelectedGameObject;

        [Fact]
        public void ScreenSpaceCanvasesBecomeWorldSpaceMenusThatFollowTheHeadsYaw()
        {
            using TestGame game = Paused();
            Canvas pause = GameObject.Find("Pause Menu").GetComponent<Canvas>();
            RectTransform rect = (RectTransform)pause.transform;
            Assert.Equal(RenderMode.WorldSpace, pause.renderMode);
            Assert.Equal(VRRenderingPipeline.VrCamera, pause.worldCamera);
            Assert.False(pause.GetComponent<CanvasScaler>().enabled);
            // At local z 1.8, the canvas is 1.8 m ahead of a head at 1.6 m, which the
            // world-position check below confirms.
            Assert.Equal(new Vector3(0f, 0f, 1.8f), rect.localPosition);
            // A 16:9 plane of the screen's 1080 rows at 1.3 mm each.
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // Corners 0 to 1 are the left edge: 1080 × 0.0013 = 1.404 m tall. Corners 1 to 2 are
            // the top edge: 1.404 × 16 / 9 ≈ 2.496 m wide.
            Assert.Equal(1.404f, Vector3.Distance(corners[0], corners[1]), 3);
            Assert.Equal(1.404f * 16f / 9f, Vector3.Distance(corners[1], corners[2]), 3);
            Assert.Equal(RenderMode.WorldSpace, Find("Settings Menu").GetComponent<Canvas>().renderMode);
            // The settings menu has to share the pause buttons' parent.
            Assert.Equal(Find("Pause Buttons").parent, Find("Settings Menu").parent);
            // The canvas layer's bit must be set in the overlay mask.
            Assert.NotEqual(0, VROverlayLayerTracker.OverlayMask & (1 << pause.gameObject.layer));
            Assert.True(Vector3.Distance(new Vector3(0f, 1.6f, 1.8f), rect.position) < 0.01f);

            // A look 60 degrees aside brings the menus round to the deadzone's edge.
            game.Host.Head.Set(CommonUsages.deviceRotation, Quaternion.Euler(0f, 60f, 0f));
            game.Seconds(2f);
            Vector3 toMenu = rect.position - VRRenderingPipeline.VrCamera.transform.position;
            // This is the same 30° yaw lag that the bag test expects.
            Assert.InRange(Mathf.Atan2(toMenu.x, toMenu.z) * Mathf.Rad2Deg, 29f, 31f);
        }

        [Fact]
        public void LasersHoverSelectAndPressTheMenusControls()
        {
            using TestGame game = Paused();
            Transform settings = Find("Pause Buttons/Pause Layout/Settings");
            Transform resume = Find("Pause Buttons/Pause Layout/Resume");
            PointerProbe settingsProbe = settings.gameObject.AddComponent<PointerProbe>();
            PointerProbe resumeProbe = resume.gameObject.AddComponent<PointerProbe>();
            XRDeviceState right = game.Host.RightHand;
            XRDeviceState left = game.Host.LeftHand;

            Aim(game, right, Centre(settings));
            // Extra frames let the hover settle before selection and enter counts are checked.
            game.Frames(3);
            Assert.Equal(settings.gameObject, Selected);
            Assert.Equal(1, settingsProbe.Enters);
            Transform dot = VRRenderingPipeline.VrCamera.transform.parent.Find("VR Laser Dot Right");
            Assert.True(dot.gameObject.activeSelf);
            Assert.True(Vector3.Distance(Centre(settings), dot.position) < 0.01f);

            // The other hand newly hovering takes the selection; moving off fires one exit.
            Aim(game, left, Centre(resume));
            Assert.Equal(resume.gameObject, Selected);
            Aim(game, right, Centre(resume));
            Assert.Equal(1, settingsProbe.Exits);
            // Resume's two enters are one from each hand. Settings' single exit comes when the
            // right laser leaves it.
            Assert.Equal(2, resumeProbe.Enters);

            // A trigger press presses the selected control: Settings opens its screen.
            Aim(game, left, new Vector3(5f, 1.6f, 0f));
            Aim(game, right, Centre(settings));
            Click(game, right);
            Assert.True(Find("Settings Menu").gameObject.activeSelf);
            // Alpha 1 means the settings screen is fully shown, not just active.
            Assert.Equal(1f, Find("Settings Menu").GetComponent<CanvasGroup>().alpha);

            // Out of the menus the lasers hide.
            CL_GameManager.gMan.isPaused = false;
            // The game is unpaused and the screen is closed so that no menu remains. One frame
            // later the right laser's line is expected to be off.
            Find("Settings Menu").GetComponent<UI_MenuScreen>().CloseScreen();
            game.Frames(1);
            Assert.False(VRRenderingPipeline.VrCamera.transform.parent.Find("VR Laser Right").GetComponent<LineRenderer>().enabled);

            // Paused again with the hand pointing at nothing, it leaves a stick selection alone.
            Aim(game, right, new Vector3(5f, 1.6f, 0f));
            Pause(game);
            // This stands in for a selection made with the stick, which the idle laser is expected
            // to keep.
            EventSystem.current.SetSelectedGameObject(resume.gameObject);
            game.Frames(2);
            Assert.Equal(resume.gameObject, Selected);
        }

        [Fact]
        public void TriggerEngagesAndReleasesASubmitSliderWhichKeepsTheSelection()
        {
            using TestGame game = Paused();
            // A slider is added under the pause layout: 150 units down, 300 × 60 in size.
            var sliderObject = new GameObject("Volume", typeof(RectTransform));
            sliderObject.transform.SetParent(Find("Pause Buttons/Pause Layout"), false);
            ((RectTransform)sliderObject.transform).anchoredPosition = new Vector2(0f, -150f);
            ((RectTransform)sliderObject.transform).sizeDelta = new Vector2(300f, 60f);
            // The Image gives the slider a graphic that UI raycasts can hit.
            sliderObject.AddComponent<Image>();
            SubmitSlider slider = sliderObject.AddComponent<SubmitSlider>();
            XRDeviceState right = game.Host.RightHand;
            // One frame passes before aiming at the new slider.
            game.Frames(1);

            Aim(game, right, Centre(slider.transform));
            Click(game, right);
            Assert.True(VRMenuSelection.SliderEngaged);
            // While the slider is engaged, aiming at another control must not move the selection
            // off the slider.
            Aim(game, right, Centre(Find("Pause Buttons/Pause Layout/Settings")));
            Assert.Equal(slider.gameObject, Selected);
            Aim(game, right, Centre(slider.transform));
            // A second click on the slider releases it.
            Click(game, right);
            Assert.False(VRMenuSelection.SliderEngaged);
        }

        [Fact]
        public void VRTabOpensASettingsScreenWhoseRowsStepSaveAndScroll()
        {
            using TestGame game = Paused();
            Transform layout = Find("Pause Buttons/Pause Layout");
            Transform vrButton = layout.Find("VR");
            Assert.Equal("VR", vrButton.GetComponentInChildren<TextMeshProUGUI>(true).text);
            // The VR button must sit directly after Settings in the layout.
            Assert.Equal(layout.Find("Settings").GetSiblingIndex() + 1, vrButton.GetSiblingIndex());
            // Calling the injection again must not add a second VR button.
            VRPauseMenuTab.InjectAllInScene(VRRenderingPipeline.StaticLogger);
            Assert.Single(layout.Cast<Transform>(), child => child.name == "VR");

            vrButton.GetComponent<Button>().onClick.Invoke();
            game.Frames(1);
            Transform screen = Find("VR Settings Menu");
            Assert.Equal(1f, screen.GetComponent<CanvasGroup>().alpha);
            Assert.Equal("VR Settings", screen.Find("Header/Title").GetComponent<TextMeshProUGUI>().text);
            Transform content = screen.Find("Viewport/Content");
            Transform renderScale = content.Find("Row - Render Scale");
            // Opening the screen selects the first row's Minus button.
            Assert.Equal(renderScale.Find("Minus").gameObject, Selected);
            Assert.True(VRRenderingPipeline.MenuOpen);

            // A trigger with the laser on the panel's header presses nothing.
            Aim(game, game.Host.RightHand, Centre(screen.Find("Header")));
            Click(game, game.Host.RightHand);
            // A click on the header must leave render scale at its starting 1.0.
            Assert.Equal(1f, VRRenderingPipeline.Settings.renderScale);

            // Render Scale: < steps to 0.95, shows it, saves it and sets XR; > steps back and stops at 1.0.
            renderScale.Find("Minus").GetComponent<Button>().onClick.Invoke();
            // One Minus press steps 1.0 down to 0.95. The test expects the label, the XR eye
            // texture scale and the saved JSON to show it.
            Assert.Equal("0.95x", renderScale.Find("Value").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(0.95f, UnityEngine.XR.XRSettings.eyeTextureResolutionScale, 4);
            Assert.Contains("\"renderScale\": 0.95", File.ReadAllText(game.ConfigFile("WhiteKnuckleVRSettings.json")));
            renderScale.Find("Plus").GetComponent<Button>().onClick.Invoke();
            // Two Plus presses go 0.95 → 1.0 and then stay at 1.0.
            renderScale.Find("Plus").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(1f, VRRenderingPipeline.Settings.renderScale);

            // Turn Style cycles and wraps.
            Transform turnStyle = content.Find("Row - Turn Style");
            // Minus gives "disabled" and Plus then gives "smooth", so "smooth" follows "disabled"
            // in the cycle.
            turnStyle.Find("Minus").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("disabled", VRRenderingPipeline.Settings.turnStyle);
            turnStyle.Find("Plus").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("smooth", VRRenderingPipeline.Settings.turnStyle);

            // Selecting the last row scrolls it into view and tints it.
            Transform last = content.Find("Row - Toggle Inventory");
            EventSystem.current.SetSelectedGameObject(last.Find("Plus").gameObject);
            game.Frames(1);
            var row = new Vector3[4];
            var view = new Vector3[4];
            ((RectTransform)last).GetWorldCorners(row);
            ((RectTransform)screen.Find("Viewport")).GetWorldCorners(view);
            // The bottom and top edges of the last row (corners 0 and 1) must lie inside the
            // viewport's edges, within 1 mm.
            Assert.InRange(row[0].y, view[0].y - 0.001f, view[1].y);
            Assert.InRange(row[1].y, view[0].y, view[1].y + 0.001f);
            // The selected row takes the highlight colour, while an unselected row keeps the faint
            // white base.
            Assert.Equal(new Color(1f, 0.62f, 0.16f, 0.30f), last.GetComponent<Image>().color);
            Assert.Equal(new Color(1f, 1f, 1f, 0.06f), renderScale.GetComponent<Image>().color);

            // Back closes it; re-enabling the screen starts its canvas group hidden again.
            content.Find("Back").GetComponent<Button>().onClick.Invoke();
            Assert.False(screen.gameObject.activeSelf);
            // Alpha is forced to 1 before re-enabling, to show that enabling the screen resets it
            // to 0 and makes it non-interactable.
            screen.GetComponent<CanvasGroup>().alpha = 1f;
            screen.gameObject.SetActive(true);
            Assert.Equal(0f, screen.GetComponent<CanvasGroup>().alpha);
            Assert.False(screen.GetComponent<CanvasGroup>().interactable);
        }

        [Fact]
        public void MenuOpenFollowsPauseTheMainMenuAndShownMenuScreensAndKeepsMovementInHeadSpace()
        {
            using TestGame game = Paused();
            Assert.True(VRRenderingPipeline.MenuOpen);
            // Unpaused with no menu screen shown, MenuOpen becomes false right away; there is no
            // frame step between.
            CL_GameManager.gMan.isPaused = false;
            Assert.False(VRRenderingPipeline.MenuOpen);
            // Opening Settings while unpaused makes MenuOpen true again because a menu screen is
            // shown.
            Find("Pause Buttons/Pause Layout/Settings").GetComponent<Button>().onClick.Invoke();
            Assert.True(VRRenderingPipeline.MenuOpen);

            // While a menu is open the move stick is not turned into the hand's frame.
            VRRenderingPipeline.Settings.movementRelative = "left_hand_relative";
            // The left hand is yawed 90° and the stick pushed forward. Hand-relative movement
            // would turn (0, 1) sideways, but with a menu open the gamepad must report it as it
            // is.
            game.Host.LeftHand.Set(CommonUsages.deviceRotation, Quaternion.Euler(0f, 90f, 0f));
            game.Host.LeftHand.Set(CommonUsages.primary2DAxis, new Vector2(0f, 1f));
            game.Frames(2);
            Assert.Equal(new Vector2(0f, 1f), VRVirtualGamepad.Device.state.leftStick);

            // On the main menu, MenuOpen must hold true without a pause.
            game.Host.LoadScene("Main-Menu");
            Assert.True(VRRenderingPipeline.MenuOpen);
        }
    }
}
