// Stand-in for the Unity engine (UnityEngine), used to build and run the mod outside the game.
// Core object model: Object, GameObject, Component, Transform, MonoBehaviour, Time, Screen, EngineLoop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool m_destroyed;
    public virtual string name { get; set; }
    static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

    /// <summary>
    /// Destroys a GameObject or component immediately, so OnDestroy runs inside this call. Unity
    /// instead defers the actual destruction to the end of the current frame.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (Dead(obj)) return;
        // A Transform is silently left alone here, whereas Unity logs an error when asked to
        // destroy one.
        if (obj is GameObject go) go.DestroyNow();
        else if (obj is Component c) { if (!(c is Transform)) c.DestroyComponent(); }
        else obj.m_destroyed = true;
    }
    /// <summary>
    /// Does nothing here, unlike Unity, which keeps the object alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);
    public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    public override string ToString() => name;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    internal readonly Type Required;
    public RequireComponent(Type requiredComponent) { Required = requiredComponent; }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> s_scene = new List<GameObject>();
    internal readonly List<Component> m_components = new List<Component>();
    bool m_destroying;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name)
    {
        this.name = name;
        transform = (Transform)AddComponent(typeof(Transform));
        s_scene.Add(this);
    }

    /// <summary>The first active GameObject with that name, or null.</summary>
    public static GameObject Find(string name) => s_scene.Find(g => g.name == name && g.activeInHierarchy);

    public Transform transform { get; }
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only sets the flag; Unity would also call OnEnable or OnDisable on the object's behaviours.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    /// <summary>
    /// Awake is not called here but on the next EngineLoop.Step, whereas Unity calls a new
    /// behaviour's Awake inside AddComponent when its GameObject is active.
    /// </summary>
    internal Component AddComponent(Type type)
    {
        foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            if (rc.Required != null && !m_components.Exists(rc.Required.IsInstanceOfType)) AddComponent(rc.Required);
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_gameObject = this;
        m_components.Add(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (var c in m_components) if (c is T t) return t;
        return default;
    }

    // Self and all descendants, active or not.
    public T[] GetComponentsInChildren<T>()
    {
        var list = new List<T>();
        Walk(this, go => { foreach (var c in go.m_components) if (c is T t) list.Add(t); });
        return list.ToArray();
    }

    static void Walk(GameObject go, Action<GameObject> action)
    {
        action(go);
        foreach (var t in go.transform.m_children.ToArray()) Walk(t.gameObject, action);
    }

    // Calls OnDestroy on this and its children's behaviours, then deactivates, detaches and removes them.
    internal void DestroyNow()
    {
        if (m_destroying) return;
        m_destroying = true;
        Walk(this, go => { foreach (var c in go.m_components.ToArray()) if (c is MonoBehaviour mb && !mb.m_destroyed) EngineLoop.Call(mb, "OnDestroy"); });
        activeSelf = false;
        transform.SetParent(null, false);
        Walk(this, go =>
        {
            go.m_destroyed = true;
            s_scene.Remove(go);
            foreach (var c in go.m_components) c.m_destroyed = true;
        });
    }
}

