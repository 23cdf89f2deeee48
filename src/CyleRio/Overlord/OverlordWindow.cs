using System.Collections.Generic;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace CyleRio.Overlord
{
    /// <summary>
    /// The window the author's mods share: a tab bar with one tab per mod above the content of the
    /// active tab. Hidden until shown; its size is the base size plus the resize extras.
    /// </summary>
    public class OverlordWindow
    {
        private readonly UiComponent m_tabBar;
        private readonly UiComponent m_content;
        private readonly Dictionary<string, UiComponent> m_tabs = new Dictionary<string, UiComponent>();

        public OverlordWindow(UiRoot root)
        {
            Frame = new UiComponent();
            VisualElement frame = Frame.RootElement;
            frame.name = "OverlordWindow";
            frame.style.position = Position.Absolute;
            frame.style.left = 60f;
            frame.style.top = 40f;
            frame.style.backgroundColor = new StyleColor(new Color(0.12f, 0.12f, 0.14f, 0.95f));
            Frame.VisibleForRender(false);

            m_tabBar = new UiComponent();
            m_tabBar.RootElement.style.flexDirection = FlexDirection.Row;
            Frame.Add(m_tabBar);

            m_content = new UiComponent();
            Frame.Add(m_content);

            root.Add(Frame);
            OverlordResize.AttachGrip(Frame, this);
            ApplySize();
        }

        public int BaseWidth => 1030;
        public int BaseHeight => 1000;

        /// <summary>The id of the mod whose tab is shown.</summary>
        public string ActiveModId { get; private set; }

        public UiComponent Frame { get; }

        public bool IsVisible => Frame.IsVisible;

        /// <summary>Adds a mod's tab and its button; the first tab added becomes active.</summary>
        public void AddTab(string modId, string title, UiComponent content)
        {
            if (modId == null || content == null || m_tabs.ContainsKey(modId)) return;
            m_tabs[modId] = content;
            content.VisibleForRender(false);
            m_content.Add(content);

            Button button = new Button(() => SelectTab(modId));
            button.name = "Tab_" + modId;
            button.text = title;
            m_tabBar.Add(new UiComponent(button));

            if (ActiveModId == null) SelectTab(modId);
        }

        /// <summary>Shows that tab's content only.</summary>
        public void SelectTab(string modId)
        {
            if (modId == null || !m_tabs.ContainsKey(modId)) return;
            foreach (KeyValuePair<string, UiComponent> kv in m_tabs)
                kv.Value.VisibleForRender(kv.Key == modId);
            ActiveModId = modId;
            OverlordResize.UpdateGripVisibility(ActiveModId);
        }

        public void Show()
        {
            Frame.VisibleForRender(true);
        }

        public void Hide()
        {
            Frame.VisibleForRender(false);
        }

        public void Toggle()
        {
            if (IsVisible) Hide();
            else Show();
        }

        /// <summary>Frame size = base size + the resize extras.</summary>
        public void ApplySize()
        {
            Frame.RootElement.style.width = BaseWidth + OverlordResize.ExtraWidth;
            Frame.RootElement.style.height = BaseHeight + OverlordResize.ExtraHeight;
        }
    }
}
