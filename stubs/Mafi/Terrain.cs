// Stand-in for the game's (Mafi) terrain, terrain designations and input commands, used to build
// and run the mod outside the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Terrain
{
    /// <summary>A rectangle of tiles; its vertices run one past its tiles on each axis.</summary>
    public readonly struct RectangleTerrainArea2i
    {
        public RectangleTerrainArea2i(Tile2i origin, RelTile2i size)
        {
            Origin = origin;
            Size = size;
        }

        public Tile2i Origin { get; }
        public RelTile2i Size { get; }

        public bool ContainsTile(Tile2i tile) =>
            tile.X >= Origin.X && tile.Y >= Origin.Y && tile.X < Origin.X + Size.X && tile.Y < Origin.Y + Size.Y;

        public bool ContainsVertex(Tile2i vertex) =>
            vertex.X >= Origin.X && vertex.Y >= Origin.Y && vertex.X <= Origin.X + Size.X && vertex.Y <= Origin.Y + Size.Y;

        public override string ToString() => $"{Origin} + {Size}";
    }

    /// <summary>One terrain tile as seen through its manager.</summary>
    public readonly struct TerrainTile
    {
        public TerrainTile(TerrainManager terrainManager, Tile2iAndIndex coordAndIndex)
        {
            TerrainManager = terrainManager;
            CoordAndIndex = coordAndIndex;
        }

        public TerrainManager TerrainManager { get; }
        public Tile2iAndIndex CoordAndIndex { get; }
        public Tile2i Coord => CoordAndIndex.Coord;
        public HeightTilesF Height => TerrainManager.GetHeight(CoordAndIndex.Coord);
        public bool IsUnderWater => TerrainManager.IsUnderWater(CoordAndIndex.Coord);
    }

    /// <summary>Heights, materials and disruption of every tile, and the ocean's level.</summary>
    public class TerrainManager
    {
        private readonly HeightTilesF[] m_heights;
        private readonly TerrainMaterialSlimId[] m_materials;
        private readonly ThicknessTilesF[] m_disruption;

        public TerrainManager(int width, int height, int initialHeight, TerrainMaterialSlimId material)
        {
            Width = width;
            Height = height;
            m_heights = new HeightTilesF[width * height];
            m_materials = new TerrainMaterialSlimId[width * height];
            m_disruption = new ThicknessTilesF[width * height];
            for (int i = 0; i < m_heights.Length; i++)
            {
                m_heights[i] = new HeightTilesF(initialHeight);
                m_materials[i] = material;
            }
        }

        public int Width { get; }
        public int Height { get; }
        public HeightTilesF WaterLevel { get; set; } = new HeightTilesF(0);

        public int GetIndex(Tile2i tile) => Math.Clamp(tile.Y, 0, Height - 1) * Width + Math.Clamp(tile.X, 0, Width - 1);
        public Tile2iAndIndex ExtendTileIndex(Tile2i tile) => new Tile2iAndIndex(tile, GetIndex(tile));
        public TerrainTile this[Tile2i tile] => new TerrainTile(this, ExtendTileIndex(tile));
        public HeightTilesF GetHeight(Tile2i tile) => m_heights[GetIndex(tile)];
        public bool IsUnderWater(Tile2i tile) => GetHeight(tile) < WaterLevel;
        public TerrainMaterialSlimId GetMaterial(Tile2i tile) => m_materials[GetIndex(tile)];
        public ThicknessTilesF GetDisruption(Tile2i tile) => m_disruption[GetIndex(tile)];

        public void SetHeight(Tile2i tile, HeightTilesF height) => SetHeight(ExtendTileIndex(tile), height, TerrainMaterialSlimIdOption.None);

        /// <summary>Sets the height; material added on top is the given one, or the tile's own.</summary>
        public void SetHeight(Tile2iAndIndex tile, HeightTilesF height, TerrainMaterialSlimIdOption material)
        {
            m_heights[tile.Index] = height;
            if (material.HasValue) m_materials[tile.Index] = material.Value;
        }

        public void DisruptExactly(Tile2iAndIndex tile, ThicknessTilesF thickness)
        {
            m_disruption[tile.Index] = thickness;
        }
    }
}

namespace Mafi.Core.IdsCore
{
    public static class TerrainDesignators
    {
        public static readonly Proto.ID MiningDesignator = new Proto.ID("MiningDesignator");
        public static readonly Proto.ID DumpingDesignator = new Proto.ID("DumpingDesignator");
        public static readonly Proto.ID LevelDesignator = new Proto.ID("LevelDesignator");
        public static readonly Proto.ID ForestryDesignator = new Proto.ID("ForestryDesignator");
    }
}

namespace Mafi.Core.Terrain.Designation
{
    using Mafi.Core.Input;

    public class TerrainDesignationProto : Proto
    {
        public TerrainDesignationProto(Proto.ID id, bool isTerraforming) : base(id.Value, id.Value)
        {
            IsTerraforming = isTerraforming;
        }

