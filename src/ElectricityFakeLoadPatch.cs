/*
 * Simulates an extra power source and an extra power consumer inside the electricity manager by
 * patching updateStart with a prefix and a postfix. TryApply resolves private fields, public
 * properties and members of the nested generator buffer type by name and caches them in static
 * fields; when a required one is missing it returns before patching. The prefix offers the part of
 * the fake supply above the fake consumption as free electricity. The postfix adds the fake
 * consumption to the demand, consumed and wasted figures and drains stored buffers for any
 * shortfall. Both hooks read their settings from CheatPPManager on every call.
 */
using System;
using System.Collections;
using System.Reflection;

namespace CheatPP
{
    public static class ElectricityFakeLoadPatch
    {
        private static FieldInfo s_sortedGeneratorsField;
        private static FieldInfo s_freeElectricityField;
        private static PropertyInfo s_consumedThisTickProp;
        private static PropertyInfo s_wastedThisTickProp;
        private static PropertyInfo s_demandedThisTickProp;
        private static MethodInfo s_removeAsMuchAsMethod;
        private static MethodInfo s_quantityGetter;
        /// <summary>
        /// Records whether the prefix has written the free electricity field since it was last
        /// cleared, so switching both settings off writes zero once and not on every update.
        /// </summary>
        private static bool s_wroteFreePower;

        public static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                var managerType   = typeof(Mafi.Core.Factory.ElectricPower.ElectricityManager);
                s_sortedGeneratorsField  = HarmonyLib.AccessTools.Field(managerType, "m_sortedGenerators");
                s_freeElectricityField   = HarmonyLib.AccessTools.Field(managerType, "m_freeElectricityPerTick");
                s_consumedThisTickProp   = managerType.GetProperty("ConsumedThisTick",  BindingFlags.Public | BindingFlags.Instance);
                s_wastedThisTickProp     = managerType.GetProperty("WastedElectricityThisTick", BindingFlags.Public | BindingFlags.Instance);
                s_demandedThisTickProp   = managerType.GetProperty("DemandedThisTick",   BindingFlags.Public | BindingFlags.Instance);

                // The three properties are optional because the postfix skips any whose setter is
                // missing, but both hooks need these two fields.
                if (s_sortedGeneratorsField == null || s_freeElectricityField == null) return;

                var bufferType   = managerType.GetNestedType(
                    "ElectricityGeneratorBuffer",
                    BindingFlags.NonPublic | BindingFlags.Public);
                if (bufferType == null) return;

                s_removeAsMuchAsMethod = bufferType.GetMethod("RemoveAsMuchAs",
                    BindingFlags.Instance | BindingFlags.Public);
                s_quantityGetter = bufferType.GetProperty("Quantity",
                    BindingFlags.Instance | BindingFlags.Public)?.GetGetMethod();

                if (s_removeAsMuchAsMethod == null || s_quantityGetter == null) return;

                var updateStart = HarmonyLib.AccessTools.Method(managerType, "updateStart");
                if (updateStart == null) return;

                var prefix  = new HarmonyLib.HarmonyMethod(typeof(ElectricityFakeLoadPatch).GetMethod(
                    "UpdateStartPrefix",  BindingFlags.NonPublic | BindingFlags.Static));
                var postfix = new HarmonyLib.HarmonyMethod(typeof(ElectricityFakeLoadPatch).GetMethod(
                    "UpdateStartPostfix", BindingFlags.NonPublic | BindingFlags.Static));

