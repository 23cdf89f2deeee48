// Stand-in for the game's (Mafi) prototypes and products, used to build and run the mod outside
// the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Localization;

namespace Mafi.Localization
{
    public readonly struct LocStr
    {
        public LocStr(string text)
        {
            TranslatedString = text;
        }

        public string TranslatedString { get; }
    }
}

namespace Mafi.Core.Prototypes
{
    public abstract class Proto
    {
        protected Proto(string id, string name)
        {
            Id = new ID(id);
            Strings = new Str(new LocStr(name ?? id));
        }

        public ID Id { get; }
        public Str Strings { get; }

        public readonly struct ID : IEquatable<ID>
        {
            public ID(string value)
            {
                Value = value;
            }

            public string Value { get; }

            public static bool operator ==(ID a, ID b) => a.Equals(b);
            public static bool operator !=(ID a, ID b) => !a.Equals(b);
            public bool Equals(ID other) => Value == other.Value;
            public override bool Equals(object obj) => obj is ID id && Equals(id);
            public override int GetHashCode() => Value?.GetHashCode() ?? 0;
            public override string ToString() => Value;
        }

        public readonly struct Str
        {
            public Str(LocStr name)
            {
                Name = name;
            }

            public LocStr Name { get; }
        }

        public override string ToString() => Id.Value;
    }

    /// <summary>All prototypes of the game.</summary>
    public class ProtosDb
    {
        private readonly List<Proto> m_protos = new List<Proto>();

        public T Add<T>(T proto) where T : Proto
        {
            m_protos.Add(proto);
            return proto;
        }

        public IEnumerable<T> All<T>() where T : Proto => m_protos.OfType<T>();
    }
}

namespace Mafi.Core.Products
{
    using Mafi.Core.Prototypes;

    public readonly struct ProductType : IEquatable<ProductType>
    {
        public ProductType(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool Equals(ProductType other) => Name == other.Name;
        public override bool Equals(object obj) => obj is ProductType t && Equals(t);
        public override int GetHashCode() => Name?.GetHashCode() ?? 0;
    }

    public abstract class ProductProto : Proto
    {
        protected ProductProto(string id, string name) : base(id, name) { }

        public abstract ProductType Type { get; }
    }

    public class LooseProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType("Loose");

        public LooseProductProto(string id, string name, TerrainMaterialProto terrainMaterial) : base(id, name)
        {
            TerrainMaterial = terrainMaterial;
        }

        public override ProductType Type => ProductType;

        /// <summary>The material this product becomes when dumped on the terrain, if any.</summary>
        public Option<TerrainMaterialProto> TerrainMaterial { get; }
    }

    public class FluidProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType("Fluid");

        public FluidProductProto(string id, string name) : base(id, name) { }

        public override ProductType Type => ProductType;
    }

    public class CountableProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType("Countable");

        public CountableProductProto(string id, string name) : base(id, name) { }

        public override ProductType Type => ProductType;
    }

    public readonly struct TerrainMaterialSlimId : IEquatable<TerrainMaterialSlimId>
    {
        public readonly byte Value;

        public TerrainMaterialSlimId(byte value)
        {
            Value = value;
        }

        public bool Equals(TerrainMaterialSlimId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is TerrainMaterialSlimId s && Equals(s);
        public override int GetHashCode() => Value;
    }

    /// <summary>A material slim id, or none (the tile keeps its own material).</summary>
    public readonly struct TerrainMaterialSlimIdOption
    {
        public static readonly TerrainMaterialSlimIdOption None = default;
        private readonly int m_value;

        public TerrainMaterialSlimIdOption(TerrainMaterialSlimId id)
        {
            m_value = id.Value + 1;
        }

        public bool HasValue => m_value > 0;
        public TerrainMaterialSlimId Value => new TerrainMaterialSlimId((byte)(m_value - 1));
    }

    public class TerrainMaterialProto : Proto
    {
        public TerrainMaterialProto(string id, string name, byte slimId) : base(id, name)
        {
            SlimId = new TerrainMaterialSlimId(slimId);
        }

        public TerrainMaterialSlimId SlimId { get; }
    }
}
