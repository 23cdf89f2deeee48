// Stand-in for the game's (Mafi) UI toolkit, used to build and run the mod outside the game:
// a component wraps one UIElements VisualElement; the UI root wraps the panel's visual tree.
using System.Collections.Generic;
using Mafi.Localization;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Component
{
    public class UiComponent
    {
        private readonly List<UiComponent> m_children = new List<UiComponent>();

        public UiComponent() : this(new VisualElement()) { }

        public UiComponent(VisualElement element)
        {
            RootElement = element;
        }

        public VisualElement RootElement { get; }

        public IEnumerable<UiComponent> AllChildren => m_children;

        public bool IsVisible => RootElement.style.display != DisplayStyle.None;

        public void Add(UiComponent child)
        {
            if (child == null) return;
            m_children.Add(child);
            RootElement.Add(child.RootElement);
        }

        public void Remove(UiComponent child)
        {
            if (child == null || !m_children.Remove(child)) return;
            RootElement.Remove(child.RootElement);
        }

        public UiComponent Tooltip(LocStrFormatted? text)
        {
            RootElement.tooltip = text?.Value;
            return this;
        }

        public UiComponent VisibleForRender(bool visible)
        {
            RootElement.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            return this;
        }
    }
}

namespace Mafi.Unity.UiToolkit
{
    /// <summary>The root of the game's UI: the visual tree of the panel the game renders into.</summary>
    public class UiRoot : Component.UiComponent
    {
        public UiRoot(Panel panel) : base(panel.visualTree)
        {
            Panel = panel;
        }

        public Panel Panel { get; }
    }
}

namespace Mafi.Localization
{
    public readonly struct LocStrFormatted
    {
        public LocStrFormatted(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }

    public static class LocStrExtensions
    {
        /// <summary>Marks an already translated string as displayable text.</summary>
        public static LocStrFormatted AsLoc(this string text) => new LocStrFormatted(text);
    }
}
