/*
 * Moves loot between Valheim Inventory objects and ZDO storage in two formats: a Base64 string
 * under a caller-chosen key, or a chest's own byte array under ZDOVars.s_items. Load methods
 * always return a fresh 6×3 inventory, which is empty when nothing is stored or decoding throws,
 * so callers never receive null. Callers load, change the Inventory, then save it back; nothing
 * reaches the ZDO until a save call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingFactions.Core
{
    /// <summary>
    /// Shared loot/accounting backbone. Loot is held in Inventory objects that are
    /// rehydrated from / serialized to ZDO data (Base64 strings or chest item arrays) on demand.
    /// </summary>
    public static class LootStore
    {
        /// <summary>
        /// Grid size for every inventory built here: 6 columns by 3 rows, 18 slots.
        /// </summary>
        public const int Width = 6;
        public const int Height = 3;

        public static Inventory NewInventory(string name = "VF_Loot")
        {
            return new Inventory(name, null, Width, Height);
        }

        public static Inventory LoadBase64(ZDO zdo, string key)
        {
            var inv = NewInventory();
            string b64 = zdo.GetString(key, "");
            if (!string.IsNullOrEmpty(b64))
            {
                try { inv.Load(new ZPackage(b64)); }
                catch (Exception e) { VikingFactionsPlugin.Log.LogWarning($"[LootStore] Failed to load '{key}': {e.Message}"); }
            }
            return inv;
        }

        public static void SaveBase64(ZDO zdo, string key, Inventory inv)
        {
            // An empty inventory is stored as an empty string, which LoadBase64 reads back as a
            // new empty inventory without parsing.
            if (inv.NrOfItems() == 0)
            {
                zdo.Set(key, "");
                return;
            }
            var pkg = new ZPackage();
            inv.Save(pkg);
            zdo.Set(key, pkg.GetBase64());
        }

        /// <summary>Load a chest's native item array (chest uses ZDOVars.s_items directly).</summary>
        public static Inventory LoadChest(ZDO chestZdo)
        {
            var inv = NewInventory("SpoilsChest");
            // The null default lets a chest with no stored items skip loading.
            var arr = chestZdo.GetByteArray(ZDOVars.s_items, (byte[])null);
            if (arr != null && arr.Length > 0)
            {
                try { inv.Load(new ZPackage(arr)); }
                catch (Exception e) { VikingFactionsPlugin.Log.LogWarning($"[LootStore] Failed to load chest: {e.Message}"); }
            }
            return inv;
        }

        /// <summary>
        /// Unlike SaveBase64, this always writes the full package, even for an empty inventory.
        /// </summary>
        public static void SaveChest(ZDO chestZdo, Inventory inv)
        {
            var pkg = new ZPackage();
            inv.Save(pkg);
            chestZdo.Set(ZDOVars.s_items, pkg.GetArray());
        }

        /// <summary>
        /// Returns false without adding when ObjectDB is not ready, the name is unknown or the
        /// prefab has no ItemDrop; otherwise it returns what Inventory.AddItem reports.
        /// </summary>
        public static bool AddPrefab(Inventory inv, string prefabName, int stack)
        {
            if (ObjectDB.instance == null) return false;
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null) return false;
            return inv.AddItem(prefab, stack);
        }

        /// <summary>Add a clone of every item from source into dest; returns count of stacks that failed to fit.</summary>
        public static int MoveAll(Inventory source, Inventory dest)
        {
            int overflow = 0;
            var items = new List<ItemDrop.ItemData>(source.GetAllItems());
            foreach (var item in items)
            {
                // Items are cloned and source is never emptied, so a caller that moves loot must
                // clear the source itself; for example, 5 stacks into a dest with 3 free slots
                // returns 2 unless some clones merge into existing stacks.
                var clone = item.Clone();
                if (!dest.AddItem(clone))
                    overflow++;
            }
            return overflow;
        }
    }
}
