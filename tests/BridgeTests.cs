// The bridge's jobs and the checked mistakes they rest on, with the bridge loaded once as its host
// loads it.
using BepInEx;
using BepInEx.Bootstrap;
using CysaLia.WorkbenchPack;
using CysaLia.WorkbenchPackExtraSlotsBridge;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Built once for the whole class by xUnit, so the host, and with it the bridge, starts a single
/// time; the console output of that start is kept for the tests to read.
/// </summary>
public class Loaded
{
    public readonly string Log;

    public Loaded()
    {
        // This must come before Host.Start, because each plug-in reads its config file from
        // Paths.ConfigPath in its constructor; an empty temp directory means every setting keeps
        // its default.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        Log = BridgeTests.Capture(Host.Start);
    }
}

public class BridgeTests : IClassFixture<Loaded>
{
    private const string Backpack = "ShackWorkbenchBackpack";
    /// <summary>
    /// The ZDO key the tests expect to hold the hash of the backpack drawn on the back, built from
    /// the bridge's GUID with the same stable hash on every client.
    /// </summary>
    private static readonly int BackKey = $"{Plugin.PluginGuid}.back".GetStableHashCode();

    private readonly Loaded loaded;
    private readonly ZDO zdo = new ZDO();
    private readonly Player player;

    public BridgeTests(Loaded loaded)
    {
        this.loaded = loaded;
        // xUnit builds a new instance for each test, so each test gets a fresh owner player on its
        // own ZDO. ObjectDB, ExtraSlots.API.Slots and Settings are static, though, which is why
        // tests that change them restore them and why tests don't run in parallel.
        player = Player.m_localPlayer = Host.Spawn<Player>(zdo, true);
    }

