// Stand-in for the game's (Mafi) transports (pipes and conveyors): prototypes, trajectories,
// path finding, construction checks, pillars, occupied vertices and support checks, used to build
// and run the mod outside the game. The originals refuse what lies under the ground.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;

namespace Mafi.Core.Entities.Static.Layout
{
    [Flags]
    public enum LayoutTileConstraint
    {
        None = 0,
        Ground = 1,
        UsingPillar = 2,
    }
}

namespace Mafi.Core.Builds
{
    /// <summary>How a pillar can attach below a transport tile.</summary>
    public enum TransportPillarAttachmentType
    {
        None,
        Straight,
    }
}

namespace Mafi.Core.Factory.Pumps
{
    /// <summary>The ports of a transport: which kind of product flows through it.</summary>
    public class TransportPortsShape
    {
        public TransportPortsShape(ProductType allowedProductType)
        {
            AllowedProductType = allowedProductType;
        }

        public ProductType AllowedProductType { get; }
    }
}

namespace Mafi.Core.Factory.Transports
{
    using Mafi.Core.Builds;
    using Mafi.Core.Factory.Pumps;

    public class TransportProto : Proto
    {
        /// <summary>Horizontal tiles a transport needs per tile of height change.</summary>
        public RelTile1i ZStepLength;

        public TransportProto(string id, ProductType productType, int zStepLength, int maxPillarSupportRadius) : base(id, id)
        {
            PortsShape = new TransportPortsShape(productType);
            ZStepLength = new RelTile1i(zStepLength);
            MaxPillarSupportRadius = new RelTile1i(maxPillarSupportRadius);
        }

        public TransportPortsShape PortsShape { get; }
        public RelTile1i MaxPillarSupportRadius { get; }
    }

    public readonly struct TransportTileSupportInfo
    {
        public TransportTileSupportInfo(Tile3i position, TransportPillarAttachmentType pillarAttachmentType)
        {
            Position = position;
            PillarAttachmentType = pillarAttachmentType;
        }

        public Tile3i Position { get; }
        public TransportPillarAttachmentType PillarAttachmentType { get; }
    }

    public readonly struct TransportOccupiedVertex
    {
        public TransportOccupiedVertex(Tile2i coord, int lowZ, int highZ, LayoutTileConstraint constraint)
        {
            Coord = coord;
            LowZ = lowZ;
            HighZ = highZ;
            Constraint = constraint;
        }

        public Tile2i Coord { get; }
        public int LowZ { get; }
        public int HighZ { get; }
        public LayoutTileConstraint Constraint { get; }
    }

    public static class TransportOccupiedVertexExtensions
    {
        public static LayoutTileConstraint CombineConstraint(this ImmutableArray<TransportOccupiedVertex> vertices)
        {
            var result = LayoutTileConstraint.None;
            foreach (var v in vertices) result |= v.Constraint;
            return result;
        }
    }

    public class TransportCutOutResult
    {
        public Option<TransportTrajectory> CutOutSubTransport;
    }

    /// <summary>The pivots of a transport and every tile on the path between them.</summary>
    public class TransportTrajectory
    {
        public TransportTrajectory(TransportProto proto, ImmutableArray<Tile3i> pivots)
        {
            TransportProto = proto;
            Pivots = pivots;
            var tiles = new List<Tile3i>();
            for (int i = 0; i < pivots.Length; i++)
            {
                if (i == 0) { tiles.Add(pivots[0]); continue; }
                var a = pivots[i - 1];
                var b = pivots[i];
                int steps = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
                if (steps == 0) { tiles.Add(b); continue; }
                for (int s = 1; s <= steps; s++)
                {
                    int z = a.Z + (int)Math.Round((b.Z - a.Z) * s / (double)steps);
                    tiles.Add(new Tile3i(a.X + Math.Sign(b.X - a.X) * s, a.Y + Math.Sign(b.Y - a.Y) * s, z));
                }
            }
            Tiles = tiles.ToImmutableArray();
            TilesSupportInfo = tiles.Select((t, k) => new TransportTileSupportInfo(t,
                (k > 0 && tiles[k - 1].Z != t.Z) || (k < tiles.Count - 1 && tiles[k + 1].Z != t.Z)
                    ? TransportPillarAttachmentType.None : TransportPillarAttachmentType.Straight)).ToImmutableArray();
        }

        public TransportProto TransportProto { get; }
        public ImmutableArray<Tile3i> Pivots { get; }
        public ImmutableArray<Tile3i> Tiles { get; }
        public ImmutableArray<TransportTileSupportInfo> TilesSupportInfo { get; }

