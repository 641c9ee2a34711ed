// The project's start: does the host's part of starting the plug-in, then wears, updates, drops and packs up a
// backpack, printing after each step what is worn and what each client draws.
using BepInEx.Bootstrap;
using CysaLia.WorkbenchPack;
using CysaLia.WorkbenchPackExtraSlotsBridge;
using Jotunn.Managers;
using System;
using System.Linq;
using UnityEngine;

public static class Host
{
    /// <summary>Loads Workbench Pack and the bridge, fills ObjectDB and raises Jotunn's event.</summary>
    public static void Start()
    {
        Chainloader.Start(typeof(WorkbenchPackPlugin), typeof(Plugin));
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        db.m_items.Add(Item("BeltStrength", "$item_beltstrength", 3f));
        db.m_items.Add(Item("ShackWorkbenchBackpack", "$shack_benchpack", 10f));
        db.m_items.Add(Item("ShackForgeBackpack", "$shack_forgepack", 10f));
        ItemManager.InvokeOnItemsRegistered();
    }

    private static GameObject Item(string name, string token, float weight)
    {
        var prefab = new GameObject(name);
        var item = prefab.AddComponent<ItemDrop>().m_itemData;
        item.m_durability = 100f;
        item.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = token, m_itemType = ItemDrop.ItemData.ItemType.Utility, m_weight = weight, m_useDurability = true, m_durabilityDrain = 1f
        };
        return prefab;
    }

    /// <summary>A character as one client has it: its view of the ZDO, its LOD group and its visuals.</summary>
    public static T Spawn<T>(ZDO zdo, bool owner) where T : Humanoid, new()
    {
        var gameObject = new GameObject(typeof(T).Name);
        var nview = gameObject.AddComponent<ZNetView>();
        nview.m_zdo = zdo;
        nview.m_owner = owner;
        gameObject.AddComponent<LODGroup>();
        gameObject.AddComponent<VisEquipment>();
        return gameObject.AddComponent<T>();
    }

    /// <summary>Runs a frame's visuals update and names the models in the character's LOD group.</summary>
    public static string Drawn(Humanoid view)
    {
        view.gameObject.SendMessage("LateUpdate");
        return string.Join(", ", view.GetComponent<LODGroup>().objects.Select(o => o.name));
    }

    public static void Main()
    {
        Start();
        var zdo = new ZDO();
        var player = Player.m_localPlayer = Spawn<Player>(zdo, true);
        // The same player as another client has it, sharing the owner's ZDO.
        var other = Spawn<Player>(zdo, false);
        var inventory = player.GetInventory();

        void Show(string step)
        {
            var worn = inventory.GetAllItems().Where(player.IsItemEquiped).Select(i => $"{i.m_dropPrefab.name} ({i.m_durability:0.00})");
            Console.WriteLine($"{step}: worn [{string.Join(", ", worn)}], weight {player.GetEquipmentWeight()}, drawn here [{Drawn(player)}], on another client [{Drawn(other)}]");
        }

        player.EquipItem(inventory.AddItem(ObjectDB.instance.GetItemPrefab("BeltStrength")));
        Show("Equipped the belt");
        var backpack = inventory.AddItem(ObjectDB.instance.GetItemPrefab("ShackWorkbenchBackpack"));
        player.EquipItem(backpack);
        Show("Equipped the backpack");
        player.gameObject.SendMessage("FixedUpdate");
        Show("One equipment update");
        inventory.RemoveItem(backpack);
        Show("Dropped the backpack");
        PlacedBench.Give(player, false);
        Show("Packed up a bench");
    }
}
