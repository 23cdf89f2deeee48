/*
 * Drops the game's error log entries about esc handlers being cleared out of order by patching
 * Log.Error(string) with a prefix. A Harmony prefix that returns false skips the original call, so
 * only messages containing that text are suppressed; null messages and all others are still
 * logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;

namespace CheatPP
{
    internal static class EscapeHandlerGuard
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo errorMethod = typeof(Log).GetMethod(
                    "Error", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                if (errorMethod != null)
                {
                    harmony.Patch(errorMethod, prefix: new HarmonyMethod(typeof(EscapeHandlerGuard), nameof(ErrorPrefix)));
                }
            }
            catch (Exception) { }
        }

        private static bool ErrorPrefix(string message)
        {
            return message == null || message.IndexOf(
                "Clearing esc handlers out of order", StringComparison.Ordinal) < 0;
        }
    }
}
