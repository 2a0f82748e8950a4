/*
 * The start: binds the settings, patches the game and starts the PathOfValheiman compatibility.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BottleShips
{
    // The loader wakes PathOfValheiman first, so the compatibility finds its live instance.
    [BepInPlugin(PluginGuid, "BottleShips", "1.0.0")]
    [BepInDependency(PathOfValheimanCompat.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class BottleShipsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// One id serves Harmony's patching and OnDestroy's UnpatchAll, so only this plugin's
        /// patches are removed.
        /// </summary>
        internal const string PluginGuid = "zenritor.BottleShips";

        internal static ManualLogSource BottleShipsLogger;
        /// <summary>
        /// Static so patches and managers read them without the plugin instance; they stay null
        /// until Awake binds them.
        /// </summary>
        public static ConfigEntry<bool> AllowShipRemoval;
        public static ConfigEntry<int> BallistaAmmoCapacity;
        public static ConfigEntry<float> ShipRepairCostFactor;

        private Harmony _harmony;

        private void Awake()
        {
            BottleShipsLogger = Logger;
            AllowShipRemoval = Config.Bind("Ships", "AllowShipRemoval", true, "Whether a ship can be deconstructed with the hammer.");
            BallistaAmmoCapacity = Config.Bind("Ballista", "BallistaAmmoCapacity", 100, "How much ammo one ballista holds.");
            // Cost scales linearly with the missing health share: at 0.5, a ship at half health
            // costs a quarter of each requirement, rounded up.
            ShipRepairCostFactor = Config.Bind("Ships", "ShipRepairCostFactor", 0.5f, "The share of a ship's build requirements that a repair from broken to full costs.");
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(BottleShipsPlugin).Assembly);
            // Runs after PatchAll and receives the same Harmony instance.
            PathOfValheimanCompat.Initialize(_harmony);
        }

        private void OnDestroy()
        {
            PathOfValheimanCompat.Shutdown();
            _harmony.UnpatchAll(PluginGuid);
        }
    }
}
