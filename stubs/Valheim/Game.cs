/*
 * Stand-in for the game's own classes: each method does the plain thing its name says, in memory;
 * patched methods are never inlined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZDO
{
    public const long LocalSession = 1L;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner = LocalSession;

    public bool IsOwner() => m_owner == LocalSession;
    public void SetOwner(long uid) => m_owner = uid;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out var value) && value is T typed ? typed : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = new GameObject(item.m_shared.m_name).AddComponent<ItemDrop>();
        drop.transform.position = position;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 1;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);
    public void RemoveAll() => m_inventory.Clear();
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>
    /// Appends every item and returns true; the game's Inventory.AddItem stacks onto matching
    /// items, needs a free slot and returns false when the inventory is full.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(item => item.m_shared.m_name == name).ToList())
        {
            var taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }
}

public class Container : MonoBehaviour
{
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name;
    public float m_rangeBuild = 20f;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        FindObjectsOfType<CraftingStation>().FirstOrDefault(station => station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild);
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class WearNTear : MonoBehaviour
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public Action m_onDestroyed;
    private ZNetView m_nview;

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    public float GetHealthPercentage() => m_nview.GetZDO().GetFloat("health", m_health) / m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair()
    {
        if (GetHealthPercentage() >= 1f) return false;
        RPC_HealthChanged(0L, m_health);
        return true;
    }

    /// <summary>A piece whose health falls to zero is destroyed, and those listening hear of it first.</summary>
    public void ApplyDamage(float damage)
    {
        var health = m_nview.GetZDO().GetFloat("health", m_health) - damage;
        RPC_HealthChanged(0L, health);
        if (health > 0f) return;
        m_onDestroyed?.Invoke();
        Object.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_HealthChanged(long sender, float health) => m_nview.GetZDO().Set("health", health);
}

public class Ship : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
}

/// <summary>Its ammo and ammo type live on its ZDO.</summary>
public class Turret : MonoBehaviour
{
    public int m_maxAmmo;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        GetComponent<WearNTear>().m_onDestroyed += OnDestroyed;
    }

    public int GetAmmo() => m_nview.GetZDO().GetInt("ammo");
    public string GetAmmoType() => m_nview.GetZDO().GetString("ammoType");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddAmmo(long sender, string name)
    {
        m_nview.GetZDO().Set("ammoType", name);
        m_nview.GetZDO().Set("ammo", GetAmmo() + 1);
    }

    /// <summary>Drops the ammo it holds one by one.</summary>
    private void OnDestroyed()
    {
        var item = ObjectDB.instance?.GetItemPrefab(GetAmmoType())?.GetComponent<ItemDrop>();
        for (var count = GetAmmo(); item != null && count > 0; count--) ItemDrop.DropItem(item.m_itemData, 1, transform.position, Quaternion.identity);
        m_nview.GetZDO().Set("ammo", 0);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Piece m_hoveringPiece;
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");

    /// <summary>Repairs the hovered piece, where the player may remove it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        var piece = GetHoveringPiece();
        if (piece == null || !CheckCanRemovePiece(piece)) return;
        if (piece.GetComponent<WearNTear>()?.Repair() == true) Message(MessageHud.MessageType.TopLeft, $"{piece.m_name} repaired");
    }

    /// <summary>A piece built at a crafting station needs one in range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (piece.m_craftingStation == null || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null) return true;
        Message(MessageHud.MessageType.Center, $"Requires {piece.m_craftingStation.m_name}");
        return false;
    }
}

public class Hud : MonoBehaviour
{
    public string m_hoverName = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage) => m_hoverName = player.GetHoveringPiece()?.m_name ?? "";

    private void OnDestroy()
    {
    }
}
