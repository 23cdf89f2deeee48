using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Entities;
using Mafi.Core.Population;

namespace CheatPP
{
    /// <summary>
    /// Makes vehicle depots and shipyards keep asking the worker manager for workers
    /// on every sim update while they have none.
    /// </summary>
    public static class DepotWorkersRequestPatch
    {
        /// <summary>
        /// Patches the base depot type found by name, so depots and shipyards that inherit
        /// SimUpdate both pick up the prefix. A missing type or method leaves the game unpatched.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            try
            {
                Type baseType = AccessTools.TypeByName(
                    "Mafi.Core.Buildings.VehicleDepots.VehicleDepotBase");
                if (baseType == null) return;

                MethodInfo simUpdate = baseType.GetMethod(
                    "SimUpdate",
                    BindingFlags.Public | BindingFlags.Instance);
                if (simUpdate == null) return;

                harmony.Patch(simUpdate, prefix: new HarmonyMethod(
                    typeof(DepotWorkersRequestPatch), nameof(SimUpdate_Prefix)));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Asks the worker manager for workers for every enabled depot that has none.
        /// Depots already staffed are skipped.
        /// </summary>
        public static void SimUpdate_Prefix(object __instance)
        {
            try
            {
                // Disabled entities never ask for workers, so paused depots don't pull people
                // away.
                if (!(__instance is Entity entity) || entity.IsNotEnabled) return;
                if (!(__instance is IEntityWithWorkers depot) || depot.HasWorkersCached)
                {
                    return;
                }
                // Called before the original SimUpdate, so the depot can already hold workers
                // during the same update.
                entity.Context.WorkersManager.CanWork(depot, true);
            }
            catch (Exception) { }
        }
    }
}
