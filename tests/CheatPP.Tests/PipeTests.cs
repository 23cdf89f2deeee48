/*
 * Tests for the pipe cheats: sloped pipes on Alt+S, underground pipes on Alt+U, bulldozing buried
 * pipes on Alt+B and depth labels on Alt+L. Pipes are built straight through the game's transport
 * manager from (x, y, z) tiles, or with the build tool by pointing, lowering the terrain cursor
 * and clicking. Toast checks the message drawn through GUI, Labels collects the depth label
 * objects, and Pieces sums up every transport as the X of its first and last occupied tile.
 */
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Factory.Transports;
using Mafi.Core.GameLoop;
using Mafi.Core.Products;
using Mafi.Core.Terrain;
using UnityEngine;
using Xunit;
using static UnityEngine.KeyCode;

namespace CheatPP.Tests
{
    public class PipeTests
    {
        static void Toast(string text) => Assert.Contains(GUI.DrawnLabels, l => l.Text == text);

        static TransportTrajectory Traj(TransportProto p, params (int x, int y, int z)[] t) =>
            new TransportTrajectory(p, t.Select(v => new Tile3i(v.x, v.y, v.z)).ToImmutableArray());

        /// <summary>
        /// TryBuild gives the built transport or null, which the asserts on refused builds rely on.
        /// </summary>
        static Transport Build(Game g, TransportProto p, params (int, int, int)[] t) => g.Transports.TryBuild(Traj(p, t), out _);

        static List<TextMesh> Labels()
        {
            var l = new List<GameObject>();
            // GameObject.Find returns one object per call, so each label found is deactivated to
            // expose the next, then all are switched back on; sorting by the parsed text puts "-3"
            // before "-1".
            for (GameObject o; (o = GameObject.Find("CPP_PipeDepth")) != null; o.SetActive(false)) l.Add(o);
            l.ForEach(o => o.SetActive(true));
            return l.Select(o => o.GetComponent<TextMesh>()).OrderBy(m => int.Parse(m.text)).ToList();
        }

        /// <summary>
        /// Sorting the pairs keeps the asserts independent of the order in which All lists
        /// transports.
        /// </summary>
        static (int, int)[] Pieces(Game g) => g.Transports.All.Select(t => (t.OccupiedTiles[0].X, t.OccupiedTiles.Last().X)).OrderBy(p => p).ToArray();

        [Fact]
        public void AltSSetsEveryPipeZStepToOneAndBack()
        {
            TransportProto pipe4 = null;
            // Pipe4 is a second fluid transport; its step goes to 1 and back to 4 while the pipe
            // goes back to 2 and the conveyor stays 2, so each pipe proto gets its own value
            // restored.
            var w = new World(g => pipe4 = g.ProtosDb.Add(new TransportProto("Pipe4", FluidProductProto.ProductType, 4, 3)));
            var g = w.Game;
            w.Press(LeftAlt, S);
            Toast("Sloped pipes: ON");
            Assert.Equal((1, 1, 2), (g.Pipe.ZStepLength.Value, pipe4.ZStepLength.Value, g.Conveyor.ZStepLength.Value));
            w.Press(LeftAlt, S);
            Toast("Sloped pipes: OFF");
            Assert.Equal((2, 4, 2), (g.Pipe.ZStepLength.Value, pipe4.ZStepLength.Value, g.Conveyor.ZStepLength.Value));
        }

