// The example host: plays the game's part in the stand-in. It builds a small world, loads the
// mod through its entry class as the game does, runs sim ticks and frames, and prints what the
// mod changed. The optional key-binding and tweaks mods are not loaded, so the default keys work.
using System;
using CheatPP;
using Mafi;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.GameLoop;
using Mafi.Core.Terrain;
using UnityEngine;

// The world holds one storage, one depot, a 10 MW generator with a 5 MW consumer, a 20 TFlops
// computing consumer, and a dumping designation at (40, 40) that the fill-tool drag further down
// covers.
var game = new Game();
var storage = game.AddStorage(new Tile2i(10, 10), 4, 100, 40);
var depot = game.Entities.Add(new VehicleDepot(new RectangleTerrainArea2i(new Tile2i(30, 30), new RelTile2i(4, 4))));
game.Electricity.AddGenerator(Electricity.FromMw(10));
game.Electricity.AddConsumer(Electricity.FromMw(5));
game.Computing.AddConsumer(Computing.FromTFlops(20));
game.Designations.AddDesignation(game.Dumping, new Tile2i(40, 40), new HeightTilesF(12));

game.LoadMod(typeof(CheatPPMod).Assembly);
game.Start();
Console.WriteLine("Loaded " + game.Mod.Name);

void Frames(int n) { for (int i = 0; i < n; i++) game.Frame(); }
// Holds every key down together for one frame, then releases them all and runs one more frame. A
// combo such as Alt+S is then down in a single frame and up again before the next press.
void Press(params KeyCode[] keys)
{
    foreach (var k in keys) Input.SetKey(k, true);
    Frames(1);
    foreach (var k in keys) Input.SetKey(k, false);
    Frames(1);
}
// Only labels drawn at x 0 are printed as toasts. Every other label is skipped.
void Toast() { foreach (var l in GUI.DrawnLabels) if (l.Position.x == 0) Console.WriteLine("  toast: " + l.Text); }

// The fake values are set before the tick so that the tick's electricity and computing figures can
// include them.
CheatPPManager.FakePowerMwStatic = 100;
CheatPPManager.FakePowerConsumptionMwStatic = 30;
CheatPPManager.FakeComputingConsumptionTflopsStatic = 5;
game.SimTick();
Console.WriteLine($"Electricity: generated {game.Electricity.GeneratedThisTick}, demanded {game.Electricity.DemandedThisTick}, consumed {game.Electricity.ConsumedThisTick}");
Console.WriteLine($"Computing demanded: {game.Computing.DemandedThisTick}");
Console.WriteLine($"Depot staffed: {depot.HasWorkersCached}, free workers {game.Workers.FreeWorkers}");

// Two errors are logged so the printed list shows which of them end up in Log.Errors.
Mafi.Log.Error("Clearing esc handlers out of order");
Mafi.Log.Error("A real error");
Console.WriteLine("Logged errors: " + string.Join(" | ", Mafi.Log.Errors));

// HandleGodModeAction only queues the storage's mode change on CheatPPSimDispatch. The change
// takes effect when a sim tick drains that queue, so ticks follow the click before the mode is
// printed.
CheatPPManager.GodModeStatic = true;
game.PointMouseAt(new Tile2i(11, 11));
Input.SetKey(KeyCode.LeftControl, true);
Input.SetMouseButton(0, true);
Frames(1);
Input.SetMouseButton(0, false);
Input.SetKey(KeyCode.LeftControl, false);
game.SimTick();
game.SimTick();
Frames(1);
// The label is looked up as a child named CPP_KFKELabel of the storage's object, whose name is the
// type name and the id joined by an underscore.
var label = GameObject.Find(storage.GetType().Name + "_" + storage.Id.Value).transform.Find("CPP_KFKELabel");
Console.WriteLine($"Wand: storage mode {storage.CheatMode}, quantity {storage.Quantity}/{storage.Capacity}, label {(label != null ? label.name : "none")}");

// A Unity top-up is queued to the sim rather than applied, so a sim tick follows the frames before
// Unity is printed.
CheatPPManager.KeepUnityFullStatic = true;
Frames(61);
game.SimTick();
Console.WriteLine($"Unity: {game.Upoints.Quantity}/{game.Upoints.MaxQuantity}");

Press(KeyCode.LeftAlt, KeyCode.S);
Toast();
Console.WriteLine("Pipe ZStepLength: " + game.Pipe.ZStepLength + ", conveyor: " + game.Conveyor.ZStepLength);
Press(KeyCode.LeftAlt, KeyCode.U);
Toast();

// ActivateSandboxFill does nothing for a null product, and the tool reads SandboxFillProduct when
// the drag ends, so the product is set first.
CheatPPManager.SandboxFillProduct = game.Gravel;
game.PointMouseAt(new Tile2i(38, 38));
var ticker = GameObject.Find("CheatPP").GetComponent<CheatPPTicker>();
ticker.Manager.ActivateSandboxFill(game.Gravel);
// Pressing at (38, 38) and releasing at (45, 45) gives a rectangle starting at (38, 38) that is 8
// by 8 tiles, since |38 - 45| + 1 = 8. It covers the designation at (40, 40) and the tile (41, 41)
// that is printed after a sim tick.
Input.SetMouseButton(0, true);
Frames(1);
game.PointMouseAt(new Tile2i(45, 45));
Input.SetMouseButton(0, false);
Frames(1);
game.SimTick();
Console.WriteLine($"Fill tool: height at (41, 41) is {game.Terrain.GetHeight(new Tile2i(41, 41))}");

Press(KeyCode.LeftAlt, KeyCode.W);
Console.WriteLine("Window open: " + ticker.Manager.Overlord.IsVisible + ", tab " + ticker.Manager.Overlord.ActiveModId);
