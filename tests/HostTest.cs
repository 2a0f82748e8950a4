/*
 * Shared fixture for the tests. It captures console output, builds the world, and starts the
 * plugin. It also resets all static state between tests. Each test calls Load once. Count then
 * reads the captured log, and OurPatchedMethods lists what the plugin has patched. Dispose removes
 * the test's own patches and every GameObject, and clears the plugin registry, the local player
 * stats and the local player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BottleShips;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class HostTest : IDisposable
{
    protected readonly StringWriter Log = new StringWriter();
    protected readonly World World = new World();
    /// <summary>
    /// Holds patches that a test adds itself. Dispose removes them under this owner id, so the
    /// plugin's own patches are left alone.
    /// </summary>
    protected readonly Harmony TestPatches = new Harmony("tests");
    protected Player Player;
    protected Hud Hud;

    /// <summary>
    /// Console output goes to Log, so any warnings written while the test runs can be counted.
    /// </summary>
    protected HostTest() => Console.SetOut(Log);

    /// <summary>
    /// The optional companion plugin is created before BottleShips, so it already exists when
    /// BottleShips starts. If wake is false, the scene and database are left asleep for the test to
    /// wake.
    /// </summary>
    protected void Load(bool pathOfValheiman = false, bool wake = true)
    {
        if (pathOfValheiman) new GameObject("PathOfValheiman").AddComponent<PathOfValheimanPlugin>();
        new GameObject("BepInEx_Manager").AddComponent<BottleShipsPlugin>();
        if (wake) { World.WakeScene(); World.WakeDatabase(); }
        Player = World.SpawnPlayer();
        Hud = new GameObject("Hud").AddComponent<Hud>();
    }

    protected WearNTear Damaged(GameObject prefab)
    {
        var wearNTear = World.Spawn(prefab).GetComponent<WearNTear>();
        // Tests that use this helper expect a health percentage of 0.5 afterwards.
        wearNTear.ApplyDamage(50f);
        return wearNTear;
    }

    /// <summary>
    /// Splitting on the text gives one more piece than there are matches. For example, "aXbXc"
    /// split on "X" gives 3 pieces, so the count is 2.
    /// </summary>
    protected int Count(string text) => Log.ToString().Split(text).Length - 1;

    /// <summary>
    /// Lists only the methods patched under the plugin's Harmony id, so this is empty once the
    /// plugin has unpatched.
    /// </summary>
    protected static IEnumerable<MethodBase> OurPatchedMethods() =>
        Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains("zenritor.BottleShips"));

    public void Dispose()
    {
        TestPatches.UnpatchAll("tests");
        foreach (var transform in Object.FindObjectsOfType<Transform>()) Object.Destroy(transform.gameObject);
        Chainloader.PluginInfos.Clear();
        Valheiman.Api.Stats.LocalPlayer.Clear();
        Player.m_localPlayer = null;
    }
}

public class PluginTests : HostTest
{
    [Fact]
    public void CreatingThePluginPatchesTheGameAndDestroyingItUnpatches()
    {
        var plugin = new GameObject("BepInEx_Manager").AddComponent<BottleShipsPlugin>();
        Assert.Contains(typeof(Turret).GetMethod(nameof(Turret.RPC_AddAmmo)), OurPatchedMethods());
        Assert.Contains(typeof(Player).GetMethod(nameof(Player.Repair)), OurPatchedMethods());
        Object.Destroy(plugin.gameObject);
        Assert.Empty(OurPatchedMethods());
    }
}
