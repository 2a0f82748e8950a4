/*
 * Harmony patches route game events into BottleShipsManager: the scene and item-database Awake
 * postfixes call the same defaults method, each ship's Awake hands that ship over, and two turret
 * prefixes decide whether the game's own ammo-add and destruction code runs.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BottleShips
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class BottleShipsZNetSceneAwakePatch
    {
        /// <summary>
        /// Last priority, yet ordered before patches from the listed Harmony ID on this same
        /// method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyBefore("zenritor.DataForge")]
        private static void Postfix()
        {
            BottleShipsManager.ApplyDefaultsOrRetry();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class BottleShipsObjectDbAwakePatch
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyBefore("zenritor.DataForge")]
        private static void Postfix()
        {
            BottleShipsManager.ApplyDefaultsOrRetry();
        }
    }

    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class BottleShipsShipAwakeRemovalSettingPatch
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("prirazo.pathofvalheiman")]
        private static void Postfix(Ship __instance)
        {
            BottleShipsManager.ApplyShipRemovalSetting(__instance);
        }
    }

    [HarmonyPatch(typeof(Turret), "RPC_AddAmmo")]
    internal static class BottleShipsTurretRpcAddAmmoCapacityPatch
    {
        private static bool Prefix(Turret __instance)
        {
            // A false return makes Harmony skip the original RPC, so the incoming ammo is not
            // added.
            return BottleShipsManager.CanReceiveConfiguredBallistaAmmo(__instance);
        }
    }

    [HarmonyPatch(typeof(Turret), "OnDestroyed")]
    internal static class BottleShipsTurretOnDestroyedAmmoPatch
    {
        private static bool Prefix(Turret __instance)
        {
            // Negated: when the manager drops the stacked ammo itself, returning false skips the
            // game's own OnDestroyed.
            return !BottleShipsManager.TryDropStackedBallistaAmmo(__instance);
        }
    }
}
