// Small working replacements for the mods the bridge joins: Jotunn's item event, Extra Slots' custom slot API, and
// Workbench Pack's plug-in with its setting and its pack-up.
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static event Action OnItemsRegistered;

        /// <summary>Raised by the host once ObjectDB holds its items.</summary>
        public static void InvokeOnItemsRegistered() => OnItemsRegistered?.Invoke();
    }
}

namespace ExtraSlots
{
    public class CustomSlot
    {
        public string ID;
        public Func<string> GetName;
        public Func<ItemDrop.ItemData, bool> ItemIsValid;
    }

    public static class API
    {
        public const int MaxCustomSlots = 8;

        /// <summary>The custom slots, which the equipment panel shows under GetName().</summary>
        public static readonly List<CustomSlot> Slots = new List<CustomSlot>();

        /// <summary>False when the id is taken or all custom slots are used; this stand-in shows every slot.</summary>
        public static bool AddSlot(string slotID, Func<string> getName, Func<ItemDrop.ItemData, bool> itemIsValid, Func<bool> isActive)
        {
            if (Slots.Count >= MaxCustomSlots || Slots.Exists(s => s.ID == slotID)) return false;
            Slots.Add(new CustomSlot { ID = slotID, GetName = getName, ItemIsValid = itemIsValid });
            return true;
        }
    }
}

namespace CysaLia.WorkbenchPack
{
    [BepInPlugin("cysalia.workbenchpack", "Workbench Pack", "1.0.0")]
    public class WorkbenchPackPlugin : BaseUnityPlugin
    {
        private void Awake() => Settings.WearAfterPackUp = Config.Bind("General", "Wear after pack up", true, "Put the backpack on again after packing up the workbench.");
    }

    public static class Settings
    {
        public static ConfigEntry<bool> WearAfterPackUp;
    }

    public static class PlacedBench
    {
        /// <summary>Puts the packed-up bench's backpack, or the forge's own item, into the player's inventory.</summary>
        public static void Give(Player player, bool forge)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(forge ? "ShackForgeBackpack" : "ShackWorkbenchBackpack");
            if (prefab) player.GetInventory().AddItem(prefab);
        }
    }
}
