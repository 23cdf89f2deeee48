/*
 * Builds the Cheat++ tab of the shared Overlord window. It has integer fields and toggles that
 * write the manager's static settings, a dropdown of loose products for the fill tool, a button
 * that turns the tool on or off, and a status line. Each control's change callback writes its
 * setting and shows the new value in the status line, which TickStatus clears three seconds later.
 * RefreshDisplay works the other way: it pushes the statics into the controls without firing their
 * callbacks, so changes made by hotkeys show. The dropdown lists "None" followed by the products
 * sorted by name, so choice i (i > 0) is product i - 1.
 */
using System;
using System.Collections.Generic;
using CyleRio.Overlord;
using Mafi.Core.Products;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine.UIElements;

namespace CheatPP
{
    /// <summary>Cheat++'s tab in the shared Overlord window: a control per setting, the fill
    /// tool's product, and a status line.</summary>
    public class CheatPPWindow
    {
        /// <summary>
        /// Used both as the tab's key in the window and as the key of the resize handler.
        /// </summary>
        private const string ModId = "cheat-plus-plus";
        /// <summary>
        /// How long a status message stays before TickStatus clears it.
        /// </summary>
        private const float StatusSeconds = 3f;
        /// <summary>
        /// Subtracted from the window's width in OnResized to give the content's width.
        /// </summary>
        private const int Padding = 40;

        private readonly CheatPPManager m_manager;
        private readonly OverlordWindow m_window;
        private readonly UiComponent m_content;
        /// <summary>
        /// Kept in the same order as m_choices minus its leading "None", which is what lets
        /// ProductFor and RefreshDisplay convert between the two with a shift of one.
        /// </summary>
        private readonly List<LooseProductEntry> m_products = new List<LooseProductEntry>();
        private readonly List<string> m_choices = new List<string>();

        private IntegerField m_fakePower, m_fakeConsumption, m_fakeComputing;
        private Toggle m_godMode, m_kfkeLabels, m_keepUnityFull, m_pipeSlope;
        private Toggle m_pipesUnderground, m_deleteUnderground, m_depthLabels;
        private DropdownField m_fillProduct;
        private Label m_status;
        /// <summary>
        /// Seconds until the status clears. Zero or less means no countdown is running.
        /// </summary>
        private float m_statusLeft;

        public CheatPPWindow(CheatPPManager manager, OverlordWindow window,
            IEnumerable<LooseProductProto> looseProducts)
        {
            m_manager = manager;
            m_window = window;

            // A null sequence counts as empty, and null protos are skipped, so every entry has a
            // proto.
            foreach (LooseProductProto proto in looseProducts ?? new LooseProductProto[0])
            {
                if (proto == null) continue;
                m_products.Add(new LooseProductEntry
                {
                    Proto = proto,
                    Id = proto.Id.Value,
                    Name = proto.Strings.Name.TranslatedString
                });
            }
            // Sorting by ordinal name fixes the order of the dropdown. If two products share a
            // name, IndexOf finds the first one, so ProductFor always returns that one.
            m_products.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            // Index 0 is "None" and maps to no product.
            m_choices.Add(ModTranslation.Get("None"));
            foreach (LooseProductEntry e in m_products) m_choices.Add(e.Name);

            m_content = new UiComponent();
            m_content.RootElement.name = "CheatPPContent";
            // Build has to run before AddTab, OnResized and RefreshDisplay, because they use the
            // controls it creates.
            Build();

            // AddTab ignores a mod id it already has.
            window.AddTab(ModId, ModTranslation.Get("Cheat++"), m_content);
            OverlordResize.RegisterResizeHandler(ModId, OnResized);
            // Called once here so the content has its width before any resize happens.
            OnResized();
            // Brings the new controls in line with the current settings without firing their
            // callbacks.
            RefreshDisplay();
        }

