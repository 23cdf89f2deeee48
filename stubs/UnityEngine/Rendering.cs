// Stand-in for the Unity engine (UnityEngine), used to build and run the mod outside the game.
// Camera, physics raycast, colliders, renderers, materials, textures, sprites and immediate-mode GUI.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum TextAlignment { Left, Center, Right }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextureFormat { RGBA32, ARGB32, RGB24 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp }

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float aspect => (float)Screen.width / Screen.height;

    public static Camera main
    {
        get
        {
            foreach (var go in GameObject.s_scene)
                if (go.activeInHierarchy && go.tag == "MainCamera")
                    foreach (var c in go.m_components) if (c is Camera cam && cam.enabled) return cam;
            return null;
        }
    }

    public Ray ScreenPointToRay(Vector3 pos)
    {
        float t = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
        var d = new Vector3((pos.x / Screen.width * 2f - 1f) * t * aspect, (pos.y / Screen.height * 2f - 1f) * t, 1f);
        return new Ray(transform.position, transform.rotation * d.normalized);
    }
}

public static class Physics
{
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        bool found = false;
        foreach (var go in GameObject.s_scene)
        {
            if (!go.activeInHierarchy) continue;
            foreach (var c in go.m_components)
            {
                if (!(c is Collider col) || !col.enabled) continue;
                if (!col.bounds.IntersectRay(ray, out float d) || d < 0f || d > maxDistance) continue;
                if (found && d >= hitInfo.distance) continue;
                found = true;
                hitInfo = new RaycastHit { point = ray.GetPoint(d), distance = d, collider = col };
            }
        }
        return found;
    }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    public override Bounds bounds
    {
        get
        {
            Vector3 s = transform.lossyScale;
            var abs = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            return new Bounds(transform.position + Vector3.Scale(s, center), Vector3.Scale(abs, size));
        }
    }
}

public class Renderer : Component
{
    Bounds? m_bounds;
    Material m_instance;
    public bool enabled { get; set; } = true;
    // Stand-in: world-space bounds are whatever the placing code set; default is zero-size at the position.
    public Bounds bounds { get => m_bounds ?? new Bounds(transform.position, Vector3.zero); set => m_bounds = value; }
    public Material sharedMaterial { get; set; }
    public Material material
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = sharedMaterial != null ? new Material(sharedMaterial) : new Material(Shader.Find("Standard"));
                m_instance.name = (sharedMaterial != null ? sharedMaterial.name : "Default-Material") + " (Instance)";
                sharedMaterial = m_instance;
            }
            return m_instance;
        }
        set { m_instance = value; sharedMaterial = value; }
    }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
}

public class MeshRenderer : Renderer { }

public class SpriteRenderer : Renderer
{
    public Sprite sprite { get; set; }
    public Color color { get; set; } = Color.white;
    public int sortingOrder { get; set; }
}

public class LineRenderer : Renderer
{
    readonly List<Vector3> m_positions = new List<Vector3>();
    public int positionCount
    {
        get => m_positions.Count;
        set
        {
            value = Math.Max(0, value);
            if (value < m_positions.Count) m_positions.RemoveRange(value, m_positions.Count - value);
            while (m_positions.Count < value) m_positions.Add(Vector3.zero);
        }
    }
    public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < m_positions.Count) m_positions[index] = position; }
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public bool useWorldSpace { get; set; } = true;
    public int numCapVertices { get; set; }
    public int numCornerVertices { get; set; }
}

[RequireComponent(typeof(MeshRenderer))]
public class TextMesh : Component
{
    public string text { get; set; }
    public int fontSize { get; set; }
    public float characterSize { get; set; } = 1f;
    public TextAnchor anchor { get; set; }
    public TextAlignment alignment { get; set; }
    public FontStyle fontStyle { get; set; }
    public Color color { get; set; } = Color.white;
}

public class Shader : Object
{
    // Stand-in: every name is found.
    public static Shader Find(string name) => new Shader { name = name };
}

public class Material : Object
{
    readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

    public Material(Shader shader) { this.shader = shader; name = shader?.name; }
    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        renderQueue = source.renderQueue;
        m_floats = new Dictionary<string, float>(source.m_floats);
        m_colors = new Dictionary<string, Color>(source.m_colors);
    }

    public Shader shader { get; set; }
    public int renderQueue { get; set; } = 2000;
    public Color color { get => m_colors.TryGetValue("_Color", out var c) ? c : Color.white; set => m_colors["_Color"] = value; }
    public void SetInt(string name, int value) => m_floats[name] = value;
}

public class Texture : Object
{
    public virtual int width { get; set; }
    public virtual int height { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height) { this.width = width; this.height = height; }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
}

public static class ImageConversion
{
    static readonly byte[] s_png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>Reads the PNG header size into the texture; false for non-PNG data.</summary>
    public static bool LoadImage(this Texture2D tex, byte[] data)
    {
        if (tex == null || data == null || data.Length < 24) return false;
        for (int i = 0; i < 8; i++) if (data[i] != s_png[i]) return false;
        tex.width = BigEndian(data, 16);
        tex.height = BigEndian(data, 20);
        return true;
    }

    static int BigEndian(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    // Stand-in: pivot is kept exactly as passed.
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
        new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name };
}

public class GUIStyleState
{
    public Color textColor { get; set; } = Color.black;
}

public class GUIStyle
{
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        if (other == null) return;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        normal = new GUIStyleState { textColor = other.normal.textColor };
    }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public GUIStyleState normal { get; set; } = new GUIStyleState();
}

public class GUISkin
{
    public GUIStyle label { get; set; } = new GUIStyle();
}

public static class GUI
{
    /// <summary>Stand-in only: one label drawn by GUI.Label.</summary>
    public readonly record struct DrawnLabel(Rect Position, string Text, GUIStyle Style);

    internal static readonly List<DrawnLabel> s_drawn = new List<DrawnLabel>();

    public static GUISkin skin { get; set; } = new GUISkin();
    public static void Label(Rect position, string text) => Label(position, text, skin.label);
    public static void Label(Rect position, string text, GUIStyle style) => s_drawn.Add(new DrawnLabel(position, text, style));

    /// <summary>Stand-in only: labels drawn in the current frame's OnGUI pass (cleared when EngineLoop.Step starts OnGUI).</summary>
    public static IReadOnlyList<DrawnLabel> DrawnLabels => s_drawn;
}
