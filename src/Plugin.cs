/*
 * Lets a worn workbench backpack occupy its own Extra Slots slot, so it no longer takes the
 * utility slot. Awake reads the config, registers the slot, and gives the backpack prefab a custom
 * item type once Jotunn has registered items. Awake then applies the Harmony patches. Each
 * humanoid's worn backpack is kept in a weak table, and the patched equip, unequip, weight,
 * durability and "is equipped" checks treat it as equipped. For visuals, the owner writes the worn
 * prefab's hash into its ZDO, and every client's VisEquipment reads that hash to attach or destroy
 * the back mesh.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CysaLia.WorkbenchPackExtraSlotsBridge
{
    /// <summary>
    /// Hard dependencies mean BepInEx loads this plugin only when all three are present, after
    /// them.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(WorkbenchPackGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ExtraSlotsGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cysalia.workbenchpack_extraslots_bridge";
        public const string PluginName = "Workbench Pack Extra Slots Bridge";
        public const string PluginVersion = "1.0.0";

        /// <summary>The backpack each humanoid wears in the slot.</summary>
        private class Worn { public ItemDrop.ItemData Item; }

        /// <summary>The ZDO key holding the hash of the worn backpack's prefab.</summary>
        private static readonly int BackKey = StringExtensionMethods.GetStableHashCode($"{PluginGuid}.back");

        /// <summary>
        /// These reflection lookups run once when the class initialises; afterwards each delegate
        /// calls the private member directly. SetupEquipment is called whenever the worn backpack
        /// changes, so the humanoid rebuilds its visuals.
        /// </summary>
        private static readonly Action<Humanoid> SetupEquipment = AccessTools.MethodDelegate<Action<Humanoid>>(
            AccessTools.Method(typeof(Humanoid), "SetupEquipment"));

        /// <summary>
        /// Called from the UpdateEquipment postfix with that frame's dt.
        /// </summary>
        private static readonly Action<Humanoid, ItemDrop.ItemData, float> DrainDurability = AccessTools.MethodDelegate<Action<Humanoid, ItemDrop.ItemData, float>>(
            AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability"));

        /// <summary>
        /// Returns the spawned mesh objects, which are stored in Back.Instances so they can be
        /// destroyed later.
        /// </summary>
        private static readonly Func<VisEquipment, int, int, int, List<GameObject>> AttachArmor = AccessTools.MethodDelegate<Func<VisEquipment, int, int, int, List<GameObject>>>(
            AccessTools.Method(typeof(VisEquipment), "AttachArmor"));

        private static readonly Action<VisEquipment> UpdateLodgroup = AccessTools.MethodDelegate<Action<VisEquipment>>(
            AccessTools.Method(typeof(VisEquipment), "UpdateLodgroup"));

        /// <summary>
        /// Field-ref accessors read private VisEquipment fields without per-call reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> VisNview = AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<VisEquipment, LODGroup> VisLod = AccessTools.FieldRefAccess<VisEquipment, LODGroup>("m_lodGroup");

        /// <summary>
        /// The weak keys do not keep a humanoid or VisEquipment alive, so entries disappear with
        /// their owner and need no cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Humanoid, Worn> worn = new ConditionalWeakTable<Humanoid, Worn>();
        private static readonly ConditionalWeakTable<VisEquipment, Back> backs = new ConditionalWeakTable<VisEquipment, Back>();

        private const string WorkbenchPackGuid = "cysalia.workbenchpack";
        private const string ExtraSlotsGuid = "shudnal.ExtraSlots";

        private const string ItemName = "ShackWorkbenchBackpack";
        private const string Token = "$shack_benchpack";

        private const string SlotId = "ShackWorkbenchBackpack";

        internal static ManualLogSource Log;

        private static ConfigEntry<bool> slotOn;
        private static ConfigEntry<string> slotName;
        private static ConfigEntry<int> typeNumber;
        /// <summary>
        /// This is the other plugin's own config entry, found by reflection; it stays null if that
        /// entry cannot be found.
        /// </summary>
        private static ConfigEntry<bool> wearAfterPackUp;

        /// <summary>
        /// typeSet becomes true only after SetType has found and changed the prefab, so IsSlotItem
        /// returns false until then.
        /// </summary>
        private static ItemDrop.ItemData.ItemType slotType;
        private static bool typeSet;

        private void Awake()
        {
            Log = Logger;
            slotOn = Config.Bind("General", "Backpack slot", true, "Give the workbench backpack its own Extra Slots equipment slot, so wearing it leaves the belt on. Off: it's a utility item again, as without this bridge. Restart the game after changing it.");
            slotName = Config.Bind("General", "Slot name", "Backpack", "The slot's name in the equipment panel.");
            typeNumber = Config.Bind("General", "Item type number", 57, "The backpack's own item type, which no vanilla slot takes. Change it only if another mod uses the same number (HipLantern uses 56). Restart the game after changing it.");

            // When the slot is off, nothing is registered or patched.
            if (!slotOn.Value)
            {
                Log.LogInfo("Backpack slot is off; the workbench backpack stays a utility item.");
                return;
            }

            // If the slot cannot be added, Awake returns before any patching, so the game is left
            // untouched.
            if (!AddSlot()) return;

            // For example, 57 becomes an enum value with no named member.
            slotType = (ItemDrop.ItemData.ItemType)typeNumber.Value;
            // By this event ObjectDB holds the item prefabs, so SetType can find the backpack.
            ItemManager.OnItemsRegistered += SetType;

            var harmony = new Harmony(PluginGuid);
            // PatchAll picks up the nested [HarmonyPatch] classes. The Give patch is applied by
            // hand because its type is only known by name.
            harmony.PatchAll(typeof(Plugin).Assembly);

            // Optional: put the backpack on again after the bench is packed up.
            var placedBench = AccessTools.TypeByName("CysaLia.WorkbenchPack.PlacedBench");
            var give = placedBench == null ? null : AccessTools.Method(placedBench, "Give");
            var settings = AccessTools.TypeByName("CysaLia.WorkbenchPack.Settings");
            // GetValue(null) reads a static field.
            wearAfterPackUp = settings == null ? null : AccessTools.Field(settings, "WearAfterPackUp")?.GetValue(null) as ConfigEntry<bool>;
            if (give != null && wearAfterPackUp != null)
                harmony.Patch(give, prefix: new HarmonyMethod(typeof(Plugin), nameof(GivePrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(GivePostfix)));
            else
                Log.LogWarning("This Workbench Pack version is laid out differently; after packing up, put the backpack in the Backpack slot yourself (right-click it).");

            Log.LogInfo($"{PluginName} {PluginVersion} ready (slot \"{slotName.Value}\", item type {typeNumber.Value}).");
        }

        /// <summary>
        /// Kept out of line so the Extra Slots API reference sits in its own method rather than in
        /// Awake.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool AddSlot()
        {
            try
            {
                // The arguments are the slot id, a name getter, the item predicate and an
                // availability check. A false result is reported as no room.
                if (global::ExtraSlots.API.AddSlot(SlotId, () => slotName.Value, IsOurs, () => slotOn.Value)) return true;
                Log.LogWarning("Extra Slots has no room for another custom slot; the bridge does nothing.");
            }
            catch (Exception e)
            {
                Log.LogWarning($"This Extra Slots version has no custom slot API the bridge knows; it does nothing. {e.Message}");
            }
            return false;
        }

        private static void SetType()
        {
            // The Unity null checks cover both a missing ObjectDB and a missing prefab.
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(ItemName) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                Log.LogWarning("No workbench backpack in the game; the Backpack slot stays empty.");
                return;
            }
            // This edits the prefab's shared item data, giving it a type no vanilla slot accepts.
            drop.m_itemData.m_shared.m_itemType = slotType;
            typeSet = true;
        }

        /// <summary>
        /// Matches on the shared display token, not the prefab name, and returns false for null
        /// items or null shared data.
        /// </summary>
        private static bool IsOurs(ItemDrop.ItemData item) => item?.m_shared != null && item.m_shared.m_name == Token;

        /// <summary>
        /// Also requires the changed type, so a backpack whose type was never set behaves as a
        /// plain utility item.
        /// </summary>
        private static bool IsSlotItem(ItemDrop.ItemData item) => typeSet && IsOurs(item) && item.m_shared.m_itemType == slotType;

        private static ItemDrop.ItemData GetWorn(Humanoid humanoid)
        {
            // Returns null for a destroyed humanoid or one with no entry.
            return (humanoid && worn.TryGetValue(humanoid, out var w)) ? w.Item : null;
        }

        private static void SetWorn(Humanoid humanoid, ItemDrop.ItemData item)
        {
            // Clearing stores null in the entry rather than removing it.
            worn.GetOrCreateValue(humanoid).Item = item;
        }

        private static void GivePrefix(Player player, out List<ItemDrop.ItemData> __state)
        {
            // Snapshots the backpacks already carried before Give runs, so the postfix can tell
            // which one is new.
            __state = player ? player.GetInventory().GetAllItems().Where(IsOurs).ToList() : null;
        }

        private static void GivePostfix(Player player, bool forge, List<ItemDrop.ItemData> __state)
        {
            // Skips forges, a missing snapshot, the option turned off, and a humanoid that already
            // wears a backpack.
            if (forge || __state == null || !player || !wearAfterPackUp.Value || GetWorn(player) != null) return;
            // Example: the player carried backpack A and Give adds B. The snapshot is [A], so B is
            // picked and equipped.
            var backpack = player.GetInventory().GetAllItems().FirstOrDefault(i => IsSlotItem(i) && !i.m_equipped && !__state.Contains(i));
            if (backpack != null) player.EquipItem(backpack);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsEquipable))]
        private static class ItemData_IsEquipable
        {
            /// <summary>
            /// OR-ing keeps the vanilla result for every other item.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref bool __result) => __result |= IsSlotItem(__instance);
        }

        // Only one backpack is worn at a time: equipping another takes the old one off.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class Humanoid_EquipItem
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, bool __result)
            {
                // Reacts only to successful equips of slot items.
                if (!__result || !IsSlotItem(item)) return;
                var old = GetWorn(__instance);
                // Unequipping goes through the patched UnequipItem, which clears the old entry
                // before SetWorn records the new item.
                if (old != null && old != item) __instance.UnequipItem(old, triggerEquipEffects);
                SetWorn(__instance, item);
                // After the flag is set, SetupEquipment triggers the SetupVisEquipment postfix,
                // which publishes the new hash.
                item.m_equipped = true;
                SetupEquipment(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class Humanoid_UnequipItem
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Only the worn backpack clears the entry; unequipping any other item leaves it
                // unchanged.
                if (item != null && GetWorn(__instance) == item)
                {
                    SetWorn(__instance, null);
                    SetupEquipment(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
        private static class Humanoid_UnequipAllItems
        {
            /// <summary>
            /// Also removes the worn backpack, without equip effects.
            /// </summary>
            private static void Postfix(Humanoid __instance) => __instance.UnequipItem(GetWorn(__instance), false);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
        private static class Humanoid_IsItemEquiped
        {
            /// <summary>
            /// Lets the game's checks, such as inventory display, see the backpack as equipped.
            /// </summary>
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) =>
                __result |= item != null && GetWorn(__instance) == item;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetEquipmentWeight))]
        private static class Humanoid_GetEquipmentWeight
        {
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                var item = GetWorn(__instance);
                // The vanilla sum does not include the slot, so its weight is added here.
                if (item != null) __result += item.m_shared.m_weight;
            }
        }

        // Players wear the backpack down like any other equipped item that uses durability.
        [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
        private static class Humanoid_UpdateEquipment
        {
            private static void Postfix(Humanoid __instance, float dt)
            {
                // Only players drain durability; other humanoids keep theirs.
                var item = __instance.IsPlayer() ? GetWorn(__instance) : null;
                if (item != null && item.m_shared.m_useDurability) DrainDurability(__instance, item, dt);
            }
        }

        // A worn backpack that left the local player's inventory is no longer worn.
        [HarmonyPatch(typeof(Inventory), "Changed")]
        private static class Inventory_Changed
        {
            /// <summary>
            /// Runs before Changed's own handling and only for the local player's inventory.
            /// Example: dropping the worn backpack leaves ContainsItem false, so it is unworn.
            /// </summary>
            private static void Prefix(Inventory __instance)
            {
                var player = Player.m_localPlayer;
                var item = player ? GetWorn(player) : null;
                if (item != null && __instance == player.GetInventory() && !__instance.ContainsItem(item))
                {
                    SetWorn(player, null);
                    SetupEquipment(player);
                }
            }
        }

        /// <summary>
        /// Local is the hash this client last computed, Shown is the hash whose meshes are
        /// attached, and Instances holds those meshes. A hash of 0 means no backpack.
        /// </summary>
        private class Back { public int Local, Shown; public List<GameObject> Instances; }

        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        private static class Humanoid_SetupVisEquipment
        {
            private static void Postfix(Humanoid __instance, VisEquipment visEq)
            {
                if (!visEq) return;

                var item = GetWorn(__instance);
                // 0 means nothing is worn, or the item has no drop prefab.
                var hash = item?.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;

                var back = backs.GetOrCreateValue(visEq);
                // An unchanged hash skips the ZDO write.
                if (back.Local == hash) return;
                back.Local = hash;

                var nview = VisNview(visEq);
                // Only the owner writes; every client, including this one, reads the key in
                // UpdateEquipmentVisuals.
                if (nview && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set(BackKey, hash);
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class VisEquipment_UpdateEquipmentVisuals
        {
            /// <summary>Draws the back mesh from the synced key, or from the local value when there is no ZDO.</summary>
            private static void Postfix(VisEquipment __instance)
            {
                var nview = VisNview(__instance);
                var zdo = nview && nview.IsValid() ? nview.GetZDO() : null;
                backs.TryGetValue(__instance, out var back);
                // With a ZDO the synced value wins, so remote characters show their owner's
                // backpack; without one the local value is used.
                var hash = zdo != null ? zdo.GetInt(BackKey) : back?.Local ?? 0;

                // When the hash is unchanged there is nothing to rebuild.
                if ((back?.Shown ?? 0) == hash) return;
                // The entry is created only once a change needs storing.
                back ??= backs.GetOrCreateValue(__instance);

                if (back.Instances != null)
                {
                    var lod = VisLod(__instance);
                    foreach (var gameObject in back.Instances)
                    {
                        // Each mesh is removed from the LOD group before it is destroyed.
                        if (lod) Utils.RemoveFromLodgroup(lod, gameObject);
                        GameObject.Destroy(gameObject);
                    }
                    back.Instances = null;
                }

                back.Shown = hash;
                // A hash of 0 leaves no mesh attached.
                if (hash != 0) back.Instances = AttachArmor(__instance, hash, -1, 0);
                // Refreshes the LOD group after meshes are added or removed.
                UpdateLodgroup(__instance);
            }
        }
    }
}
