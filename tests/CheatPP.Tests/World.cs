using System.Linq;
using CheatPP;
using Mafi.Core.GameLoop;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CheatPP.Tests
{
    /// <summary>
    /// A fresh game in the stand-in, built by the test, with the mod loaded through its entry class
    /// and the game started, as the game does it. The key-binding stand-in is loaded for the whole
    /// process.
    /// </summary>
    internal sealed class World
    {
        static World()
        {
            _ = KeybindFramework.KeybindFrameworkApi.Registered;
        }

        public readonly Game Game;

        public World(System.Action<Game> build = null)
        {
            EngineLoop.Reset();
            Mafi.Log.Errors.Clear();
            System.AppDomain.CurrentDomain.SetData("CyleRio_KeybindCapturingFrame", null);
            CheatPPManager.FakePowerMwStatic = 0;
            CheatPPManager.FakePowerConsumptionMwStatic = 0;
            CheatPPManager.FakeComputingConsumptionTflopsStatic = 0;
            CheatPPManager.GodModeStatic = false;
            CheatPPManager.KFKELabelsEnabledStatic = true;
            CheatPPManager.KeepUnityFullStatic = false;
            CheatPPManager.PipeSlopeStatic = false;
            CheatPPManager.PipesUndergroundStatic = false;
            CheatPPManager.DeleteUndergroundPipesStatic = false;
            CheatPPManager.ShowPipeDepthLabelsStatic = true;
            CheatPPManager.SandboxFillProduct = null;
            Game = new Game();
            build?.Invoke(Game);
            Game.LoadMod(typeof(CheatPPMod).Assembly);
            Game.Start();
        }

        public GameObject ModObject => GameObject.Find("CheatPP");
        public CheatPPTicker Ticker => ModObject.GetComponent<CheatPPTicker>();
        public CheatPPManager Manager => Ticker.Manager;

        public void Frames(int count = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Game.Frame(deltaTime);
        }

        /// <summary>Presses the keys together for one frame, then lets them go.</summary>
        public void Press(params KeyCode[] keys)
        {
            foreach (var k in keys) Input.SetKey(k, true);
            Frames();
            foreach (var k in keys) Input.SetKey(k, false);
            Frames();
        }

        public void Click(int button)
        {
            Input.SetMouseButton(button, true);
            Frames();
            Input.SetMouseButton(button, false);
            Frames();
        }

        /// <summary>A control of the window found by its name.</summary>
        public T Control<T>(string name) where T : VisualElement => All(Game.UiRoot.RootElement).OfType<T>().First(e => e.name == name);

        private static System.Collections.Generic.IEnumerable<VisualElement> All(VisualElement e) =>
            new[] { e }.Concat(e.Children().SelectMany(All));
    }
}
