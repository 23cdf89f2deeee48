// Stand-in for the Unity engine (UnityEngine), used to build and run the mod outside the game.
// A small UIElements subset: elements, inline style, events with bubbling, pointer capture, fields.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements;

public interface IEventHandler { void SendEvent(EventBase e); }

public delegate void EventCallback<in TEventType>(TEventType evt);

public abstract class EventBase
{
    public IEventHandler target { get; set; }
    public bool isPropagationStopped { get; private set; }
    public void StopPropagation() => isPropagationStopped = true;
}

public abstract class PointerEventBase : EventBase
{
    public int pointerId { get; set; }
    public int button { get; set; }
    public int clickCount { get; set; }
    public Vector3 position { get; set; }
    public Vector3 localPosition { get; set; }
}

public class PointerDownEvent : PointerEventBase { }
public class PointerMoveEvent : PointerEventBase { }
public class PointerUpEvent : PointerEventBase { }
public class PointerEnterEvent : PointerEventBase { }
public class PointerLeaveEvent : PointerEventBase { }
public class PointerCaptureOutEvent : EventBase { public int pointerId { get; set; } }
public class ClickEvent : EventBase { }

public class ChangeEvent<T> : EventBase
{
    public T previousValue { get; set; }
    public T newValue { get; set; }
}

public abstract class CallbackEventHandler : IEventHandler
{
    readonly Dictionary<Type, List<(Delegate cb, Action<EventBase> run)>> m_callbacks = new Dictionary<Type, List<(Delegate, Action<EventBase>)>>();

    internal virtual CallbackEventHandler ParentHandler => null;

    public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
    {
        if (callback == null) return;
        if (!m_callbacks.TryGetValue(typeof(TEventType), out var list)) m_callbacks[typeof(TEventType)] = list = new List<(Delegate, Action<EventBase>)>();
        if (list.Exists(x => x.cb.Equals(callback))) return;
        list.Add((callback, e => callback((TEventType)e)));
    }

    public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
    {
        if (callback != null && m_callbacks.TryGetValue(typeof(TEventType), out var list)) list.RemoveAll(x => x.cb.Equals(callback));
    }

    public void SendEvent(EventBase e)
    {
        if (e == null) return;
        CallbackEventHandler receiver = this;
        if (e is PointerEventBase p && PointerCaptureHelper.GetCapturingElement(p.pointerId) is CallbackEventHandler capturing) receiver = capturing;
        e.target = receiver;
        for (var h = receiver; h != null && !e.isPropagationStopped; h = h.ParentHandler)
            if (h.m_callbacks.TryGetValue(e.GetType(), out var list))
                foreach (var entry in list.ToArray()) entry.run(e);
    }
}

public static class PointerCaptureHelper
{
    internal static readonly Dictionary<int, IEventHandler> s_captures = new Dictionary<int, IEventHandler>();

    public static void CapturePointer(this IEventHandler handler, int pointerId)
    {
        if (handler == null) return;
        s_captures.TryGetValue(pointerId, out var previous);
        s_captures[pointerId] = handler;
        // The element that held the capture is told it lost it.
        if (previous != null && previous != handler) previous.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
    }
    public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => handler != null && s_captures.TryGetValue(pointerId, out var h) && h == handler;
    public static void ReleasePointer(this IEventHandler handler, int pointerId) { if (HasPointerCapture(handler, pointerId)) s_captures.Remove(pointerId); }
    public static IEventHandler GetCapturingElement(int pointerId) => s_captures.TryGetValue(pointerId, out var h) ? h : null;
}

public enum Position { Relative, Absolute }
public enum PickingMode { Position, Ignore }
public enum DisplayStyle { Flex, None }
public enum MouseButton { LeftMouse = 0, RightMouse = 1, MiddleMouse = 2 }
public enum FlexDirection { Column, Row }

public struct StyleLength
{
    public StyleLength(float v) { value = v; }
    public float value { get; set; }
    public static implicit operator StyleLength(float v) => new StyleLength(v);
}

public struct StyleColor
{
    public StyleColor(Color v) { value = v; }
    public Color value { get; set; }
    public static implicit operator StyleColor(Color v) => new StyleColor(v);
}

public interface IStyle
{
    Position position { get; set; }
    StyleLength left { get; set; }
    StyleLength top { get; set; }
    StyleLength right { get; set; }
    StyleLength bottom { get; set; }
    StyleLength width { get; set; }
    StyleLength height { get; set; }
    StyleColor backgroundColor { get; set; }
    DisplayStyle display { get; set; }
    FlexDirection flexDirection { get; set; }
}

