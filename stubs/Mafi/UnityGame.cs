// Stand-in for the game's (Mafi) Unity side: input controllers, the terrain cursor, the transport
// build tool and its preview, the camera model and the objects drawn for entities, used to build
// and run the mod outside the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Input;
using Mafi.Core.Terrain;
using UnityEngine;

namespace Mafi.Unity
{
    public static class TileVectorExtensions
    {
        /// <summary>World position of the tile's centre; a tile is 2 units on each axis.</summary>
        public static Vector3 ToCenterVector3(this Tile3i tile) => new Vector3((tile.X + 0.5f) * 2f, tile.Z * 2f, (tile.Y + 0.5f) * 2f);
    }
}

namespace Mafi.Unity.InputControl
{
    /// <summary>A tool that takes the input while it is active.</summary>
    public interface IUnityInputController
    {
        void Activate();

        void Deactivate();

        /// <summary>Called once a frame while active; true when the input was used.</summary>
        bool InputUpdate(InputScheduler inputScheduler);
    }

    /// <summary>Runs the active input controller each frame; one is active at a time.</summary>
    public class UnityInputManager
    {
        private readonly InputScheduler m_scheduler;

        public UnityInputManager(InputScheduler scheduler)
        {
            m_scheduler = scheduler;
        }

        public IUnityInputController ActiveController { get; private set; }

        public void ActivateNewController(IUnityInputController controller)
        {
            if (ActiveController == controller) return;
            ActiveController?.Deactivate();
            ActiveController = controller;
            controller?.Activate();
        }

        public void DeactivateController(IUnityInputController controller)
        {
            if (ActiveController != controller || controller == null) return;
            ActiveController = null;
            controller.Deactivate();
        }

        public void Update() => ActiveController?.InputUpdate(m_scheduler);
    }

    /// <summary>The terrain point under the mouse, and the height a build tool adds to it.</summary>
    public class TerrainCursor
    {
        private readonly TerrainManager m_terrain;
        private ThicknessTilesF m_relativeHeight;

        public TerrainCursor(TerrainManager terrain)
        {
            m_terrain = terrain;
        }

        public ThicknessTilesF RelativeHeight => m_relativeHeight;

        /// <summary>The game's raise and lower keys.</summary>
        public void ChangeRelativeHeight(int delta) => m_relativeHeight = new ThicknessTilesF(m_relativeHeight.Value + Fix32.FromInt(delta));

        /// <summary>The surface tile under the mouse; a cursor lowered into the ground has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryComputeTerrainPosition(out Tile3i position)
        {
            position = default;
            if (m_relativeHeight.IsNegative) return false;
            var cam = UnityEngine.Camera.main;
            if (cam == null) return false;
            var ray = cam.ScreenPointToRay(Input.mousePosition);
            if (ray.direction.y >= 0f) return false;
            var point = ray.GetPoint(-ray.origin.y / ray.direction.y);
            var tile = new Tile2i(Mathf.FloorToInt(point.x / 2f), Mathf.FloorToInt(point.z / 2f));
            if (tile.X < 0 || tile.Y < 0 || tile.X >= m_terrain.Width || tile.Y >= m_terrain.Height) return false;
            position = new Tile3i(tile.X, tile.Y, m_terrain.GetHeight(tile).Value.ToIntFloored());
            return true;
        }
    }
}

namespace Mafi.Unity.InputControl.Factory
{
    public readonly struct TransportPreviewSpec
    {
        public TransportPreviewSpec(Option<TransportTrajectory> okTraj, Option<TransportTrajectory> errTraj)
        {
            OkTraj = okTraj;
            ErrTraj = errTraj;
        }

        public Option<TransportTrajectory> OkTraj { get; }
        public Option<TransportTrajectory> ErrTraj { get; }
    }

    /// <summary>Shows the transport being placed.</summary>
    public class TransportPreviewVisualizer
    {
        public bool IsShown { get; private set; }
        public TransportPreviewSpec LastSpec { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowPreview(TransportPreviewSpec previewSpec)
        {
            LastSpec = previewSpec;
            IsShown = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear()
        {
            IsShown = false;
        }
    }
}

namespace Mafi.Unity.Ui.Controllers
{
    using Mafi.Unity.InputControl;
    using Mafi.Unity.InputControl.Factory;

    /// <summary>
    /// The transport build tool: each frame it picks the cursor position and previews the path
    /// from the last pivot; a left click fixes a pivot, the second one builds the transport.
    /// </summary>
    public class TransportBuildController : IUnityInputController
    {
        private readonly TerrainManager m_terrain;
        private readonly TerrainCursor m_terrainCursor;
        private readonly TransportPathFinder m_pathFinder;
        private readonly TransportPreviewVisualizer m_preview;
        private readonly TransportsManager m_transports;
        private readonly Lyst<Tile3i> m_pivots = new Lyst<Tile3i>();
        private Option<TransportProto> m_currTransportProto;
        private Tile3i? m_hovered;

        public TransportBuildController(TerrainManager terrain, TerrainCursor cursor, TransportPathFinder pathFinder,
            TransportPreviewVisualizer preview, TransportsManager transports)
        {
            m_terrain = terrain;
            m_terrainCursor = cursor;
            m_pathFinder = pathFinder;
            m_preview = preview;
            m_transports = transports;
        }