        /// <summary>A trajectory through the given tiles: their ends and every turn are pivots.</summary>
        public static TransportTrajectory FromTiles(TransportProto proto, IList<Tile3i> tiles)
        {
            var pivots = new List<Tile3i> { tiles[0] };
            for (int i = 1; i < tiles.Count - 1; i++)
            {
                var before = new Tile3i(tiles[i].X - tiles[i - 1].X, tiles[i].Y - tiles[i - 1].Y, tiles[i].Z - tiles[i - 1].Z);
                var after = new Tile3i(tiles[i + 1].X - tiles[i].X, tiles[i + 1].Y - tiles[i].Y, tiles[i + 1].Z - tiles[i].Z);
                if (before != after) pivots.Add(tiles[i]);
            }
            if (tiles.Count > 1) pivots.Add(tiles[tiles.Count - 1]);
            return new TransportTrajectory(proto, pivots.ToImmutableArray());
        }

        /// <summary>The stretches of the path inside the area that can be cut out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetSubTrajectoriesInArea(RectangleTerrainArea2i area, Lyst<TransportTrajectory> subTrajectories, out bool entireTrajectoryIsInArea)
        {
            entireTrajectoryIsInArea = Tiles.All(t => area.ContainsTile(t.Xy));
            if (entireTrajectoryIsInArea) return;
            int start = -1;
            for (int i = 0; i <= Tiles.Length; i++)
            {
                bool inside = i < Tiles.Length && area.ContainsTile(Tiles[i].Xy);
                if (inside && start < 0) start = i;
                if (inside || start < 0) continue;
                if (CanCutOut(Tiles[start], Tiles[i - 1], false, true, out var result, out _))
                    subTrajectories.Add(result.CutOutSubTransport.Value);
                start = -1;
            }
        }

        /// <summary>The part of the path from start to end, both on it.</summary>
        public bool CanCutOut(Tile3i start, Tile3i end, bool allowOnlyFullCut, bool allowEndsCut, out TransportCutOutResult result,
            out string error, bool ignoreTerrainCollision = false)
        {
            result = new TransportCutOutResult();
            error = null;
            int i = IndexOf(start);
            int j = IndexOf(end);
            if (i < 0 || j < 0)
            {
                error = "Not on this transport.";
                return false;
            }
            if (i > j) (i, j) = (j, i);
            if (allowOnlyFullCut && (i > 0 || j < Tiles.Length - 1) || !allowEndsCut && (i == 0 || j == Tiles.Length - 1))
            {
                error = "Cannot cut here.";
                return false;
            }
            result.CutOutSubTransport = FromTiles(TransportProto, Tiles.Skip(i).Take(j - i + 1).ToList());
            return true;
        }

        public int IndexOf(Tile3i tile)
        {
            for (int i = 0; i < Tiles.Length; i++)
                if (Tiles[i] == tile) return i;
            return -1;
        }
    }

    public class Transport : StaticEntity
    {
        private ImmutableArray<TransportOccupiedVertex> m_occupiedVerticesCache;
        private LayoutTileConstraint m_occVertsCombinedConstraintCache;
        private readonly TerrainManager m_terrain;

        public Transport(TransportTrajectory trajectory, ImmutableArray<Tile3i> pillars, TerrainManager terrain)
            : base(AreaOf(trajectory), 1)
        {
            Trajectory = trajectory;
            Pillars = pillars;
            m_terrain = terrain;
            computeOccVerts();
        }

        public TransportProto Prototype => Trajectory.TransportProto;
        public TransportTrajectory Trajectory { get; }
        public ImmutableArray<Tile3i> Pillars { get; }
        public ImmutableArray<Tile3i> OccupiedTiles => Trajectory.Tiles;
        public ImmutableArray<TransportOccupiedVertex> OccupiedVertices => m_occupiedVerticesCache;

        private static RectangleTerrainArea2i AreaOf(TransportTrajectory t)
        {
            int minX = t.Tiles.Min(p => p.X), minY = t.Tiles.Min(p => p.Y);
            return new RectangleTerrainArea2i(new Tile2i(minX, minY),
                new RelTile2i(t.Tiles.Max(p => p.X) - minX + 1, t.Tiles.Max(p => p.Y) - minY + 1));
        }

        /// <summary>Vertices the transport occupies; tiles under the ground occupy none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void computeOccVerts()
        {
            var above = OccupiedTiles.Where(t => t.Z >= TransportHelper.GetLowestNonCollidingHeight(m_terrain[t.Xy]).Value);
            m_occupiedVerticesCache = TransportHelper.ComputeOccupiedVertices(above.ToImmutableArray(), mergeLooseEnds: true);
            m_occVertsCombinedConstraintCache = m_occupiedVerticesCache.CombineConstraint();
        }
    }

