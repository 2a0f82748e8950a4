/*
 * Tests how ships are repaired for a material cost away from a workbench. HoverDamagedShip loads
 * the world, damages a ship to half health, hovers it and stocks the inventory. Each test then
 * calls Player.Repair and checks the ship's health, the remaining materials, the cost widget or
 * the log. Non-ship pieces are checked to repair as the game does.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ShipRepairManagerTests : HostTest
{
    private WearNTear _ship;

    /// <summary>
    /// The amounts are chosen against the cost: half damage costs 8 fine wood and 20 bronze nails.
    /// </summary>
    private void HoverDamagedShip(int fineWood, int nails)
    {
        Load();
        _ship = Damaged(World.Ship);
        Player.m_hoveringPiece = _ship.GetComponent<Piece>();
        Player.GetInventory().AddItem(World.Stack(World.FineWood, fineWood));
        Player.GetInventory().AddItem(World.Stack(World.Nails, nails));
    }

    [Fact]
    public void DamagedShipAwayFromAWorkbenchIsRepairedForItsCost()
    {
        HoverDamagedShip(20, 40);
        Player.Repair(null, null);
        Assert.Equal(1f, _ship.GetHealthPercentage());
        // 20 fine wood minus the cost of 8 leaves 12, and 40 nails minus 20 leaves 20.
        Assert.Equal(12, Player.GetInventory().CountItems("$item_finewood"));
        Assert.Equal(20, Player.GetInventory().CountItems("$item_bronzenails"));
    }

    [Fact]
    public void WidgetListsTheCostWhileHoveringAndHidesAfterTheRepair()
    {
        HoverDamagedShip(20, 40);
        Hud.UpdateCrosshair(Player, 0f);
        // Each cost line shows the amount needed and the amount held.
        Assert.Contains("$item_finewood 8 (have 20)", GameObject.Find(World.RepairCostWidget).GetComponent<Text>().text);
        Player.Repair(null, null);
        Hud.UpdateCrosshair(Player, 0f);
        Assert.Null(GameObject.Find(World.RepairCostWidget));
    }

    [Fact]
    public void ShortOfMaterialsNothingIsRepairedOrTaken()
    {
        // 5 nails is short of the 20 needed, so the whole repair is refused and the shortfall is
        // logged.
        HoverDamagedShip(20, 5);
        Player.Repair(null, null);
        Assert.Equal(0.5f, _ship.GetHealthPercentage());
        Assert.Contains("$item_bronzenails 20 (have 5)", Log.ToString());
        Assert.Equal(20, Player.GetInventory().CountItems("$item_finewood"));
    }

    [Fact]
    public void RepairThatThrowsTakesNothingAndDeconstructionStillNeedsTheStation()
    {
        HoverDamagedShip(20, 40);
        // Without a crafting station, the ship cannot be removed. The same check is repeated after
        // the failed repair.
        Assert.False(Player.CheckCanRemovePiece(_ship.GetComponent<Piece>()));
        // A prefix that throws makes the game's repair fail. The fine wood count must stay at 20,
        // which shows materials are not taken before the repair succeeds.
        TestPatches.Patch(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Repair)), prefix: new HarmonyMethod(typeof(ShipRepairManagerTests), nameof(Throw)));
        Assert.Throws<InvalidOperationException>(() => Player.Repair(null, null));
        Assert.Equal(20, Player.GetInventory().CountItems("$item_finewood"));
        Assert.False(Player.CheckCanRemovePiece(_ship.GetComponent<Piece>()));
    }

    [Fact]
    public void NonShipPieceRepairsAsTheGameDoes()
    {
        // No workbench is spawned, yet the wall is still fully repaired.
        Load();
        var wall = Damaged(World.Wall);
        Player.m_hoveringPiece = wall.GetComponent<Piece>();
        Player.Repair(null, null);
        Assert.Equal(1f, wall.GetHealthPercentage());
    }

    /// <summary>
    /// Used as a Harmony prefix. Its exception goes out through Player.Repair to the test.
    /// </summary>
    private static void Throw() => throw new InvalidOperationException();
}
