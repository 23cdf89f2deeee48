/*
 * Checks that creating a World starts the mod: patches from the mod's assembly cover the listed
 * game methods, the ticker holds a manager and a window, the mod object carries the depth label
 * behaviour, and an action queued on CheatPPSimDispatch runs during the next sim tick.
 */
using System.Linq;
using System.Reflection;
using CheatPP;
using HarmonyLib;
using Xunit;

namespace CheatPP.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartPatchesTheGameAndJoinsTheParts()
        {
            var world = new World();

            var mod = typeof(CheatPPMod).Assembly;
            // Harmony lists every patched method in the process; keeping only prefixes and
            // postfixes declared in the mod's assembly leaves out patches from elsewhere, such as
            // the tests' own.
            var patched = Harmony.GetAllPatchedMethods()
                .Select(m => (m, Harmony.GetPatchInfo(m)))
                .Where(p => p.Item2.Prefixes.Concat(p.Item2.Postfixes).Any(x => x.PatchMethod.DeclaringType.Assembly == mod))
                .Select(p => p.m.DeclaringType.Name + "." + p.m.Name)
                .ToList();
            // Contains rather than Equal, so patches beyond this list do not fail the test.
            foreach (var name in new[] { "Log.Error", "ComputingManager.updateStart", "ElectricityManager.updateStart",
                "VehicleDepotBase.SimUpdate", "TerrainDesignationsManager.Invoke", "TransportBuildController.pickAtCursorPosition",
                "TransportBuildController.transportDown", "TransportPathFinder.isCollidingWithTerrain",
                "TransportTrajectory.GetSubTrajectoriesInArea", "Transport.computeOccVerts",
                "TransportHelper.GetLowestNonCollidingHeight", "TransportsConstructionHelper.CheckTerrainCollision",
                "TransportsConstructionHelper.TryFindPillarsForTrajectory", "TransportHelper.IsAtGroundWithNoNeedForPillarBelow",
                "TransportPreviewVisualizer.ShowPreview", "TransportPreviewVisualizer.Clear",
                "TerrainCursor.TryComputeTerrainPosition", "RelTile2i.IsParallelTo", "TransportsManager.checkTransportSupportedAt" })
                Assert.Contains(name, patched);

            Assert.NotNull(world.Ticker.Manager);
            Assert.NotNull(world.Ticker.Window);
            Assert.NotNull(world.ModObject.GetComponent<UndergroundPipeDepthLabelsBehaviour>());

            bool ran = false;
            CheatPPSimDispatch.Enqueue(() => ran = true);
            world.Game.SimTick();
            Assert.True(ran);
        }
    }
}
