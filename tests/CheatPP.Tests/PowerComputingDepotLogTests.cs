/*
 * Tests for fake power, fake computing load, staffing of vehicle depots and shipyards, and the log
 * filter. The fake power numbers are set either through the window's integer fields or directly on
 * CheatPPManager's static fields, and each sim tick shows their effect on the electricity and
 * computing totals. Depots and shipyards are added without workers and checked after ticks, and
 * the log tests check that one message is dropped while all other errors are recorded.
 */
using Mafi;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Terrain;
using UnityEngine.UIElements;
using Xunit;

namespace CheatPP.Tests
{
    public class PowerComputingDepotLogTests
    {
        static Electricity Mw(int mw) => Electricity.FromMw(mw);
        static RectangleTerrainArea2i At(int x) => new RectangleTerrainArea2i(new Tile2i(x, 5), new RelTile2i(4, 4));

        [Fact]
        public void FakeSourceGivesFreePowerLessTheFakeConsumerUntilSwitchedOff()
        {
            // 10 MW real plus 100 MW fake, less the 30 MW fake consumer, gives 80 MW generated;
            // with both fields back at 0 only the real 10 MW remains.
            var world = new World(g => g.Electricity.AddGenerator(Mw(10)));
            world.Control<IntegerField>("FakePowerMw").value = 100;
            world.Control<IntegerField>("FakePowerConsumptionMw").value = 30;
            world.Game.SimTick();
            Assert.Equal(Mw(80), world.Game.Electricity.GeneratedThisTick);
            world.Control<IntegerField>("FakePowerMw").value = 0;
            world.Control<IntegerField>("FakePowerConsumptionMw").value = 0;
            world.Game.SimTick();
            Assert.Equal(Mw(10), world.Game.Electricity.GeneratedThisTick);
        }

        [Fact]
        public void FakeConsumerDrainsStorageBeyondTheFakeSource()
        {
            Mafi.Core.Factory.ElectricPower.ElectricityManager.ElectricityGeneratorBuffer a = null, b = null, c = null;
            // The fake consumer's 30 MW is more than the 10 MW fake source; the asserted
            // quantities show the difference taken as storage a emptied and 5 MW from b, with c
            // untouched.
            var world = new World(g => { g.Electricity.AddGenerator(Mw(100)); a = g.Electricity.AddStorage(Mw(50), Mw(15)); b = g.Electricity.AddStorage(Mw(50), Mw(50)); c = g.Electricity.AddStorage(Mw(50), Mw(50)); });
            CheatPPManager.FakePowerMwStatic = 10;
            CheatPPManager.FakePowerConsumptionMwStatic = 30;
            var e = world.Game.Electricity;
            world.Game.SimTick();
            Assert.Equal((Mw(0), Mw(45), Mw(50)), (a.Quantity, b.Quantity, c.Quantity));
            Assert.Equal((Mw(30), Mw(30), Mw(70)), (e.DemandedThisTick, e.ConsumedThisTick, e.WastedElectricityThisTick));
        }

        [Fact]
        public void FakeSourceAloneThenWasteNeverBelowZeroThenZeroSettingsLeaveTheTick()
        {
            Mafi.Core.Factory.ElectricPower.ElectricityManager.ElectricityGeneratorBuffer a = null;
            // With a 40 MW fake source the tick generates the real 20 plus 40 = 60 MW.
            var world = new World(g => { g.Electricity.AddGenerator(Mw(20)); g.Electricity.AddConsumer(Mw(5)); a = g.Electricity.AddStorage(Mw(50), Mw(50)); });
            var e = world.Game.Electricity;
            CheatPPManager.FakePowerMwStatic = 40;
            world.Game.SimTick();
            Assert.Equal(Mw(60), e.GeneratedThisTick);
            CheatPPManager.FakePowerMwStatic = 0;
            CheatPPManager.FakePowerConsumptionMwStatic = 30;
            world.Game.SimTick();
            // The fake 30 MW plus the real 5 MW gives 35 MW demanded and consumed, storage a falls
            // to 20, and waste is reported as 0, not below it.
            Assert.Equal((Mw(35), Mw(35), Mw(0), Mw(20)), (e.DemandedThisTick, e.ConsumedThisTick, e.WastedElectricityThisTick, a.Quantity));
            CheatPPManager.FakePowerConsumptionMwStatic = 0;
            world.Game.SimTick();
            // With both settings at 0 the tick is the plain one: 20 generated, 5 used, 15 wasted,
            // and storage a stays at 20.
            Assert.Equal((Mw(20), Mw(5), Mw(5), Mw(15), Mw(20)), (e.GeneratedThisTick, e.DemandedThisTick, e.ConsumedThisTick, e.WastedElectricityThisTick, a.Quantity));
        }

