using System;
using System.Collections.Generic;
using UnityEngine;

namespace CheatPP
{
    /// <summary>
    /// Reads Cheat++'s own rebindable keys from the optional Keybind Framework mod.
    /// CheatPP keeps working without Keybind Framework installed: every read falls back
    /// to the defaults passed at the call site. GetCombo can legitimately return empty
    /// (e.g. unassigned or conflicted), which also falls back to the default.
    /// </summary>
    internal static class KeybindReader
    {
        private const string MOD_ID = "cheat-plus-plus";
        private const string DISPLAY = "Cheat++";
        private const string SEP = "~|~"; // RegisterRaw format: name~|~label~|~type~|~binding~|~gamepadBinding~|~category~|~gamepadCategory~|~description

        /// <summary>
        /// Each row holds name, label, type, key binding, gamepad binding and description. Refresh
        /// reads the rows by index 0 to 5, so the column order must not change.
        /// </summary>
        private static readonly string[][] Descriptors = new string[][]
        {
            new[] { "Cheat_GodModeModifier", "Magic Wand (fill / empty storage)", "Modifier", "LeftControl", "Left-click", "Hold this modifier and click a storage to instantly fill or empty it." },
            new[] { "Cheat_FillTool", "Toggle Fill Tool", "Discrete", "None", "", "Open or close the fill tool. Pick a product in the menu first." },
            new[] { "Cheat_PipeSlope", "Build pipes along slopes", "Discrete", "LeftAlt + S", "", "Turn building pipes along slopes on or off." },
            new[] { "Cheat_DeleteUndergroundPipes", "Bulldoze includes underground pipes", "Discrete", "LeftAlt + B", "", "Turn bulldozing of underground pipes on or off." },
            new[] { "Cheat_PipesUnderground", "Allow pipes underground", "Discrete", "LeftAlt + U", "", "Turn allowing pipes to go underground on or off." },
            new[] { "Cheat_ShowPipeDepthLabels", "Show underground pipe depth labels", "Discrete", "LeftAlt + L", "", "Turn the underground pipe depth labels on or off." },
        };

        private static System.Reflection.MethodInfo s_getCombo;          // GetCombo(string mod, string action)
        private static System.Reflection.MethodInfo s_getComboSecondary; // GetComboSecondary(string mod, string action)

        /// <summary>
        /// Set before any work begins, so Refresh runs at most once even if setup fails partway.
        /// </summary>
        private static bool s_initialized;

        private static bool s_isOverlordOwner;
        public static bool IsOverlordOwner { get { if (!s_initialized) Refresh(); return s_isOverlordOwner; } }

        /// <summary>
        /// Claims keybind ownership, then looks for the optional API by type name among the loaded
        /// assemblies and registers this mod's actions. If the API is missing, the readers stay
        /// null and every lookup returns the defaults.
        /// </summary>
        public static void Refresh()
        {
            if (s_initialized) return;
            s_initialized = true;

            // The claim happens before the API lookup, so IsOverlordOwner is set even when the
            // keybind mod is absent.
            s_isOverlordOwner = CyleRio.Overlord.OverlordHub.ClaimKeybindOwner(MOD_ID);
            try
            {
                Type keybindApi = null;
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    keybindApi = asm.GetType("KeybindFramework.KeybindFrameworkApi");
                    if (keybindApi != null) break;
                }
                if (keybindApi == null) return; // optional dependency not installed

                // Any mod can read a mod's own bindings once its mod ID is known.
                s_getCombo = keybindApi.GetMethod("GetCombo", new[] { typeof(string), typeof(string) });
                s_getComboSecondary = keybindApi.GetMethod("GetComboSecondary", new[] { typeof(string), typeof(string) });

                var registerRaw = keybindApi.GetMethod("RegisterRaw", new[] { typeof(string), typeof(string), typeof(string[]) });
                if (registerRaw == null) return;

                var entries = new List<string>();
                foreach (string[] d in Descriptors)
                {
                    // Eight fields are always joined in RegisterRaw order. Empty category fields
                    // are still written so the later positions don't shift.
                    entries.Add(string.Join(SEP,
                        d[0],                       // name
                        ModTranslation.Get(d[1]),   // label
                        d[2],                       // type
                        d[3],                       // binding
                        d[4],                       // gamepadBinding
                        "",                         // category (empty = Default)
                        "",                         // gamepadCategory
                        ModTranslation.Get(d[5]))); // description
                }

                // Overlord owner only: the window toggle has no topbar-button alternative.
                if (s_isOverlordOwner)
                {
                    entries.Add(string.Join(SEP,
                        "Overlord_ToggleWindow",
                        ModTranslation.Get("Toggle the Overlord window"),
                        "Discrete",
                        "LeftAlt + W",
                        "",
                        "",
                        "",
                        ModTranslation.Get("Open or close the Mori++ Overlord window.")));
                }

                if (entries.Count == 0) return;

                registerRaw.Invoke(null, new object[] { MOD_ID, DISPLAY, entries.ToArray() });
            }
            catch
            {
                // Never let optional-dependency setup take the mod down.
            }
        }