    /// <summary>
    /// Swaps Console.Out for a StringWriter, since ManualLogSource prints to the console; the
    /// finally block puts the console back even when the action throws.
    /// </summary>
    internal static string Capture(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); } finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>Starts the bridge again with this config file and returns what it logged.</summary>
    private static string Load(string config)
    {
        // Written where the bridge's ConfigFile looks for it. Adding Plugin to a new manager
        // object runs its constructor and Awake again, and deleting the file afterwards lets later
        // loads fall back to defaults.
        var path = Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
        File.WriteAllText(path, config);
        try { return Capture(() => Chainloader.Start(typeof(Plugin))); } finally { File.Delete(path); }
    }

    /// <summary>
    /// Null when no custom slot has this id.
    /// </summary>
    private static ExtraSlots.CustomSlot Slot => ExtraSlots.API.Slots.Find(s => s.ID == Backpack);

    /// <summary>
    /// AddItem clones the prefab's ItemData, so each call gives a distinct item that shares the
    /// prefab's SharedData.
    /// </summary>
    private static ItemDrop.ItemData Give(Humanoid humanoid, string prefab = Backpack) =>
        humanoid.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab));

    [Fact]
    public void LoadAddsTheSlot()
    {
        Assert.Contains("ready (slot \"Backpack\", item type 57)", loaded.Log);
        Assert.Equal("Backpack", Slot.GetName());
        Assert.True(Slot.ItemIsValid(Give(player)));
        Assert.False(Slot.ItemIsValid(Give(player, "BeltStrength")));
    }

    [Fact]
    public void LoadFollowsTheSettingsAndExtraSlotsRoom()
    {
        var slots = ExtraSlots.API.Slots.ToList();
        // Compares the EquipItem postfixes from before and after the reloads; the test expects
        // reloading to add no more patches.
        Patch[] Postfixes() => Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem))).Postfixes.ToArray();
        var postfixes = Postfixes();
        try
        {
            Load("[General]\nSlot name = Pack");
            Assert.Equal("Pack", Slot.GetName());
            ExtraSlots.API.Slots.Clear();
            Assert.Contains("Backpack slot is off", Load("[General]\nBackpack slot = false"));
            Assert.Empty(ExtraSlots.API.Slots);
            // Fills the free custom slots with ids Other0, Other1 and so on until AddSlot refuses
            // at MaxCustomSlots (8), so the next load finds no room.
            while (ExtraSlots.API.AddSlot("Other" + ExtraSlots.API.Slots.Count, () => "Other", _ => false, () => true)) { }
            Assert.Contains("no room for another custom slot", Load(""));
            Assert.Null(Slot);
            Assert.Equal(postfixes, Postfixes());
        }
        finally
        {
            // Puts back the slots the fixture's load made and reloads with defaults, so later
            // tests see the slot as first loaded.
            ExtraSlots.API.Slots.Clear();
            ExtraSlots.API.Slots.AddRange(slots);
            Load("");
        }
    }

    [Fact]
    public void ItemsRegisteredGiveTheBackpackItsType() => Assert.Equal(57, (int)Give(player).m_shared.m_itemType);

    [Fact]
    public void OnlyTheSlotTypeIsWornInTheSlot()
    {
        var prefab = ObjectDB.instance.GetItemPrefab(Backpack);
        // Without the backpack prefab, raising the items event is expected to log a warning; the
        // prefab goes back in the finally block because ObjectDB is shared.
        ObjectDB.instance.m_items.Remove(prefab);
        try { Assert.Contains("No workbench backpack", Capture(ItemManager.InvokeOnItemsRegistered)); }
        finally { ObjectDB.instance.m_items.Add(prefab); }

        var copy = Give(player);
        // Fresh SharedData with the Utility type: the test expects this copy to be treated as an
        // ordinary utility item, replacing the belt, so the weight is its 10 alone.
        copy.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$shack_benchpack", m_itemType = ItemDrop.ItemData.ItemType.Utility, m_weight = 10f };
        var belt = Give(player, "BeltStrength");
        player.EquipItem(belt);
        player.EquipItem(copy);
        Assert.False(player.IsItemEquiped(belt));
        Assert.Equal(10f, player.GetEquipmentWeight());
    }

    [Fact]
    public void BackpackIsWornBesideTheBeltAndReplacesTheFirst()
    {
        var belt = Give(player, "BeltStrength");
        var first = Give(player);
        var second = Give(player);
        Assert.True(player.EquipItem(belt) && player.EquipItem(first));
        Assert.True(first.m_equipped && player.IsItemEquiped(first) && player.IsItemEquiped(belt));
        // Equipping a second backpack is expected to take off the first, while the belt stays
        // worn.
        player.EquipItem(second);
        Assert.False(first.m_equipped || player.IsItemEquiped(first));
        Assert.True(player.IsItemEquiped(second) && player.IsItemEquiped(belt));
    }

    [Fact]
    public void UnequipOrLeavingTheInventoryTakesItOff()
    {
        var backpack = Give(player);
        player.EquipItem(backpack);
        player.UnequipItem(backpack);
        Assert.False(backpack.m_equipped || player.IsItemEquiped(backpack));
        player.EquipItem(backpack);
        player.UnequipAllItems();
        Assert.False(backpack.m_equipped || player.IsItemEquiped(backpack));
        player.EquipItem(backpack);
        // The item is only removed, never unequipped, yet it is expected to stop being worn and
        // stop weighing.
        player.GetInventory().RemoveItem(backpack);
        Assert.False(player.IsItemEquiped(backpack));
        Assert.Equal(0f, player.GetEquipmentWeight());
    }

    [Fact]
    public void WornBackpackWeighsAndWears()
    {
        var backpack = Give(player);
        player.EquipItem(backpack);
        // One FixedUpdate is a single 0.02 s equipment step; any drain at all takes durability
        // below 100.
        player.gameObject.SendMessage("FixedUpdate");
        Assert.Equal(10f, player.GetEquipmentWeight());
        Assert.True(backpack.m_durability < 100f);
    }

    [Fact]
    public void NpcBackpackKeepsItsDurability()
    {
        // A plain Humanoid is not a player, so its worn backpack is expected to lose no
        // durability.
        var npc = Host.Spawn<Humanoid>(new ZDO(), true);
        var backpack = Give(npc);
        npc.EquipItem(backpack);
        npc.gameObject.SendMessage("FixedUpdate");
        Assert.True(npc.IsItemEquiped(backpack));
        Assert.Equal(100f, backpack.m_durability);
    }

    [Fact]
    public void WornBackpackIsDrawnOnTheBack()
    {
        player.EquipItem(Give(player));
        Assert.Equal(Backpack.GetStableHashCode(), zdo.GetInt(BackKey));
        Assert.Equal(Backpack, Host.Drawn(player));
    }

    [Fact]
    public void EachClientDrawsTheBackAndDropsTheOldModel()
    {
        var backpack = Give(player);
        player.EquipItem(backpack);
        var offline = Host.Spawn<Player>(null, false);
        offline.EquipItem(Give(offline));
        // A non-owner view on the same ZDO has only the synced key to go by, while the offline
        // view has no ZDO at all; each is expected to draw the backpack.
        Assert.Equal(Backpack, Host.Drawn(Host.Spawn<Player>(zdo, false)));
        Assert.Equal(Backpack, Host.Drawn(offline));

        Host.Drawn(player);
        var model = player.GetComponent<UnityEngine.LODGroup>().objects.Single();
        player.UnequipItem(backpack);
        Assert.Equal(0, zdo.GetInt(BackKey));
        Assert.Equal("", Host.Drawn(player));
        // The implicit bool is false once the object is destroyed, so the old model is expected to
        // be gone, not just left out of the LOD group.
        Assert.False(model);
    }

    [Fact]
    public void PackingUpPutsTheBackpackOn()
    {
        PlacedBench.Give(player, false);
        Assert.True(player.IsItemEquiped(player.GetInventory().GetAllItems().Single()));
    }

    [Fact]
    public void PackingUpKeepsOtherChoices()
    {
        var items = player.GetInventory().GetAllItems();
        // The forge's item and a backpack packed with the setting off are both expected to stay
        // unworn; the setting is restored in the finally block because it is static.
        PlacedBench.Give(player, true);
        Settings.WearAfterPackUp.Value = false;
        try { PlacedBench.Give(player, false); } finally { Settings.WearAfterPackUp.Value = true; }
        Assert.Equal(2, items.Count);
        Assert.DoesNotContain(items, player.IsItemEquiped);

        var worn = Give(player);
        player.EquipItem(worn);
        // With a backpack already worn, packing up is expected to leave that one as the only worn
        // item.
        PlacedBench.Give(player, false);
        Assert.Equal(worn, Assert.Single(items, player.IsItemEquiped));
    }
}
