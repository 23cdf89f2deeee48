using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Terrain;
using UnityEngine;
using UnityEngine.Rendering;

namespace CheatPP {
    // Draws a floating depth number over every buried pipe end while the
    // pipes-underground cheat and its depth label setting are on and a pipe
    // is being placed.
    //
    // The scan runs on the sim side: the dispatched rebuild walks the
    // transports, keeps the pipes whose first/last pivot lies under the
    // terrain surface, and stashes plain-number payloads for the main thread.
    // Depth is pivot.Z - height.Value.ToIntFloored().
    //
    // Labels are TextMesh objects drawn with ZTest Always, no depth write and
    // a high renderQueue, so they stay readable. They float over the pivot's
    // surface tile and turn toward the camera every frame.
    public class UndergroundPipeDepthLabelsBehaviour : MonoBehaviour {
        private const float REFRESH_INTERVAL = 1.5f;
        private const float Y_LIFT = 1f;
        private readonly List<GameObject> _labels = new List<GameObject>();
        private IEntitiesManager _entitiesManager;
        private bool _lastShown;
        private float _refreshTimer;

        private struct LabelInfo {
            public float X;
            public float Y;
            public float Z;
            public int Depth;
        }

        private static readonly object s_snapLock = new object();
        private static List<LabelInfo> s_snapshot;

        public void Init(IEntitiesManager entitiesManager) {
            _entitiesManager = entitiesManager;
        }

        private void Update() {
            bool active = CheatPPManager.PipesUndergroundStatic &&
                          CheatPPManager.ShowPipeDepthLabelsStatic &&
                          PipeDepthLabelBridge.IsActive() &&
                          PipeDepthLabelBridge.CurrentProtoIsPipe();
            if (!active) {
                if (_lastShown) {
                    TeardownAll();
                    _lastShown = false;
                    // Drops a result that was still pending, so a stale scan cannot repaint labels
                    // as soon as the overlay is hidden. A rebuild already queued on the sim side
                    // can still publish later.
                    lock (s_snapLock) s_snapshot = null;
                }
                return;
            }
            if (!_lastShown) {
                _lastShown = true;
                // The first frame shown rebuilds at once, and the timer then restarts the 1.5
                // second cycle.
                _refreshTimer = 0f;
                RequestRebuild();
            } else {
                _refreshTimer += Time.deltaTime;
                if (_refreshTimer >= REFRESH_INTERVAL) {
                    _refreshTimer = 0f;
                    RequestRebuild();
                }
            }
            List<LabelInfo> snap;
            // Taking the snapshot and nulling it under the lock means each sim result is applied
            // once; frames without a new result keep the existing labels untouched.
            lock (s_snapLock) { snap = s_snapshot; s_snapshot = null; }
            if (snap != null) {
                TeardownAll();
                for (int i = 0; i < snap.Count; i++)
                    BuildLabel(snap[i]);
            }
        }

        // Turn every label toward the main camera (LateUpdate, after the
        // camera moved).
        private void LateUpdate() {
            // Labels take the camera's rotation instead of looking at its position, so all of them
            // face the same way, parallel to the view.
            if (_labels.Count == 0) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Quaternion rot = cam.transform.rotation;
            for (int i = 0; i < _labels.Count; i++) {
                GameObject lbl = _labels[i];
                if (lbl != null) {
                    lbl.transform.rotation = rot;
                }
            }
        }

