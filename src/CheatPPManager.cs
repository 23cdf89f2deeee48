/*
 * Keeps the cheat settings in static fields shared by the window, the patches and the behaviours,
 * and carries out actions through services it resolves once in its constructor. The wand's storage
 * mode and the Unity top-up are not applied at once: they are queued on CheatPPSimDispatch, which
 * CheatPPMod drains on each sim update, so they take effect at the next sim tick. The pipe toggles
 * write their flag and then rewrite the pipe protos through UndergroundPipesPatch. OnGameStarted
 * drops the previous game's labels and queued work before registering the new game's storages.
 */
using System.Linq;
using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Unity.Entities;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Controllers;
using UnityEngine;

namespace CheatPP
{
    /// <summary>
    /// Holds the cheat settings the patches and behaviours read, and carries out the actions of the
    /// hotkeys and the window. Changes to the game's state run on the sim through CheatPPSimDispatch.
    /// </summary>
    public class CheatPPManager
    {
        /// <summary>
        /// These are static so that code holding no manager instance can read them. The window
        /// clamps all three numbers to 0 or more before storing them.
        /// </summary>
        public static int FakePowerMwStatic;
        public static int FakePowerConsumptionMwStatic;
        public static int FakeComputingConsumptionTflopsStatic;
        public static bool GodModeStatic;
        public static bool KFKELabelsEnabledStatic = true;
        public static bool KeepUnityFullStatic;
        public static bool PipeSlopeStatic;
        public static bool PipesUndergroundStatic;
        public static bool DeleteUndergroundPipesStatic;
        public static bool ShowPipeDepthLabelsStatic = true;
        public static bool SandboxFillActive;
        /// <summary>
        /// Null means no product. The fill tool reads this field when a drag ends, so changing it
        /// while the tool is active changes what the next drag uses.
        /// </summary>
        public static LooseProductProto SandboxFillProduct;
        /// <summary>
        /// Set by each constructor, so the most recently created manager's terrain manager is the
        /// one kept here. The bridge's controller is handled the same way.
        /// </summary>
        public static TerrainManager TerrainManagerInstance;

        private readonly ProtosDb _protosDb;
        private readonly IEntitiesManager _entities;
        private readonly EntitiesRenderer _renderer;
        private readonly UpointsManager _upoints;
        private readonly UnityInputManager _inputManager;
        private readonly SandboxFillTool _fillTool;

        /// <summary>
        /// Resolves every service up front. It also resets SandboxFillActive, because its new fill
        /// tool starts inactive.
        /// </summary>
        public CheatPPManager(DependencyResolver resolver)
        {
            _protosDb = resolver.Resolve<ProtosDb>();
            _entities = resolver.Resolve<IEntitiesManager>();
            _renderer = resolver.Resolve<EntitiesRenderer>();
            _upoints = resolver.Resolve<UpointsManager>();
            _inputManager = resolver.Resolve<UnityInputManager>();
            _fillTool = new SandboxFillTool(resolver.Resolve<TerrainCursor>());
            TerrainManagerInstance = resolver.Resolve<TerrainManager>();
            PipeDepthLabelBridge.Controller = resolver.Resolve<TransportBuildController>();
            SandboxFillActive = false;
        }

        public CyleRio.Overlord.OverlordWindow Overlord { get; set; }

        /// <summary>A new game drops the old game's labels and queued work, then labels its storages.</summary>
        public void OnGameStarted()
        {
            // Clearing comes before registering, so labels from the previous game's storage ids do
            // not stay alive beside the new ones.
            CheatKFKELabels.Clear();
            // Work queued in the previous game must not run against the new game's state.
            CheatPPSimDispatch.Clear();
            foreach (var storage in _entities.GetAllEntitiesOfType<Storage>())
                RegisterStorage(storage);
        }

