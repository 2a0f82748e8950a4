/*
 * Tests the compatibility layer with the Path of Valheiman passive tree. The checks cover free
 * ship repair, mass repair of nearby pieces, and how build payment data on a ship ZDO is kept when
 * the ship is packed into a crate and placed again. Packed builds a crate item from a ship with
 * payment values set. Place sets ShipCrate's private placing field, runs the Created postfix on a
 * fresh ship, and then clears the field. The other tests check what happens when members of the
 * companion plugin are missing, and what happens when the plugin shuts down and starts again.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class PathOfValheimanCompatTests : HostTest
{
    [Fact]
    public void FreeShipRepairTakesNothingAndListsNothing()
    {
        Load(pathOfValheiman: true);
        // The ShipRepairAnywhere stat makes the repair free, so no cost widget is shown and no
        // materials are needed.
        Valheiman.Api.Stats.LocalPlayer.Add("ShipRepairAnywhere");
        var ship = Damaged(World.Ship);
        Player.m_hoveringPiece = ship.GetComponent<Piece>();
        Hud.UpdateCrosshair(Player, 0f);
        Assert.Null(GameObject.Find(World.RepairCostWidget));
        Player.Repair(null, null);
        Assert.Equal(1f, ship.GetHealthPercentage());
    }

    [Fact]
    public void MassRepairLeavesTheShipOutUnlessFreeAndAnchored()
    {
        Load(pathOfValheiman: true);
        // With a workbench in range, repairing while hovering one wall also fixes the other
        // damaged wall. The ship stays at half health.
        World.Spawn(World.Workbench);
        Player.m_hoveringPiece = World.Spawn(World.Wall).GetComponent<Piece>();
        var wall = Damaged(World.Wall);
        var ship = Damaged(World.Ship);
        Player.Repair(null, null);
        Assert.Equal(1f, wall.GetHealthPercentage());
        Assert.Equal(0.5f, ship.GetHealthPercentage());
        Valheiman.Api.Stats.LocalPlayer.Add("ShipRepairAnywhere");
        // The ship is included in mass repair only when both hold: the stat is present and the
        // ZDO's pt.anchor flag is true.
        ship.GetComponent<ZNetView>().GetZDO().Set("pt.anchor", true);
        Player.Repair(null, null);
        Assert.Equal(1f, ship.GetHealthPercentage());
    }

    [Fact]
    public void CratePaymentSurvivesPackingAndPlacing()
    {
        // The packed crate carries both payment keys onto the placed ship.
        var placed = Place(Packed(), owned: true).GetZDO();
        Assert.True(placed.GetBool("PT_BuildSaved"));
        Assert.Equal(0.25f, placed.GetFloat("PT_BuildPaidFactor"));
    }

    [Fact]
    public void BadCrateDataOrAShipOwnedElsewhereWarnsOnceAndChangesNothing()
    {
        var crate = Packed();
        var badCrate = crate.Clone();
        // A paid factor of NaN makes the crate data invalid.
        badCrate.m_customData["zenritor.BottleShips.pov.buildPaidFactor"] = "NaN";
        // Each bad case is placed twice. No placement saves the payment, and each kind of warning
        // appears only once across its two attempts.
        foreach (var (item, owned) in new[] { (badCrate, true), (badCrate, true), (crate, false), (crate, false) })
            Assert.False(Place(item, owned).GetZDO().GetBool("PT_BuildSaved"));
        Assert.Equal(1, Count("invalid payment metadata"));
        Assert.Equal(1, Count("not locally owned"));
    }

    [Fact]
    public void MissingMembersLeaveEachFeatureOffWithOneWarning()
    {
        // The impostor uses the companion plugin's id but has none of its members. Each feature
        // that depends on those members stays off and logs its own warning, for 3 in all.
        new GameObject("Impostor").AddComponent<ImpostorPlugin>();
        Load();
        Assert.Equal(3, Count("[Warning:BottleShips]"));
        Assert.Equal(1, Count("mass repair boundary could not be installed"));
    }

    [Fact]
    public void ShutdownRemovesTheCompatPatchesAndASecondStartInstallsThem()
    {
        Load(pathOfValheiman: true);
        // Destroying the manager object shuts the plugin down, which removes every patch it added,
        // including the compatibility patches.
        Object.Destroy(GameObject.Find("BepInEx_Manager"));
        Assert.Empty(OurPatchedMethods());
        new GameObject("BepInEx_Manager").AddComponent<BottleShips.BottleShipsPlugin>();
        Assert.Contains(AccessTools.Method(typeof(ShipCrate), nameof(ShipCrate.Pack)), OurPatchedMethods());
        Assert.Contains(AccessTools.Method(typeof(ShipCrate.Created), "Postfix"), OurPatchedMethods());
    }

    /// <summary>
    /// Marks a ship as already paid for at a factor of 0.25 and packs it next to a workbench.
    /// Packing leaves exactly one item in the inventory, and that item is the crate.
    /// </summary>
    private ItemDrop.ItemData Packed()
    {
        Load(pathOfValheiman: true);
        World.Spawn(World.Workbench);
        var ship = World.Spawn(World.Ship);
        var zdo = ship.GetComponent<ZNetView>().GetZDO();
        zdo.Set("PT_BuildSaved", true);
        zdo.Set("PT_BuildPaidFactor", 0.25f);
        Assert.True(ShipCrate.Pack(Player, ship.GetComponent<Piece>(), ship.GetComponent<Ship>()));
        return Player.GetInventory().GetAllItems().Single();
    }

    private ZNetView Place(ItemDrop.ItemData crate, bool owned)
    {
        var ship = World.Spawn(World.Ship);
        if (!owned) ship.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
        // Sets ShipCrate's private placing field to the crate, as happens during a real placement,
        // so that the postfix reads its data.
        var placing = Traverse.Create(typeof(ShipCrate)).Field("placing").SetValue(crate);
        ShipCrate.Created.Postfix(ship.GetComponent<Piece>());
        // Clears the field so later placements in the test do not reuse this crate.
        placing.SetValue(null);
        return ship.GetComponent<ZNetView>();
    }
}

/// <summary>
/// Reuses the companion plugin's id with an empty class, so the plugin finds the id but none of the
/// members it looks for.
/// </summary>
[BepInPlugin("treextr.pathofvalheiman", "Impostor", "1.0.0")]
public class ImpostorPlugin : BaseUnityPlugin
{
}
