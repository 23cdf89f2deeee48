// Stand-in for the game (Mafi) itself, used to build and run the mod outside the game: it builds
// a small world with the game's services, loads a mod through its IMod class, runs sim ticks and
// frames. A host (the example, the tests) drives it.
using System;
using System.Linq;
using System.Reflection;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Factory.ComputingPower;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Factory.Transports;
using Mafi.Core.IdsCore;
using Mafi.Core.Input;
using Mafi.Core.Mods;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Core.Terrain.Designation;
using Mafi.Unity.Camera;
using Mafi.Unity.Entities;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.Factory;
using Mafi.Unity.Ui.Controllers;
using Mafi.Unity.UiToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Core.GameLoop
{
    public interface IGameLoopEvents
    {
        /// <summary>Raised once when a game starts, after the mods were initialised.</summary>
        event Action GameStarted;

        /// <summary>Raised on the sim at the start of every tick.</summary>
        event Action SimUpdate;
    }

    public class Game : IGameLoopEvents
    {
        public readonly DependencyResolver Resolver = new DependencyResolver();
        public readonly ProtosDb ProtosDb = new ProtosDb();
        public readonly TerrainManager Terrain;
        public readonly WorkersManager Workers = new WorkersManager(20);
        public readonly UpointsManager Upoints = new UpointsManager(10, 100);
        public readonly EntitiesManager Entities;
        public readonly ElectricityManager Electricity = new ElectricityManager();
        public readonly ComputingManager Computing = new ComputingManager();
        public readonly TerrainDesignationsManager Designations;
        public readonly InputScheduler InputScheduler = new InputScheduler();
        public readonly TransportsConstructionHelper ConstructionHelper;
        public readonly TransportsManager Transports;
        public readonly TransportPathFinder PathFinder;
        public readonly Panel Panel = new Panel(1920, 1080);
        public readonly UiRoot UiRoot;
        public readonly UnityInputManager InputManager;
        public readonly TerrainCursor TerrainCursor;
        public readonly TransportPreviewVisualizer PreviewVisualizer = new TransportPreviewVisualizer();
        public readonly TransportBuildController TransportBuildController;
        public readonly OrbitalCameraModel CameraModel = new OrbitalCameraModel();
        public readonly EntitiesRenderer EntitiesRenderer;
        public readonly UnityEngine.Camera MainCamera;

        public readonly TerrainMaterialProto DirtMaterial;
        public readonly TerrainMaterialProto GravelMaterial;
        public readonly LooseProductProto Dirt;
        public readonly LooseProductProto Gravel;
        public readonly LooseProductProto Coal;
        public readonly FluidProductProto Water;
        public readonly TransportProto Pipe;
        public readonly TransportProto Conveyor;
        public readonly TerrainDesignationProto Dumping;
        public readonly TerrainDesignationProto Mining;
        public readonly TerrainDesignationProto Forestry;

        public Game(int width = 64, int height = 64, int groundHeight = 10)
        {
            DirtMaterial = ProtosDb.Add(new TerrainMaterialProto("DirtMaterial", "Dirt", 1));
            GravelMaterial = ProtosDb.Add(new TerrainMaterialProto("GravelMaterial", "Gravel", 2));
            Dirt = ProtosDb.Add(new LooseProductProto("Product_Dirt", "Dirt", DirtMaterial));
            Gravel = ProtosDb.Add(new LooseProductProto("Product_Gravel", "Gravel", GravelMaterial));
            Coal = ProtosDb.Add(new LooseProductProto("Product_Coal", "Coal", null));
            Water = ProtosDb.Add(new FluidProductProto("Product_Water", "Water"));
            Pipe = ProtosDb.Add(new TransportProto("Pipe", FluidProductProto.ProductType, 2, 3));
            Conveyor = ProtosDb.Add(new TransportProto("Conveyor", LooseProductProto.ProductType, 2, 3));
            Dumping = ProtosDb.Add(new TerrainDesignationProto(TerrainDesignators.DumpingDesignator, true));
            Mining = ProtosDb.Add(new TerrainDesignationProto(TerrainDesignators.MiningDesignator, true));
            Forestry = ProtosDb.Add(new TerrainDesignationProto(TerrainDesignators.ForestryDesignator, true));

            Terrain = new TerrainManager(width, height, groundHeight, DirtMaterial.SlimId);
            Entities = new EntitiesManager(new EntityContext(Workers));
            Designations = new TerrainDesignationsManager(Terrain);
            InputScheduler.AddHandler(Designations);
            ConstructionHelper = new TransportsConstructionHelper(Terrain);
            Transports = new TransportsManager(Entities, Terrain, ConstructionHelper);
            PathFinder = new TransportPathFinder(Terrain);
            UiRoot = new UiRoot(Panel);
            InputManager = new UnityInputManager(InputScheduler);
            TerrainCursor = new TerrainCursor(Terrain);
            TransportBuildController = new TransportBuildController(Terrain, TerrainCursor, PathFinder, PreviewVisualizer, Transports);
            EntitiesRenderer = new EntitiesRenderer(Entities);

            var cameraGo = new GameObject("Main Camera") { tag = "MainCamera" };
            MainCamera = cameraGo.AddComponent<UnityEngine.Camera>();
            cameraGo.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            cameraGo.transform.position = new Vector3(width, 100f, height);
            new GameObject("Game").AddComponent<GameFrameRunner>().Game = this;

            foreach (object service in new object[] { this, ProtosDb, Terrain, Workers, Upoints, Entities, Electricity, Computing,
                Designations, InputScheduler, ConstructionHelper, Transports, PathFinder, UiRoot, InputManager, TerrainCursor,
                PreviewVisualizer, TransportBuildController, CameraModel, EntitiesRenderer })
                Resolver.Register(service);
        }

        public event Action GameStarted;
        public event Action SimUpdate;

        public IMod Mod { get; private set; }

        /// <summary>Creates the assembly's mod class and initialises it, as the game does at load.</summary>
        public IMod LoadMod(Assembly assembly)
        {
            var type = assembly.GetTypes().First(t => typeof(IMod).IsAssignableFrom(t) && !t.IsAbstract);
            Mod = (IMod)Activator.CreateInstance(type);
            Mod.Initialize(Resolver);
            return Mod;
        }

        public void Start() => GameStarted?.Invoke();

        public void SimTick()
        {
            SimUpdate?.Invoke();
            InputScheduler.ProcessCommands();
            Electricity.SimUpdate();
            Computing.SimUpdate();
            Entities.SimUpdate();
            Transports.SimUpdate();
        }

        public void Frame(float deltaTime = 1f / 60f) => EngineLoop.Step(deltaTime);

        public Storage AddStorage(Tile2i origin, int size, int capacity, int quantity) =>
            Entities.Add(new Storage(new RectangleTerrainArea2i(origin, new RelTile2i(size, size)), Dirt, capacity, quantity));

        /// <summary>Puts the camera straight above the tile's centre and the mouse in the middle of the screen.</summary>
        public void PointMouseAt(Tile2i tile)
        {
            MainCamera.transform.position = new Vector3((tile.X + 0.5f) * 2f, 100f, (tile.Y + 0.5f) * 2f);
            UnityEngine.Input.SetMousePosition(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
        }

        /// <summary>Opens the transport build tool with the given prototype.</summary>
        public void StartBuilding(TransportProto proto)
        {
            TransportBuildController.SetProto(proto);
            InputManager.ActivateNewController(TransportBuildController);
        }
    }

    /// <summary>Runs the game's per-frame work: the input tools and the camera.</summary>
    public class GameFrameRunner : MonoBehaviour
    {
        public Game Game;

        private void Update()
        {
            Game?.InputManager.Update();
            Game?.CameraModel.Update();
        }
    }
}
