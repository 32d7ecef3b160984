// Stand-in for the game's inventory: the bag with its pouches and pockets, the items in the hands,
// and the items themselves.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    public bool showingInventory;
    public Transform itemRoot;
    public Transform inventory;
    public Renderer bagRenderer;
    public List<Pouch> pouches = new List<Pouch>();
    public List<Pocket> pockets = new List<Pocket>();
    public ItemHand[] itemHands = { new ItemHand(), new ItemHand() };

    public class ItemHand
    {
        public Item currentItem;
    }

    /// <summary>A pocket on the body, used with its own button: it stores the hand's item or hands its own back.</summary>
    public class Pocket
    {
        public string key;
        public Item item;
    }

    public class Pouch
    {
        public GameObject pouchVisual;
        public List<Item> pouchItems = new List<Item>();
    }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Reads the Inventory button (a press toggles the bag, or with the game's toggle off the bag
    /// shows while held) and each pocket's button.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (InputManager.instance == null)
            return;
        InputManager.ButtonInput button = InputManager.GetButton("Inventory");
        bool show = SettingsManager.settings.toggleInventory ? showingInventory != button.Down : button.Pressed;
        if (show != showingInventory)
        {
            showingInventory = show;
            if (inventory != null)
                inventory.gameObject.SetActive(show);
        }

        ENT_Player player = ENT_Player.playerObject;
        for (int i = 0; i < pockets.Count && player != null && i < player.hands.Length; i++)
        {
            if (pockets[i].key == null || !InputManager.GetButton(pockets[i].key).Down)
                continue;
            if (player.hands[i].handItem != null)
            {
                pockets[i].item = player.hands[i].handItem.item;
                player.ReleaseItem(i);
            }
            else if (pockets[i].item != null)
            {
                player.GiveItem(i, pockets[i].item);
                pockets[i].item = null;
            }
        }
    }
}

/// <summary>An item: shown in a hand while held, or as a physics object in the world.</summary>
public class Item
{
    public string itemName;
    public Item_Object dropObject;

    /// <summary>The item's world object, made (inactive) on first request when create is set.</summary>
    public Item_Object GetDropObject(bool create)
    {
        if (dropObject == null && create)
        {
            var world = new GameObject(itemName);
            world.SetActive(false);
            world.AddComponent<SphereCollider>().radius = 0.1f;
            world.AddComponent<Rigidbody>();
            dropObject = world.AddComponent<Item_Object>();
            dropObject.item = this;
        }
        return dropObject;
    }
}

/// <summary>An item lying in the world; a hand takes it.</summary>
public class Item_Object : Clickable
{
    public Item item;
}
