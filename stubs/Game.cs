// Stand-in for the game's own assembly (not rebuilt): items, inventory, characters, their equipment and its visuals,
// and the network view that carries a character's ZDO.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A fixed hash, the same on every client.</summary>
    public static int GetStableHashCode(this string str)
    {
        var hash = 5381;
        foreach (var c in str) hash = hash * 33 ^ c;
        return hash;
    }
}

public static class Utils
{
    public static void RemoveFromLodgroup(LODGroup lodGroup, GameObject gameObject) => lodGroup.objects.Remove(gameObject);
}

public class ZDO
{
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();

    public void Set(int key, int value) => ints[key] = value;

    public int GetInt(int key) => ints.TryGetValue(key, out var value) ? value : 0;
}

/// <summary>Two views may share one ZDO: the owner's and another client's, which stands for the network sync.</summary>
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool m_owner;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_owner;

    public ZDO GetZDO() => m_zdo;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake() => m_itemData.m_dropPrefab = gameObject;

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public bool m_equipped;
        public float m_durability;
        public GameObject m_dropPrefab;

        /// <summary>A new item that shares this one's shared data, as all items made from one prefab do.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsEquipable() => m_shared.m_itemType == ItemType.Utility;

        public enum ItemType { None, Utility }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public float m_weight;
            public bool m_useDurability;
            public float m_durabilityDrain;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Adds a new item made from the prefab.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        AddItem(item);
        return item;
    }

    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        Changed();
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Remove(item)) Changed();
    }

    // Where the game updates the inventory's weight and its panels; this stand-in has neither.
    private void Changed() { }
}

public class VisEquipment : MonoBehaviour
{
    private ZNetView m_nview;
    private LODGroup m_lodGroup;
    private readonly List<GameObject> attached = new List<GameObject>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_lodGroup = GetComponent<LODGroup>();
    }

    private void LateUpdate() => UpdateEquipmentVisuals();

    // Draws the vanilla slots' models in the game; this stand-in draws none.
    private void UpdateEquipmentVisuals() { }

    /// <summary>Makes one object from the item prefab with this name hash.</summary>
    private List<GameObject> AttachArmor(int itemHash, int variant, int index)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (!prefab) return null;
        var instance = new GameObject(prefab.name);
        attached.Add(instance);
        return new List<GameObject> { instance };
    }

    /// <summary>Puts the attached objects that still exist into the LOD group.</summary>
    private void UpdateLodgroup()
    {
        attached.RemoveAll(o => !o);
        if (!m_lodGroup) return;
        m_lodGroup.objects.Clear();
        m_lodGroup.objects.AddRange(attached);
    }
}

public class Character : MonoBehaviour
{
    public virtual bool IsPlayer() => false;
}

/// <summary>Has one vanilla slot, the utility slot that holds the belt.</summary>
public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();
    private VisEquipment m_visEquipment;
    private ItemDrop.ItemData m_utilityItem;

    private void Awake() => m_visEquipment = GetComponent<VisEquipment>();

    private void FixedUpdate() => UpdateEquipment(0.02f);

    public Inventory GetInventory() => m_inventory;

    /// <summary>True for an equipable item in the inventory, even when no vanilla slot takes its type.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
        {
            UnequipItem(m_utilityItem, triggerEquipEffects);
            m_utilityItem = item;
            item.m_equipped = true;
        }
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !IsItemEquiped(item)) return;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems() => UnequipItem(m_utilityItem, false);

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_utilityItem == item;

    public float GetEquipmentWeight() => m_utilityItem?.m_shared.m_weight ?? 0f;

    private void SetupEquipment()
    {
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
    }

    // Hands the vanilla slots' items to the visuals in the game; this stand-in draws none.
    private void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) { }

    private void UpdateEquipment(float dt)
    {
        if (IsPlayer() && m_utilityItem != null && m_utilityItem.m_shared.m_useDurability) DrainEquipedItemDurability(m_utilityItem, dt);
    }

    private void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt) =>
        item.m_durability = Math.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public override bool IsPlayer() => true;
}
