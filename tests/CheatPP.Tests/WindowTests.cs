/*
 * Tests for the Overlord window: showing it with Alt+W, its controls bound to the cheat settings,
 * and resizing by dragging the grip, with the size saved to a file. Each test gets a fresh
 * temporary directory as XDG_CONFIG_HOME, so window_size.txt is written there, and the AppDomain
 * slot under SizeKey is cleared so the size is read from that file; the tests clear it again
 * whenever they need a fresh read. Dispose puts a zero pair back in the slot, restores the
 * variable and deletes the directory. xUnit builds a new instance for each test, so this setup and
 * cleanup wrap every test.
 */
using System;
using System.IO;
using System.Linq;
using CyleRio.Overlord;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace CheatPP.Tests
{
    public class WindowTests : IDisposable
    {
        const string SizeKey = "CyleRio_Overlord_ExtraSize";
        /// <summary>
        /// A GUID in the name keeps each test's directory separate from every other.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "cpp-win-" + Guid.NewGuid());
        /// <summary>
        /// The old value is kept so Dispose can restore it, null included.
        /// </summary>
        readonly string m_oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public WindowTests()
        {
            Directory.CreateDirectory(m_dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_dir);
            AppDomain.CurrentDomain.SetData(SizeKey, null);
        }

        public void Dispose()
        {
            // The slot gets an all-zero int pair rather than null.
            AppDomain.CurrentDomain.SetData(SizeKey, new int[2]);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_oldConfig);
            if (Directory.Exists(m_dir)) Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Single fails unless exactly one size file exists somewhere under the directory.
        /// </summary>
        string SizeFile => Directory.GetFiles(m_dir, "window_size.txt", SearchOption.AllDirectories).Single();

        /// <summary>
        /// The resize grip is the frame's last child, the element the pointer events are sent to.
        /// </summary>
        static VisualElement Grip(World w) => w.Manager.Overlord.Frame.AllChildren.Last().RootElement;

        static void Send(World w, PointerEventBase e, float x, float y, int clicks = 1)
        {
            // Pointer id 1 is the same id the lost-capture case captures on another element.
            e.pointerId = 1; e.clickCount = clicks; e.position = new Vector3(x, y, 0);
            Grip(w).SendEvent(e);
            w.Frames();
        }

        [Fact] // J16: Alt+W toggles the window; its controls set what the jobs read, hotkey changes show, the status clears.
        public void WindowTabControlsTheSettings()
        {
            var w = new World();
            var win = w.Manager.Overlord;
            w.Press(KeyCode.LeftAlt, KeyCode.W);
            Assert.True(win.IsVisible);
            Assert.Equal("cheat-plus-plus", win.ActiveModId);

            w.Control<IntegerField>("FakePowerMw").value = 50;
            w.Control<IntegerField>("FakePowerConsumptionMw").value = 7;
            w.Control<IntegerField>("FakeComputingTflops").value = 9;
            foreach (var n in new[] { "GodMode", "KFKELabels", "KeepUnityFull", "PipeSlope", "PipesUnderground", "DeleteUndergroundPipes", "ShowPipeDepthLabels" })
                w.Control<Toggle>(n).value = !w.Control<Toggle>(n).value;
            w.Control<DropdownField>("FillProduct").value = "Gravel";
            w.Control<Button>("FillTool").SendEvent(new ClickEvent());
            Assert.Equal((50, 7, 9), (CheatPPManager.FakePowerMwStatic, CheatPPManager.FakePowerConsumptionMwStatic, CheatPPManager.FakeComputingConsumptionTflopsStatic));
            Assert.True(CheatPPManager.GodModeStatic && !CheatPPManager.KFKELabelsEnabledStatic && CheatPPManager.KeepUnityFullStatic
                && CheatPPManager.PipeSlopeStatic && CheatPPManager.PipesUndergroundStatic && CheatPPManager.DeleteUndergroundPipesStatic
                && !CheatPPManager.ShowPipeDepthLabelsStatic && CheatPPManager.SandboxFillActive);
            // Turning on the PipeSlope toggle changes the pipe step to 1, as Alt+S does.
            Assert.Equal(1, w.Game.Pipe.ZStepLength.Value);
            Assert.Same(w.Game.Gravel, CheatPPManager.SandboxFillProduct);
            Assert.Equal("Fill tool: ON", w.Control<Label>("Status").text);

            // The hotkey flips the setting back and the toggle follows it within 60 frames; the
            // status text is still shown then and is empty after 120 more.
            w.Press(KeyCode.LeftAlt, KeyCode.S);
            w.Frames(60);
            Assert.False(w.Control<Toggle>("PipeSlope").value);
            Assert.Equal("Fill tool: ON", w.Control<Label>("Status").text);
            w.Frames(120);
            Assert.Equal("", w.Control<Label>("Status").text);
            w.Press(KeyCode.LeftAlt, KeyCode.W);
            Assert.False(win.IsVisible);
        }

        [Fact] // J16 rules: numbers below 0 become 0; the fill button opens, closes, or says no product is picked.
        public void WindowControlRules()
        {
            var w = new World();
            var f = w.Control<IntegerField>("FakePowerMw");
            // A negative entry is clamped to 0 in both the field and the static setting.
            f.value = -5;
            Assert.Equal((0, 0), (f.value, CheatPPManager.FakePowerMwStatic));
            var fill = w.Control<Button>("FillTool");
            w.Control<DropdownField>("FillProduct").value = "Coal";
            fill.SendEvent(new ClickEvent());
            // Choosing None does not close an open fill tool; the next click closes it, and a
            // click after that with None chosen leaves the product null and shows an error.
            w.Control<DropdownField>("FillProduct").value = "None";
            Assert.True(CheatPPManager.SandboxFillActive);
            fill.SendEvent(new ClickEvent());
            Assert.False(CheatPPManager.SandboxFillActive);
            fill.SendEvent(new ClickEvent());
            Assert.Null(CheatPPManager.SandboxFillProduct);
            Assert.Equal("No product selected!", w.Control<Label>("Status").text);
        }

        [Fact] // J17: a drag grows the window, tells the handlers, pauses edge-pan (until released or capture is lost) and is saved for a fresh process.
        public void DraggingTheGripResizesTheWindow()
        {
            var w = new World();
            // The panel is 2560 x 1600, so a 200 x 150 drag stays within the clamp.
            w.Game.Panel.Resize(2560, 1600);
            var win = w.Manager.Overlord;
            int others = 0;
            OverlordResize.RegisterResizeHandler("other", () => others++);
            w.Press(KeyCode.LeftAlt, KeyCode.W);
            Send(w, new PointerDownEvent(), 100, 100);
            int pans = w.Game.CameraModel.PanUpdates;
            // Edge-pan updates are held while the drag lasts.
            Send(w, new PointerMoveEvent(), 300, 250);
            Assert.Equal(pans, w.Game.CameraModel.PanUpdates);
            // The drag from (100, 100) to (300, 250) adds 200 x 150: width 1030 + 200 = 1230 and
            // height 1000 + 150 = 1150, with the content 40 narrower at 1190.
            Assert.Equal((1230f, 1150f), (win.Frame.RootElement.style.width.value, win.Frame.RootElement.style.height.value));
            Assert.Equal(1190f, w.Control<VisualElement>("CheatPPContent").style.width.value);
            Assert.Equal(0, others);
            // Other resize handlers are told only on release, and edge-pan runs one update again.
            Send(w, new PointerUpEvent(), 300, 250);
            Assert.Equal(1, others);
            Assert.Equal(pans + 1, w.Game.CameraModel.PanUpdates);
            Assert.Equal(new[] { "width=200", "height=150" }, File.ReadAllLines(SizeFile));
            // Clearing the slot makes the next read come from the file, which gives back 200 and
            // 150.
            AppDomain.CurrentDomain.SetData(SizeKey, null);
            Assert.Equal((200, 150), (OverlordResize.ExtraWidth, OverlordResize.ExtraHeight));

            // A capture lost before the release ends the drag, so edge-pan runs again.
            Send(w, new PointerDownEvent(), 300, 250);
            var other = new VisualElement();
            other.CapturePointer(1);
            other.ReleasePointer(1);
            pans = w.Game.CameraModel.PanUpdates;
            w.Frames();
            Assert.Equal((false, pans + 1), (OverlordResize.IsDragging, w.Game.CameraModel.PanUpdates));
            OverlordResize.RegisterResizeHandler("other", () => { });
        }

        [Fact] // J17 rules: clamp to 94 % of the panel, double click reset, saved values read back within 0..3000, grip only with a tab.
        public void ResizeClampResetAndFileRules()
        {
            var w = new World();
            // The default panel size is used here; a move to (-50, -50) clamps to zero extra, and
            // a move to (5000, 5000) clamps to 759 extra width and no extra height.
            Send(w, new PointerDownEvent(), 0, 0);
            Send(w, new PointerMoveEvent(), -50, -50);
            Assert.Equal((0, 0), (OverlordResize.ExtraWidth, OverlordResize.ExtraHeight));
            Send(w, new PointerMoveEvent(), 5000, 5000);
            Assert.Equal((759, 0), (OverlordResize.ExtraWidth, OverlordResize.ExtraHeight));
            Send(w, new PointerUpEvent(), 0, 0);
            // A double click resets the extra size to zero, brings the width back to the base 1030
            // and writes zeros to the file.
            Send(w, new PointerDownEvent(), 0, 0, 2);
            Assert.Equal(0, OverlordResize.ExtraWidth);
            Assert.Equal(1030f, w.Manager.Overlord.Frame.RootElement.style.width.value);
            Assert.Equal(new[] { "width=0", "height=0" }, File.ReadAllLines(SizeFile));

            // Junk lines, a non-numeric height and a key-less line are skipped, width 9000 is
            // clamped to 3000, and the height falls back to 0.
            File.WriteAllText(SizeFile, "junk\nheight=x\nwidth=9000\n=5\n");
            AppDomain.CurrentDomain.SetData(SizeKey, null);
            Assert.Equal((3000, 0), (OverlordResize.ExtraWidth, OverlordResize.ExtraHeight));

            // A window with no tab hides its grip, and adding a tab shows it.
            var bare = new OverlordWindow(w.Game.UiRoot);
            Assert.False(bare.Frame.AllChildren.Last().IsVisible);
            bare.AddTab("x", "X", new Mafi.Unity.UiToolkit.Component.UiComponent());
            Assert.True(bare.Frame.AllChildren.Last().IsVisible);
        }
    }
}
