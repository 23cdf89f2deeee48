/*
 * Holds a locked queue of actions that some other caller drains, plus a per-frame Unity component
 * that polls keybinds, refreshes a window once per second of scaled time, and draws short toast
 * messages. Actions may be enqueued from any thread and are run one at a time by DrainOnSim. The
 * ticker reads static flags on CheatPPManager to decide which way each toggle flips, asks Manager
 * to apply the change, then records a toast that OnGUI draws until it expires. Keybinds and
 * god-mode clicks are only handled once Manager is assigned.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core.Products;
using UnityEngine;

namespace CheatPP
{
    public static class CheatPPSimDispatch
    {
        private static readonly object s_lock = new object();
        private static readonly Queue<Action> s_queue = new Queue<Action>();

        public static void Enqueue(Action action)
        {
            // Null actions are dropped here, so DrainOnSim never invokes a null delegate.
            if (action == null) return;
            lock (s_lock)
            {
                s_queue.Enqueue(action);
            }
        }

        /// <summary>
        /// The lock is held only while dequeuing, so a running action can call Enqueue, and
        /// anything it adds runs in this same drain because the loop continues until the queue is
        /// empty.
        /// </summary>
        public static void DrainOnSim()
        {
            while (true)
            {
                Action a;
                lock (s_lock)
                {
                    if (s_queue.Count == 0)
                        break;
                    a = s_queue.Dequeue();
                }

                // A throwing action is discarded and draining carries on with the next one.
                try
                {
                    a();
                }
                catch (Exception)
                {
                    // Swallow queued action failures
                }
            }
        }

        public static void Clear()
        {
            lock (s_lock)
            {
                // Pending actions are discarded without being run.
                s_queue.Clear();
            }
        }
    }

    public class CheatPPTicker : UnityEngine.MonoBehaviour
    {
        public CheatPPManager Manager;
        public CheatPPWindow Window;
        /// <summary>
        /// Sums scaled Time.deltaTime and resets to zero on reaching 1, so the overshoot is lost:
        /// 0.98 + 0.05 = 1.03 fires once, then restarts from 0.
        /// </summary>
        private float _displayTimer;
        private string _toastText;
        /// <summary>
        /// Time.time after which OnGUI stops drawing the current toast.
        /// </summary>
        private float _toastUntil;
        private UnityEngine.GUIStyle _toastStyle;
        private UnityEngine.GUIStyle _toastShadowStyle;

        private void Update()
        {
            // These two calls run every frame, before the Manager check, and status ticking uses
            // unscaled time so it still advances when the game is paused.
            CheatKFKELabels.DrainDirty();
            Window?.TickStatus(UnityEngine.Time.unscaledDeltaTime);
            _displayTimer += UnityEngine.Time.deltaTime;
            if (_displayTimer >= 1f)
            {
                _displayTimer = 0f;
                KeybindReader.Refresh();

                Window?.RefreshDisplay();

                Manager?.KeepUnityFullIfEnabled(); 
            }

            // Without a manager the periodic refresh above still runs, but no keybinds or clicks
            // are processed.
            if (Manager == null) return;
            HandleToggleKeybinds();

            // A god-mode click needs the flag on and the modifier held (default LeftControl); a
            // left click passes true and a right click passes false.
            if (!CheatPPManager.GodModeStatic) return;
            if (!KeybindReader.HeldCombo("Cheat_GodModeModifier", "LeftControl")) return;
            if (UnityEngine.Input.GetMouseButtonDown(0))
            {
                HandleGodModeClick(true);
            }
            else if (UnityEngine.Input.GetMouseButtonDown(1))
            {
                HandleGodModeClick(false);
            }
        }

        private void HandleToggleKeybinds()
        {
            if (KeybindReader.IsOverlordOwner && KeybindReader.IsComboDown("Overlord_ToggleWindow", "LeftAlt + W"))
            {
                Manager.ToggleOverlord();
            }

            // The fill tool key defaults to no key; it turns the tool off if active, otherwise
            // turns it on with the selected product, or shows a toast when none is selected.
            if (KeybindReader.IsComboDown("Cheat_FillTool", UnityEngine.KeyCode.None))
            {
                var product = CheatPPManager.SandboxFillProduct;
                if (CheatPPManager.SandboxFillActive)
                {
                    Manager.DeactivateSandboxFill();
                }
                else if (product != null)
                {
                    Manager.ActivateSandboxFill(product);
                }
                else
                {
                    ShowToast(ModTranslation.Get("No product selected!"));
                }
            }

            if (KeybindReader.IsComboDown("Cheat_PipeSlope", "LeftAlt + S"))
            {
                // Each toggle below inverts the current static flag and toasts the requested
                // state, not a value re-read after the call.
                var enable = !CheatPPManager.PipeSlopeStatic;
                Manager.TogglePipeSlope(enable);
                ShowToast(ModTranslation.Get(enable ? "Sloped pipes: ON" : "Sloped pipes: OFF"));
            }

            if (KeybindReader.IsComboDown("Cheat_DeleteUndergroundPipes", "LeftAlt + B"))
            {
                var enable = !CheatPPManager.DeleteUndergroundPipesStatic;
                Manager.ToggleDeleteUndergroundPipes(enable);
                ShowToast(ModTranslation.Get(enable ? "Bulldoze underground pipes: ON" : "Bulldoze underground pipes: OFF"));
            }
            
            if (KeybindReader.IsComboDown("Cheat_PipesUnderground", "LeftAlt + U"))
            {
                var enable = !CheatPPManager.PipesUndergroundStatic;
                Manager.TogglePipesUnderground(enable);
                ShowToast(ModTranslation.Get(enable ? "Underground pipes: ON" : "Underground pipes: OFF"));
            }

            if (KeybindReader.IsComboDown("Cheat_ShowPipeDepthLabels", "LeftAlt + L"))
            {
                var enable = !CheatPPManager.ShowPipeDepthLabelsStatic;
                Manager.ToggleShowPipeDepthLabels(enable);
                ShowToast(ModTranslation.Get(enable ? "Depth labels: ON" : "Depth labels: OFF"));
            }
        }

        private void HandleGodModeClick(bool fill)
        {
            var cam = UnityEngine.Camera.main;
            if (cam == null) return;
            var ray = cam.ScreenPointToRay(UnityEngine.Input.mousePosition);
            // Clicks that hit nothing within 1000 units are ignored.
            if (UnityEngine.Physics.Raycast(ray, out var hit, 1000f))
            {
                Manager.HandleGodModeAction(hit.point, fill);
            }
        }

        private void OnGUI()
        {
            // The band is 70 px tall, spans the full width and starts 42% of the way down the
            // screen.
            var toast = _toastText;
            if (UnityEngine.Time.time >= _toastUntil || string.IsNullOrEmpty(toast)) return;
            EnsureToastStyles();
            var y = UnityEngine.Screen.height * 0.42f;
            var r = new UnityEngine.Rect(0, y, UnityEngine.Screen.width, 70);
            var shadow = new UnityEngine.Rect(r.x + 2, r.y + 2, r.width, r.height);
            // The shadow is drawn first, 2 px down and right, so the white text lands on top of
            // it.
            UnityEngine.GUI.Label(shadow, toast, _toastShadowStyle);
            UnityEngine.GUI.Label(r, toast, _toastStyle);
        }

        private void EnsureToastStyles()
        {
            // Both styles are built once on the first draw and then reused.
            if (_toastStyle != null) return;
            _toastStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label)
            {
                fontSize = 32,
                normal =
                {
                    textColor = new UnityEngine.Color(1f, 1f, 1f, 1f)
                },
                alignment = UnityEngine.TextAnchor.MiddleCenter,
                fontStyle = UnityEngine.FontStyle.Bold
            };
            _toastShadowStyle = new UnityEngine.GUIStyle(_toastStyle);
            _toastShadowStyle.normal.textColor = new UnityEngine.Color(0f, 0f, 0f, 0.85f);
        }

        /// <summary>
        /// A new toast replaces any showing one and restarts its timer, 1.2 seconds of scaled time
        /// by default.
        /// </summary>
        private void ShowToast(string text, float seconds = 1.2f)
        {
            _toastText = text;
            _toastUntil = UnityEngine.Time.time + seconds;
        }
    }
}
