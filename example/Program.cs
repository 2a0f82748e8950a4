/*
 * The host's part: loads BottleShips as the mod loader would, fills and destroys a ballista, then
 * repairs a damaged ship away from any workbench, with and without the materials.
 */
using System;
using System.Linq;
using BottleShips;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    public static void Main()
    {
        // The object is active, so AddComponent runs the plugin's Awake at once, binding the
        // settings and patching before World wakes anything.
        new GameObject("BepInEx_Manager").AddComponent<BottleShipsPlugin>();
        var world = new World();
        // Scene first, database second: ApplyDefaultsOrRetry returns early until both singletons
        // exist, so only a call made after both have woken reaches the prefabs.
        world.WakeScene();
        world.WakeDatabase();
        // Shows World's 50 unless ApplyDefaultsOrRetry has run, which writes the
        // BallistaAmmoCapacity setting, 100 by default, onto the prefab.
        Console.WriteLine($"Ballista prefab capacity: {world.Ballista.GetComponent<Turret>().m_maxAmmo}");

        var ballista = world.Spawn(world.Ballista).GetComponent<Turret>();
        // Turret.RPC_AddAmmo adds one per call with no limit, so any count below 120 comes from a
        // capacity check such as CanReceiveConfiguredBallistaAmmo; the GameObject name passed here
        // is what GetItemPrefab later matches.
        for (var bolt = 0; bolt < 120; bolt++) ballista.RPC_AddAmmo(0L, world.Bolt.name);
        Console.WriteLine($"Ballista holds {ballista.GetAmmo()} bolts after 120 were loaded");
        // Health goes from 100 to -900, so m_onDestroyed fires before the object is destroyed;
        // Turret.OnDestroyed drops single bolts, while TryDropStackedBallistaAmmo drops stacks of
        // up to 40, e.g. 100 bolts as 40, 40 and 20.
        ballista.GetComponent<WearNTear>().ApplyDamage(1000f);
        Console.WriteLine($"Destroyed ballista dropped stacks of: {string.Join(", ", Object.FindObjectsOfType<ItemDrop>().Select(drop => drop.m_itemData.m_stack))}");

        var player = world.SpawnPlayer();
        var hud = new GameObject("Hud").AddComponent<Hud>();
        player.GetInventory().AddItem(World.Stack(world.FineWood, 20));
        player.GetInventory().AddItem(World.Stack(world.Nails, 40));
        var ship = world.Spawn(world.Ship).GetComponent<WearNTear>();
        // GetHoveringPiece returns this field, so the repair and the HUD act on the ship without
        // any aiming.
        player.m_hoveringPiece = ship.GetComponent<Piece>();
        foreach (var materials in new[] { "with", "without" })
        {
            // From full health this leaves a missing share of 0.5; with the 0.5 factor the cost is
            // ceil(80 × 0.5 × 0.5) = 20 nails beside 8 fine wood, which 20 wood and 40 nails
            // cover.
            ship.ApplyDamage(50f);
            hud.UpdateCrosshair(player, 0f);
            // The ?. covers the case where no widget exists, since UpdateRequirementWidget creates
            // one only when a cost is due.
            Console.WriteLine($"Ship at {ship.GetHealthPercentage():P0}, repair needs:\n{GameObject.Find(World.RepairCostWidget)?.GetComponent<UnityEngine.UI.Text>().text}");
            Console.WriteLine($"Repairing {materials} the materials, no workbench near:");
            // No workbench is active anywhere, so CheckCanRemovePiece fails unless the station
            // check is bypassed for the ship being paid for; Player.Repair ignores the null
            // arguments.
            player.Repair(null, null);
            Console.WriteLine($"Ship at {ship.GetHealthPercentage():P0}; fine wood left {player.GetInventory().CountItems("$item_finewood")}, nails left {player.GetInventory().CountItems("$item_bronzenails")}");
            player.GetInventory().RemoveAll();
        }
    }
}

// The game's prefabs: inactive objects, which wake only in their copies.
public sealed class World
{
    /// <summary>
    /// Equals ShipRepairManager's private widget name, letting Main find the widget with
    /// GameObject.Find.
    /// </summary>
    public const string RepairCostWidget = "BottleShipsShipRepairCost";
    public readonly GameObject FineWood = Item("FineWood", "$item_finewood", 50);
    public readonly GameObject Nails = Item("BronzeNails", "$item_bronzenails", 100);
    public readonly GameObject Bolt = Item("BoltBlackmetal", "$item_bolt_blackmetal", 40);
    public readonly GameObject Workbench = Prefab("piece_workbench");
    /// <summary>
    /// The Ship component is what marks a piece as a ship for ShipRepairManager; the wall lacks it
    /// and keeps the plain repair.
    /// </summary>
    public readonly GameObject Ship = Prefab("Karve", typeof(ZNetView), typeof(WearNTear), typeof(Piece), typeof(Container), typeof(Ship));
    public readonly GameObject Ballista = Prefab("piece_turret", typeof(ZNetView), typeof(WearNTear), typeof(Turret));
    public readonly GameObject Wall = Prefab("wood_wall", typeof(ZNetView), typeof(WearNTear), typeof(Piece));

    public World()
    {
        Workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Ballista.GetComponent<Turret>().m_maxAmmo = 50;
        var ship = Ship.GetComponent<Piece>();
        ship.m_name = "$ship_karve";
        ship.m_craftingStation = Workbench.GetComponent<CraftingStation>();
        ship.m_resources = new[] { Requirement(FineWood, 30), Requirement(Nails, 80) };
        var wall = Wall.GetComponent<Piece>();
        wall.m_name = "$piece_woodwall";
        wall.m_resources = new[] { Requirement(FineWood, 2) };
    }

    public ZNetScene WakeScene() => Wake<ZNetScene>("_NetScene", scene => scene.m_prefabs.AddRange(new[] { Workbench, Ship, Ballista, Wall }));
    public ObjectDB WakeDatabase() => Wake<ObjectDB>("_GameMain", database => database.m_items.AddRange(new[] { FineWood, Nails, Bolt }));
    public GameObject Spawn(GameObject prefab) => Object.Instantiate(prefab, new Vector3(), Quaternion.identity);

    public Player SpawnPlayer() => Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();

    /// <summary>
    /// Clone gives the stack its own ItemData, so setting m_stack leaves the prefab untouched,
    /// while the shared data with the counted name stays common to both.
    /// </summary>
    public static ItemDrop.ItemData Stack(GameObject item, int amount)
    {
        var stack = item.GetComponent<ItemDrop>().m_itemData.Clone();
        stack.m_stack = amount;
        return stack;
    }

    /// <summary>
    /// Awake runs only at SetActive(true), after fill, so it sees the filled list; on an active
    /// object the component would wake at once with an empty one.
    /// </summary>
    private static T Wake<T>(string name, Action<T> fill) where T : MonoBehaviour, new()
    {
        var gameObject = new GameObject(name);
        gameObject.SetActive(false);
        var component = gameObject.AddComponent<T>();
        fill(component);
        gameObject.SetActive(true);
        return component;
    }

    /// <summary>
    /// AddComponent is generic, so reflection builds it for each runtime type; the object is made
    /// inactive first so nothing wakes on the prefab itself.
    /// </summary>
    private static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        foreach (var component in components) typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(component).Invoke(prefab, null);
        return prefab;
    }

    private static GameObject Item(string name, string itemName, int maxStackSize)
    {
        var item = Prefab(name, typeof(ItemDrop));
        item.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = itemName, m_maxStackSize = maxStackSize };
        return item;
    }

    private static Piece.Requirement Requirement(GameObject item, int amount) => new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount };
}
