/*
 * Tests the ballista and ship setup, checking each result through a spawned piece. The first test
 * controls the wake order itself. The other tests load normally and then drive the ballista
 * through its ammo RPC or its WearNTear damage.
 */
using System.Linq;
using BottleShips;
using Xunit;
using Object = UnityEngine.Object;

public class BottleShipsManagerTests : HostTest
{
    /// <summary>
    /// Runs once for each wake order. The prefab still has 50 max ammo after either wake alone, and
    /// reaches 100 only after both.
    /// </summary>
    [Theory, InlineData(true), InlineData(false)]
    public void BallistaDefaultsApplyOnceSceneAndDatabaseHaveBothWoken(bool sceneFirst)
    {
        // wake: false lets the test choose which of the two wakes happens first.
        Load(wake: false);
        var prefab = World.Ballista.GetComponent<Turret>();
        if (sceneFirst) World.WakeScene(); else World.WakeDatabase();
        Assert.Equal(50, prefab.m_maxAmmo);
        if (sceneFirst) World.WakeDatabase(); else World.WakeScene();
        Assert.Equal(100, prefab.m_maxAmmo);
    }

    [Fact]
    public void ShipRemovalFollowsTheSetting()
    {
        Load();
        // The setting is read when the ship is spawned, so it is changed before the spawn.
        BottleShipsPlugin.AllowShipRemoval.Value = false;
        Assert.False(World.Spawn(World.Ship).GetComponent<Piece>().m_canBeRemoved);
    }

    [Fact]
    public void FullBallistaRefusesMoreAmmo()
    {
        Load();
        // Adds 120 bolts one at a time. Every bolt past 100 is refused, so the count stays at 100.
        var ballista = Loaded(120);
        Assert.Equal(100, ballista.GetAmmo());
    }

    [Fact]
    public void DestroyedBallistaDropsFullStacksAndTheRemainder()
    {
        Load();
        // The damage of 1000 is enough to destroy the piece. The 90 bolts drop as two stacks of 40
        // and a remainder of 10 (40 + 40 + 10 = 90).
        Loaded(90).GetComponent<WearNTear>().ApplyDamage(1000f);
        Assert.Equal(new[] { 40, 40, 10 }, Object.FindObjectsOfType<ItemDrop>().Select(drop => drop.m_itemData.m_stack));
    }

    [Fact]
    public void BallistaOwnedElsewhereLeavesTheDropToTheGame()
    {
        Load();
        var ballista = Loaded(3);
        // Owner 2 is not the local peer, so the plugin's drop split is skipped and the game drops
        // three single bolts.
        ballista.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
        ballista.GetComponent<WearNTear>().ApplyDamage(1000f);
        Assert.Equal(new[] { 1, 1, 1 }, Object.FindObjectsOfType<ItemDrop>().Select(drop => drop.m_itemData.m_stack));
    }

    /// <summary>
    /// Spawns a ballista and feeds it one bolt per RPC call, using sender 0 and the bolt prefab's
    /// name.
    /// </summary>
    private Turret Loaded(int bolts)
    {
        var ballista = World.Spawn(World.Ballista).GetComponent<Turret>();
        for (var bolt = 0; bolt < bolts; bolt++) ballista.RPC_AddAmmo(0L, World.Bolt.name);
        return ballista;
    }
}