        public void TogglePipeSlope(bool enable)
        {
            PipeSlopeStatic = enable;
            // The flag is written first, then the pipe protos are changed at once rather than
            // queued on the sim.
            UndergroundPipesPatch.SetPipeSlope(_protosDb, enable);
        }

        public void TogglePipesUnderground(bool enable)
        {
            PipesUndergroundStatic = enable;
            UndergroundPipesPatch.SetPipeRampHack(_protosDb, enable);
        }

        /// <summary>
        /// Only the flag changes here. Whatever reads it picks up the change on its next read.
        /// </summary>
        public void ToggleDeleteUndergroundPipes(bool enable)
        {
            DeleteUndergroundPipesStatic = enable;
        }

        public void ToggleShowPipeDepthLabels(bool enable)
        {
            ShowPipeDepthLabelsStatic = enable;
        }

        public void SetKFKELabelsEnabled(bool enable)
        {
            KFKELabelsEnabledStatic = enable;
            // Applies the new setting to the labels that are already registered, not only to ones
            // created later.
            CheatKFKELabels.RefreshAll();
        }

        public void ActivateSandboxFill(LooseProductProto product)
        {
            // Only this null check uses the argument. On release the tool schedules its command
            // with SandboxFillProduct.
            if (product == null) return;
            _inputManager.ActivateNewController(_fillTool);
        }

        public void DeactivateSandboxFill()
        {
            _inputManager.DeactivateController(_fillTool);
        }

        /// <summary>
        /// The storage on the clicked tile keeps full (fill) or keeps empty; the same click on a
        /// storage already in that mode returns it to Default.
        /// </summary>
        public void HandleGodModeAction(Vector3 point, bool fill)
        {
            // World units are 2 per tile.
            var tile = new Tile2i(Mathf.FloorToInt(point.x / 2f), Mathf.FloorToInt(point.z / 2f));
            // The tile is the world point halved and floored. For example, x 23.5 and z 22 give
            // tile (11, 11). The first storage whose area contains that tile is used, and a click
            // that hits no storage does nothing.
            var storage = _entities.GetAllEntitiesOfType<Storage>().FirstOrDefault(s => s.Area.ContainsTile(tile));
            if (storage == null) return;
            // Registering here means a storage built after the game started still gets a label.
            RegisterStorage(storage);
            // A fill click asks for KeepFluid and an empty click asks for KeepEmpty.
            var wanted = fill ? Storage.StorageCheatMode.KeepFluid : Storage.StorageCheatMode.KeepEmpty;
            // The current mode is read inside the queued action, so the toggle uses the mode as it
            // is at sim time. Two fill clicks before one tick turn Default into KeepFluid and then
            // back into Default.
            CheatPPSimDispatch.Enqueue(() =>
            {
                storage.SetCheatMode(storage.CheatMode == wanted ? Storage.StorageCheatMode.Default : wanted);
                // Marks the label for an update after the mode has changed.
                CheatKFKELabels.MarkDirty(storage.Id.Value);
            });
        }

        /// <summary>Tops the game's Unity up to its maximum, on the sim.</summary>
        public void KeepUnityFullIfEnabled()
        {
            // Does nothing when the setting is off or Unity is already at its maximum.
            if (!KeepUnityFullStatic || _upoints.Quantity >= _upoints.MaxQuantity) return;
            // The gap is measured when the action runs, not when it is queued. For example, 40 of
            // 100 generates 60, and a second action queued before the same tick then asks for 0.
            CheatPPSimDispatch.Enqueue(() => _upoints.GenerateUnity(_upoints.MaxQuantity - _upoints.Quantity));
        }

        public void ToggleOverlord()
        {
            // Overlord stays null when this mod does not own the shared window, and then the call
            // does nothing.
            Overlord?.Toggle();
        }

        private void RegisterStorage(Storage storage)
        {
            // A storage with no rendered GameObject gets no label.
            if (_renderer.TryGetGameObject(storage, out var go))
                CheatKFKELabels.RegisterStorage(storage.Id.Value, go, storage);
        }
    }
}