        private void Build()
        {
            // The three numeric settings are written straight to the statics. Nothing else has to
            // react to them.
            m_fakePower = AddIntField("FakePowerMw", "Fake power (MW)",
                v => CheatPPManager.FakePowerMwStatic = v);
            m_fakeConsumption = AddIntField("FakePowerConsumptionMw", "Fake power consumption (MW)",
                v => CheatPPManager.FakePowerConsumptionMwStatic = v);
            m_fakeComputing = AddIntField("FakeComputingTflops", "Fake computing load (TFlops)",
                v => CheatPPManager.FakeComputingConsumptionTflopsStatic = v);

            m_godMode = AddToggle("GodMode", "Magic wand (god mode)",
                v => CheatPPManager.GodModeStatic = v);
            // These toggles go through the manager because their changes need more work:
            // refreshing the labels or rewriting the pipe protos.
            m_kfkeLabels = AddToggle("KFKELabels", "Show KF/KE labels on storages",
                v => m_manager.SetKFKELabelsEnabled(v));
            m_keepUnityFull = AddToggle("KeepUnityFull", "Keep Unity full",
                v => CheatPPManager.KeepUnityFullStatic = v);
            m_pipeSlope = AddToggle("PipeSlope", "Build pipes along slopes",
                v => m_manager.TogglePipeSlope(v));
            m_pipesUnderground = AddToggle("PipesUnderground", "Allow pipes underground",
                v => m_manager.TogglePipesUnderground(v));
            m_deleteUnderground = AddToggle("DeleteUndergroundPipes", "Bulldoze includes underground pipes",
                v => m_manager.ToggleDeleteUndergroundPipes(v));
            m_depthLabels = AddToggle("ShowPipeDepthLabels", "Show underground pipe depth labels",
                v => m_manager.ToggleShowPipeDepthLabels(v));

            string fillLabel = ModTranslation.Get("Fill product");
            // The dropdown starts at choice 0, "None", whatever SandboxFillProduct holds.
            // RefreshDisplay sets the true choice.
            m_fillProduct = new DropdownField(fillLabel, m_choices, 0);
            m_fillProduct.name = "FillProduct";
            m_fillProduct.RegisterValueChangedCallback(evt =>
            {
                // Maps the chosen name back to its proto. "None" or a name with no product gives
                // null, which clears the fill product.
                LooseProductProto proto = ProductFor(evt.newValue);
                CheatPPManager.SandboxFillProduct = proto;
                SetStatus(fillLabel + ": " + (proto == null ? ModTranslation.Get("None") : evt.newValue));
            });
            m_content.RootElement.Add(m_fillProduct);

            Button fill = new Button(OnFillTool);
            fill.name = "FillTool";
            fill.text = ModTranslation.Get("Toggle fill tool");
            m_content.RootElement.Add(fill);

            m_status = new Label("");
            m_status.name = "Status";
            m_content.RootElement.Add(m_status);
        }

        private IntegerField AddIntField(string id, string label, Action<int> set)
        {
            string text = ModTranslation.Get(label);
            IntegerField field = new IntegerField(text);
            field.name = id;
            field.RegisterValueChangedCallback(evt =>
            {
                // Negative input is clamped. Typing -5 stores 0, and the field is reset to 0
                // without notifying, so the callback does not run a second time.
                int v = Math.Max(0, evt.newValue);
                if (v != evt.newValue) field.SetValueWithoutNotify(v);
                set(v);
                SetStatus(text + ": " + v);
            });
            m_content.RootElement.Add(field);
            return field;
        }

        private Toggle AddToggle(string id, string label, Action<bool> set)
        {
            string text = ModTranslation.Get(label);
            Toggle toggle = new Toggle(text);
            toggle.name = id;
            toggle.RegisterValueChangedCallback(evt =>
            {
                set(evt.newValue);
                SetStatus(text + ": " + ModTranslation.Get(evt.newValue ? "ON" : "OFF"));
            });
            m_content.RootElement.Add(toggle);
            return toggle;
        }

