/*
 * Tests for the mod's key bindings, driven through a World that presses key sets and clicks the
 * mouse. Fires reports whether a press triggered the pipe-slope action by watching PipeSlopeStatic
 * flip, and WandClick reports whether the wand acted by watching a storage's cheat mode change.
 * Bind sends a rebind through the framework API, and Unbind clears both slots of both rebound
 * actions. Tests that rebind wrap their asserts in try/finally, so the cleanup runs even when an
 * assert fails and later tests still see the default keys.
 */
using System.Linq;
using KeybindFramework;
using Mafi;
using Mafi.Core.Buildings.Storages;
using UnityEngine;
using Xunit;
using static UnityEngine.KeyCode;

namespace CheatPP.Tests
{
    public class KeybindTests
    {
        /// <summary>
        /// Id is the mod id the actions are registered under; Slope and Wand are the two action ids
        /// the tests rebind, and Unbind resets exactly these.
        /// </summary>
        const string Id = "cheat-plus-plus", Slope = "Cheat_PipeSlope", Wand = "Cheat_GodModeModifier";

        /// <summary>
        /// Comparing before and after works whether the setting starts on or off, since the action
        /// toggles it; a press that toggled it twice would read as not firing.
        /// </summary>
        static bool Fires(World w, params KeyCode[] keys)
        {
            bool was = CheatPPManager.PipeSlopeStatic;
            w.Press(keys);
            return was != CheatPPManager.PipeSlopeStatic;
        }

        /// <summary>
        /// frame is the capture frame passed to Rebind; RegistersAndHonoursRebinds shows a capture
        /// frame at or ahead of Time.frameCount swallows the next press, so the default of -10 lets
        /// the new combo fire at once.
        /// </summary>
        static void Bind(string action, string combo, bool secondary = false, int frame = -10) =>
            KeybindFrameworkApi.Rebind(Id, action, combo, secondary, frame);

        static void Unbind()
        {
            // Each action is rebound to an empty combo in the primary slot and again in the
            // secondary slot.
            foreach (var a in new[] { Slope, Wand }) { Bind(a, ""); Bind(a, "", true); }
        }

        /// <summary>
        /// The modifier is held only around the click, and the sim tick runs before the comparison
        /// so the mode change the click makes has reached the storage.
        /// </summary>
        static bool WandClick(World w, Storage s, KeyCode modifier)
        {
            var was = s.CheatMode;
            Input.SetKey(modifier, true);
            w.Click(0);
            Input.SetKey(modifier, false);
            w.Game.SimTick();
            return was != s.CheatMode;
        }

        [Fact] // The default keys toggle the settings and the window, and LeftControl drives the wand.
        public void DefaultKeysWork()
        {
            Storage s = null;
            // The storage at tile (10, 10) takes in tile (11, 11), where the mouse is pointed
            // before the wand click.
            var w = new World(g => s = g.AddStorage(new Tile2i(10, 10), 4, 100, 40));
            w.Press(LeftAlt, S);
            Assert.True(CheatPPManager.PipeSlopeStatic);
            Assert.Contains(GUI.DrawnLabels, l => l.Text == "Sloped pipes: ON");
            w.Press(LeftAlt, B);
            Assert.True(CheatPPManager.DeleteUndergroundPipesStatic);
            w.Press(LeftAlt, U);
            Assert.True(CheatPPManager.PipesUndergroundStatic);
            w.Press(LeftAlt, L);
            // Depth labels start on, so Alt+L turns them off, unlike the three settings above.
            Assert.False(CheatPPManager.ShowPipeDepthLabelsStatic);
            w.Press(LeftAlt, W);
            Assert.True(w.Manager.Overlord.IsVisible);
            // God mode is set directly because the wand does nothing without it.
            CheatPPManager.GodModeStatic = true;
            w.Game.PointMouseAt(new Tile2i(11, 11));
            Assert.True(WandClick(w, s, LeftControl));
            Assert.Equal(Storage.StorageCheatMode.KeepFluid, s.CheatMode);
        }