        [Fact]
        public void AltUPlacesABuriedPipeWithTheBuildTool()
        {
            var w = new World();
            var g = w.Game;
            var tool = g.TransportBuildController;
            w.Press(LeftAlt, U);
            Toast("Underground pipes: ON");
            g.StartBuilding(g.Pipe);
            // Lowering the cursor by two places the first pivot at z 8, below the conveyor hover
            // height of 10 seen at the end of the next test.
            g.TerrainCursor.ChangeRelativeHeight(-2);
            g.PointMouseAt(new Tile2i(10, 10));
            w.Click(0);
            Assert.Equal(new Tile3i(10, 10, 8), tool.Pivots.Single());
            g.PointMouseAt(new Tile2i(20, 10));
            w.Frames();
            var line = GameObject.Find("CPP_UndergroundPipePreviewLine").GetComponent<LineRenderer>();
            // A green preview line means the buried segment may be placed.
            Assert.Equal(1f, line.startColor.g);
            w.Click(0);
            var pipe = tool.LastBuilt;
            Assert.Null(tool.LastError);
            Assert.Empty(pipe.Pillars);
            // x 10 to 20 inclusive gives 11 vertices, and a buried pipe gets no pillars.
            Assert.Equal(11, pipe.OccupiedVertices.Length);
            Assert.False(line.gameObject.activeSelf);
            g.SimTick();
            Assert.Contains(pipe, g.Transports.All);
            // Underground mode leaves the slope setting alone, so the pipe step is still 2.
            Assert.Equal(2, g.Pipe.ZStepLength.Value);
        }

        [Fact]
        public void UndergroundRulesHoldForPipesOnlyWhileOn()
        {
            // Row y = 10 from x 15 to 39 is set to height 5, so the later pipe at z 8 along that
            // row is buried only from x 10 to 14.
            var w = new World(g => { for (int x = 15; x < 40; x++) g.Terrain.SetHeight(new Tile2i(x, 10), new HeightTilesF(5)); });
            var g = w.Game;
            var tool = g.TransportBuildController;
            g.StartBuilding(g.Pipe);
            g.TerrainCursor.ChangeRelativeHeight(-2);
            g.PointMouseAt(new Tile2i(10, 20));
            w.Frames();
            // While the mode is off, a cursor below the ground gives no hover position, the buried
            // build is refused, and the pathfinder rejects a step down from z 12 to 11.
            Assert.Null(tool.HoveredPosition);
            Assert.Null(Build(g, g.Pipe, (10, 10, 8), (30, 10, 8)));
            Assert.False(g.PathFinder.TryFindPath(g.Pipe, new Tile3i(1, 1, 12), new Tile3i(1, 1, 11), out _, out _));

            w.Press(LeftAlt, U);
            // The click sets the first pivot, and lowering by two more moves the hover from z 8 to
            // z 6.
            w.Click(0);
            g.TerrainCursor.ChangeRelativeHeight(-2);
            w.Frames();
            Assert.Equal(new Tile3i(10, 20, 6), tool.HoveredPosition);
            var line = GameObject.Find("CPP_UndergroundPipePreviewLine").GetComponent<LineRenderer>();
            Assert.Equal(1f, line.startColor.g);
            g.PointMouseAt(new Tile2i(11, 20));
            // One tile further on and four deeper is rejected as too steep, and the preview turns
            // red.
            g.TerrainCursor.ChangeRelativeHeight(-4);
            w.Frames();
            Assert.Equal("Too steep.", tool.LastError);
            Assert.Equal(1f, line.startColor.r);
            // Deactivating the build tool hides the preview line.
            g.InputManager.DeactivateController(tool);
            Assert.False(line.gameObject.activeSelf);

            // The mode is still on here: the buried stretch gets no pillars, while the stretch
            // over the lowered ground gets them every four tiles from x 18.
            var pipe = Build(g, g.Pipe, (10, 10, 8), (30, 10, 8));
            Assert.Equal(new[] { 18, 22, 26, 30 }, pipe.Pillars.Select(t => t.X));
            // The rules apply only to pipes: a buried conveyor is refused and the conveyor hover
            // stays at z 10.
            Assert.Null(Build(g, g.Conveyor, (10, 20, 8), (20, 20, 8)));
            g.StartBuilding(g.Conveyor);
            w.Frames();
            Assert.Equal(10, tool.HoveredPosition.Value.Z);
        }

