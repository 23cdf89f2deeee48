using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Terrain;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Mode = Mafi.Core.Buildings.Storages.Storage.StorageCheatMode;

namespace CheatPP.Tests
{
    public class WandLabelsUnityTests
    {
        private Storage s;

        private World Make(bool god = true, Mode mode = Mode.Default)
        {
            var w = new World(g => (s = g.AddStorage(new Tile2i(10, 10), 4, 100, 40)).SetCheatMode(mode));
            w.Control<Toggle>("GodMode").value = god;
            w.Game.PointMouseAt(new Tile2i(11, 11));
            return w;
        }

        private static void Wand(World w, int button, bool ctrl = true)
        {
            Input.SetKey(KeyCode.LeftControl, ctrl);
            w.Click(button);
            Input.SetKey(KeyCode.LeftControl, false);
            w.Game.SimTick();
            w.Frames();
        }

        private static Transform Label(Storage st) => GameObject.Find("Storage_" + st.Id.Value).transform.Find("CPP_KFKELabel");

        private static SpriteRenderer Icon(Storage st) => Label(st).Find("CPP_KFKEIcon").GetComponent<SpriteRenderer>();

        private static void NameTexture(string resourceName, Texture2D __result) => __result.name = resourceName;

        /// <summary>Names each icon texture after the resource it is loaded from, and has the labels load them anew.</summary>
        private static void NameIconTextures()
        {
            var labels = typeof(CheatKFKELabels);
            foreach (var f in new[] { "s_kfTex", "s_keTex", "s_kfSprite", "s_keSprite" }) HarmonyLib.AccessTools.Field(labels, f).SetValue(null, null);
            new HarmonyLib.Harmony("CheatPP.Tests").Patch(HarmonyLib.AccessTools.Method(labels, "LoadEmbeddedPng"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(WandLabelsUnityTests), nameof(NameTexture)));
        }

        [Fact] // God mode, the modifier and a left or right click make a storage keep full or empty; again returns Default.
        public void WandKeepsStorageFullOrEmpty()
        {
            var w = Make();
            Wand(w, 0);
            Assert.Equal((Mode.KeepFluid, 100), (s.CheatMode, s.Quantity));
            Wand(w, 1);
            Assert.Equal((Mode.KeepEmpty, 0), (s.CheatMode, s.Quantity));
            Wand(w, 1);
            Assert.Equal(Mode.Default, s.CheatMode);
        }

        [Fact] // Without god mode, without the modifier, or on a building that is no storage, a click changes nothing.
        public void WandNeedsGodModeModifierAndStorage()
        {
            var w = Make(false);
            w.Game.Entities.Add(new VehicleDepot(new RectangleTerrainArea2i(new Tile2i(14, 10), new RelTile2i(4, 4))));
            Wand(w, 0);
            w.Control<Toggle>("GodMode").value = true;
            Wand(w, 0, false);
            w.Game.PointMouseAt(new Tile2i(14, 11));
            Wand(w, 0);
            Assert.Equal((Mode.Default, 40), (s.CheatMode, s.Quantity));
        }

        [Fact] // A storage the wand touches shows KF or KE above its mesh, faces the camera, scales by the tweaks mod, and loses it at Default.
        public void WandLabelShowsModeFacingCamera()
        {
            var w = Make();
            s = w.Game.AddStorage(new Tile2i(20, 20), 4, 100, 40);
            w.Game.PointMouseAt(new Tile2i(21, 21));
            NameIconTextures();
            Wand(w, 0);
            Assert.Equal(("CheatPP.Assets.KF.png", 64), (Icon(s).sprite.texture.name, Icon(s).sprite.texture.width));
            Assert.Equal(14f, Label(s).localPosition.y);
            TweaksPP.TweaksPPManager.KfKeLabelScale = 2f;
            w.Frames();
            TweaksPP.TweaksPPManager.KfKeLabelScale = 1f;
            Assert.True(w.Game.MainCamera.transform.rotation == Label(s).rotation);
            Assert.Equal(new Vector3(5f, 5f, 1f), Icon(s).transform.localScale);
            Wand(w, 1);
            Assert.Equal("CheatPP.Assets.KE.png", Icon(s).sprite.texture.name);
            Wand(w, 1);
            Assert.Null(Label(s));
        }

        [Fact] // Storages in a mode at the start are labelled; the setting removes and restores labels; a mirrored parent is undone.
        public void LabelsAtStartFollowSettingAndMirror()
        {
            var w = Make(mode: Mode.KeepEmpty);
            var t = w.Control<Toggle>("KFKELabels");
            t.value = false;
            Assert.Null(Label(s));
            t.value = true;
            Label(s).parent.localScale = new Vector3(-1f, 1f, 1f);
            w.Frames(2);
            Assert.Equal(new Vector3(-1f, 1f, 1f), Label(s).localScale);
        }

        [Fact] // Keep Unity full tops Unity up to its maximum once a second of game time, only while on.
        public void KeepUnityFullTopsUpOnceASecond()
        {
            var w = new World();
            var u = w.Game.Upoints;
            w.Frames(4, .25f);
            w.Game.SimTick();
            Assert.Equal(10, u.Quantity);
            w.Control<Toggle>("KeepUnityFull").value = true;
            Time.timeScale = .5f;
            w.Frames(7, .25f);
            w.Game.SimTick();
            Assert.Equal(10, u.Quantity);
            w.Frames(1, .25f);
            w.Game.SimTick();
            Assert.Equal(100, u.Quantity);
        }
    }
}