        [Fact]
        public void FakeComputingLoadAddsToDemand()
        {
            // A real 20 TFlops consumer plus 5 fake gives 25 TFlops demanded.
            var world = new World(g => g.Computing.AddConsumer(Computing.FromTFlops(20)));
            CheatPPManager.FakeComputingConsumptionTflopsStatic = 5;
            world.Game.SimTick();
            Assert.Equal(Computing.FromTFlops(25), world.Game.Computing.DemandedThisTick);
        }

        [Fact]
        public void FakeComputingLoadOfZeroOrLessChangesNothing()
        {
            var world = new World(g => g.Computing.AddConsumer(Computing.FromTFlops(20)));
            // Zero and negative fake loads both leave demand at the real 20 TFlops.
            foreach (var t in new[] { 0, -3 })
            {
                CheatPPManager.FakeComputingConsumptionTflopsStatic = t;
                world.Game.SimTick();
                Assert.Equal(Computing.FromTFlops(20), world.Game.Computing.DemandedThisTick);
            }
        }

        [Fact]
        public void DepotAndShipyardWithoutWorkersGetStaffed()
        {
            var world = new World();
            // A depot and a shipyard without workers are both staffed after one tick, leaving 10
            // free workers.
            var depot = world.Game.Entities.Add(new VehicleDepot(At(5)));
            var yard = world.Game.Entities.Add(new Shipyard(At(15)));
            world.Game.SimTick();
            Assert.True(depot.HasWorkersCached && yard.HasWorkersCached);
            Assert.Equal(10, world.Game.Workers.FreeWorkers);
        }

        [Fact]
        public void DisabledDepotNeverAsksEnabledOneAsksUntilStaffed()
        {
            var world = new World();
            var off = world.Game.Entities.Add(new VehicleDepot(At(5)));
            var on = world.Game.Entities.Add(new VehicleDepot(At(15)));
            off.IsEnabled = false;
            // With 2 free workers the enabled depot stays unstaffed; with 10 it is staffed after
            // two more ticks, taking 4, while the disabled depot takes none.
            world.Game.Workers.FreeWorkers = 2;
            world.Game.SimTick();
            Assert.False(on.HasWorkersCached);
            world.Game.Workers.FreeWorkers = 10;
            world.Game.SimTick();
            world.Game.SimTick();
            Assert.True(on.HasWorkersCached);
            Assert.False(off.HasWorkersCached);
            Assert.Equal(6, world.Game.Workers.FreeWorkers);
        }

        [Fact]
        public void EscapeHandlerErrorIsDroppedOthersLogged()
        {
            // Creating the World is enough for the filter: the exact esc-handler message is
            // dropped and the other error is kept.
            new World();
            Log.Error("Clearing esc handlers out of order");
            Log.Error("A real error");
            Assert.Equal(new[] { "A real error" }, Log.Errors);
        }

        [Fact]
        public void GuardDropsOnlyTheExactTextAndLogsNull()
        {
            // Only the exact text is dropped: a prefixed or suffixed variant and a lower-case one
            // are kept, and a null message is recorded as null.
            new World();
            Log.Error("UI: Clearing esc handlers out of order (2)");
            Log.Error(null);
            Log.Error("clearing esc handlers out of order");
            Assert.Equal(new[] { null, "clearing esc handlers out of order" }, Log.Errors);
        }
    }
}
