/*
 * Adds a configured extra computing demand to the computing manager on every update by patching
 * its updateStart method with a postfix. TryApply looks up the DemandedThisTick property and
 * updateStart once and caches the property for the postfix; if either lookup fails, nothing is
 * patched. The postfix reads the amount from CheatPPManager on each call, so a changed setting
 * applies from the next update.
 */
using System;
using System.Reflection;

namespace CheatPP
{
    public static class ComputingFakeLoadPatch
    {
        private static PropertyInfo s_demandedThisTickProp;

        public static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                var managerType = typeof(Mafi.Core.Factory.ComputingPower.ComputingManager);
                s_demandedThisTickProp = managerType.GetProperty("DemandedThisTick", BindingFlags.Instance | BindingFlags.Public);
                if (s_demandedThisTickProp == null) return;

                var updateStart = HarmonyLib.AccessTools.Method(managerType, "updateStart");
                if (updateStart == null) return;

                var postfix = new HarmonyLib.HarmonyMethod(typeof(ComputingFakeLoadPatch).GetMethod(
                    "UpdateStartPostfix",
                    BindingFlags.NonPublic | BindingFlags.Static));

                harmony.Patch(updateStart, postfix: postfix);
            }
            catch (Exception) { }
        }

        private static void UpdateStartPostfix(Mafi.Core.Factory.ComputingPower.ComputingManager __instance)
        {
            int fakeTflops = CheatPPManager.FakeComputingConsumptionTflopsStatic;
            // Zero or a negative amount switches the extra demand off and leaves the game's own
            // demand untouched.
            if (fakeTflops <= 0 || __instance == null) return;

            try
            {
                // GetSetMethod(true) also returns a non-public setter, so the demand can be
                // written even when only its getter is public.
                var setter = s_demandedThisTickProp?.GetSetMethod(true);
                if (setter == null) return;
                var current = (Mafi.Computing)s_demandedThisTickProp.GetValue(__instance);
                setter.Invoke(__instance, new object[] { current + Mafi.Computing.FromTFlops(fakeTflops) });
            }
            catch (Exception) { }
        }
    }
}
