/*
 * Stand-in for the PathOfValheiman plug-in: the members BottleShips' compatibility reads, each doing
 * its plain work.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

[BepInPlugin("treextr.pathofvalheiman", "PathOfValheiman", "1.0.0")]
public class PathOfValheimanPlugin : BaseUnityPlugin
{
    private Harmony _harmony;

    private void Awake()
    {
        _harmony = new Harmony("treextr.pathofvalheiman");
        _harmony.PatchAll(typeof(PathOfValheimanPlugin).Assembly);
    }

    private void OnDestroy() => _harmony.UnpatchAll("treextr.pathofvalheiman");
}

namespace Valheiman.Api
{
    public static class Pov
    {
        private static readonly HashSet<string> Features = new HashSet<string> { "stats" };

        public static bool Has(string feature) => Features.Contains(feature);
    }

    public static class Stats
    {
        /// <summary>The local player's stats, such as "ShipRepairAnywhere".</summary>
        public static readonly HashSet<string> LocalPlayer = new HashSet<string>();

        public static bool Has(string stat) => Player.m_localPlayer != null && LocalPlayer.Contains(stat);
    }
}

namespace PassiveTree
{
    public static class Conveniences
    {
        [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
        public static class Player_Repair_Mass
        {
            /// <summary>Repairs every other damaged piece that the player may remove.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Player __instance, ItemDrop.ItemData toolItem, Piece repairPiece)
            {
                foreach (var wearNTear in WearNTear.GetAllInstances().ToArray())
                {
                    var piece = wearNTear.GetComponent<Piece>();
                    if (piece != null && piece != __instance.GetHoveringPiece() && wearNTear.GetHealthPercentage() < 1f && __instance.CheckCanRemovePiece(piece)) wearNTear.Repair();
                }
            }
        }
    }

    public static class ShipCrate
    {
        private static readonly ItemDrop.ItemData Crate = new ItemDrop.ItemData { m_shared = { m_name = "$item_shipcrate" } };
        // The crate being placed, set while the game rebuilds its ship.
        private static ItemDrop.ItemData placing;

        // The cargo drops where the ship lay.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Pack(Player player, Piece piece, Ship ship)
        {
            var zdo = ship.GetComponent<ZNetView>().GetZDO();
            if (zdo == null || !player.CheckCanRemovePiece(piece)) return false;
            var crate = Crate.Clone();
            crate.m_customData["pt.pack.ship"] = Utils.GetPrefabName(ship.gameObject);
            var cargo = ship.GetComponent<Container>().GetInventory();
            for (var index = 0; index < cargo.GetAllItems().Count; index++)
                ItemDrop.DropItem(cargo.GetAllItems()[index], cargo.GetAllItems()[index].m_stack, ship.transform.position, Quaternion.identity);
            cargo.RemoveAll();
            player.GetInventory().AddItem(crate);
            Object.Destroy(ship.gameObject);
            return true;
        }

        public static class Created
        {
            /// <summary>The crate is used up by the ship rebuilt from it.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Piece piece)
            {
                if (placing != null && piece.GetComponent<Ship>() != null) Player.m_localPlayer.GetInventory().RemoveItem(placing);
            }
        }
    }
}
