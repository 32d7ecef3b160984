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

public class Item
{
    public string itemName;
    public Item_Object dropObject;

    public Item_Object GetDropObject(bool create) => dropObject;
}

public class Item_Object : MonoBehaviour
{
}