public class Component : Object
{
    internal GameObject m_gameObject;
    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.transform;
    public override string name { get => m_gameObject?.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
    public T GetComponent<T>() => m_gameObject != null ? m_gameObject.GetComponent<T>() : default;

    internal void DestroyComponent()
    {
        if (this is MonoBehaviour mb) EngineLoop.Call(mb, "OnDestroy");
        m_gameObject?.m_components.Remove(this);
        m_destroyed = true;
    }
}

/// <summary>
/// Toggling enabled calls neither OnEnable nor OnDisable, unlike Unity.
/// </summary>
public class Behaviour : Component { public bool enabled { get; set; } = true; }
public class MonoBehaviour : Behaviour { internal bool m_awoken, m_started; }

public class Transform : Component
{
    internal readonly List<Transform> m_children = new List<Transform>();
    Transform m_parent;
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent { get => m_parent; set => SetParent(value, true); }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent == null) parent = null;
        for (var p = parent; p != null; p = p.m_parent) if (p == this) return;
        Vector3 world = position;
        m_parent?.m_children.Remove(this);
        m_parent = parent;
        parent?.m_children.Add(this);
        if (worldPositionStays) position = world;
    }

    public Vector3 position
    {
        get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * Vector3.Scale(m_parent.lossyScale, localPosition);
        set
        {
            if (m_parent == null) { localPosition = value; return; }
            Vector3 v = Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position), s = m_parent.lossyScale;
            localPosition = new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);
        }
    }

    public Quaternion rotation
    {
        get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
        set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }

    public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
    /// <summary>
    /// Matches a direct child's name only, whereas Unity's Transform.Find also accepts a
    /// slash-separated path to a deeper descendant.
    /// </summary>
    public Transform Find(string name) => m_children.Find(c => c.name == name);
    public int childCount => m_children.Count;
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }
    public static float timeScale { get; set; } = 1f;

    internal static void Advance(float dt)
    {
        frameCount++;
        unscaledDeltaTime = dt;
        deltaTime = dt * timeScale;
        time += deltaTime;
        unscaledTime += dt;
    }

    internal static void Reset()
    {
        time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
        frameCount = 0;
        timeScale = 1f;
    }
}

public static class Screen
{
    /// <summary>
    /// Fixed at 1920 by 1080 until SetResolution is called, while Unity reports the real screen
    /// size.
    /// </summary>
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;
    public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
}

// Stand-in only (not Unity API): the host drives frames with Step and clears the scene with Reset.
public static class EngineLoop
{
    static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

    // Calls a message method (any visibility, declared on the type or a base) if present.
    // Exceptions are written to stderr and swallowed, as Unity logs and continues.
    internal static void Call(MonoBehaviour mb, string name)
    {
        Type type = mb.GetType();
        if (!s_methods.TryGetValue((type, name), out var mi))
        {
            for (var t = type; t != typeof(MonoBehaviour) && mi == null; t = t.BaseType)
                mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            s_methods[(type, name)] = mi;
        }
        try { mi?.Invoke(mb, null); }
        catch (TargetInvocationException e) { Console.Error.WriteLine(type.Name + "." + name + ": " + e.InnerException); }
    }

    static bool Live(MonoBehaviour mb) => !mb.m_destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

    public static void Step(float deltaTime = 1f / 60f)
    {
        Time.Advance(deltaTime);
        var all = new List<MonoBehaviour>();
        foreach (var go in GameObject.s_scene.ToArray())
            if (go.activeInHierarchy)
                foreach (var c in go.m_components) if (c is MonoBehaviour mb && mb.enabled) all.Add(mb);
        // Only Awake, Start, Update, LateUpdate and OnGUI are sent, so unlike in Unity, OnEnable
        // never follows Awake.
        foreach (var mb in all) if (!mb.m_awoken && Live(mb)) { mb.m_awoken = true; Call(mb, "Awake"); }
        foreach (var mb in all) if (!mb.m_started && Live(mb)) { mb.m_started = true; Call(mb, "Start"); }
        foreach (var mb in all) if (Live(mb)) Call(mb, "Update");
        foreach (var mb in all) if (Live(mb)) Call(mb, "LateUpdate");
        GUI.s_drawn.Clear();
        // OnGUI runs once per step, whereas Unity calls it several times a frame, once per GUI
        // event.
        foreach (var mb in all) if (Live(mb)) Call(mb, "OnGUI");
        Input.EndFrame();
    }

    public static void Reset()
    {
        foreach (var go in GameObject.s_scene.ToArray()) Object.Destroy(go);
        GameObject.s_scene.Clear();
        Time.Reset();
        Input.ReleaseAll();
        Input.SetMousePosition(Vector3.zero);
        Screen.SetResolution(1920, 1080, true);
        GUI.s_drawn.Clear();
        UIElements.PointerCaptureHelper.s_captures.Clear();
    }
}