        public bool IsTerraforming { get; }
    }

    /// <summary>A square of tiles that should reach one target height.</summary>
    public class TerrainDesignation
    {
        public const int SIZE = 4;

        public TerrainDesignation(TerrainDesignationProto prototype, Tile2i origin, HeightTilesF targetHeight, TerrainManager terrain)
        {
            Prototype = prototype;
            Origin = origin;
            TargetHeight = targetHeight;
            Terrain = terrain;
        }

        public TerrainDesignationProto Prototype { get; }
        public Tile2i Origin { get; }
        public HeightTilesF TargetHeight { get; }
        public TerrainManager Terrain { get; }
        public Tile2i CenterTileCoord => new Tile2i(Origin.X + SIZE / 2, Origin.Y + SIZE / 2);
        public bool IsForestry => Prototype.Id == Mafi.Core.IdsCore.TerrainDesignators.ForestryDesignator;

        /// <summary>Calls the action with each tile and the height it should have.</summary>
        public void ForEachTile(Action<TerrainTile, HeightTilesF> action)
        {
            for (int y = 0; y < SIZE; y++)
                for (int x = 0; x < SIZE; x++)
                    action(Terrain[new Tile2i(Origin.X + x, Origin.Y + y)], TargetHeight);
        }
    }

    /// <summary>Fills the designations in the area at once with the given product.</summary>
    public class QuickFulfillDesignationsCmd : InputCommand
    {
        public QuickFulfillDesignationsCmd(RectangleTerrainArea2i area, ProductProto product)
        {
            Area = area;
            Product = product;
        }

        public RectangleTerrainArea2i Area { get; }
        public Option<ProductProto> Product { get; }
    }

    public class TerrainDesignationsManager : IAction<QuickFulfillDesignationsCmd>
    {
        private readonly TerrainManager m_terrain;
        private readonly Dictionary<Tile2i, TerrainDesignation> m_notFulfilledAreas = new Dictionary<Tile2i, TerrainDesignation>();

        public TerrainDesignationsManager(TerrainManager terrain)
        {
            m_terrain = terrain;
        }

        public TerrainDesignation AddDesignation(TerrainDesignationProto proto, Tile2i origin, HeightTilesF targetHeight)
        {
            var designation = new TerrainDesignation(proto, origin, targetHeight, m_terrain);
            m_notFulfilledAreas[origin] = designation;
            return designation;
        }

        /// <summary>
        /// Instantly raises the dumping designations in the area with the command's product. Tiles
        /// under the water are left for the trucks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke(QuickFulfillDesignationsCmd cmd)
        {
            var material = TerrainMaterialSlimIdOption.None;
            if (cmd.Product.ValueOrNull is LooseProductProto loose && loose.TerrainMaterial.HasValue)
                material = new TerrainMaterialSlimIdOption(loose.TerrainMaterial.Value.SlimId);
            foreach (var designation in m_notFulfilledAreas.Values)
            {
                if (designation.Prototype.Id != Mafi.Core.IdsCore.TerrainDesignators.DumpingDesignator) continue;
                if (!cmd.Area.ContainsVertex(designation.CenterTileCoord)) continue;
                designation.ForEachTile((tile, height) =>
                {
                    if (tile.IsUnderWater || !(tile.Height < height)) return;
                    m_terrain.SetHeight(tile.CoordAndIndex, height, material);
                });
            }
            cmd.SetResultSuccess();
        }
    }
}

namespace Mafi.Core.Input
{
    using Mafi.Core.Terrain;

    public abstract class InputCommand
    {
        public bool IsProcessed { get; private set; }
        public bool ResultSuccess { get; private set; }

        public void SetResultSuccess()
        {
            IsProcessed = true;
            ResultSuccess = true;
        }
    }

    /// <summary>Queues commands from the UI; the sim runs them on its next tick.</summary>
    public class InputScheduler
    {
        private readonly Queue<InputCommand> m_queue = new Queue<InputCommand>();
        private readonly List<object> m_handlers = new List<object>();

        public void AddHandler<T>(IAction<T> handler) where T : InputCommand => m_handlers.Add(handler);

        public void ScheduleInputCmd<T>(T cmd) where T : InputCommand
        {
            lock (m_queue) m_queue.Enqueue(cmd);
        }

        public void ProcessCommands()
        {
            while (true)
            {
                InputCommand cmd;
                lock (m_queue)
                {
                    if (m_queue.Count == 0) return;
                    cmd = m_queue.Dequeue();
                }
                var actionType = typeof(IAction<>).MakeGenericType(cmd.GetType());
                foreach (var handler in m_handlers)
                {
                    if (actionType.IsInstanceOfType(handler))
                        actionType.GetMethod("Invoke").Invoke(handler, new object[] { cmd });
                }
            }
        }
    }
}