sealed class InlineStyle : IStyle
{
    public Position position { get; set; }
    public StyleLength left { get; set; }
    public StyleLength top { get; set; }
    public StyleLength right { get; set; }
    public StyleLength bottom { get; set; }
    public StyleLength width { get; set; }
    public StyleLength height { get; set; }
    public StyleColor backgroundColor { get; set; }
    public DisplayStyle display { get; set; }
    public FlexDirection flexDirection { get; set; }
}

public interface IPanel { VisualElement visualTree { get; } }

/// <summary>Stand-in host class (not Unity API): a panel of a given pixel size owning a visual tree.</summary>
public class Panel : IPanel
{
    public Panel(int width, int height)
    {
        Width = width;
        Height = height;
        visualTree = new VisualElement { name = "root", m_ownPanel = this };
    }
    public VisualElement visualTree { get; }
    public int Width { get; set; }
    public int Height { get; set; }
    public void Resize(int w, int h) { Width = w; Height = h; }
}

public class VisualElement : CallbackEventHandler
{
    readonly List<VisualElement> m_children = new List<VisualElement>();
    internal Panel m_ownPanel;

    public string name { get; set; }
    public IStyle style { get; } = new InlineStyle();
    public PickingMode pickingMode { get; set; }
    public string tooltip { get; set; }
    public VisualElement parent { get; private set; }
    public bool visible { get; set; } = true;
    public bool enabledSelf { get; private set; } = true;
    public void SetEnabled(bool value) => enabledSelf = value;
    internal override CallbackEventHandler ParentHandler => parent;

    public void Add(VisualElement child)
    {
        if (child == null || child == this) return;
        child.RemoveFromHierarchy();
        m_children.Add(child);
        child.parent = this;
    }

    public void Remove(VisualElement element)
    {
        if (element != null && m_children.Remove(element)) element.parent = null;
    }

    public void RemoveFromHierarchy() => parent?.Remove(this);

    public void Clear()
    {
        foreach (var c in m_children) c.parent = null;
        m_children.Clear();
    }

    public int childCount => m_children.Count;
    public VisualElement this[int index] => m_children[index];
    public IEnumerable<VisualElement> Children() => m_children.ToArray();

    public IPanel panel => (IPanel)m_ownPanel ?? parent?.panel;

    public Rect worldBound => m_ownPanel != null
        ? new Rect(0f, 0f, m_ownPanel.Width, m_ownPanel.Height)
        : new Rect(0f, 0f, style.width.value, style.height.value);
}

public class TextElement : VisualElement { public virtual string text { get; set; } }

public class Label : TextElement
{
    public Label() { }
    public Label(string text) { this.text = text; }
}

public class Button : TextElement
{
    public Button() : this(null) { }
    public Button(Action clickEvent)
    {
        if (clickEvent != null) clicked += clickEvent;
        RegisterCallback<ClickEvent>(e => { if (enabledSelf) clicked?.Invoke(); });
    }
    public event Action clicked;
}

public interface INotifyValueChanged<T>
{
    T value { get; set; }
    void SetValueWithoutNotify(T newValue);
}

public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
{
    TValueType m_value;
    protected BaseField(string label) { this.label = label; }
    public string label { get; set; }

    public virtual TValueType value
    {
        get => m_value;
        set
        {
            if (EqualityComparer<TValueType>.Default.Equals(m_value, value)) return;
            var previous = m_value;
            m_value = value;
            SendEvent(new ChangeEvent<TValueType> { previousValue = previous, newValue = value });
        }
    }

    public virtual void SetValueWithoutNotify(TValueType newValue) => m_value = newValue;
}

public static class INotifyValueChangedExtensions
{
    public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
    {
        if (!(control is CallbackEventHandler h)) return false;
        h.RegisterCallback(callback);
        return true;
    }

    public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
    {
        if (!(control is CallbackEventHandler h)) return false;
        h.UnregisterCallback(callback);
        return true;
    }
}

public class Toggle : BaseField<bool>
{
    public Toggle() : this(null) { }
    public Toggle(string label) : base(label) { }
}

public class IntegerField : BaseField<int>
{
    public IntegerField() : this(null) { }
    public IntegerField(string label) : base(label) { }
}

public class TextField : BaseField<string>
{
    public TextField() : this(null) { }
    public TextField(string label) : base(label) { SetValueWithoutNotify(""); }
}

public class DropdownField : BaseField<string>
{
    public DropdownField() : base(null) { }
    public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
    {
        this.choices = choices ?? new List<string>();
        if (defaultIndex >= 0 && defaultIndex < this.choices.Count) SetValueWithoutNotify(this.choices[defaultIndex]);
    }

    public List<string> choices { get; set; } = new List<string>();

    public int index
    {
        get => choices == null ? -1 : choices.IndexOf(value);
        set { if (choices != null && value >= 0 && value < choices.Count) this.value = choices[value]; }
    }
}

public class ScrollView : VisualElement { public ScrollView() { } }
