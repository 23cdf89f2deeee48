using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace CyleRio.Overlord
{
    /// <summary>
    /// Lets the player enlarge the Overlord window with a drag grip on its
    /// bottom-right corner (double-click it for the default size again). The extra
    /// width/height is limited so the total size stays within 94% of the game's
    /// panel. Applied extras are saved per machine and registered mods are told
    /// to rebuild their tabs.
    /// </summary>
    public static class OverlordResize
    {
        /// <summary>
        /// The key names a process-wide slot holding a two-element int array: extra width at index
        /// 0, extra height at index 1.
        /// </summary>
        private const string SizeKey = "CyleRio_Overlord_ExtraSize";
        private const string HandlerKey = "CyleRio_Overlord_ResizeHandlers";

        /// <summary>
        /// Both properties read the shared array each time, so they reflect changes made by any
        /// copy of this class.
        /// </summary>
        public static int ExtraWidth { get { return Current()[0]; } }
        public static int ExtraHeight { get { return Current()[1]; } }

        /// <summary>True for any mod with an id.</summary>
        public static bool SupportsResize(string modId)
        {
            return modId != null;
        }

        private static UiComponent s_grip;
        private static int s_pointerId = -1;
        private static OverlordWindow s_window;
        private static Vector2 s_dragStart;
        private static int s_dragBaseWidth;
        private static int s_dragBaseHeight;
        private static int s_lastApplyFrame = -1;
        private static bool s_cameraPatchTried;
        private const string CameraPatchId = "com.cylerio.overlordresizecamera";
        private const int GripBox = 22;
        private const int DotBox = 3;
        private const float DotAlphaIdle = 0.5f;
        private const float DotAlphaHover = 1.0f;
        // Process-wide flag that tells whether the resize grip is being dragged.
        private const string DragKey = "CyleRio_Overlord_DragActive";

        /// <summary>True while the resize grip is being dragged.</summary>
        public static bool IsDragging
        {
            get
            {
                // A drag started by this copy counts even before the shared flag is read; the flag
                // covers a drag started by another copy.
                if (s_pointerId >= 0) return true;
                object d = AppDomain.CurrentDomain.GetData(DragKey);
                return d is bool && (bool)d;
            }
        }

        private static void SetDragActive(bool active)
        {
            // This is stored in AppDomain data so every copy of this class loaded in the process
            // sees the same flag.
            AppDomain.CurrentDomain.SetData(DragKey, active);
        }

        /// <summary>Register a callback the window calls after the extra size
        /// changed. Stored globally so separate copies of this class still reach
        /// the handler registered by another copy.</summary>
        public static void RegisterResizeHandler(string modId, Action handler)
        {
            if (modId == null || handler == null) return;
            Dictionary<string, Action> handlers =
                AppDomain.CurrentDomain.GetData(HandlerKey) as Dictionary<string, Action>;
            if (handlers == null)
            {
                handlers = new Dictionary<string, Action>();
                AppDomain.CurrentDomain.SetData(HandlerKey, handlers);
            }
            // A second registration under the same mod id replaces the earlier handler rather than
            // adding another.
            handlers[modId] = handler;
        }

        // The grip sits on the outer window frame, so it stays where it is while
        // the content inside grows. Three rows of dots in a corner style: top
        // row in the last column, middle row starting in the middle, bottom
        // row full.
        public static void AttachGrip(UiComponent frame, OverlordWindow window)
        {
            try
            {
                if (frame == null || window == null) return;
                // Only one window and one grip are tracked, so any earlier grip is detached before
                // a new one is built.
                s_window = window;
                if (s_grip != null && s_grip.RootElement != null)
                    s_grip.RootElement.RemoveFromHierarchy();

                UiComponent grip = new UiComponent();
                VisualElement box = grip.RootElement;
                box.style.position = Position.Absolute;
                box.style.right = 5f;
                box.style.bottom = 5f;
                box.style.width = GripBox;
                box.style.height = GripBox;
                // With Position picking the grip box receives pointer events, while the dots use
                // Ignore so they never steal them.
                box.pickingMode = PickingMode.Position;

                // top row: 1 dot, in the last column
                AddDot(grip, 15, 2);
                AddDot(grip, 9, 8);
                AddDot(grip, 15, 8);
                // bottom row: 3 dots
                AddDot(grip, 3, 14);
                AddDot(grip, 9, 14);
                AddDot(grip, 15, 14);

                grip.Tooltip(OverlordHub.Tr(
                    "Drag to make this window bigger so longer text fits. Double-click to reset it to the default size.").AsLoc());

                box.RegisterCallback<PointerDownEvent>(OnPointerDown);
                box.RegisterCallback<PointerMoveEvent>(OnPointerMove);
                box.RegisterCallback<PointerUpEvent>(OnPointerUp);
                box.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
                box.RegisterCallback<PointerEnterEvent>(evt => SetDotAlpha(DotAlphaHover));
                box.RegisterCallback<PointerLeaveEvent>(evt => SetDotAlpha(DotAlphaIdle));

                frame.Add(grip);
                s_grip = grip;
                // A fresh window starts with nothing dragged.
                SetDragActive(false);
                UpdateGripVisibility(window.ActiveModId);
                EnsureCameraPatch();
            }
            catch (Exception) { }
        }

        // The camera's keyboard and edge-pan update is skipped while the drag
        // is running, so the view stays where the drag began.
        private static void EnsureCameraPatch()
        {
            // The attempt runs once per copy, even if it fails. The owner check below keeps a
            // second copy from adding the same prefix twice.
            if (s_cameraPatchTried) return;
            s_cameraPatchTried = true;
            try
            {
                Type cameraModelType = AccessTools.TypeByName("Mafi.Unity.Camera.OrbitalCameraModel");
                if (cameraModelType == null) return;
                System.Reflection.MethodInfo target = AccessTools.Method(
                    cameraModelType, "processKeyboardAndEdgePan");
                if (target == null) return;
                Patches patches = Harmony.GetPatchInfo(target);
                if (patches != null && patches.Prefixes != null)
                {
                    foreach (Patch p in patches.Prefixes)
                    {
                        // Another copy of this class already installed the prefix under the same
                        // Harmony id.
                        if (p.owner == CameraPatchId) return;
                    }
                }
                System.Reflection.MethodInfo prefix = typeof(OverlordResize)
                    .GetMethod("EdgePanPrefix",
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Static);
                if (prefix == null) return;
                new Harmony(CameraPatchId).Patch(target, prefix: new HarmonyMethod(prefix));
            }
            catch (Exception) { }
        }

        private static bool EdgePanPrefix(ref bool __result)
        {
            // Outside a drag, returning true lets the camera method run as usual.
            if (s_pointerId < 0) return true;
            // Returning false skips the original method; its result is forced to false for the
            // skipped call.
            __result = false;
            return false;
        }

        /// <summary>Show the grip only for Overlord windows that support
        /// resizing, and hide it otherwise.</summary>
        public static void UpdateGripVisibility(string modId)
        {
            if (s_grip == null) return;
            try
            {
                // SupportsResize is true for any non-null id, so the grip hides only when no mod
                // is active.
                s_grip.VisibleForRender(SupportsResize(modId));
            }
            catch (Exception) { }
        }

        private static void AddDot(UiComponent grip, int x, int y)
        {
            UiComponent dot = new UiComponent();
            VisualElement box = dot.RootElement;
            box.style.position = Position.Absolute;
            box.style.left = x;
            box.style.top = y;
            box.style.width = DotBox;
            box.style.height = DotBox;
            box.style.backgroundColor = new StyleColor(new Color(1f, 1f, 1f, DotAlphaIdle));
            box.pickingMode = PickingMode.Ignore;
            grip.Add(dot);
        }

        private static void SetDotAlpha(float alpha)
        {
            try
            {
                if (s_grip == null) return;
                // Every child of the grip is a dot, so all of them take the new alpha together.
                foreach (UiComponent c in s_grip.AllChildren)
                {
                    c.RootElement.style.backgroundColor =
                        new StyleColor(new Color(1f, 1f, 1f, alpha));
                }
            }
            catch (Exception) { }
        }

        private static void OnPointerDown(PointerDownEvent evt)
        {
            if (evt.button != (int)MouseButton.LeftMouse || s_grip == null || s_window == null) return;
            if (!SupportsResize(s_window.ActiveModId)) return;
            // A double-click resets both extras to zero and saves right away, without starting a
            // drag.
            if (evt.clickCount >= 2)
            {
                Apply(0, 0);
                Save();
                evt.StopPropagation();
                return;
            }
            s_pointerId = evt.pointerId;
            SetDragActive(true);
            s_dragStart = evt.position;
            // The extras at the moment of pointer-down are the base that every later move adds its
            // total offset to.
            s_dragBaseWidth = ExtraWidth;
            s_dragBaseHeight = ExtraHeight;
            // Capturing keeps move and up events on the grip even when the pointer leaves its
            // small box.
            PointerCaptureHelper.CapturePointer(s_grip.RootElement, evt.pointerId);
            evt.StopPropagation();
        }

        private static void OnPointerMove(PointerMoveEvent evt)
        {
            if (s_grip == null || evt.pointerId != s_pointerId) return;
            if (!PointerCaptureHelper.HasPointerCapture(s_grip.RootElement, evt.pointerId)) return;
            // The offset is measured from the drag start, not the previous move, so skipped frames
            // lose no distance.
            Vector2 delta = (Vector2)evt.position - s_dragStart;
            Apply(s_dragBaseWidth + Mathf.RoundToInt(delta.x),
                  s_dragBaseHeight + Mathf.RoundToInt(delta.y));
            evt.StopPropagation();
        }

        private static void OnPointerUp(PointerUpEvent evt)
        {
            if (s_grip == null || evt.pointerId != s_pointerId) return;
            if (!PointerCaptureHelper.HasPointerCapture(s_grip.RootElement, evt.pointerId)) return;
            // Capture is released before the id is reset, since the checks above need the id to
            // still match.
            PointerCaptureHelper.ReleasePointer(s_grip.RootElement, evt.pointerId);
            s_pointerId = -1;
            SetDragActive(false);
            // The size is written to disk only when a drag ends or on double-click, never on each
            // move.
            Save();
            // While dragging, only the active mod is rebuilt. Rebuild all of
            // them now.
            if (s_window != null) s_window.ApplySize();
            NotifyHandlers();
            evt.StopPropagation();
        }

        // A capture lost before the button is released (the window closed, focus moved) ends the
        // drag as a release would, so edge-pan is not left paused.
        private static void OnPointerCaptureOut(PointerCaptureOutEvent evt)
        {
            if (s_pointerId < 0 || evt.pointerId != s_pointerId) return;
            s_pointerId = -1;
            SetDragActive(false);
            Save();
            if (s_window != null) s_window.ApplySize();
            NotifyHandlers();
        }

        private static void Apply(int extraWidth, int extraHeight)
        {
            // While dragging, the rebuild is applied at most once per frame,
            // and only when the size actually changed.
            if (s_pointerId >= 0)
            {
                int frame = Time.frameCount;
                // A second move in the same frame is dropped, so at most one rebuild runs per
                // frame.
                if (frame == s_lastApplyFrame) return;
                s_lastApplyFrame = frame;
            }
            int panelW;
            int panelH;
            GetPanelSize(out panelW, out panelH);
            // These fallback base sizes apply only when no window has been attached.
            int baseW = s_window != null ? s_window.BaseWidth : 1030;
            int baseH = s_window != null ? s_window.BaseHeight : 1000;
            // Example: a 1920x1080 panel with base 1030x1000 gives maxWidth = 1805 - 16 - 1030 =
            // 759 and maxHeight = max(0, 1015 - 72 - 1000) = 0.
            int maxWidth = Math.Max(0, Mathf.RoundToInt(panelW * 0.94f) - 16 - baseW);
            int maxHeight = Math.Max(0, Mathf.RoundToInt(panelH * 0.94f) - 72 - baseH);
            int[] size = Current();
            // Negative extras are clamped to zero, so the window never shrinks below its base
            // size.
            int width = Mathf.Clamp(extraWidth, 0, maxWidth);
            int height = Mathf.Clamp(extraHeight, 0, maxHeight);
            // An unchanged size skips the rebuild and all handler calls.
            if (width == size[0] && height == size[1]) return;
            // The shared array is written in place, so every copy reading Current() sees the new
            // values.
            size[0] = width;
            size[1] = height;
            if (s_window != null) s_window.ApplySize();
            // While dragging, only the window's own rebuild runs. The other mods
            // catch up when the drag ends.
            if (s_pointerId >= 0) NotifyActiveHandler();
            else NotifyHandlers();
        }

        /// <summary>Rebuild only the mod's tabs whose window is shown right
        /// now.</summary>
        private static void NotifyActiveHandler()
        {
            Dictionary<string, Action> handlers =
                AppDomain.CurrentDomain.GetData(HandlerKey) as Dictionary<string, Action>;
            if (handlers == null || s_window == null) return;
            string modId = s_window.ActiveModId;
            Action handler;
            if (modId != null && handlers.TryGetValue(modId, out handler) && handler != null)
            {
                // A handler that throws is ignored, so one mod cannot block the rebuild.
                try { handler(); }
                catch (Exception) { }
            }
        }

        /// <summary>The CoI panel (the canvas the whole game is rendered into),
        /// falling back to the screen before the frame has been laid out.</summary>
        private static void GetPanelSize(out int width, out int height)
        {
            width = Screen.width;
            height = Screen.height;
            try
            {
                if (s_grip == null || s_grip.RootElement == null) return;
                IPanel panel = s_grip.RootElement.panel;
                if (panel == null || panel.visualTree == null) return;
                Rect bound = panel.visualTree.worldBound;
                // A panel of 100 px or less is treated as not laid out yet, and the screen size is
                // kept.
                if (bound.width > 100f && bound.height > 100f)
                {
                    width = Mathf.RoundToInt(bound.width);
                    height = Mathf.RoundToInt(bound.height);
                }
            }
            catch (Exception) { }
        }

        private static void NotifyHandlers()
        {
            Dictionary<string, Action> handlers =
                AppDomain.CurrentDomain.GetData(HandlerKey) as Dictionary<string, Action>;
            if (handlers == null) return;
            foreach (KeyValuePair<string, Action> kv in handlers)
            {
                // Each handler runs in its own try, so a failing handler does not stop the ones
                // after it.
                try { kv.Value(); }
                catch (Exception) { }
            }
        }

        // Process-wide value, shared by all separate copies of these classes.
        private static int[] Current()
        {
            int[] holder = AppDomain.CurrentDomain.GetData(SizeKey) as int[];
            if (holder == null)
            {
                // The file is read only when the process-wide slot is still empty, which is at
                // most once per process unless that fails.
                holder = Load();
                AppDomain.CurrentDomain.SetData(SizeKey, holder);
            }
            return holder;
        }

        private static string SettingsFile()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Captain of Industry", "Bradelin++ Saved settings",
                "Overlord", "window_size.txt");
        }

        // width=<int>\nheight=<int>
        private static int[] Load()
        {
            int[] size = new int[2];
            try
            {
                string path = SettingsFile();
                // With no file, both extras start at zero.
                if (!File.Exists(path)) return size;
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // Lines with no '=' or an empty key are skipped.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    int value;
                    if (!int.TryParse(line.Substring(eq + 1).Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) continue;
                    // Saved values are clamped to 0..3000 before use. Apply clamps them again to
                    // the panel's limits.
                    value = Math.Max(0, Math.Min(3000, value));
                    if (key == "width") size[0] = value;
                    else if (key == "height") size[1] = value;
                }
            }
            catch (Exception) { }
            return size;
        }

        private static void Save()
        {
            try
            {
                string file = SettingsFile();
                string dir = Path.GetDirectoryName(file);
                if (dir != null) Directory.CreateDirectory(dir);
                int[] size = Current();
                File.WriteAllText(file,
                    "width=" + size[0].ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                    "height=" + size[1].ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