        [Fact]
        public void AltBKeepsBuriedPipeUnlessOn()
        {
            var w = new World();
            var g = w.Game;
            // The area starts at x 12 and is 14 tiles wide, so cut pieces end at x 11 and resume
            // at x 26.
            var area = new RectangleTerrainArea2i(new Tile2i(12, 0), new RelTile2i(14, 30));
            w.Press(LeftAlt, U);
            Build(g, g.Pipe, (10, 10, 8), (14, 10, 8), (18, 10, 10), (30, 10, 10));
            Build(g, g.Pipe, (10, 20, 8), (30, 20, 8));
            Build(g, g.Pipe, (20, 5, 10), (20, 5, 7));
            g.Transports.BulldozeArea(area);
            // Without Alt+B only the stretch above ground goes: the first pipe keeps 10..17 and
            // 26..30, while the fully buried second pipe (10..30) and the vertical third (20..20)
            // stay whole.
            Assert.Equal(new[] { (10, 17), (10, 30), (20, 20), (26, 30) }, Pieces(g));
            w.Press(LeftAlt, B);
            Toast("Bulldoze underground pipes: ON");
            g.Transports.BulldozeArea(area);
            // With Alt+B everything in the area goes: both row pipes are cut to 10..11 and 26..30,
            // and the vertical pipe is removed.
            Assert.Equal(new[] { (10, 11), (10, 11), (26, 30), (26, 30) }, Pieces(g));
        }

        [Fact]
        public void AltLShowsDepthOfBuriedPipeEnds()
        {
            var w = new World();
            var g = w.Game;
            w.Press(LeftAlt, U);
            // A pipe at z 9 is labelled -1 at both ends, and labels only appear once the pipe tool
            // is open and frames and a sim tick have run.
            Build(g, g.Pipe, (10, 10, 9), (20, 10, 9));
            g.StartBuilding(g.Pipe);
            w.Frames();
            g.SimTick();
            w.Frames();
            Assert.Equal(new[] { "-1", "-1" }, Labels().Select(m => m.text));
            Build(g, g.Pipe, (10, 20, 7), (20, 20, 10));
            // After the second pipe is built, a tick and 1.5 seconds of frames still show only the
            // old two labels; the new -3 end appears after a further tick, and its other end at z
            // 10 gets no label.
            w.Frames(1, 1.25f);
            g.SimTick();
            w.Frames(1, 0.25f);
            Assert.Equal(2, Labels().Count);
            g.SimTick();
            w.Frames();
            Assert.Equal(new[] { "-3", "-1", "-1" }, Labels().Select(m => m.text));
            w.Press(LeftAlt, L);
            Toast("Depth labels: OFF");
            Assert.Empty(Labels());
        }

        [Fact]
        public void DepthLabelsColourByDepthAndGoWithToolOrSetting()
        {
            var w = new World();
            var g = w.Game;
            w.Press(LeftAlt, U);
            foreach (int z in new[] { 9, 8, 7, 6, 3 }) Build(g, g.Pipe, (z * 2, 0, z), (z * 2, 30, 10));
            g.StartBuilding(g.Pipe);
            w.Frames();
            g.SimTick();
            w.Frames();
            // The green channel follows depth: 0.92 at -1, 0.72 at -2, 0.5 at -3, and 0.32 for -4
            // and deeper, including -7; each pipe's far end at z 10 is unlabelled.
            var c = new[] { (0.32f, "-7"), (0.32f, "-4"), (0.5f, "-3"), (0.72f, "-2"), (0.92f, "-1") };
            Assert.Equal(c, Labels().Select(m => (m.color.g, m.text)));
            // Labels go when the tool is deactivated, come back when it reopens, and go when Alt+U
            // turns underground mode off.
            g.InputManager.DeactivateController(g.TransportBuildController);
            w.Frames();
            Assert.Empty(Labels());
            g.StartBuilding(g.Pipe);
            w.Frames();
            g.SimTick();
            w.Frames();
            Assert.Equal(5, Labels().Count);
            w.Press(LeftAlt, U);
            Assert.Empty(Labels());
        }
    }
}
