// The game's scenes as the host builds them: what the plugin finds when a scene loads.
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Builds the level the plugin patches against, from primitives and the game's components;
    /// GameHost.Create calls ConfigureInput and then Register before any scene is loaded.
    /// </summary>
    public static class GameScenes
    {
        /// <summary>Rewired's Xbox One controller type, whose map the game ships.</summary>
        public static readonly System.Guid XboxOneControllerGuid = new System.Guid("19002688-7406-4f4a-8340-8d25335406c8");

        /// <summary>
        /// The game's Rewired setup: its actions, and its Xbox map (element ids: the six axes,
        /// then the buttons from A at 6). Crouch is on the keyboard only.
        /// </summary>
        public static void ConfigureInput()
        {
            // Rewired is set up with a single player, id 0, before any actions or maps are added.
            ReInput.Setup();
            ReInput.AddPlayer(0, "Player0");
            string[] actions = { "Move Horizontal", "Move Vertical", "Look Horizontal", "Look Vertical", "Jump", "Crouch", "Sprint", "Inventory", "Pause", "Hand-Swap", "Pocket-Left", "Pocket-Right" };
            // Each action's id is its index in the array, so Move Horizontal is 0, Jump 4, Crouch
            // 5, Inventory 7, Pause 8, Hand-Swap 9, Pocket-Left 10 and Pocket-Right 11.
            for (int id = 0; id < actions.Length; id++)
            {
                ReInput.AddAction(id, actions[id]);
            }
            ReInput.AddMapCategory(0, "Default");
            // Each entry pairs a pad element with an action id: A at element 6 drives Jump (4),
            // and elements 14, 9, 13 and 16 drive Sprint, Inventory, Pause and Hand-Swap.
            // Pocket-Left and Pocket-Right get no pad element. The returned map is kept on
            // InputManager as its default controller map.
            InputManager.defaultControllerMap = ReInput.SetJoystickMap(0, new[]
            {
                ActionElementMap.Axis(0, 0),
                ActionElementMap.Axis(1, 1),
                ActionElementMap.Axis(2, 2),
                ActionElementMap.Axis(3, 3),
                ActionElementMap.Button(6, 4),
                ActionElementMap.Button(14, 6),
                ActionElementMap.Button(9, 7),
                ActionElementMap.Button(13, 8),
                ActionElementMap.Button(16, 9),
            }, XboxOneControllerGuid);
        }

        public static void Register()
        {
            // Main-Menu gets an empty builder; only Game-Main creates objects.
            SceneManager.RegisterScene("Main-Menu", () => { });
            SceneManager.RegisterScene("Game-Main", BuildGameMain);
        }

        /// <summary>The level: the game's managers, and the player with its camera.</summary>
        private static void BuildGameMain()
        {
            // The game's managers share one object, and the pause menu is built before the player
            // so CL_GameManager already holds it.
            var manager = new GameObject("GameManager", typeof(CL_GameManager), typeof(InputManager), typeof(SettingsManager), typeof(PlayerInput));
            new GameObject("EventSystem", typeof(EventSystem));
            manager.GetComponent<CL_GameManager>().pauseMenu = BuildPauseMenu();

            var player = new GameObject("Player");
            // With the player at the origin, the camera's local offset of 1.6 puts the game's eye
            // at world height 1.6, just under the 1.7 the host gives the XR head.
            player.transform.position = new Vector3(0f, 0f, 0f);
            var controller = player.AddComponent<CharacterController>();
            controller.center = new Vector3(0f, 1f, 0f);
            var camera = new GameObject("Main Camera", typeof(Camera));
            camera.tag = "MainCamera";
            camera.transform.SetParent(player.transform, false);
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            camera.GetComponent<Camera>().nearClipPlane = 0.1f;
            // ENT_Player is wired by hand to the controller and camera made above, since nothing
            // else assigns them.
            ENT_Player entity = player.AddComponent<ENT_Player>();
            entity.cCon = controller;
            entity.cam = camera.GetComponent<Camera>();
            entity.camTransform = camera.transform;
            // Index 0 gets the left model at x -0.3; every other index is named Hand_R and placed
            // at x 0.3, all 0.5 ahead of and 0.3 under the camera.
            for (int i = 0; i < entity.hands.Length; i++)
            {
                var model = GameObject.CreatePrimitive(PrimitiveType.Quad);
                model.name = i == 0 ? "Hand_L" : "Hand_R";
                Object.Destroy(model.GetComponent<Collider>());
                model.transform.SetParent(camera.transform, false);
                model.transform.localPosition = new Vector3(i == 0 ? -0.3f : 0.3f, -0.3f, 0.5f);
                entity.hands[i].handModel = model.transform;
            }

            var bodyMesh = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            bodyMesh.name = "Body";
            Object.Destroy(bodyMesh.GetComponent<Collider>());
            bodyMesh.transform.SetParent(player.transform, false);
            bodyMesh.transform.localPosition = new Vector3(0f, 1f, 0f);

            // BuildBag parents its camera under entity.camTransform, so it must run after that
            // field is set.
            BuildBag(entity);

            BuildLevel();
            BuildInterface();
        }

        /// <summary>
        /// The pause menu: a screen-space canvas with the menu's buttons (Resume, Settings) and
        /// the Settings screen they open, hidden until the game pauses.
        /// </summary>
        private static GameObject BuildPauseMenu()
        {
            var pauseMenu = new GameObject("Pause Menu", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Built hidden, so its scripts wake, as a scene's do, with the whole menu in place.
            pauseMenu.SetActive(false);
            pauseMenu.layer = 5;
            var scaler = pauseMenu.GetComponent<CanvasScaler>();
            // Scale With Screen Size in Expand mode uses the smaller of the two ratios to
            // 1920x1080: a 3840x2160 screen gives a factor of 2, and 1280x1024 gives about 0.67.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

            RectTransform settingsMenu = UiChild("Settings Menu", pauseMenu.transform, Vector2.zero, new Vector2(1200f, 800f));
            // The Settings screen is hidden in three ways at once: a transparent group that takes
            // no input, an inactive object, and its own nested Canvas.
            settingsMenu.gameObject.AddComponent<Canvas>();
            CanvasGroup settingsGroup = settingsMenu.gameObject.AddComponent<CanvasGroup>();
            settingsGroup.alpha = 0f;
            settingsGroup.interactable = false;
            settingsGroup.blocksRaycasts = false;
            UI_MenuScreen settingsScreen = settingsMenu.gameObject.AddComponent<UI_MenuScreen>();
            settingsMenu.gameObject.SetActive(false);

            // Only the Settings button gets a screen; Resume passes null.
            RectTransform buttons = UiChild("Pause Buttons", pauseMenu.transform, Vector2.zero, new Vector2(400f, 600f));
            buttons.gameObject.AddComponent<UI_Menu>();
            RectTransform layout = UiChild("Pause Layout", buttons, Vector2.zero, new Vector2(400f, 600f));
            // The vertical layout arranges its children with 20 units of spacing, so it can
            // replace the positions that MenuButton passes.
            layout.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 20f;
            MenuButton("Resume", layout, new Vector2(0f, 100f), null);
            MenuButton("Settings", layout, new Vector2(0f, 0f), settingsScreen);
            return pauseMenu;
        }

        private static RectTransform UiChild(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // The child is parented without keeping its world position, so the anchored position
            // and size are relative to the parent.
            rect.SetParent(parent, false);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private static void MenuButton(string name, Transform layout, Vector2 position, UI_MenuScreen screen)
        {
            RectTransform rect = UiChild(name, layout, position, new Vector2(300f, 80f));
            rect.gameObject.AddComponent<Image>();
            // The button tints its own Image. The label below turns off raycast targeting so a
            // click on the text reaches the button.
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = rect.GetComponent<Image>();
            rect.gameObject.AddComponent<UI_MenuButton>().screen = screen;
            RectTransform label = UiChild("Text", rect, Vector2.zero, new Vector2(300f, 80f));
            TextMeshProUGUI text = label.gameObject.AddComponent<TextMeshProUGUI>();
            text.text = name;
            text.raycastTarget = false;
        }

        /// <summary>The HUD canvas with the game's screen vignettes, and the rising death floor.</summary>
        private static void BuildInterface()
        {
            var hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
            var uiManager = hud.AddComponent<CL_UIManager>();
            // Four fully transparent black images are added to the manager's vignette list in this
            // order, keyed by name. The plugin's patch on CL_UIManager.Start hides them.
            foreach (string name in new[] { "damage", "cold", "fade", "whiteout" })
            {
                var image = new GameObject(name, typeof(RectTransform)).AddComponent<Image>();
                image.transform.SetParent(hud.transform, false);
                image.color = new Color(0f, 0f, 0f, 0f);
                uiManager.vignettes.Add(new CL_UIManager.Vignette { name = name, image = image });
            }

            var deathFloor = new GameObject("DeathFloor").AddComponent<DEN_DeathFloor>();
            // The death floor starts 20 units below the player, and a cube child serves as its
            // visual root.
            deathFloor.transform.position = new Vector3(0f, -20f, 0f);
            var mass = GameObject.CreatePrimitive(PrimitiveType.Cube);
            mass.name = "Mass";
            mass.transform.SetParent(deathFloor.transform, false);
            deathFloor.visualRoot = mass;
        }

        /// <summary>
        /// The inventory: a bag drawn by its own camera under the player's camera, with a pouch
        /// holding a rope, and a pocket per hand.
        /// </summary>
        private static void BuildBag(ENT_Player player)
        {
            // With layer 8 named Inventory, the player's item mask and the bag camera's culling
            // mask are both 1 << 8 = 256. Layer 9 is named, but nothing here is placed on it.
            const int inventoryLayer = 8;
            LayerMask.SetLayerName(inventoryLayer, "Inventory");
            LayerMask.SetLayerName(9, "InventoryBackground");
            player.inventoryItemMask = 1 << inventoryLayer;

            var bagCamera = new GameObject("Inventory Camera", typeof(Camera));
            bagCamera.transform.SetParent(player.camTransform, false);
            bagCamera.GetComponent<Camera>().cullingMask = 1 << inventoryLayer;
            var bag = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bag.name = "Bag";
            bag.layer = inventoryLayer;
            // The bag keeps its renderer, which Inventory takes as bagRenderer, but loses its
            // collider.
            Object.Destroy(bag.GetComponent<Collider>());
            bag.transform.SetParent(bagCamera.transform, false);
            bag.transform.localPosition = new Vector3(0f, -0.3f, 0.5f);
            bag.transform.localScale = Vector3.one * 0.25f;
            var itemRoot = new GameObject("Items");
            itemRoot.transform.SetParent(bag.transform, false);

            // The pouch is an empty marker. The rope's drop object is placed at the same local
            // point under Items, so scaled by the bag's 0.25 it sits about (0.15, 0.075, 0.225)
            // from the bag's centre.
            var pouch = new GameObject("Pouch");
            pouch.transform.SetParent(itemRoot.transform, false);
            pouch.transform.localPosition = new Vector3(0.6f, 0.3f, 0.9f);
            var rope = new Item { itemName = "Rope" };
            Item_Object ropeObject = rope.GetDropObject(true);
            // The rope is moved to layer 8 so the inventory camera draws it and the player's
            // inventory mask finds it.
            ropeObject.gameObject.layer = inventoryLayer;
            ropeObject.transform.SetParent(itemRoot.transform, false);
            ropeObject.transform.localPosition = pouch.transform.localPosition;
            ropeObject.gameObject.SetActive(true);

            var inventory = new GameObject("Inventory").AddComponent<Inventory>();
            inventory.inventory = bag.transform;
            inventory.itemRoot = itemRoot.transform;
            inventory.bagRenderer = bag.GetComponent<Renderer>();
            // The pouch lists the rope Item itself, not its drop object. The pocket keys are the
            // Rewired action names registered in ConfigureInput.
            inventory.pouches.Add(new Inventory.Pouch { pouchVisual = pouch, pouchItems = { rope } });
            inventory.pockets.Add(new Inventory.Pocket { key = "Pocket-Left" });
            inventory.pockets.Add(new Inventory.Pocket { key = "Pocket-Right" });
            // The bag is hidden only after every Inventory field points at it.
            bag.SetActive(false);
        }

        /// <summary>A wall ahead with a handhold on it, and a dust effect in the air.</summary>
        private static void BuildLevel()
        {
            var level = new GameObject("Level");
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "Wall";
            wall.transform.SetParent(level.transform, false);
            // The wall is 0.2 deep and centred at z 1.5, so its face is at z 1.4. The handhold,
            // 0.1 deep at z 1.3, stands about 0.05 in front of it, 1 unit above the hands' rest
            // height of 1.2.
            wall.transform.localPosition = new Vector3(0f, 2f, 1.5f);
            wall.transform.localScale = new Vector3(4f, 4f, 0.2f);

            var handhold = GameObject.CreatePrimitive(PrimitiveType.Cube);
            handhold.name = "Handhold";
            handhold.transform.SetParent(level.transform, false);
            handhold.transform.localPosition = new Vector3(0f, 2.2f, 1.3f);
            handhold.transform.localScale = new Vector3(0.3f, 0.1f, 0.1f);
            // The game's shader is used if found. Otherwise one is created with the listed
            // property names, so the SetFloat calls below have properties to write.
            var handholdMaterial = new Material(Shader.Find("Dark Machine/SHDR_Handhold")
                ?? Shader.Create("Dark Machine/SHDR_Handhold", "_Color", "_Shimmer", "_ShimmerFrequency", "_ShimmerSpeed", "_ShimmerOffset"));
            handholdMaterial.SetFloat(Shader.PropertyToID("_ShimmerFrequency"), 4f);
            handholdMaterial.SetFloat(Shader.PropertyToID("_ShimmerSpeed"), 2f);
            handholdMaterial.SetFloat(Shader.PropertyToID("_ShimmerOffset"), 0.5f);
            handhold.GetComponent<Renderer>().sharedMaterial = handholdMaterial;
            // CL_Handhold gives the plugin's CL_Handhold Update patch an object to run on.
            handhold.AddComponent<CL_Handhold>();

            var dust = new GameObject("Dust");
            dust.transform.SetParent(level.transform, false);
            // The dust sits at z 0.8, between the player's hands at z 0.3 and the wall face at z
            // 1.4.
            dust.transform.localPosition = new Vector3(0f, 1.5f, 0.8f);
            var dustMaterial = new Material(Shader.Find("Dark Machine/SHDR_SoftEffect")
                ?? Shader.Create("Dark Machine/SHDR_SoftEffect", "_Color", "_Depth"));
            dustMaterial.SetFloat(Shader.PropertyToID("_Depth"), 1f);
            dust.AddComponent<ParticleSystemRenderer>().sharedMaterial = dustMaterial;
        }
    }
}
