using HarmonyLib;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.GameLoop;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Unity.UiToolkit;
using UnityEngine;

namespace CheatPP
{
    /// <summary>
    /// The mod's start: the game creates this class and calls Initialize with its services. It
    /// patches the game, creates the manager, the per-frame behaviours and the window, and hooks
    /// the sim tick.
    /// </summary>
    public sealed class CheatPPMod : IMod
    {
        /// <summary>Patches stay for the whole process, so a later game load does not patch twice.</summary>
        private static Harmony s_harmony;

        public string Name => "Cheat++";

        public void Initialize(DependencyResolver resolver)
        {
            if (s_harmony == null)
            {
                s_harmony = new Harmony("com.cheatplusplus");
                EscapeHandlerGuard.Apply(s_harmony);
                ComputingFakeLoadPatch.TryApply(s_harmony);
                ElectricityFakeLoadPatch.TryApply(s_harmony);
                DepotWorkersRequestPatch.TryApply(s_harmony);
                FillToolOceanFixPatch.TryApply(s_harmony);
                UndergroundPipesPatch.TryApply(s_harmony);
            }

            var manager = new CheatPPManager(resolver);
            var go = new GameObject("CheatPP");
            Object.DontDestroyOnLoad(go);
            var ticker = go.AddComponent<CheatPPTicker>();
            ticker.Manager = manager;
            go.AddComponent<UndergroundPipeDepthLabelsBehaviour>().Init(resolver.Resolve<IEntitiesManager>());

            if (KeybindReader.IsOverlordOwner)
            {
                manager.Overlord = new CyleRio.Overlord.OverlordWindow(resolver.Resolve<UiRoot>());
                ticker.Window = new CheatPPWindow(manager, manager.Overlord, resolver.Resolve<ProtosDb>().All<LooseProductProto>());
            }

            var events = resolver.Resolve<IGameLoopEvents>();
            events.SimUpdate += CheatPPSimDispatch.DrainOnSim;
            events.GameStarted += manager.OnGameStarted;
        }
    }
}