        /// <summary>
        /// Returns the user's primary combo. A null or empty result, a missing API or a thrown
        /// exception all give the caller's default.
        /// </summary>
        private static string ComboFor(string id, string def)
        {
            try
            {
                if (s_getCombo != null)
                {
                    string combo = s_getCombo.Invoke(null, new object[] { MOD_ID, id }) as string;
                    if (!string.IsNullOrEmpty(combo)) return combo;
                }
            }
            catch { }
            return def;
        }

        // Shift, Ctrl, Alt, Command, Windows and AltGr keys that may appear in a combo before the trigger key.
        private static bool IsModifier(KeyCode k)
        {
            return k == KeyCode.LeftShift || k == KeyCode.RightShift
                || k == KeyCode.LeftControl || k == KeyCode.RightControl
                || k == KeyCode.LeftAlt || k == KeyCode.RightAlt
                || k == KeyCode.LeftCommand || k == KeyCode.RightCommand
                || k == KeyCode.LeftWindows || k == KeyCode.RightWindows
                || k == KeyCode.AltGr;
        }

        // Keyboards that report AltGr as LeftControl+RightAlt synthesize Left Control
        // whenever Right Alt is held. Treat that synthetic Left Control as satisfied only
        // while Right Alt is active, but do not relax a deliberately configured Left Ctrl.
        private static bool AltGrDown()
        {
            try { return Input.GetKey(KeyCode.AltGr); } catch { return false; }
        }
        private static bool RightAltDown()
        {
            if (Input.GetKey(KeyCode.RightAlt)) return true;
            return AltGrDown() && !Input.GetKey(KeyCode.LeftAlt);
        }
        /// <summary>
        /// If LeftControl is down together with a right Alt, it counts as matching whether or not
        /// it was required. Otherwise it must match the combo exactly.
        /// </summary>
        private static bool LeftCtrlMatches(bool required)
        {
            bool down = Input.GetKey(KeyCode.LeftControl);
            if (down && RightAltDown()) return true;
            return required == down;
        }

        // Whether a combo key (possibly carrying AltGr semantics) is currently held.
        private static bool HeldKey(KeyCode k)
        {
            // AltGr and RightAlt are treated as the same key, so a combo saved with either one
            // fires on both kinds of keyboard.
            if (k == KeyCode.AltGr || k == KeyCode.RightAlt) return RightAltDown();
            return Input.GetKey(k);
        }

        // Every held modifier must be in the combo and vice versa, so L+U fires only when
        // exactly L and U are down (other bindings' modifiers don't bleed through) while
        // a deliberately bound Left Control still distinguishes it from AltGr.
        private static bool ModifiersExact(List<KeyCode> mods)
        {
            bool lc = false, rc = false, la = false, ra = false, ls = false, rs = false;
            for (int i = 0; i < mods.Count; i++)
            {
                switch (mods[i])
                {
                    case KeyCode.AltGr: ra = true; break;
                    case KeyCode.LeftControl: lc = true; break;
                    case KeyCode.RightControl: rc = true; break;
                    case KeyCode.LeftShift: ls = true; break;
                    case KeyCode.RightShift: rs = true; break;
                    case KeyCode.LeftAlt: la = true; break;
                    case KeyCode.RightAlt: ra = true; break;
                    default:
                        // Command and Windows keys are only checked to be held. Their absence from
                        // a combo isn't enforced.
                        if (!HeldKey(mods[i])) return false;
                        break;
                }
            }
            return LeftCtrlMatches(lc)
                && rc == Input.GetKey(KeyCode.RightControl)
                && ls == Input.GetKey(KeyCode.LeftShift)
                && rs == Input.GetKey(KeyCode.RightShift)
                && la == Input.GetKey(KeyCode.LeftAlt)
                && ra == RightAltDown();
        }

        /// <summary>
        /// Unlike ComboFor, this falls back to "None", so a missing secondary never matches in
        /// ComboDown.
        /// </summary>
        private static string SecondaryFor(string id)
        {
            try
            {
                if (s_getComboSecondary != null)
                {
                    string combo = s_getComboSecondary.Invoke(null, new object[] { MOD_ID, id }) as string;
                    if (!string.IsNullOrEmpty(combo)) return combo;
                }
            }
            catch { }
            return "None";
        }