        // Null for "None" or an unknown name.
        private LooseProductProto ProductFor(string choice)
        {
            // Example: with choices [None, Coal, Gravel], "Gravel" is at index 2 and gives
            // m_products[1]. "None" is at index 0 and an unknown name gives -1, and both return
            // null.
            int i = m_choices.IndexOf(choice);
            return i > 0 ? m_products[i - 1].Proto : null;
        }

        /// <summary>Same rule as the fill hotkey.</summary>
        private void OnFillTool()
        {
            LooseProductProto product = CheatPPManager.SandboxFillProduct;
            // An active tool is always turned off, whether or not a product is picked. Turning the
            // tool on needs a product.
            if (CheatPPManager.SandboxFillActive)
            {
                m_manager.DeactivateSandboxFill();
                SetStatus(ModTranslation.Get("Fill tool: OFF"));
            }
            else if (product != null)
            {
                m_manager.ActivateSandboxFill(product);
                SetStatus(ModTranslation.Get("Fill tool: ON"));
            }
            else
            {
                SetStatus(ModTranslation.Get("No product selected!"));
            }
        }

        private void OnResized()
        {
            // Content width is the window's base width plus the extra width from resizing, minus
            // the padding. With no extra width that is 1030 - 40 = 990.
            m_content.RootElement.style.width = m_window.BaseWidth + OverlordResize.ExtraWidth - Padding;
        }

        private void SetStatus(string text)
        {
            m_status.text = text;
            // Each new message restarts the full three-second countdown.
            m_statusLeft = StatusSeconds;
        }

        /// <summary>Counts the status time down and clears the text once it has passed.</summary>
        public void TickStatus(float deltaTime)
        {
            // Once the countdown has run out, this returns at once, so the text is cleared only
            // one time.
            if (m_statusLeft <= 0f) return;
            m_statusLeft -= deltaTime;
            // Starting at 3 seconds with 1-second ticks, the countdown goes 2, 1, 0, and the text
            // is cleared on the third tick.
            if (m_statusLeft <= 0f) m_status.text = "";
        }

        /// <summary>Pushes the current settings into the controls, so hotkey changes show.</summary>
        public void RefreshDisplay()
        {
            m_fakePower.SetValueWithoutNotify(CheatPPManager.FakePowerMwStatic);
            m_fakeConsumption.SetValueWithoutNotify(CheatPPManager.FakePowerConsumptionMwStatic);
            m_fakeComputing.SetValueWithoutNotify(CheatPPManager.FakeComputingConsumptionTflopsStatic);
            m_godMode.SetValueWithoutNotify(CheatPPManager.GodModeStatic);
            m_kfkeLabels.SetValueWithoutNotify(CheatPPManager.KFKELabelsEnabledStatic);
            m_keepUnityFull.SetValueWithoutNotify(CheatPPManager.KeepUnityFullStatic);
            m_pipeSlope.SetValueWithoutNotify(CheatPPManager.PipeSlopeStatic);
            m_pipesUnderground.SetValueWithoutNotify(CheatPPManager.PipesUndergroundStatic);
            m_deleteUnderground.SetValueWithoutNotify(CheatPPManager.DeleteUndergroundPipesStatic);
            m_depthLabels.SetValueWithoutNotify(CheatPPManager.ShowPipeDepthLabelsStatic);

            // Choice 0 is "None", so an unpicked or unknown product (index -1) shows it.
            LooseProductProto picked = CheatPPManager.SandboxFillProduct;
            // The product is matched by id, not by name.
            int index = picked == null ? -1 : m_products.FindIndex(e => e.Id == picked.Id.Value);
            // Adding one skips "None": product 0 shows choice 1, and -1 shows choice 0.
            m_fillProduct.SetValueWithoutNotify(m_choices[index + 1]);
        }
    }
}
