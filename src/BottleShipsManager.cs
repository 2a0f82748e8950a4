/*
 * What the patches in BottleShipsRules.cs decide, on the settings that BottleShipsPlugin binds.
 */
using System;
using UnityEngine;

namespace BottleShips
{
    internal static class BottleShipsManager
    {
        // Called from both Awakes: the second to wake applies the defaults.
        internal static void ApplyDefaultsOrRetry()
        {
            if (ZNetScene.instance == null || ObjectDB.instance == null) return;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var turret = prefab.GetComponent<Turret>();
                // Written on the prefabs, so copies spawned later carry the setting in their
                // m_maxAmmo.
                if (turret != null) turret.m_maxAmmo = BottleShipsPlugin.BallistaAmmoCapacity.Value;
            }
        }

        internal static void ApplyShipRemovalSetting(Ship ship)
        {
            var piece = ship.GetComponent<Piece>();
            if (piece != null) piece.m_canBeRemoved = BottleShipsPlugin.AllowShipRemoval.Value;
        }

        /// <summary>
        /// Strict comparison: with a capacity of 100, a turret at 99 may take one more bolt and one
        /// at 100 none.
        /// </summary>
        internal static bool CanReceiveConfiguredBallistaAmmo(Turret turret) => turret.GetAmmo() < BottleShipsPlugin.BallistaAmmoCapacity.Value;

        internal static bool TryDropStackedBallistaAmmo(Turret turret)
        {
            var view = turret.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            var ammo = turret.GetAmmo();
            // No ammo or an unknown ammo type gives null and false, and the ZDO's count stays
            // untouched.
            var item = ammo > 0 ? ObjectDB.instance?.GetItemPrefab(turret.GetAmmoType())?.GetComponent<ItemDrop>() : null;
            if (item == null) return false;
            // The floor of 1 keeps the loop advancing if a stack size is 0 or negative.
            var stackSize = Math.Max(1, item.m_itemData.m_shared.m_maxStackSize);
            for (var left = ammo; left > 0; left -= stackSize)
                ItemDrop.DropItem(item.m_itemData, Math.Min(left, stackSize), turret.transform.position, Quaternion.identity);
            // Zeroed after dropping, so a later drop for the same turret, such as
            // Turret.OnDestroyed, finds nothing left.
            view.GetZDO().Set("ammo", 0);
            return true;
        }
    }
}