    public static class TransportHelper
    {
        /// <summary>The lowest height a transport may have on this tile without hitting the terrain.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HeightTilesI GetLowestNonCollidingHeight(TerrainTile tile)
        {
            return new HeightTilesI(tile.Height.Value.ToIntFloored());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HeightTilesI GetPillarBaseHeight(TerrainTile tile)
        {
            return new HeightTilesI(tile.Height.Value.ToIntFloored());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsAtGroundWithNoNeedForPillarBelow(TerrainTile tile, HeightTilesI height)
        {
            return height.Value == GetPillarBaseHeight(tile).Value;
        }

        public static bool IsAtGround(TerrainTile tile, HeightTilesI height) => IsAtGroundWithNoNeedForPillarBelow(tile, height);

        /// <summary>One vertex per tile; with mergeLooseEnds, tiles on one column share a vertex.</summary>
        public static ImmutableArray<TransportOccupiedVertex> ComputeOccupiedVertices(ImmutableArray<Tile3i> tiles, bool mergeLooseEnds)
        {
            var result = new List<TransportOccupiedVertex>();
            foreach (var t in tiles)
            {
                int last = result.Count - 1;
                if (mergeLooseEnds && last >= 0 && result[last].Coord == t.Xy)
                {
                    var v = result[last];
                    result[last] = new TransportOccupiedVertex(v.Coord, Math.Min(v.LowZ, t.Z), Math.Max(v.HighZ, t.Z), v.Constraint);
                    continue;
                }
                result.Add(new TransportOccupiedVertex(t.Xy, t.Z, t.Z, LayoutTileConstraint.None));
            }
            return result.ToImmutableArray();
        }
    }

    public class TransportsConstructionHelper
    {
        private readonly TerrainManager m_terrain;

        public TransportsConstructionHelper(TerrainManager terrain)
        {
            m_terrain = terrain;
        }

        /// <summary>True when no tile of the trajectory lies in the terrain.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckTerrainCollision(TransportTrajectory trajectory)
        {
            return trajectory.Tiles.All(t => t.Z >= TransportHelper.GetLowestNonCollidingHeight(m_terrain[t.Xy]).Value);
        }

        /// <summary>
        /// Pillars so that every tile above the ground is within the support radius of one; a tile
        /// at the ground supports itself. Fails when a tile lies under the ground.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFindPillarsForTrajectory(TransportTrajectory trajectory, out ImmutableArray<Tile3i> supportedTiles,
            out int newPillarsCount, out int reusedPillarsCount)
        {
            supportedTiles = ImmutableArray<Tile3i>.Empty;
            newPillarsCount = 0;
            reusedPillarsCount = 0;
            var infos = trajectory.TilesSupportInfo;
            int radius = Math.Max(1, trajectory.TransportProto.MaxPillarSupportRadius.Value);
            var supported = new bool[infos.Length];
            for (int i = 0; i < infos.Length; i++)
            {
                var pos = infos[i].Position;
                var tile = m_terrain[pos.Xy];
                if (pos.Z < TransportHelper.GetPillarBaseHeight(tile).Value) return false;
                if (TransportHelper.IsAtGround(tile, new HeightTilesI(pos.Z))) Mark(supported, i, radius);
            }
            var pillars = new List<Tile3i>();
            for (int i = 0; i < infos.Length; i++)
            {
                if (supported[i] || infos[i].PillarAttachmentType == TransportPillarAttachmentType.None) continue;
                pillars.Add(infos[i].Position);
                Mark(supported, i, radius);
            }
            if (supported.Any(s => !s)) return false;
            supportedTiles = pillars.ToImmutableArray();
            newPillarsCount = pillars.Count;
            return true;
        }

        private static void Mark(bool[] supported, int center, int radius)
        {
            for (int j = Math.Max(0, center - radius); j <= Math.Min(supported.Length - 1, center + radius); j++)
                supported[j] = true;
        }
    }

    /// <summary>Finds a straight or L-shaped path between two pivots that the prototype allows.</summary>
    public class TransportPathFinder
    {
        private static readonly RelTile2i s_unitX = new RelTile2i(1, 0);
        private static readonly RelTile2i s_unitY = new RelTile2i(0, 1);
        private readonly TerrainManager m_terrain;
        private TransportProto m_proto;

        public TransportPathFinder(TerrainManager terrain)
        {
            m_terrain = terrain;
        }