                harmony.Patch(updateStart, prefix: prefix, postfix: postfix);
            }
            catch (Exception) { }
        }

        private static void UpdateStartPrefix(Mafi.Core.Factory.ElectricPower.ElectricityManager __instance)
        {
            if (__instance == null) return;
            try
            {
                int fakeMw  = CheatPPManager.FakePowerMwStatic;
                int consMw  = CheatPPManager.FakePowerConsumptionMwStatic;
                if (fakeMw <= 0 && consMw <= 0)
                {
                    // The free power written last stays in the game, so it is cleared once.
                    if (s_wroteFreePower) s_freeElectricityField.SetValue(__instance, Mafi.Electricity.Zero);
                    s_wroteFreePower = false;
                    return;
                }

                // Only the surplus is offered as free power; consumption up to the fake supply is
                // booked in the postfix instead. Example: fakeMw 100 and consMw 30 give 70 MW
                // free; fakeMw 20 and consMw 50 give 0 MW.
                int freeMw = Math.Max(0, fakeMw - consMw);
                s_freeElectricityField.SetValue(__instance, Mafi.Electricity.FromMw(freeMw));
                s_wroteFreePower = true;
            }
            catch (Exception) { }
        }

        private static void UpdateStartPostfix(Mafi.Core.Factory.ElectricPower.ElectricityManager __instance)
        {
            int consMw = CheatPPManager.FakePowerConsumptionMwStatic;
            if (consMw <= 0 || __instance == null) return;

            try
            {
                // Add to DemandedThisTick.
                var demandSetter = s_demandedThisTickProp?.GetSetMethod(true);
                if (demandSetter != null)
                {
                    var oldDemanded = (Mafi.Electricity)s_demandedThisTickProp.GetValue(__instance);
                    demandSetter.Invoke(__instance,
                        new object[] { oldDemanded + Mafi.Electricity.FromMw(consMw) });
                }

                // Drain stored electricity from buffers in priority order.
                var fakeMw     = CheatPPManager.FakePowerMwStatic;
                // The part of the fake consumption that the fake source does not cover is taken
                // from stored electricity; with consMw 50 and fakeMw 20 the loop tries to remove
                // 30 MW.
                var deficitMw  = Math.Max(0, consMw - fakeMw);

                var drained    = Mafi.Electricity.Zero;
                if (deficitMw > 0)
                {
                    var remaining = Mafi.Electricity.FromMw(deficitMw);
                    var buffers   = s_sortedGeneratorsField.GetValue(__instance) as IEnumerable;
                    if (buffers != null)
                    {
                        // Buffers are visited in the order m_sortedGenerators holds them. Each one
                        // is passed the amount still needed, the amount it returns is subtracted,
                        // and the loop stops once nothing remains.
                        foreach (var buf in buffers)
                        {
                            if (!remaining.IsPositive) break;
                            if (buf == null) continue;
                            if (!(s_quantityGetter.Invoke(buf, null) is Mafi.Electricity available)) continue;
                            if (!available.IsPositive) continue;

                            if (s_removeAsMuchAsMethod.Invoke(buf, new object[] { remaining }) is Mafi.Electricity removed
                                && removed.IsPositive)
                            {
                                drained  = drained + removed;
                                remaining = remaining - removed;
                            }
                        }
                    }
                }

                // Total electricity supplied this tick = MW from fake source + drained.
                var totalSupply = Mafi.Electricity.FromMw(Math.Min(consMw, fakeMw)) + drained;
                // When nothing was supplied, for example with no fake source and empty buffers,
                // the consumed and wasted figures are left unchanged.
                if (!totalSupply.IsPositive) return;

                // Update ConsumedThisTick.
                var consSetter = s_consumedThisTickProp?.GetSetMethod(true);
                // The consumed figure grows by the fake source's share plus the drained amount.
                // With consMw 50, fakeMw 20 and 30 MW drained, that adds 50 MW.
                if (consSetter != null)
                {
                    var old = (Mafi.Electricity)s_consumedThisTickProp.GetValue(__instance);
                    consSetter.Invoke(__instance, new object[] { old + totalSupply });
                }

                // Reduce WastedThisTick.
                var wastedSetter = s_wastedThisTickProp?.GetSetMethod(true);
                if (wastedSetter != null)
                {
                    var wasted = (Mafi.Electricity)s_wastedThisTickProp.GetValue(__instance);
                    var newWasted = wasted - totalSupply;
                    // Waste is clamped at zero because the added supply can be larger than the
                    // amount counted as wasted.
                    if (newWasted.IsNegative) newWasted = Mafi.Electricity.Zero;
                    wastedSetter.Invoke(__instance, new object[] { newWasted });
                }
            }
            catch (Exception) { }
        }
    }
}
