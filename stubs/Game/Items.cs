// Stand-in for the game's items: Inventory, ItemDrop (with ItemData), ObjectDB and Localization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    /// <summary>
    /// Items are kept as a flat list with no grid positions here, whereas the game's inventory
    /// gives each item a grid slot; Room below counts free slots only as width times height minus
    /// the number of stacks.
    /// </summary>
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Called after every change made through AddItem/RemoveItem (not after Load).</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string sharedName) => m_inventory.Where(i => i.m_shared.m_name == sharedName).Sum(i => i.m_stack);

    /// <summary>Room for this many of an item: free space in its stacks plus empty slots.</summary>
    private int Room(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * max;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name) room += Math.Max(0, max - i.m_stack);
        return room;
    }

    /// <summary>Adds the whole amount or nothing, filling existing stacks first.</summary>
    private bool Add(ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || Room(item) < amount) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (var i in m_inventory)
        {
            if (amount == 0) break;
            if (i.m_shared.m_name != item.m_shared.m_name || i.m_stack >= max) continue;
            int put = Math.Min(amount, max - i.m_stack);
            i.m_stack += put;
            amount -= put;
        }
        while (amount > 0)
        {
            var stack = item.Clone();
            stack.m_stack = Math.Min(amount, max);
            amount -= stack.m_stack;
            m_inventory.Add(stack);
        }
        m_onChanged?.Invoke();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var template = drop.m_itemData.Clone();
        template.m_dropPrefab = prefab;
        return Add(template, amount);
    }

    public bool AddItem(ItemDrop.ItemData item) => item != null && Add(item, item.m_stack);

    public void RemoveItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Remove(item)) m_onChanged?.Invoke();
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return;
        item.m_stack--;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        // Only the prefab name and stack count are written for each item; the game's inventory
        // save also keeps other item data such as durability and quality.
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "");
            pkg.Write(item.m_stack);
        }
    }

    /// <summary>Replaces the contents with the saved items; unknown item names are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int version = pkg.ReadInt();
        if (version != 1) throw new InvalidOperationException("Unknown inventory version " + version);
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            m_inventory.Add(item);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Trophy, Misc }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public int m_value;
            public float m_food;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>A copy of the item; the shared data stays shared, as in the game.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    private void Awake()
    {
        // The copied field still points at the prefab's item, so the instance takes its own.
        m_itemData = m_itemData.Clone();
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) m_itemData.m_stack = view.GetZDO().GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    /// <summary>Puts the item on the ground as a networked pickup (amount 0 drops the whole stack).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null || ZNetScene.instance == null) return null;
        var go = ZNetScene.instance.SpawnObject(Utils.GetPrefabName(item.m_dropPrefab), position, rotation);
        if (go == null) return null;
        var drop = go.GetComponent<ItemDrop>();
        // Only the stack count carries over to the dropped item here; in the game the drop takes a
        // copy of the given item's data.
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_stack, drop.m_itemData.m_stack);
        return drop;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    private readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    private void Awake() => instance = this;

    public void AddItem(GameObject prefab)
    {
        m_itemByName[prefab.name] = prefab;
    }

    public GameObject GetItemPrefab(string name) => name != null && m_itemByName.TryGetValue(name, out var p) ? p : null;
}

public class Localization
{
    public static Localization instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string token, string text) => m_words[token.TrimStart('$')] = text;

    /// <summary>Replaces every known $token with its text; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        text == null ? "" : s_token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out var w) ? w : m.Value);
}
