/*
 * Paid ship repair away from a crafting station: the cost, a share of the build requirements by the
 * missing health, is checked before the repair, taken after it, and listed on the HUD.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BottleShips
{
    internal static class ShipRepairManager
    {
        /// <summary>
        /// World.RepairCostWidget repeats this name for lookups with GameObject.Find.
        /// </summary>
        private const string WidgetName = "BottleShipsShipRepairCost";

        // Newest health per ship piece from the health-change RPC.
        private static readonly Dictionary<WearNTear, float> Health = new Dictionary<WearNTear, float>();
        private static readonly Dictionary<Hud, Text> Widgets = new Dictionary<Hud, Text>();
        /// <summary>
        /// Set by BeginRepair and cleared by FinishRepair; TryBypassStationCheck and
        /// RecordRepairResult act only while it is set, so the calls must run in that order around
        /// one repair.
        /// </summary>
        private static RepairAttempt _repairInProgress;

        /// <summary>
        /// Cost is fixed when the repair begins, since once health is restored the missing share,
        /// and so a recomputed cost, is zero.
        /// </summary>
        internal sealed class RepairAttempt
        {
            internal Player Player;
            internal Piece Piece;
            internal WearNTear WearNTear;
            internal List<(string Item, int Amount)> Cost;
            internal bool Done;
        }

        /// <summary>
        /// Returns whether the repair may go ahead: true with a null attempt for anything that is
        /// not a ship with a WearNTear, false with a message when any material falls short.
        /// </summary>
        internal static bool BeginRepair(Player player, out RepairAttempt attempt)
        {
            attempt = null;
            var piece = player.GetHoveringPiece();
            var wearNTear = ShipWearNTear(piece);
            if (wearNTear == null) return true;
            var cost = RepairCost(player, piece, wearNTear);
            var inventory = player.GetInventory();
            // All materials are checked before any is taken, so a short repair takes nothing, e.g.
            // with 0 of 8 fine wood.
            var missing = cost.Where(entry => inventory.CountItems(entry.Item) < entry.Amount).ToList();
            if (missing.Count > 0)
            {
                player.Message(MessageHud.MessageType.Center, $"Missing for the ship repair: {Describe(missing, inventory, ", ")}");
                return false;
            }
            attempt = _repairInProgress = new RepairAttempt { Player = player, Piece = piece, WearNTear = wearNTear, Cost = cost };
            return true;
        }

        internal static bool TryBypassStationCheck(Player player, Piece piece, ref bool result)
        {
            // Forces the check to pass only for the piece of the attempt in progress; returning
            // false leaves the game's own station check in force for any other piece.
            if (_repairInProgress == null || piece != _repairInProgress.Piece) return false;
            result = true;
            return true;
        }

        internal static void RestrictMassRepair(Player player, Piece piece, ref bool result)
        {
            if (!PathOfValheimanCompat.IsMassRepairActive || ShipWearNTear(piece) == null) return;
            // Under mass repair a ship is allowed only when the player's repair is free and the
            // ship is anchored; otherwise the result is left as it was.
            if (!PathOfValheimanCompat.HasFreeShipRepair(player) || !PathOfValheimanCompat.IsAnchored(piece.GetComponent<Ship>())) result = false;
        }

        internal static void RecordRepairResult(WearNTear wearNTear, bool repaired)
        {
            // Only a successful repair of the attempt's own ship marks it done, not other pieces
            // repaired meanwhile.
            if (repaired && _repairInProgress != null && _repairInProgress.WearNTear == wearNTear) _repairInProgress.Done = true;
        }

        internal static void FinishRepair(ref RepairAttempt attempt)
        {
            // Materials are taken only for a finished repair; both references are cleared in every
            // case, so a refused or failed attempt leaves no bypass active.
            if (attempt != null && attempt.Done)
                foreach (var (item, amount) in attempt.Cost) attempt.Player.GetInventory().RemoveItem(item, amount);
            attempt = null;
            _repairInProgress = null;
        }

        internal static void RecordHealthChanged(WearNTear wearNTear, float health)
        {
            if (ShipWearNTear(wearNTear.GetComponent<Piece>()) != null) Health[wearNTear] = health;
        }

        internal static void RemoveWearNTear(WearNTear wearNTear) => Health.Remove(wearNTear);

        internal static void UpdateRequirementWidget(Hud hud, Player player)
        {
            var piece = player != null ? player.GetHoveringPiece() : null;
            var wearNTear = ShipWearNTear(piece);
            var cost = wearNTear != null ? RepairCost(player, piece, wearNTear) : new List<(string Item, int Amount)>();
            if (!Widgets.TryGetValue(hud, out var widget))
            {
                if (cost.Count == 0) return;
                var widgetObject = new GameObject(WidgetName);
                widgetObject.transform.parent = hud.transform;
                Widgets[hud] = widget = widgetObject.AddComponent<Text>();
            }
            // Hidden rather than removed, and GameObject.Find skips inactive objects, so a lookup
            // finds nothing while no cost is due.
            widget.gameObject.SetActive(cost.Count > 0);
            widget.text = Describe(cost, player?.GetInventory(), "\n");
        }

        internal static void ClearHud(Hud hud) => Widgets.Remove(hud);

        private static WearNTear ShipWearNTear(Piece piece) =>
            piece != null && piece.GetComponent<Ship>() != null ? piece.GetComponent<WearNTear>() : null;

        /// <summary>
        /// Example: 30 wood, half the health missing and a factor of 0.5 cost ceil(7.5) = 8 wood.
        /// </summary>
        private static List<(string Item, int Amount)> RepairCost(Player player, Piece piece, WearNTear wearNTear)
        {
            if (PathOfValheimanCompat.HasFreeShipRepair(player)) return new List<(string Item, int Amount)>();
            // Recorded health is preferred over the ZDO reading; m_health is the maximum, so 50 of
            // 100 gives a share of 0.5.
            var missingShare = Health.TryGetValue(wearNTear, out var health) ? 1f - health / wearNTear.m_health : 1f - wearNTear.GetHealthPercentage();
            // A full-health ship has a share of 0, so every amount rounds to 0 and is filtered
            // out, leaving an empty list as with a free repair.
            return piece.m_resources
                .Select(requirement => (requirement.m_resItem.m_itemData.m_shared.m_name, (int)System.Math.Ceiling(requirement.m_amount * missingShare * BottleShipsPlugin.ShipRepairCostFactor.Value)))
                .Where(entry => entry.Item2 > 0)
                .ToList();
        }

        /// <summary>
        /// Each entry reads as name, amount and the amount held, with 0 held when there is no
        /// inventory.
        /// </summary>
        private static string Describe(IEnumerable<(string Item, int Amount)> cost, Inventory inventory, string separator) =>
            string.Join(separator, cost.Select(entry => $"{entry.Item} {entry.Amount} (have {inventory?.CountItems(entry.Item) ?? 0})"));
    }
}