        public bool TryFindPath(TransportProto proto, Tile3i start, Tile3i goal, out TransportTrajectory trajectory, out string error)
        {
            m_proto = proto;
            var pivots = new List<Tile3i> { start };
            if (start.X != goal.X && start.Y != goal.Y) pivots.Add(new Tile3i(goal.X, start.Y, start.Z));
            pivots.Add(goal);
            trajectory = new TransportTrajectory(proto, pivots.ToImmutableArray());
            error = null;
            for (int i = 1; i < pivots.Count; i++)
            {
                var step = pivots[i].Xy - pivots[i - 1].Xy;
                if (!step.IsParallelTo(s_unitX) && !step.IsParallelTo(s_unitY))
                {
                    error = "Transports run along the axes only.";
                    return false;
                }
                int length = Math.Abs(step.X) + Math.Abs(step.Y);
                if (length > 0 && Math.Abs(pivots[i].Z - pivots[i - 1].Z) * proto.ZStepLength.Value > length)
                {
                    error = "Too steep.";
                    return false;
                }
            }
            foreach (var tile in trajectory.Tiles)
            {
                if (isCollidingWithTerrain(tile))
                {
                    error = "Collides with the terrain.";
                    return false;
                }
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool isCollidingWithTerrain(Tile3i tile)
        {
            return tile.Z < TransportHelper.GetLowestNonCollidingHeight(m_terrain[tile.Xy]).Value;
        }
    }

    /// <summary>Builds transports after the construction checks, keeps them supported, bulldozes them.</summary>
    public class TransportsManager
    {
        private readonly EntitiesManager m_entities;
        private readonly TerrainManager m_terrain;
        private readonly TransportsConstructionHelper m_helper;

        public TransportsManager(EntitiesManager entities, TerrainManager terrain, TransportsConstructionHelper helper)
        {
            m_entities = entities;
            m_terrain = terrain;
            m_helper = helper;
        }

        public Transport TryBuild(TransportTrajectory trajectory, out string error)
        {
            error = null;
            if (!m_helper.CheckTerrainCollision(trajectory))
            {
                error = "Collides with the terrain.";
                return null;
            }
            if (!m_helper.TryFindPillarsForTrajectory(trajectory, out var pillars, out _, out _))
            {
                error = "Cannot be supported.";
                return null;
            }
            var transport = m_entities.Add(new Transport(trajectory, pillars, m_terrain));
            checkTransportSupportedAt(transport);
            return transport.IsDestroyed ? null : transport;
        }

        public IEnumerable<Transport> All => m_entities.GetAllEntitiesOfType<Transport>();

        public void SimUpdate()
        {
            foreach (var transport in All) checkTransportSupportedAt(transport);
        }

        /// <summary>Removes every part of a transport inside the area; what is left stays.</summary>
        public void BulldozeArea(RectangleTerrainArea2i area)
        {
            foreach (var transport in All)
            {
                var subs = new Lyst<TransportTrajectory>();
                transport.Trajectory.GetSubTrajectoriesInArea(area, subs, out bool entire);
                if (!entire && subs.Count == 0) continue;
                m_entities.Remove(transport);
                if (entire) continue;
                var tiles = transport.Trajectory.Tiles;
                var removed = new bool[tiles.Length];
                foreach (var sub in subs)
                    foreach (var t in sub.Tiles) removed[transport.Trajectory.IndexOf(t)] = true;
                var piece = new List<Tile3i>();
                for (int i = 0; i <= tiles.Length; i++)
                {
                    if (i < tiles.Length && !removed[i]) { piece.Add(tiles[i]); continue; }
                    if (piece.Count > 0)
                        m_entities.Add(new Transport(TransportTrajectory.FromTiles(transport.Prototype, piece), transport.Pillars, m_terrain));
                    piece.Clear();
                }
            }
        }

        /// <summary>A transport with a tile in the terrain, or too far from support, is removed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void checkTransportSupportedAt(Transport transport)
        {
            int radius = Math.Max(1, transport.Prototype.MaxPillarSupportRadius.Value);
            var tiles = transport.OccupiedTiles;
            for (int i = 0; i < tiles.Length; i++)
            {
                int ground = TransportHelper.GetPillarBaseHeight(m_terrain[tiles[i].Xy]).Value;
                bool supported = tiles[i].Z >= ground;
                if (supported && tiles[i].Z > ground)
                {
                    supported = false;
                    for (int j = Math.Max(0, i - radius); j <= Math.Min(tiles.Length - 1, i + radius); j++)
                    {
                        var t = tiles[j];
                        if (transport.Pillars.Contains(t) || t.Z == TransportHelper.GetPillarBaseHeight(m_terrain[t.Xy]).Value)
                            supported = true;
                    }
                }
                if (!supported)
                {
                    m_entities.Remove(transport);
                    return;
                }
            }
        }
    }
}
