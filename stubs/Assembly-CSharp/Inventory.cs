// Stand-in for the game's inventory: the bag with its pouches and pockets, the items in the hands,
// and the items themselves.
using System.Collections.Generic;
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

    public class Pocket
    {
        public string key;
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
