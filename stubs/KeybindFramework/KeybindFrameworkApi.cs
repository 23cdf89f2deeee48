// Stand-in for the optional key-binding mod (KeybindFramework), used to run the mod outside the
// game: mods register their actions; the user can rebind them; reads give the current combos.
using System;
using System.Collections.Generic;

namespace KeybindFramework
{
    public static class KeybindFrameworkApi
    {
        private const string SEP = "~|~";
        private static readonly Dictionary<string, string[]> s_combos = new Dictionary<string, string[]>();

        /// <summary>What each mod registered: mod id to its display name and raw entries.</summary>
        public static readonly Dictionary<string, (string Display, string[] Entries)> Registered =
            new Dictionary<string, (string, string[])>();

        /// <summary>Entries are name~|~label~|~type~|~binding~|~gamepadBinding~|~category~|~gamepadCategory~|~description.</summary>
        public static void RegisterRaw(string modId, string displayName, string[] entries)
        {
            Registered[modId] = (displayName, entries);
            foreach (string entry in entries)
            {
                string[] f = entry.Split(new[] { SEP }, StringSplitOptions.None);
                if (f.Length != 8) continue;
                string key = modId + "/" + f[0];
                if (!s_combos.ContainsKey(key)) s_combos[key] = new[] { f[3] == "None" ? "" : f[3], "" };
            }
        }

        public static string GetCombo(string modId, string action) => Get(modId, action, 0);

        public static string GetComboSecondary(string modId, string action) => Get(modId, action, 1);

        /// <summary>The user's rebinding, as the binding menu does it when a combo was captured at that frame.</summary>
        public static void Rebind(string modId, string action, string combo, bool secondary, int captureFrame)
        {
            if (!s_combos.TryGetValue(modId + "/" + action, out var combos)) return;
            combos[secondary ? 1 : 0] = combo;
            AppDomain.CurrentDomain.SetData("CyleRio_KeybindCapturingFrame", captureFrame);
        }

        private static string Get(string modId, string action, int slot) =>
            s_combos.TryGetValue(modId + "/" + action, out var combos) ? combos[slot] : "";
    }
}
