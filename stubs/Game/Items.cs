// Stand-in for the game's items, pickups, inventory, trinkets, game mode and game manager.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class Item
{
    public string itemName = "";
    public string prefabName = "";
    public bool inBag;
    public Action<Item> _OnPickupAction;
    Item_Object drop;

    /// <summary>A new item of the same kind, put into the inventory when inBag is set.</summary>
    public Item GetClone(Inventory inventory, bool inBag)
    {
        var copy = new Item { itemName = itemName, prefabName = prefabName };
        if (inBag) inventory.AddItem(copy);
        return copy;
    }

    /// <summary>The item's pickup in the world, made from its prefab when create is set.</summary>
    public Item_Object GetDropObject(bool create)
    {
        if (drop == null && create)
        {
            var prefab = CL_AssetManager.GetFullCombinedAssetDatabase().itemPrefabs.First(p => p.GetComponent<Item_Object>().itemData.prefabName == prefabName);
            drop = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<Item_Object>();
            drop.itemData = this;
        }
        return drop;
    }
}

public class Item_Object : MonoBehaviour
{
    public Item itemData;
    public bool canPickup = true;

    /// <summary>The player takes it: into the inventory, and out of the world.</summary>
    public void Pickup()
    {
        Inventory.instance.AddItem(itemData);
        itemData._OnPickupAction?.Invoke(itemData);
        gameObject.SetActive(false);
    }
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public int pouches;
    readonly List<Item> items = new List<Item>();

    void Awake() { instance = this; }

    public void AddItem(Item item)
    {
        item.inBag = true;
        items.Add(item);
    }

    /// <summary>The stand-in's inventory is one bag; any part asked for searches it.</summary>
    public List<Item> GetItems(bool hands, bool bag, bool pouchSlots)
    {
        return hands || bag || pouchSlots ? items.ToList() : new List<Item>();
    }

    public void ClearItemFromInventory(Item item)
    {
        items.Remove(item);
        item.inBag = false;
    }

    /// <summary>Puts an item from the inventory back into the world.</summary>
    public Item_Object DropItem(Item item, Vector3 position)
    {
        ClearItemFromInventory(item);
        var drop = item.GetDropObject(true);
        drop.transform.position = position;
        drop.gameObject.SetActive(true);
        return drop;
    }
}

public class Trinket : ScriptableObject
{
    public string title = "";
    public bool isBinding, comingSoon, unlocked = true;
    public List<Item_Object> itemsToGrant = new List<Item_Object>();
    public List<Perk> perksToGrant = new List<Perk>();
    public int pouchesToGrant;

    public bool IsUnlocked() { return unlocked; }

    /// <summary>Grants what it lists, once, whatever the strength.</summary>
    public void Activate(float strength)
    {
        foreach (var i in itemsToGrant) i.itemData.GetClone(Inventory.instance, true);
        ENT_Player.GetPlayer().perks.AddRange(perksToGrant);
        Inventory.instance.pouches += pouchesToGrant;
    }
}

public class M_TrinketList : ScriptableObject
{
    public List<Trinket> trinkets = new List<Trinket>();
}

public class M_Gamemode : ScriptableObject
{
    public M_TrinketList availableTrinkets;
}

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public static M_Gamemode gamemode;

    void Awake() { gMan = this; }
}