        // Enqueues the sim-side work: walk the transports, keep the pipes
        // with a buried end pivot.
        private void RequestRebuild() {
            IEntitiesManager em = _entitiesManager;
            // The manager is copied into a local first, so the queued closure never reads the
            // field on the sim thread.
            CheatPPSimDispatch.Enqueue(() => {
                var list = new List<LabelInfo>();
                try {
                    if (em == null) return;
                    TerrainManager tm = CheatPPManager.TerrainManagerInstance;
                    if (tm == null) return;
                    foreach (Transport t in em.GetAllEntitiesOfType<Transport>()) {
                        var proto = t.Prototype;
                        if (!PipeDepthLabelBridge.IsPipeProto(proto)) continue;
                        var trajectory = t.Trajectory;
                        if (trajectory == null) continue;
                        var pivots = trajectory.Pivots;
                        if (pivots.Length == 0) continue;
                        // Check both end pivots.
                        CollectIfBuried(pivots[0], tm, list);
                        // A single-pivot trajectory is checked only once, so its end is not
                        // labelled twice.
                        if (pivots.Length > 1)
                            CollectIfBuried(pivots[pivots.Length - 1], tm, list);
                    }
                } catch (Exception) { }

                // Published even when the scan threw partway, so the main thread then rebuilds
                // from whatever was collected, possibly an empty list that clears all labels.
                lock (s_snapLock) { s_snapshot = list; }
            });
        }

        // Adds a label for the pivot if it lies below the terrain surface of
        // its own tile; the label floats over the middle of that tile.
        private static void CollectIfBuried(Tile3i tile, TerrainManager terrain, List<LabelInfo> list) {
            try {
                var h = terrain.GetHeight(tile.Xy);
                // Floored, so a fractional height counts as the whole level beneath it; a pivot at
                // that level gives depth 0 and is treated as not buried.
                int surface = h.Value.ToIntFloored();
                int depth = tile.Z - surface;
                if (depth >= 0) return;

                list.Add(new LabelInfo {
                    X = (tile.X + 0.5f) * 2f,
                    Z = (tile.Y + 0.5f) * 2f,
                    Y = (surface + 0.5f) * 2f + Y_LIFT,
                    Depth = depth
                });
            } catch (Exception) { }
        }

        // Draws one numbered label - the depth (negative, -1 = just under
        // the surface), coloured by it.
        private void BuildLabel(LabelInfo info) {
            try {
                int depth = info.Depth;
                GameObject go = new GameObject("CPP_PipeDepth");
                go.transform.position = new Vector3(info.X, info.Y, info.Z);

                TextMesh text = go.AddComponent<TextMesh>();
                text.text = depth.ToString();
                text.fontSize = 80;
                text.characterSize = 0.18f;
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.fontStyle = FontStyle.Bold;
                // Depth is always negative here, so -depth - 1 maps -1 to 0, -2 to 1, and so on;
                // Math.Min clamps, so -4, -7 and deeper all use the last colour.
                int colorIndex = Math.Min(-depth - 1, s_depthColors.Length - 1);
                text.color = s_depthColors[colorIndex];

                MeshRenderer renderer = go.GetComponent<MeshRenderer>();
                if (renderer != null) {
                    // Reading .material creates a per-renderer copy, which TeardownAll destroys
                    // explicitly along with the object.
                    Material mat = renderer.material;
                    // The high render queue together with ZTest Always and no depth write keeps
                    // the number drawn over terrain and buildings.
                    mat.renderQueue = 5005;
                    mat.SetInt("_ZTest", (int)CompareFunction.Always);
                    mat.SetInt("_ZWrite", 0);
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }

                _labels.Add(go);
            } catch (Exception) { }
        }

        // Destroys every label together with its own material instance.
        private void TeardownAll() {
            for (int i = 0; i < _labels.Count; i++) {
                GameObject go = _labels[i];
                if (go == null) continue;
                MeshRenderer renderer = go.GetComponent<MeshRenderer>();
                if (renderer != null && renderer.material != null)
                    Destroy(renderer.material);
                Destroy(go);
            }
            _labels.Clear();
        }

        private void OnDestroy() {
            TeardownAll();
        }

        // Index 0 is one level under the surface; deeper pipes use the later
        // colours, the last one for everything from four levels down.
        private static readonly Color[] s_depthColors = {
            new Color(1f, 0.92f, 0.35f),
            new Color(1f, 0.72f, 0.25f),
            new Color(1f, 0.50f, 0.20f),
            new Color(1f, 0.32f, 0.25f)
        };
    }
}