        public TerrainCursor TerrainCursor => m_terrainCursor;
        public bool IsActive { get; private set; }
        public Option<TransportProto> CurrentProto => m_currTransportProto;
        public Tile3i? HoveredPosition => m_hovered;
        public IReadOnlyList<Tile3i> Pivots => m_pivots;
        public Transport LastBuilt { get; private set; }
        public string LastError { get; private set; }

        public void SetProto(TransportProto proto) => m_currTransportProto = proto;

        public void Activate() => IsActive = true;

        public void Deactivate()
        {
            IsActive = false;
            m_pivots.Clear();
            m_hovered = null;
            m_preview.Clear();
        }

        public bool InputUpdate(InputScheduler inputScheduler)
        {
            if (m_currTransportProto.IsNone) return false;
            m_hovered = pickAtCursorPosition();
            if (m_hovered == null)
            {
                m_preview.Clear();
                return false;
            }
            if (m_pivots.Count > 0)
            {
                bool ok = m_pathFinder.TryFindPath(m_currTransportProto.Value, m_pivots[m_pivots.Count - 1], m_hovered.Value,
                    out var trajectory, out var error);
                LastError = error;
                m_preview.ShowPreview(ok ? new TransportPreviewSpec(trajectory, Option<TransportTrajectory>.None)
                    : new TransportPreviewSpec(Option<TransportTrajectory>.None, trajectory));
            }
            if (!Input.GetMouseButtonDown(0)) return false;
            transportDown();
            return true;
        }

        /// <summary>The cursor tile, moved by the cursor's relative height in whole z steps and kept out of the terrain.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Tile3i? pickAtCursorPosition()
        {
            if (!m_terrainCursor.TryComputeTerrainPosition(out var position)) return null;
            int step = Math.Max(1, m_currTransportProto.Value.ZStepLength.Value);
            int relative = m_terrainCursor.RelativeHeight.Value.ToIntFloored();
            int z = position.Z + relative / step * step;
            int lowest = TransportHelper.GetLowestNonCollidingHeight(m_terrain[position.Xy]).Value;
            return new Tile3i(position.X, position.Y, Math.Max(z, lowest));
        }

        /// <summary>Fixes the hovered position as a pivot; the second pivot builds the transport.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void transportDown()
        {
            if (m_hovered == null) return;
            if (m_pivots.Count == 0)
            {
                m_pivots.Add(m_hovered.Value);
                return;
            }
            if (m_pathFinder.TryFindPath(m_currTransportProto.Value, m_pivots[0], m_hovered.Value, out var trajectory, out var error))
                LastBuilt = m_transports.TryBuild(trajectory, out error);
            LastError = error;
            m_pivots.Clear();
            m_preview.Clear();
        }
    }
}

namespace Mafi.Unity.Camera
{
    /// <summary>Moves the main camera with the arrow keys or the mouse at a screen edge.</summary>
    public class OrbitalCameraModel
    {
        public int PanUpdates { get; private set; }

        public void Update() => processKeyboardAndEdgePan();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool processKeyboardAndEdgePan()
        {
            PanUpdates++;
            var cam = UnityEngine.Camera.main;
            if (cam == null) return false;
            var m = Input.mousePosition;
            float dx = (Input.GetKey(KeyCode.RightArrow) || m.x >= Screen.width - 2 ? 1f : 0f) - (Input.GetKey(KeyCode.LeftArrow) || m.x <= 1 ? 1f : 0f);
            float dz = (Input.GetKey(KeyCode.UpArrow) || m.y >= Screen.height - 2 ? 1f : 0f) - (Input.GetKey(KeyCode.DownArrow) || m.y <= 1 ? 1f : 0f);
            if (dx == 0f && dz == 0f) return false;
            cam.transform.position += new Vector3(dx, 0f, dz) * (20f * Time.unscaledDeltaTime);
            return true;
        }
    }
}

namespace Mafi.Unity.Entities
{
    /// <summary>One GameObject per placed building, with a mesh and a collider the size of the building.</summary>
    public class EntitiesRenderer
    {
        private readonly Dictionary<EntityId, GameObject> m_objects = new Dictionary<EntityId, GameObject>();

        public EntitiesRenderer(EntitiesManager entities)
        {
            entities.EntityAdded += OnAdded;
            entities.EntityRemoved += OnRemoved;
        }

        public bool TryGetGameObject(Entity entity, out GameObject go) => m_objects.TryGetValue(entity.Id, out go) && go != null;

        private void OnAdded(Entity entity)
        {
            if (!(entity is StaticEntity e) || entity is Transport) return;
            var go = new GameObject(entity.GetType().Name + "_" + entity.Id.Value);
            var size = new Vector3(e.Area.Size.X * 2f, e.HeightTiles * 2f, e.Area.Size.Y * 2f);
            go.transform.position = new Vector3(e.Area.Origin.X * 2f + size.x / 2f, 0f, e.Area.Origin.Y * 2f + size.z / 2f);
            go.AddComponent<MeshRenderer>().bounds = new Bounds(go.transform.position + new Vector3(0f, size.y / 2f, 0f), size);
            var collider = go.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, size.y / 2f, 0f);
            collider.size = size;
            m_objects[entity.Id] = go;
        }

        private void OnRemoved(Entity entity)
        {
            if (!m_objects.TryGetValue(entity.Id, out var go)) return;
            m_objects.Remove(entity.Id);
            UnityEngine.Object.Destroy(go);
        }
    }
}