        [Fact] // A combo needs exactly its modifiers; AltGr's extra LeftControl does not stop a right-Alt combo.
        public void CombosNeedExactModifiers()
        {
            var w = new World();
            try
            {
                // An extra Shift or Control beside LeftAlt stops the default Alt+S, and S alone
                // lacks LeftAlt.
                Assert.False(Fires(w, LeftAlt, LeftShift, S));
                Assert.False(Fires(w, LeftAlt, LeftControl, S));
                Assert.False(Fires(w, S));
                Bind(Slope, "RightAlt + K");
                // AltGr is pressed together with LeftControl; that extra control is tolerated for
                // a right-Alt combo, but LeftControl + K without any Alt still fails.
                Assert.True(Fires(w, AltGr, LeftControl, K));
                Assert.True(Fires(w, RightAlt, LeftControl, K));
                Assert.False(Fires(w, LeftControl, K));
            }
            finally { Unbind(); }
        }

        [Fact] // The owner registers its actions; rebinds replace the old combos; capture frames fire nothing.
        public void RegistersAndHonoursRebinds()
        {
            Storage s = null;
            var w = new World(g => s = g.AddStorage(new Tile2i(10, 10), 4, 100, 40));
            // The first claim of keybind ownership succeeds and a later claim by another id is
            // refused.
            Assert.True(CyleRio.Overlord.OverlordHub.ClaimKeybindOwner(Id));
            Assert.False(CyleRio.Overlord.OverlordHub.ClaimKeybindOwner("other"));
            var (display, entries) = KeybindFrameworkApi.Registered[Id];
            Assert.Equal("Cheat++", display);
            // Each entry is eight fields joined by "~|~": field 0 is the action id and field 3 the
            // default combo, so the fill tool, which has no default key, shows as its bare id.
            Assert.Equal(new[] { Wand + "LeftControl", "Cheat_FillToolNone", Slope + "LeftAlt + S", "Cheat_DeleteUndergroundPipesLeftAlt + B",
                "Cheat_PipesUndergroundLeftAlt + U", "Cheat_ShowPipeDepthLabelsLeftAlt + L", "Overlord_ToggleWindowLeftAlt + W" },
                entries.Select(e => e.Split("~|~")).Where(f => f.Length == 8).Select(f => f[0] + f[3]));
            Assert.Equal("Overlord_ToggleWindow~|~Toggle the Overlord window~|~Discrete~|~LeftAlt + W~|~~|~~|~~|~Open or close the Mori++ Overlord window.", entries[6]);
            try
            {
                // Rebinding the primary slot replaces Alt+S, which then no longer fires.
                Bind(Slope, "LeftShift + P");
                Assert.True(Fires(w, LeftShift, P));
                Assert.False(Fires(w, LeftAlt, S));
                Bind(Slope, "LeftShift + O", true);
                Bind(Slope, "LeftShift + I", true);
                Assert.False(Fires(w, LeftShift, O));
                Assert.True(Fires(w, LeftShift, I));
                Assert.True(Fires(w, LeftShift, P));
                // With the capture frame one ahead, the press is swallowed; with the current
                // frame, only the first press is swallowed and the next one fires.
                Bind(Slope, "LeftShift + I", true, Time.frameCount + 1);
                Assert.False(Fires(w, LeftShift, I));
                Bind(Slope, "LeftShift + I", true, Time.frameCount);
                Assert.False(Fires(w, LeftShift, I));
                Assert.True(Fires(w, LeftShift, I));
                CheatPPManager.GodModeStatic = true;
                w.Game.PointMouseAt(new Tile2i(11, 11));
                // The wand modifier becomes LeftShift, captured this frame: the first Shift click
                // is swallowed, LeftControl no longer works, and the second Shift click changes
                // the storage.
                Bind(Wand, "LeftShift", false, Time.frameCount);
                Assert.False(WandClick(w, s, LeftShift));
                Assert.False(WandClick(w, s, LeftControl));
                Assert.True(WandClick(w, s, LeftShift));
            }
            finally { Unbind(); }
        }
    }
}
