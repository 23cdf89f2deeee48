// Stand-in for the Unity engine (UnityEngine), used to build and run the mod outside the game.
// Value types: vectors, quaternion, colour, rect, bounds, ray, raycast hit, plus Mathf.
#pragma warning disable CS0660, CS0661 // == without Equals/GetHashCode overrides (approximate equality, as in Unity)
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new Vector2(0f, 0f);
    public static Vector2 one => new Vector2(1f, 1f);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    public static Vector2 operator *(float d, Vector2 a) => a * d;
    public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    public static bool operator ==(Vector2 a, Vector2 b) => (Vector3)a == (Vector3)b;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    public override string ToString() => "(" + Vector3.F(x) + ", " + Vector3.F(y) + ")";
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }
    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public float magnitude => (float)Math.Sqrt(Dot(this, this));
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => Dot(a - b, a - b) < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    internal static string F(float f) => f.ToString("F2", CultureInfo.InvariantCulture);
    public override string ToString() => "(" + F(x) + ", " + F(y) + ", " + F(z) + ")";
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        Vector3 n = axis.normalized;
        float h = angle * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(h);
        return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
    }

    // Degrees; rotates around z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    public static Quaternion Inverse(Quaternion q)
    {
        float n = Dot(q, q);
        return n <= 0f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }

    static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    /// <summary>
    /// The absolute value makes q and -q compare equal here. Unity compares the dot product without
    /// it, so those two differ there.
    /// </summary>
    public static bool operator ==(Quaternion a, Quaternion b) => Math.Abs(Dot(a, b)) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color white => new Color(1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f);
    public static Color red => new Color(1f, 0f, 0f);
    public static bool operator ==(Color p, Color q) => new Vector3(p.r - q.r, p.g - q.g, p.b - q.b) == Vector3.zero && Math.Abs(p.a - q.a) < 1e-5f;
    public static bool operator !=(Color p, Color q) => !(p == q);
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
    public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
}

public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

    // Slab test; distance is the entry distance (negative when the ray starts inside).
    public bool IntersectRay(Ray ray, out float distance)
    {
        distance = 0f;
        float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
        Vector3 o = ray.origin, d = ray.direction, lo = min, hi = max;
        float[] O = { o.x, o.y, o.z }, D = { d.x, d.y, d.z }, L = { lo.x, lo.y, lo.z }, H = { hi.x, hi.y, hi.z };
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(D[i]) < 1e-8f) { if (O[i] < L[i] || O[i] > H[i]) return false; continue; }
            float t1 = (L[i] - O[i]) / D[i], t2 = (H[i] - O[i]) / D[i];
            tMin = Math.Max(tMin, Math.Min(t1, t2));
            tMax = Math.Min(tMax, Math.Max(t1, t2));
            if (tMin > tMax) return false;
        }
        if (tMax < 0f) return false;
        distance = tMin;
        return true;
    }
}

public struct Ray
{
    Vector3 m_direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_direction = direction.normalized; }
    public Vector3 origin { get; set; }
    public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
    public Vector3 GetPoint(float distance) => origin + m_direction * distance;
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
    public Transform transform => collider != null ? collider.transform : null;
}

public static class Mathf
{
    public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static float Abs(float f) => Math.Abs(f);
    public static int Abs(int i) => Math.Abs(i);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Tan(float f) => (float)Math.Tan(f);
}