        // True once on the frame the combo was pressed (Keybind Framework's format is one
        // or more modifiers then a trigger key, e.g. "LeftAlt+S"). Unity's Input.GetKeyDown
        // treats a held modifier as irrelevant, so a bare "S" binding would also fire while
        // Alt is down. A configured combo therefore requires exactly its own modifiers.
        private static bool ComboDown(string combo)
        {
            if (string.IsNullOrWhiteSpace(combo) || combo.Trim() == "None") return false;

            KeyCode trigger = KeyCode.None;
            List<KeyCode> mods = new List<KeyCode>();
            // Any part that isn't a modifier becomes the trigger, so in "A+B" the last one wins.
            // Unknown names are skipped.
            string[] parts = combo.Split('+');
            foreach (string part in parts)
            {
                string p = part.Trim();
                if (string.IsNullOrEmpty(p) || p == "None") continue;
                KeyCode k;
                if (!Enum.TryParse(p, out k)) continue;
                if (IsModifier(k)) mods.Add(k); else trigger = k;
            }
            if (trigger == KeyCode.None) return false;
            if (!ModifiersExact(mods)) return false;
            return Input.GetKeyDown(trigger);
        }

        // True every frame while every key of the combo is held. An unset or "None"
        // combo and unrecognized key names are treated as satisfied.
        private static bool ComboHeld(string combo)
        {
            // An empty combo counts as held, which lets an unset modifier act as always satisfied.
            if (string.IsNullOrWhiteSpace(combo)) return true;
            combo = combo.Trim();
            if (combo == "None") return true;

            string[] parts = combo.Split('+');
            foreach (string part in parts)
            {
                string p = part.Trim();
                if (string.IsNullOrEmpty(p)) continue;
                KeyCode k;
                if (!Enum.TryParse(p, out k)) continue;
                if (!HeldKey(k)) return false;
            }
            return true;
        }

        public static bool IsComboDown(string id, KeyCode defaultKey)
        {
            // Keybind capture sets this to suppress normal shortcuts; the capture frame
            // (Escape or Delete) must not then apply as a one-frame Off.
            object capturingFrame = AppDomain.CurrentDomain.GetData("CyleRio_KeybindCapturingFrame");
            // Shortcuts are suppressed during the capture frame and the frame after it. The key
            // that ended the capture must not fire an action.
            if (capturingFrame is int capturingFrameValue
                && Time.frameCount - capturingFrameValue <= 1) return false;

            if (!s_initialized) Refresh();
            if (ComboDown(ComboFor(id, defaultKey.ToString()))) return true;
            return ComboDown(SecondaryFor(id));
        }

        public static bool IsComboDown(string id, string defaultCombo)
        {
            object capturingFrame = AppDomain.CurrentDomain.GetData("CyleRio_KeybindCapturingFrame");
            if (capturingFrame is int capturingFrameValue
                && Time.frameCount - capturingFrameValue <= 1) return false;

            if (!s_initialized) Refresh();
            if (ComboDown(ComboFor(id, defaultCombo))) return true;
            return ComboDown(SecondaryFor(id));
        }

        public static bool HeldCombo(string id, string defaultCombo)
        {
            // Keybind capture sets this to suppress normal shortcuts; the capture frame
            // (Escape or Delete) must not then apply as a one-frame Off.
            object capturingFrame = AppDomain.CurrentDomain.GetData("CyleRio_KeybindCapturingFrame");
            if (capturingFrame is int capturingFrameValue
                && Time.frameCount - capturingFrameValue <= 1) return false;

            if (!s_initialized) Refresh();
            if (ComboHeld(ComboFor(id, defaultCombo))) return true;
            string secondary = SecondaryFor(id);
            // The secondary is checked against "None" here, because ComboHeld would otherwise
            // treat "None" as held and always return true.
            return secondary.Trim() != "None" && ComboHeld(secondary);
        }

        /// <summary>The action's currently resolved key combo as KeyCodes, for UI tooltips.</summary>
        public static KeyCode[] ComboKeys(string id)
        {
            // Modifiers come first and the trigger comes last, whatever order the saved combo
            // used. An unset combo gives an empty array.
            if (!s_initialized) Refresh();
            string combo = ComboFor(id, "None");
            var list = new List<KeyCode>();
            KeyCode trigger = KeyCode.None;
            string[] parts = combo.Split('+');
            foreach (string part in parts)
            {
                string p = part.Trim();
                if (string.IsNullOrEmpty(p) || p == "None") continue;
                KeyCode k;
                if (!Enum.TryParse(p, out k)) continue;
                if (IsModifier(k)) list.Add(k); else trigger = k;
            }
            if (trigger != KeyCode.None) list.Add(trigger);
            return list.ToArray();
        }

        /// <summary>The action's current key combo as a string (e.g. "LeftControl+G", or "" if unset).</summary>
        public static string ComboString(string id)
        {
            // KeyCode names are joined with "+", so the result can be parsed again by ComboDown.
            return string.Join("+", ComboKeys(id));
        }
    }
}
