// Stand-in for the game's (Mafi) core value types, collections and services, used to build and
// run the mod outside the game. Plain implementations of only the members that are used.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Mafi
{
    public readonly struct Option<T> where T : class
    {
        public static readonly Option<T> None = default;
        private readonly T m_value;

        public Option(T value)
        {
            m_value = value;
        }

        public bool HasValue => m_value != null;
        public bool IsNone => m_value == null;
        public T Value => m_value ?? throw new InvalidOperationException("Option has no value.");
        public T ValueOrNull => m_value;

        public static implicit operator Option<T>(T value) => new Option<T>(value);
        public static bool operator ==(Option<T> a, Option<T> b) => ReferenceEquals(a.m_value, b.m_value);
        public static bool operator !=(Option<T> a, Option<T> b) => !(a == b);
        public override bool Equals(object obj) => obj is Option<T> o && o == this;
        public override int GetHashCode() => m_value?.GetHashCode() ?? 0;
    }

    /// <summary>The game's log; errors are kept so a host can read them.</summary>
    public static class Log
    {
        public static readonly List<string> Errors = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string message)
        {
            Errors.Add(message);
        }
    }

    /// <summary>A handler of a command of type T.</summary>
    public interface IAction<in T>
    {
        void Invoke(T obj);
    }

    /// <summary>Fixed-point number with 16 fractional bits.</summary>
    public readonly struct Fix32 : IComparable<Fix32>
    {
        public readonly int RawValue;

        private Fix32(int raw)
        {
            RawValue = raw;
        }

        public static Fix32 FromInt(int value) => new Fix32(value << 16);
        public int ToIntFloored() => RawValue >> 16;
        public float ToFloat() => RawValue / 65536f;
        public bool IsZero => RawValue == 0;
        public bool IsNegative => RawValue < 0;
        public bool IsPositive => RawValue > 0;
        public int CompareTo(Fix32 other) => RawValue.CompareTo(other.RawValue);
        public static Fix32 operator +(Fix32 a, Fix32 b) => new Fix32(a.RawValue + b.RawValue);
        public static Fix32 operator -(Fix32 a, Fix32 b) => new Fix32(a.RawValue - b.RawValue);
        public override string ToString() => ToFloat().ToString("0.###");
    }

    /// <summary>Electricity per tick, in kW.</summary>
    public readonly struct Electricity : IEquatable<Electricity>
    {
        public static readonly Electricity Zero = default;
        public readonly long Value;

        public Electricity(long kw)
        {
            Value = kw;
        }

        public static Electricity FromMw(int mw) => new Electricity(mw * 1000L);
        public bool IsPositive => Value > 0;
        public bool IsNegative => Value < 0;
        public static Electricity Min(Electricity a, Electricity b) => a.Value <= b.Value ? a : b;
        public static Electricity operator +(Electricity a, Electricity b) => new Electricity(a.Value + b.Value);
        public static Electricity operator -(Electricity a, Electricity b) => new Electricity(a.Value - b.Value);
        public bool Equals(Electricity other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Electricity e && Equals(e);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => (Value / 1000.0).ToString("0.###") + " MW";
    }

    /// <summary>Computing per tick, in GFlops.</summary>
    public readonly struct Computing : IEquatable<Computing>
    {
        public static readonly Computing Zero = default;
        public readonly long Value;

        public Computing(long gflops)
        {
            Value = gflops;
        }

        public static Computing FromTFlops(int tflops) => new Computing(tflops * 1000L);
        public static Computing operator +(Computing a, Computing b) => new Computing(a.Value + b.Value);
        public static Computing operator -(Computing a, Computing b) => new Computing(a.Value - b.Value);
        public bool Equals(Computing other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Computing c && Equals(c);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => (Value / 1000.0).ToString("0.###") + " TFlops";
    }

    /// <summary>A terrain height in tiles, fractional.</summary>
    public readonly struct HeightTilesF
    {
        public readonly Fix32 Value;

        public HeightTilesF(Fix32 value)
        {
            Value = value;
        }

        public HeightTilesF(int value) : this(Fix32.FromInt(value)) { }

        public static ThicknessTilesF operator -(HeightTilesF a, HeightTilesF b) => new ThicknessTilesF(a.Value - b.Value);
        public static HeightTilesF operator +(HeightTilesF a, ThicknessTilesF b) => new HeightTilesF(a.Value + b.Value);
        public static bool operator <(HeightTilesF a, HeightTilesF b) => a.Value.RawValue < b.Value.RawValue;
        public static bool operator >(HeightTilesF a, HeightTilesF b) => a.Value.RawValue > b.Value.RawValue;
        public override string ToString() => Value.ToString();
    }

    /// <summary>A height in whole tiles.</summary>
    public readonly struct HeightTilesI : IEquatable<HeightTilesI>
    {
        public static readonly HeightTilesI MinValue = new HeightTilesI(int.MinValue);
        public readonly int Value;

        public HeightTilesI(int value)
        {
            Value = value;
        }

        public static bool operator <=(HeightTilesI a, HeightTilesI b) => a.Value <= b.Value;
        public static bool operator >=(HeightTilesI a, HeightTilesI b) => a.Value >= b.Value;
        public bool Equals(HeightTilesI other) => Value == other.Value;
        public override bool Equals(object obj) => obj is HeightTilesI h && Equals(h);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    /// <summary>A thickness (height difference) in tiles, fractional.</summary>
    public readonly struct ThicknessTilesF
    {
        public static readonly ThicknessTilesF Zero = default;
        public static readonly ThicknessTilesF One = new ThicknessTilesF(Fix32.FromInt(1));
        public readonly Fix32 Value;

        public ThicknessTilesF(Fix32 value)
        {
            Value = value;
        }

        public ThicknessTilesF(int value) : this(Fix32.FromInt(value)) { }

        public bool IsZero => Value.IsZero;
        public bool IsNegative => Value.IsNegative;
        public bool IsPositive => Value.IsPositive;
        public override string ToString() => Value.ToString();
    }

    public readonly struct RelTile1i : IEquatable<RelTile1i>
    {
        public readonly int Value;

        public RelTile1i(int value)
        {
            Value = value;
        }

        public bool Equals(RelTile1i other) => Value == other.Value;
        public override bool Equals(object obj) => obj is RelTile1i r && Equals(r);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    public readonly struct RelTile2i : IEquatable<RelTile2i>
    {
        public readonly int X;
        public readonly int Y;

        public RelTile2i(int x, int y)
        {
            X = x;
            Y = y;
        }

        public bool IsZero => X == 0 && Y == 0;

        /// <summary>Whether both vectors lie on one line; a zero vector has no direction.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsParallelTo(RelTile2i other)
        {
            if (IsZero || other.IsZero) return false;
            return (long)X * other.Y == (long)Y * other.X;
        }

        public bool Equals(RelTile2i other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is RelTile2i r && Equals(r);
        public override int GetHashCode() => X * 7919 + Y;
        public override string ToString() => $"({X}, {Y})";
    }

    public readonly struct Tile2i : IEquatable<Tile2i>
    {
        public readonly int X;
        public readonly int Y;

        public Tile2i(int x, int y)
        {
            X = x;
            Y = y;
        }

        public static RelTile2i operator -(Tile2i a, Tile2i b) => new RelTile2i(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Tile2i a, Tile2i b) => a.Equals(b);
        public static bool operator !=(Tile2i a, Tile2i b) => !a.Equals(b);
        public bool Equals(Tile2i other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Tile2i t && Equals(t);
        public override int GetHashCode() => X * 7919 + Y;
        public override string ToString() => $"({X}, {Y})";
    }

    public readonly struct Tile3i : IEquatable<Tile3i>
    {
        public readonly int X;
        public readonly int Y;
        public readonly int Z;

        public Tile3i(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Tile2i Xy => new Tile2i(X, Y);
        public static bool operator ==(Tile3i a, Tile3i b) => a.Equals(b);
        public static bool operator !=(Tile3i a, Tile3i b) => !a.Equals(b);
        public bool Equals(Tile3i other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Tile3i t && Equals(t);
        public override int GetHashCode() => (X * 7919 + Y) * 31 + Z;
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    /// <summary>A tile with its index in the terrain's arrays.</summary>
    public readonly struct Tile2iAndIndex
    {
        public readonly Tile2i Coord;
        public readonly int Index;

        public Tile2iAndIndex(Tile2i coord, int index)
        {
            Coord = coord;
            Index = index;
        }
    }

    /// <summary>Hands the game's services to whoever asks for them by type.</summary>
    public class DependencyResolver
    {
        private readonly List<object> m_instances = new List<object>();

        public void Register(object instance)
        {
            m_instances.Add(instance);
        }

        public bool TryResolve<T>(out T instance) where T : class
        {
            instance = m_instances.OfType<T>().FirstOrDefault();
            return instance != null;
        }

        public T Resolve<T>() where T : class
        {
            return TryResolve(out T instance) ? instance : throw new InvalidOperationException("No " + typeof(T).Name + " registered.");
        }
    }
}

namespace Mafi.Collections
{
    public class Lyst<T> : List<T>
    {
        public Lyst() { }

        public Lyst(IEnumerable<T> items) : base(items) { }
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly struct ImmutableArray<T> : IEnumerable<T>
    {
        public static readonly ImmutableArray<T> Empty = new ImmutableArray<T>(Array.Empty<T>());
        private readonly T[] m_items;

        public ImmutableArray(T[] items)
        {
            m_items = items;
        }

        public int Length => m_items?.Length ?? 0;
        public bool IsEmpty => Length == 0;
        public T this[int index] => m_items[index];
        public T First => m_items[0];
        public T Last => m_items[m_items.Length - 1];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ImmutableArrayExtensions
    {
        public static ImmutableArray<T> ToImmutableArray<T>(this IEnumerable<T> items) => new ImmutableArray<T>(items.ToArray());
    }
}

namespace Mafi.Core.Mods
{
    /// <summary>A mod the game loads: the game creates it and calls Initialize once.</summary>
    public interface IMod
    {
        string Name { get; }

        void Initialize(DependencyResolver resolver);
    }
}
