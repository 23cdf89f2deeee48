using KeybindFramework;
using Mafi;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace CheatPP.Tests
{
    public class FillToolTests
    {
        static void Drag(World w, int a, int b)
        {
            w.Game.PointMouseAt(new Tile2i(a, a));
            Input.SetMouseButton(0, true);
            w.Frames();
            w.Game.PointMouseAt(new Tile2i(b, b));
            Input.SetMouseButton(0, false);
            w.Frames();
            w.Game.SimTick();
        }

        static HeightTilesF H(World w, int x, int y) => w.Game.Terrain.GetHeight(new Tile2i(x, y));

        // Hotkey: toast without a product, opens with one, a drag fills, again closes.
        [Fact]
        public void HotkeyWithPickedProductFillsTheDraggedDesignation()
        {
            var w = new World(g => g.Designations.AddDesignation(g.Dumping, new Tile2i(20, 20), new HeightTilesF(12)));
            KeybindFrameworkApi.Rebind("cheat-plus-plus", "Cheat_FillTool", "LeftAlt + F", false, -10);
            try
            {
                w.Press(KeyCode.LeftAlt, KeyCode.F);
                Assert.Contains(GUI.DrawnLabels, l => l.Text == "No product selected!");
                Assert.False(CheatPPManager.SandboxFillActive);

                w.Control<DropdownField>("FillProduct").value = "Gravel";
                w.Press(KeyCode.LeftAlt, KeyCode.F);
                Assert.True(CheatPPManager.SandboxFillActive);
                Drag(w, 25, 18);
                Assert.Equal(new HeightTilesF(12), H(w, 21, 23));
                Assert.Equal(w.Game.GravelMaterial.SlimId, w.Game.Terrain.GetMaterial(new Tile2i(21, 23)));

                w.Press(KeyCode.LeftAlt, KeyCode.F);
                Assert.False(CheatPPManager.SandboxFillActive);
            }
            finally { KeybindFrameworkApi.Rebind("cheat-plus-plus", "Cheat_FillTool", "", false, -10); }
        }

        // Dumping only, centred in the area, water included, upward, material and disruption; no material falls through; a pick while open is used.
        [Fact]
        public void FillRaisesOnlyDumpingCentredInTheAreaAndCoalFallsToTheGame()
        {
            var w = new World(g =>
            {
                foreach (var (p, x, y) in new[] { (g.Dumping, 10, 10), (g.Forestry, 14, 10), (g.Mining, 10, 14), (g.Dumping, 17, 10), (g.Dumping, 40, 40) })
                    g.Designations.AddDesignation(p, new Tile2i(x, y), new HeightTilesF(12));
                foreach (var x in new[] { 10, 40 }) g.Terrain.SetHeight(new Tile2i(x, x), new HeightTilesF(-3));
                g.Terrain.SetHeight(new Tile2i(11, 10), new HeightTilesF(14));
            });
            var button = w.Control<Button>("FillTool");
            w.Control<DropdownField>("FillProduct").value = "Gravel";
            button.SendEvent(new ClickEvent());
            Drag(w, 10, 17);
            var t = new Tile2i(10, 10);
            Assert.Equal(new HeightTilesF(12), H(w, 10, 10));
            Assert.Equal(w.Game.GravelMaterial.SlimId, w.Game.Terrain.GetMaterial(t));
            Assert.Equal(ThicknessTilesF.One, w.Game.Terrain.GetDisruption(t));
            Assert.Equal(new HeightTilesF(14), H(w, 11, 10));
            Assert.Equal(ThicknessTilesF.Zero, w.Game.Terrain.GetDisruption(new Tile2i(11, 10)));
            foreach (var (x, y) in new[] { (15, 11), (17, 11), (11, 15) })
                Assert.Equal(new HeightTilesF(10), H(w, x, y));

            button.SendEvent(new ClickEvent());
            Assert.False(CheatPPManager.SandboxFillActive);
            w.Control<DropdownField>("FillProduct").value = "Coal";
            button.SendEvent(new ClickEvent());
            Drag(w, 40, 44);
            Assert.Equal(new HeightTilesF(-3), H(w, 40, 40));
            Assert.Equal(new HeightTilesF(12), H(w, 41, 41));

            w.Control<DropdownField>("FillProduct").value = "Gravel";
            Drag(w, 40, 44);
            Assert.Equal(new HeightTilesF(12), H(w, 40, 40));
            Assert.Equal(w.Game.GravelMaterial.SlimId, w.Game.Terrain.GetMaterial(new Tile2i(40, 40)));
        }
    }
}
