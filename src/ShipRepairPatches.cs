/*
 * Routes the game's player repair, piece-removal check, wear repair, health-change, destroy and
 * crosshair hooks into ShipRepairManager through Harmony patches, with priorities that make the
 * repair prefix run late and the repair postfix and finalizer run early. When a plugin with
 * PluginGuid is loaded, a compatibility class reads its repair-anywhere stat through a delegate
 * and counts nesting of its mass repair postfix per thread. It also patches that plugin's crate
 * packing and placement, so build-payment values on a ship's ZDO are copied into the crate item's
 * custom data and written back to the rebuilt ship. Each optional feature is installed in its own
 * try block; on failure its patches are removed and one warning per key is logged. Shutdown
 * unpatches in reverse order and resets all state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BottleShips
{
    // ---------------------------------------------------------------------------
    // Ship repair and build-cost persistence
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Player), "Repair")]
    static class BottleShipsPlayerRepairPatch
    {
        /// <summary>
        /// Runs after other prefixes; BeginRepair's return value decides whether the original
        /// Repair runs, and the RepairAttempt it fills reaches the postfix and finalizer through
        /// __state.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Player __instance, out ShipRepairManager.RepairAttempt __state) => ShipRepairManager.BeginRepair(__instance, out __state);

        [HarmonyPriority(Priority.First)]
        static void Postfix(ref ShipRepairManager.RepairAttempt __state) => ShipRepairManager.FinishRepair(ref __state);

        /// <summary>
        /// A finalizer runs even when Repair throws, and after the postfix on a normal return, so
        /// FinishRepair sees the same ref state in both cases; returning __exception passes any
        /// error on unchanged.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(Exception __exception, ref ShipRepairManager.RepairAttempt __state)
        {
            ShipRepairManager.FinishRepair(ref __state);
            return __exception;
        }
    }
    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    static class BottleShipsPlayerCheckCanRemovePiecePatch
    {
        /// <summary>
        /// When TryBypassStationCheck returns true it has already set __result, and returning false
        /// skips the original check.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Player __instance, Piece piece, ref bool __result) => !ShipRepairManager.TryBypassStationCheck(__instance, piece, ref __result);
        /// <summary>
        /// Runs after the original and other postfixes, so RestrictMassRepair can only adjust the
        /// final result.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Player __instance, Piece piece, ref bool __result) => ShipRepairManager.RestrictMassRepair(__instance, piece, ref __result);
    }

    [HarmonyPatch(typeof(WearNTear), "Repair")]
    static class BottleShipsWearNTearRepairPatch
    {
        [HarmonyPriority(Priority.First)]
        static void Postfix(WearNTear __instance, bool __result) => ShipRepairManager.RecordRepairResult(__instance, __result);
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_HealthChanged")]
    static class BottleShipsWearNTearHealthChangedShipRepairPatch
    {
        static void Postfix(WearNTear __instance, float health) => ShipRepairManager.RecordHealthChanged(__instance, health);
    }

    [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
    static class BottleShipsWearNTearOnDestroyShipRepairPatch
    {
        /// <summary>
        /// A prefix, so the manager drops this component before Unity destroys it.
        /// </summary>
        static void Prefix(WearNTear __instance) => ShipRepairManager.RemoveWearNTear(__instance);
    }

    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    static class BottleShipsHudUpdateCrosshairShipRepairPatch
    {
        /// <summary>
        /// Runs after other crosshair postfixes, so the widget sees the HUD state they left.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Hud __instance, Player player) => ShipRepairManager.UpdateRequirementWidget(__instance, player);
    }

    [HarmonyPatch(typeof(Hud), "OnDestroy")]
    static class BottleShipsHudOnDestroyShipRepairPatch
    {
        static void Postfix(Hud __instance) => ShipRepairManager.ClearHud(__instance);
    }


    static class PathOfValheimanCompat
    {
        /// <summary>
        /// Looked up in the Chainloader plugin table; the other features stay off unless a plugin
        /// with this key has a live instance.
        /// </summary>
        internal const string PluginGuid = "treextr.pathofvalheiman";
        /// <summary>
        /// Keys in the crate item's m_customData; CaptureCratePayment writes them and
        /// RestoreCratePayment reads them back.
        /// </summary>
        private const string SavedKey = "zenritor.BottleShips.pov.buildSaved";
        private const string PaidFactorKey = "zenritor.BottleShips.pov.buildPaidFactor";

        /// <summary>
        /// Reads the ship's private m_nview field without per-call reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, ZNetView> ShipView = AccessTools.FieldRefAccess<Ship, ZNetView>("m_nview");
        /// <summary>
        /// Keys that have already logged, so each failure kind warns once until Shutdown.
        /// </summary>
        private static readonly HashSet<string> Warnings = new HashSet<string>();
        /// <summary>
        /// Every patch in install order, so Shutdown and RemovePatches can unpatch exactly what
        /// this class added.
        /// </summary>
        private static readonly List<(MethodInfo Original, MethodInfo Patch)> InstalledPatches = new();

        private static Func<bool> _hasFreeShipRepair;
        private static Func<ItemDrop.ItemData> _placingCrate;
        private static Harmony _harmony;
        /// <summary>
        /// Per-thread nesting depth of the mass repair postfix; greater than zero means a mass
        /// repair is in progress on this thread.
        /// </summary>
        [ThreadStatic] private static int _massRepairDepth;

        internal static bool IsLoaded { get; private set; }
        internal static bool IsMassRepairActive => _massRepairDepth > 0;

        /// <summary>
        /// A second call returns at once while _harmony is set, so patches are never installed
        /// twice before Shutdown.
        /// </summary>
        internal static void Initialize(Harmony harmony)
        {
            if (_harmony != null) return;
            _harmony = harmony;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) || info.Instance == null) return;
            IsLoaded = true;
            var assembly = info.Instance.GetType().Assembly;

            try { _hasFreeShipRepair = CreateFreeRepairReader(assembly); }
            catch (Exception error) { WarnOnce("repair-api", "Free ship repair could not be detected; BottleShips repair behavior is unchanged.", error); }

            try
            {
                // Begin and End are installed as prefix and finalizer on the same postfix method,
                // bracketing it even when it throws.
                var massRepair = RequireMethod(assembly, "PassiveTree.Conveniences+Player_Repair_Mass", "Postfix", typeof(void), typeof(Player), typeof(ItemDrop.ItemData), typeof(Piece));
                Install(massRepair, nameof(BeginMassRepair), prefix: true);
                Install(massRepair, nameof(EndMassRepair), finalizer: true);
            }
            catch (Exception error)
            {
                // If the second Install fails, this removes the first so the depth counter is
                // never raised without a restore.
                RemovePatches(nameof(BeginMassRepair), nameof(EndMassRepair));
                WarnOnce("mass-repair", "The mass repair boundary could not be installed.", error);
            }

            try
            {
                var pack = RequireMethod(assembly, "PassiveTree.ShipCrate", "Pack", typeof(bool), typeof(Player), typeof(Piece), typeof(Ship));
                var created = RequireMethod(assembly, "PassiveTree.ShipCrate+Created", "Postfix", typeof(void), typeof(Piece));
                var placingField = assembly.GetType("PassiveTree.ShipCrate")?.GetField("placing", BindingFlags.Static | BindingFlags.NonPublic);
                if (placingField is null || placingField.FieldType != typeof(ItemDrop.ItemData)) throw new MissingFieldException("PassiveTree.ShipCrate.placing");
                var placing = AccessTools.StaticFieldRefAccess<ItemDrop.ItemData>(placingField);
                // The delegate reads the static field on each call, so it returns the crate being
                // placed at that moment.
                _placingCrate = () => placing();

                // The placement postfix is installed first; if the transpiler's pattern does not
                // match, the catch removes both, leaving neither half active.
                Install(created, nameof(RestoreCratePayment));
                Install(pack, nameof(PreserveCratePayment), transpiler: true);
            }
            catch (Exception error)
            {
                RemovePatches(nameof(PreserveCratePayment), nameof(RestoreCratePayment));
                _placingCrate = null;
                WarnOnce("ship-crate", "Ship crate payment preservation could not be installed; the original PathOfValheiman crate behavior is unchanged.", error);
            }
        }

        /// <summary>
        /// Unpatches newest first, then clears every field so Initialize can run again.
        /// </summary>
        internal static void Shutdown()
        {
            if (_harmony != null)
                for (var index = InstalledPatches.Count - 1; index >= 0; index--)
                    _harmony.Unpatch(InstalledPatches[index].Original, InstalledPatches[index].Patch);
            InstalledPatches.Clear();
            _harmony = null;
            _hasFreeShipRepair = null;
            _placingCrate = null;
            _massRepairDepth = 0;
            IsLoaded = false;
            Warnings.Clear();
        }

        internal static bool HasFreeShipRepair(Player player)
        {
            // Only the local player is checked, since the stat reader takes no player argument.
            if (!IsLoaded || player == null || player != Player.m_localPlayer || _hasFreeShipRepair is null) return false;
            try { return _hasFreeShipRepair(); }
            catch (Exception error) { _hasFreeShipRepair = null; WarnOnce("repair-api", "Free ship repair detection failed; BottleShips repair behavior is unchanged.", error); return false; }
        }

        internal static bool IsAnchored(Ship ship)
        {
            if (!IsLoaded || ship == null) return false;
            var view = ShipView(ship);
            // Missing view or ZDO counts as not anchored.
            return view != null && view.IsValid() && (view.GetZDO()?.GetBool("pt.anchor", false) ?? false);
        }

        private static Func<bool> CreateFreeRepairReader(Assembly assembly)
        {
            // Throws unless the plugin reports the "stats" feature, so _hasFreeShipRepair stays
            // null.
            if (!BindPublicHas(assembly, "Valheiman.Api.Pov")("stats")) throw new NotSupportedException("Path of Valheiman does not provide the stats feature.");
            var hasStat = BindPublicHas(assembly, "Valheiman.Api.Stats");
            return () => hasStat("ShipRepairAnywhere");
        }

        private static Func<string, bool> BindPublicHas(Assembly assembly, string typeName)
        {
            var type = assembly.GetType(typeName);
            // Requires a public, visible type with a static, declared, exact Has(string) returning
            // bool, before binding a direct delegate.
            var method = type?.GetMethod("Has", BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.ExactBinding, null, new[] { typeof(string) }, null);
            if (!(type?.IsVisible == true && method != null && method.ReturnType == typeof(bool) && !method.ContainsGenericParameters))
                throw new MissingMethodException(typeName, "Has(string)");
            return (Func<string, bool>)method.CreateDelegate(typeof(Func<string, bool>));
        }

        private static MethodInfo RequireMethod(Assembly assembly, string typeName, string name, Type result, params Type[] parameters)
        {
            var method = assembly.GetType(typeName)?.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null);
            // Rejects methods with a different return type, generic parameters or no IL body,
            // since Harmony must patch a concrete body.
            if (method == null || method.ReturnType != result || method.ContainsGenericParameters || method.GetMethodBody() == null)
                throw new MissingMethodException(typeName, name);
            return method;
        }

        /// <summary>
        /// Exactly one patch kind per call: prefix, finalizer, transpiler, or a postfix when no
        /// flag is set. Prefixes get first priority and all others last.
        /// </summary>
        private static void Install(MethodInfo original, string name, bool prefix = false, bool finalizer = false, bool transpiler = false)
        {
            var patch = AccessTools.DeclaredMethod(typeof(PathOfValheimanCompat), name);
            var harmonyMethod = new HarmonyMethod(patch) { priority = prefix ? Priority.First : Priority.Last };
            // Recorded before Patch runs, so a Patch that throws is still cleaned up by
            // RemovePatches.
            InstalledPatches.Add((original, patch));
            _harmony.Patch(original,
                prefix: prefix ? harmonyMethod : null,
                postfix: prefix || finalizer || transpiler ? null : harmonyMethod,
                transpiler: transpiler ? harmonyMethod : null,
                finalizer: finalizer ? harmonyMethod : null);
        }

        /// <summary>
        /// Matches by patch method name and walks backward so RemoveAt does not shift entries not
        /// yet visited.
        /// </summary>
        private static void RemovePatches(params string[] names)
        {
            for (var index = InstalledPatches.Count - 1; index >= 0; index--)
            {
                var entry = InstalledPatches[index];
                if (!names.Contains(entry.Patch.Name)) continue;
                _harmony.Unpatch(entry.Original, entry.Patch);
                InstalledPatches.RemoveAt(index);
            }
        }

        /// <summary>
        /// Example: depth 0 gives state 0 and depth 1; a nested call gives state 1 and depth 2; the
        /// finalizers restore 1, then 0, even after an exception.
        /// </summary>
        private static void BeginMassRepair(out int __state)
        {
            __state = _massRepairDepth;
            _massRepairDepth++;
        }

        private static void EndMassRepair(int __state) => _massRepairDepth = __state;

        /// <summary>
        /// Requires each of GetZDO, Clone, RemoveAll and AddItem(ItemData) to be called exactly
        /// once in that order, the Clone result to be stored at once, and no exception blocks. It
        /// then inserts a load of argument 1, the Piece, and a call to CaptureCratePayment between
        /// Clone and the store. The cloned item passes through unchanged as the stack value, with
        /// payment keys added.
        /// </summary>
        private static IEnumerable<CodeInstruction> PreserveCratePayment(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var clone = AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Clone));
            var getZdo = AccessTools.DeclaredMethod(typeof(ZNetView), nameof(ZNetView.GetZDO));
            var removeAll = AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.RemoveAll));
            var addItem = AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) });
            var cloneIndex = SingleCallIndex(code, clone);
            var getZdoIndex = SingleCallIndex(code, getZdo);
            var removeIndex = SingleCallIndex(code, removeAll);
            var addIndex = SingleCallIndex(code, addItem);
            if (cloneIndex < 0 || getZdoIndex < 0 || removeIndex < 0 || addIndex < 0 ||
                getZdoIndex >= cloneIndex || cloneIndex >= removeIndex || removeIndex >= addIndex ||
                cloneIndex + 1 >= code.Count || !code[cloneIndex + 1].IsStloc() || code.Any(instruction => instruction.blocks.Count > 0))
                throw new InvalidOperationException("PathOfValheiman ShipCrate.Pack payment preservation IL pattern did not match.");

            // Labels move from the store to the inserted load, so any branch to the store also
            // runs the capture call.
            var load = new CodeInstruction(OpCodes.Ldarg_1);
            load.labels.AddRange(code[cloneIndex + 1].labels);
            code[cloneIndex + 1].labels.Clear();
            code.InsertRange(cloneIndex + 1, new[]
            {
                load,
                new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(PathOfValheimanCompat), nameof(CaptureCratePayment))),
            });
            return code;
        }

        /// <summary>
        /// Returns -1 both when the method is not called and when it is called more than once.
        /// </summary>
        private static int SingleCallIndex(List<CodeInstruction> code, MethodInfo method)
        {
            var result = -1;
            for (var index = 0; index < code.Count; index++)
            {
                if (!code[index].Calls(method)) continue;
                if (result >= 0) return -1;
                result = index;
            }
            return result;
        }

        private static ItemDrop.ItemData CaptureCratePayment(ItemDrop.ItemData item, Piece piece)
        {
            var view = piece.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Throwing here escapes from Pack, so no crate is produced without payment data.
            if (zdo is null) throw new InvalidOperationException("The packed ship has no valid ZDO for payment preservation.");
            item.m_customData ??= new Dictionary<string, string>();
            item.m_customData[SavedKey] = zdo.GetBool("PT_BuildSaved", false) ? "1" : "0";
            // The "R" format in invariant culture lets float.TryParse in RestoreCratePayment get
            // the same value back; a missing value defaults to 1.
            item.m_customData[PaidFactorKey] = zdo.GetFloat("PT_BuildPaidFactor", 1f).ToString("R", CultureInfo.InvariantCulture);
            return item;
        }

        /// <summary>
        /// __0 is the newly created piece; data applies only when it is a Ship whose prefab name
        /// matches the crate's "pt.pack.ship" entry and both payment keys exist.
        /// </summary>
        private static void RestoreCratePayment(Piece __0)
        {
            try
            {
                var item = _placingCrate?.Invoke();
                if (__0 == null || item?.m_customData is null || __0.GetComponent<Ship>() == null ||
                    !item.m_customData.TryGetValue("pt.pack.ship", out var packedShip) || packedShip != Utils.GetPrefabName(__0.gameObject) ||
                    !item.m_customData.TryGetValue(SavedKey, out var savedText) || !item.m_customData.TryGetValue(PaidFactorKey, out var factorText)) return;
                // Only "0" or "1" and a finite float are accepted; anything else warns and leaves
                // the ship's ZDO unchanged.
                if ((savedText != "0" && savedText != "1") || !float.TryParse(factorText, NumberStyles.Float, CultureInfo.InvariantCulture, out var paidFactor) ||
                    float.IsNaN(paidFactor) || float.IsInfinity(paidFactor))
                {
                    WarnOnce("crate-data", "A ship crate has invalid payment metadata; its saved values were not applied.");
                    return;
                }
                var view = __0.GetComponent<ZNetView>();
                // Only the ZDO owner writes the values; other clients warn and skip.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    WarnOnce("crate-owner", "A restored ship was not locally owned; its payment metadata could not be restored.");
                    return;
                }
                var zdo = view.GetZDO();
                zdo.Set("PT_BuildSaved", savedText == "1");
                zdo.Set("PT_BuildPaidFactor", paidFactor);
            }
            catch (Exception error) { WarnOnce("crate-restore", "A restored ship's payment metadata could not be applied.", error); }
        }

        private static void WarnOnce(string key, string message, Exception error = null)
        {
            if (!Warnings.Add(key)) return;
            // The exception's type name and message are added only when one is given.
            BottleShipsPlugin.BottleShipsLogger.LogWarning($"PathOfValheiman compatibility: {message}{(error == null ? "" : $" {error.GetType().Name}: {error.Message}")}");
        }
    }
}
