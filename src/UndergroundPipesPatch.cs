using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Builds;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Pumps;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Unity;
using UnityEngine;

namespace CheatPP;

public static class UndergroundPipesPatch
{
    // Depth counter — only modify decisions inside pick/transportDown calls
    private static int s_pipeContextDepth;
    // Cursor height offset for pipe context (mirrors m_relativeHeight)
    private static int s_currentPipeCursorRelHeight;
    // Depth counter for TryFindPillarsForTrajectory (allows nested calls)
    private static int s_inCheatPipePillarLookupDepth;

    // Cached fields for TransportBuildController
    private static FieldInfo s_tbcCurrProtoField;
    /// <summary>
    /// Looked up lazily on the first cursor-height read, not in TryApply.
    /// </summary>
    private static FieldInfo s_tbcTerrainCursorField;
    private static FieldInfo s_cursorRelHeightField;
    // Cached fields for TransportPathFinder (for IsCollidingWithTerrain_Prefix)
    private static FieldInfo s_pfProtoField;
    // Cached fields for Transport (for ComputeOccVerts_Prefix)
    private static FieldInfo s_occVertsCacheField;
    private static FieldInfo s_occVertsConstraintCacheField;

    // Preview line (so user can see where pipe will go)
    private static GameObject s_lineRoot;
    private static LineRenderer s_lineRenderer;

    // ZStepLength field cache
    private static FieldInfo s_zStepLengthField;
    /// <summary>
    /// Override state for one proto at a time, set in the pick prefix and undone in the pick
    /// postfix.
    /// </summary>
    private static TransportProto s_zStepOverrideProto;
    private static RelTile1i s_zStepOverrideOriginal;
    private static bool s_zStepOverrideActive;
    /// <summary>
    /// Keyed by proto id value, holding ZStepLength as it was before being changed.
    /// </summary>
    private static readonly Dictionary<string, RelTile1i> s_originalZStep = new();

    private static void EnsureZStepFieldInitialized()
    {
        if (s_zStepLengthField == null)
        {
            s_zStepLengthField = typeof(TransportProto).GetField("ZStepLength",
                BindingFlags.Public | BindingFlags.Instance);
        }
    }

    // Public: toggle pipe ramp hack
    public static void SetPipeRampHack(ProtosDb protosDb, bool enable)
    {
        // A null database does nothing. Reflection failures below are swallowed and leave the
        // protos as they are.
        if (protosDb == null) return;
        try
        {
            EnsureZStepFieldInitialized();
            if (s_zStepLengthField == null) return;

            if (!enable)
            {
                // Restore original values
                if (s_originalZStep.Count > 0)
                {
                    foreach (var p in protosDb.All<TransportProto>())
                    {
                        if (!IsPipeProto(p)) continue;
                        // Values are keyed by proto id. Only protos saved earlier are restored;
                        // others keep their current ZStepLength.
                        if (s_originalZStep.TryGetValue(p.Id.Value, out var orig))
                            s_zStepLengthField.SetValue(p, orig);
                    }
                    // Cleared only after restoring, so a later disable with nothing saved does
                    // nothing.
                    s_originalZStep.Clear();
                }
            }
        }
        catch (Exception) { }
    }

    // Slope dictionary: saves original ZStepLength before slope hack
    private static readonly Dictionary<string, RelTile1i> s_slopeOriginalZStep = new();

    // Public: toggle pipe slope hack (ZStepLength=1 → unlimited slopes)
    public static void SetPipeSlope(ProtosDb protosDb, bool enable)
    {
        if (protosDb == null) return;
        try
        {
            EnsureZStepFieldInitialized();
            if (s_zStepLengthField == null) return;

            if (enable)
            {
                // Save original values, then set to 1 (unlimited slope)
                foreach (var p in protosDb.All<TransportProto>())
                {
                    if (!IsPipeProto(p)) continue;
                    if (!s_slopeOriginalZStep.ContainsKey(p.Id.Value))
                        s_slopeOriginalZStep[p.Id.Value] = (RelTile1i)s_zStepLengthField.GetValue(p);
                    s_zStepLengthField.SetValue(p, new RelTile1i(1));
                }
            }
            else
            {
                // Restore original values
                foreach (var p in protosDb.All<TransportProto>())
                {
                    if (!IsPipeProto(p)) continue;
                    if (s_slopeOriginalZStep.TryGetValue(p.Id.Value, out var orig))
                        s_zStepLengthField.SetValue(p, orig);
                }
                // Cleared after restoring, so the next enable takes a fresh snapshot.
                s_slopeOriginalZStep.Clear();
            }
        }
        catch (Exception) { }
    }

    // Core entry point: called from Harmony TryApply
    public static void TryApply(Harmony harmony)
    {
        // Each patch is applied only if its target was found. An exception ends patching but keeps
        // the patches already applied.
        try
        {
            var tbcType = AccessTools.TypeByName("Mafi.Unity.Ui.Controllers.TransportBuildController");
            if (tbcType == null) return;

            s_tbcCurrProtoField = tbcType.GetField("m_currTransportProto",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // Without the current-proto field, nothing at all is patched. The pick and
            // transportDown prefixes need it to tell pipes apart.
            if (s_tbcCurrProtoField == null) return;

            var pickMethod = tbcType.GetMethod("pickAtCursorPosition",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var transportDownMethod = tbcType.GetMethod("transportDown",
                BindingFlags.NonPublic | BindingFlags.Instance);

            // TransportPathFinder — isCollidingWithTerrain
            var pfType = typeof(TransportPathFinder);
            s_pfProtoField = pfType.GetField("m_proto",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var isCollidingMethod = pfType.GetMethod("isCollidingWithTerrain",
                BindingFlags.NonPublic | BindingFlags.Instance);

            // Transport.computeOccVerts
            var transportType = typeof(Transport);
            var computeOccVertsMethod = transportType.GetMethod("computeOccVerts",
                BindingFlags.NonPublic | BindingFlags.Instance);
            s_occVertsCacheField = transportType.GetField("m_occupiedVerticesCache",
                BindingFlags.NonPublic | BindingFlags.Instance);
            s_occVertsConstraintCacheField = transportType.GetField("m_occVertsCombinedConstraintCache",
                BindingFlags.NonPublic | BindingFlags.Instance);

            // TransportHelper
            var getLowestHeightMethod = typeof(TransportHelper).GetMethod(
                "GetLowestNonCollidingHeight", BindingFlags.Public | BindingFlags.Static);

            // TransportsConstructionHelper — CheckTerrainCollision (instance)
            var ctsHelperType = typeof(TransportsConstructionHelper);
            var checkTerrainMethod = ctsHelperType.GetMethod(
                "CheckTerrainCollision", BindingFlags.Instance | BindingFlags.Public);

            // TransportsConstructionHelper — TryFindPillarsForTrajectory (instance)
            var findPillarsMethod = ctsHelperType.GetMethod(
                "TryFindPillarsForTrajectory", BindingFlags.Instance | BindingFlags.Public);

            // TransportPreviewVisualizer — ShowPreview (for preview line)
            var tpvType = typeof(Mafi.Unity.InputControl.Factory.TransportPreviewVisualizer);
            var showPreviewMethod = tpvType.GetMethod("ShowPreview",
                BindingFlags.Public | BindingFlags.Instance);
            var clearPreviewMethod = tpvType.GetMethod("Clear",
                BindingFlags.Public | BindingFlags.Instance);

            // TerrainCursor — TryComputeTerrainPosition
            var tryComputeMethod = typeof(Mafi.Unity.InputControl.TerrainCursor).GetMethod("TryComputeTerrainPosition",
                BindingFlags.Public | BindingFlags.Instance);

            // RelTile2i — IsParallelTo
            var isParallelMethod = typeof(RelTile2i).GetMethod("IsParallelTo",
                BindingFlags.Public | BindingFlags.Instance);

            // TransportsManager — checkTransportSupportedAt
            var checkSupportedMethod = AccessTools.Method(typeof(TransportsManager), "checkTransportSupportedAt");

            if (pickMethod != null)
            {
                harmony.Patch(pickMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "PickAtCursor_Prefix"),
                    postfix: new HarmonyMethod(typeof(UndergroundPipesPatch), "PickAtCursor_Postfix"));
            }

            if (transportDownMethod != null)
            {
                harmony.Patch(transportDownMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "TransportDown_Prefix"));
            }

            // isCollidingWithTerrain — TransportPathFinder (instance)
            if (isCollidingMethod != null && s_pfProtoField != null)
            {
                harmony.Patch(isCollidingMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "IsCollidingWithTerrain_Prefix"));
            }

            // GetSubTrajectoriesInArea — intercept delete area calculation
            var getSubTrajMethod = typeof(TransportTrajectory).GetMethod("GetSubTrajectoriesInArea",
                BindingFlags.Instance | BindingFlags.Public);
            if (getSubTrajMethod != null)
            {
                harmony.Patch(getSubTrajMethod,
                    postfix: new HarmonyMethod(typeof(UndergroundPipesPatch), "GetSubTrajectoriesInArea_Postfix"));
            }

            // Transport.computeOccVerts
            if (computeOccVertsMethod != null && s_occVertsCacheField != null && s_occVertsConstraintCacheField != null)
            {
                harmony.Patch(computeOccVertsMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "ComputeOccVerts_Prefix"));
            }

            if (getLowestHeightMethod != null)
            {
                harmony.Patch(getLowestHeightMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "GetLowestNonCollidingHeight_Prefix"));
            }

            if (checkTerrainMethod != null)
            {
                harmony.Patch(checkTerrainMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "CheckTerrainCollision_Prefix"));
            }

            if (findPillarsMethod != null)
            {
                harmony.Patch(findPillarsMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "TryFindPillarsForTrajectory_Prefix"),
                    postfix: new HarmonyMethod(typeof(UndergroundPipesPatch), "TryFindPillarsForTrajectory_Postfix"));
            }

            // IsAtGroundWithNoNeedForPillarBelow — private static, patch via AccessTools
            var isAtGroundMethod = AccessTools.Method(typeof(TransportHelper), "IsAtGroundWithNoNeedForPillarBelow");
            if (isAtGroundMethod != null)
            {
                harmony.Patch(isAtGroundMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "IsAtGroundWithNoNeedForPillarBelow_Prefix"));
            }

            // TransportPreviewVisualizer — preview line
            if (showPreviewMethod != null)
            {
                harmony.Patch(showPreviewMethod,
                    postfix: new HarmonyMethod(typeof(UndergroundPipesPatch), "ShowPreview_Postfix"));
            }

            if (clearPreviewMethod != null)
            {
                harmony.Patch(clearPreviewMethod,
                    postfix: new HarmonyMethod(typeof(UndergroundPipesPatch), "Clear_Postfix"));
            }

            // TerrainCursor — zero negative m_relativeHeight for ground hover
            if (tryComputeMethod != null)
            {
                harmony.Patch(tryComputeMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "TryComputeTerrainPosition_Prefix"),
                    postfix: new HarmonyMethod(typeof(UndergroundPipesPatch), "TryComputeTerrainPosition_Postfix"));
            }

            // IsParallelTo — RelTile2i
            if (isParallelMethod != null)
            {
                harmony.Patch(isParallelMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "IsParallelTo_Prefix"));
            }

            // TransportsManager.checkTransportSupportedAt
            if (checkSupportedMethod != null)
            {
                harmony.Patch(checkSupportedMethod,
                    prefix: new HarmonyMethod(typeof(UndergroundPipesPatch), "CheckTransportSupportedAt_Prefix"));
            }
        }
        catch (Exception)
        {
        }
    }

    // RelTile2i.IsParallelTo — while pipes underground is on, a zero vector counts as parallel to any other.
    public static bool IsParallelTo_Prefix(RelTile2i __instance, RelTile2i other, ref bool __result)
    {
        if (!CheatPPManager.PipesUndergroundStatic) return true;

        // Returns true if either vector is zero. Two non-zero vectors are left to the original
        // check.
        if (__instance.IsZero || other.IsZero)
        {
            __result = true;
            return false;
        }
        return true;
    }

    // TransportsManager.checkTransportSupportedAt — skipped for pipes while pipes underground is on.
    public static bool CheckTransportSupportedAt_Prefix(Transport transport)
    {
        if (!CheatPPManager.PipesUndergroundStatic) return true;
        try
        {
            // A null transport or prototype is not a pipe, so the original check runs.
            if (IsPipeProto(transport?.Prototype))
                return false;
        }
        catch { }
        return true;
    }

    // Pipe detection: ports allow fluid products
    internal static bool IsPipeProto(TransportProto proto)
    {
        if (proto == null || proto.PortsShape == null) return false;
        // A transport counts as a pipe when its ports allow the fluid product type. A proto with
        // no ports shape never does.
        var pt = proto.PortsShape.AllowedProductType;
        return pt.Equals(FluidProductProto.ProductType);
    }

    // Check whether the current proto in TransportBuildController is a pipe
    private static bool IsCurrentTbcProtoPipe(object tbcInstance)
    {
        return IsPipeProto(CurrentTbcProto(tbcInstance));
    }

    // The current proto in TransportBuildController (m_currTransportProto.ValueOrNull), or null
    private static TransportProto CurrentTbcProto(object tbcInstance)
    {
        try
        {
            var val = s_tbcCurrProtoField.GetValue(tbcInstance);
            if (val == null) return null;
            // The field holds a wrapper. ValueOrNull yields null when no proto is selected, and so
            // does any reflection failure.
            var protoOrNull = val.GetType().GetProperty("ValueOrNull");
            return protoOrNull?.GetValue(val) as TransportProto;
        }
        catch { return null; }
    }

    // ---- Patch: pickAtCursorPosition (prefix) ----
    // For a pipe, enter the pipe context and record the cursor height; with the cursor below
    // ground, the pick steps one tile at a time until the postfix restores ZStepLength.
    public static void PickAtCursor_Prefix(object __instance)
    {
        if (!CheatPPManager.PipesUndergroundStatic) return;
        var proto = CurrentTbcProto(__instance);
        if (!IsPipeProto(proto)) return;
        // Raised only for pipe picks while the toggle is on. GetLowestNonCollidingHeight_Prefix
        // acts only while this is positive.
        s_pipeContextDepth++;
        RecordCursorRelHeight(__instance);
        // Only the first pick while no override is active saves the original ZStepLength. A nested
        // pick would otherwise save the already-overridden 1 as the original and restore that.
        if (s_currentPipeCursorRelHeight >= 0 || s_zStepOverrideActive) return;
        try
        {
            EnsureZStepFieldInitialized();
            if (s_zStepLengthField == null) return;
            s_zStepOverrideOriginal = (RelTile1i)s_zStepLengthField.GetValue(proto);
            s_zStepOverrideProto = proto;
            s_zStepOverrideActive = true;
            s_zStepLengthField.SetValue(proto, new RelTile1i(1));
        }
        catch { }
    }

    // ---- Patch: transportDown ----
    // Records the cursor height before the click fixes a pivot; the original always runs.
    public static bool TransportDown_Prefix(object __instance)
    {
        // Records the height before the original fixes a pivot, so the pivot is decided with the
        // current cursor depth.
        if (CheatPPManager.PipesUndergroundStatic && IsCurrentTbcProtoPipe(__instance))
            RecordCursorRelHeight(__instance);
        return true;
    }

    // Reads the build tool's terrain cursor's m_relativeHeight into s_currentPipeCursorRelHeight
    private static void RecordCursorRelHeight(object tbcInstance)
    {
        try
        {
            // Looked up once: this runs on every pick while a pipe is being placed.
            s_tbcTerrainCursorField ??= AccessTools.Field(tbcInstance.GetType(), "m_terrainCursor");
            s_cursorRelHeightField ??= AccessTools.Field(typeof(Mafi.Unity.InputControl.TerrainCursor), "m_relativeHeight");
            var cursor = s_tbcTerrainCursorField?.GetValue(tbcInstance);
            if (cursor == null || s_cursorRelHeightField == null) return;
            // Floored, so any negative fraction counts as below ground, e.g. -0.25 becomes -1 and
            // 0.75 becomes 0.
            s_currentPipeCursorRelHeight = ((ThicknessTilesF)s_cursorRelHeightField.GetValue(cursor)).Value.ToIntFloored();
        }
        catch { }
    }

    // ---- Patch: pickAtCursorPosition ----
    public static void PickAtCursor_Postfix(object __instance)
    {
        if (!CheatPPManager.PipesUndergroundStatic) return;
        // Clamped at zero, because the postfix also runs for non-pipe picks, which never raised
        // the counter.
        if (s_pipeContextDepth > 0) s_pipeContextDepth--;

        // Restore ZStepLength if it was overridden
        if (s_zStepOverrideActive)
        {
            try
            {
                // Restores the proto the value was taken from, not the current one, in case the
                // selection changed during the pick.
                if (s_zStepLengthField != null && s_zStepOverrideProto != null)
                    s_zStepLengthField.SetValue(s_zStepOverrideProto, s_zStepOverrideOriginal);
            }
            catch { }
            s_zStepOverrideProto = null;
            s_zStepOverrideActive = false;
        }
    }

    // ---- Patch: GetSubTrajectoriesInArea ----
    // When a pipe runs partly below ground, drop the original result and
    // rebuild it from the above-ground stretches inside the area via CanCutOut.
    public static void GetSubTrajectoriesInArea_Postfix(TransportTrajectory __instance, RectangleTerrainArea2i area, Lyst<TransportTrajectory> subTrajectories, ref bool entireTrajectoryIsInArea)
    {
        // With deleting underground pipes enabled, the original result is used unchanged.
        if (CheatPPManager.DeleteUndergroundPipesStatic)
            return;
        try
        {
            if (!IsPipeProto(__instance.TransportProto)) return;

            var terrainManager = CheatPPManager.TerrainManagerInstance;
            if (terrainManager == null) return;

            var pivots = __instance.Pivots;
            if (pivots.Length == 0) return;

            // Build list of all tiles on the path (including intermediate ones)
            var allPathTiles = new List<Tile3i>();
            allPathTiles.Add(pivots[0]);
            for (int i = 1; i < pivots.Length; i++)
            {
                var curr = pivots[i - 1];
                var next = pivots[i];
                // Pivots with the same X and Y differ only in Z; that step adds the next pivot
                // with no tiles in between. Otherwise consecutive pivots are taken to share X or
                // Y, and any pair whose X differs is walked along X only.
                if (curr.X == next.X && curr.Y == next.Y) { allPathTiles.Add(next); continue; }
                if (curr.X == next.X)
                {
                    int dy = next.Y - curr.Y;
                    int steps = Math.Abs(dy);
                    int dir = dy < 0 ? -1 : 1;
                    for (int s = 1; s <= steps; s++)
                    {
                        // Interpolates Z linearly along the run, e.g. Z 2 to 5 over 3 steps gives
                        // 3, 4, 5. Math.Round rounds halves to even, so a rise of 1 over 2 steps
                        // gives 0.5, which rounds to 0 and keeps the middle tile at the lower Z.
                        int zVal = curr.Z + (int)Math.Round((next.Z - curr.Z) * s / (double)steps);
                        allPathTiles.Add(new Tile3i(curr.X, curr.Y + s * dir, zVal));
                    }
                }
                else
                {
                    int dx = next.X - curr.X;
                    int steps = Math.Abs(dx);
                    int dir = dx < 0 ? -1 : 1;
                    for (int s = 1; s <= steps; s++)
                    {
                        int zVal = curr.Z + (int)Math.Round((next.Z - curr.Z) * s / (double)steps);
                        allPathTiles.Add(new Tile3i(curr.X + s * dir, curr.Y, zVal));
                    }
                }
            }

            // Check: any tile below ground?
            bool anyBelow = false, anyAbove = false;
            foreach (var t in allPathTiles)
            {
                var height = terrainManager.GetHeight(t.Xy);
                int topZ = height.Value.ToIntFloored();
                if (t.Z < topZ) anyBelow = true;
                else anyAbove = true;
            }

            // If all tiles above ground: keep original result
            if (!anyBelow) return;
            // If all tiles below ground: nothing to delete
            if (!anyAbove) { subTrajectories.Clear(); entireTrajectoryIsInArea = false; return; }

            // Mixed: find contiguous above-ground segments within area
            var segments = new List<(Tile3i start, Tile3i end)>();
            bool inSeg = false;
            Tile3i segStart = default, segEnd = default;
            for (int k = 0; k < allPathTiles.Count; k++)
            {
                var t = allPathTiles[k];
                int zPrev = k > 0 ? allPathTiles[k - 1].Z : t.Z;
                int zNext = k < allPathTiles.Count - 1 ? allPathTiles[k + 1].Z : t.Z;
                // A tile whose Z differs from either neighbour is part of a ramp. It ends the
                // current segment, so only flat above-ground stretches are handed to CanCutOut.
                bool zChanges = zPrev != t.Z || zNext != t.Z;

                var height = terrainManager.GetHeight(t.Xy);
                int topZ = height.Value.ToIntFloored();
                // Uses the same rule as the anyBelow scan: a tile at the floored terrain height
                // counts as above, e.g. Z 3 with terrain 3.7 (floored to 3).
                bool isAbove = t.Z >= topZ;

                if (area.ContainsTile(t.Xy) && isAbove && !zChanges)
                {
                    if (!inSeg) { segStart = t; inSeg = true; }
                    segEnd = t;
                }
                else if (inSeg)
                {
                    segments.Add((segStart, segEnd));
                    inSeg = false;
                }
            }
            // Closes a segment that runs to the last path tile; the loop only closes segments when
            // it reaches a tile that fails the test.
            if (inSeg) segments.Add((segStart, segEnd));

            // Rebuild list using CanCutOut for each above-ground segment
            subTrajectories.Clear();
            entireTrajectoryIsInArea = false;

            foreach (var seg in segments)
            {
                // Segments that CanCutOut rejects, or that yield no sub-transport, are dropped
                // silently. Terrain collision is ignored because the pipe may run through terrain
                // on either side.
                if (__instance.CanCutOut(seg.start, seg.end, false, true, out var res, out _, ignoreTerrainCollision: true))
                {
                    if (res.CutOutSubTransport != null)
                        subTrajectories.Add(res.CutOutSubTransport.Value);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    // ---- Patch: TransportPathFinder.isCollidingWithTerrain → always false for pipe proto ----
    public static bool IsCollidingWithTerrain_Prefix(object __instance, ref bool __result)
    {
        if (!CheatPPManager.PipesUndergroundStatic) return true;
        try
        {
            // Pipe-ness comes from the path finder's own proto, not from the build controller, so
            // this applies to any path search for a pipe.
            var proto = s_pfProtoField.GetValue(__instance) as TransportProto;
            if (!IsPipeProto(proto)) return true;
            __result = false;
            return false;
        }
        catch { return true; }
    }

    // ---- Patch: Transport.computeOccVerts ----
    // For pipes, compute occupied vertices directly and fill both caches.
    public static bool ComputeOccVerts_Prefix(Transport __instance)
    {
        if (!CheatPPManager.PipesUndergroundStatic) return true;
        try
        {
            if (!IsPipeProto(__instance?.Prototype)) return true;

            // Fills both caches directly, and the original is skipped. The constraint cache is
            // always derived from the same array.
            var occVertsArray = TransportHelper.ComputeOccupiedVertices(__instance.OccupiedTiles, mergeLooseEnds: true);
            s_occVertsCacheField.SetValue(__instance, occVertsArray);
            s_occVertsConstraintCacheField.SetValue(__instance, occVertsArray.CombineConstraint());
            return false;
        }
        catch (Exception)
        {
            // On any failure the original computation runs instead.
            return true;
        }
    }

    // ---- Patch: TransportHelper.GetLowestNonCollidingHeight ----
    public static bool GetLowestNonCollidingHeight_Prefix(ref HeightTilesI __result)
    {
        if (!CheatPPManager.PipesUndergroundStatic) return true;
        // Acts only inside a pipe pick; calls made from elsewhere get the original result.
        if (s_pipeContextDepth <= 0) return true;
        // Only intercept when the cursor is below ground
        if (s_currentPipeCursorRelHeight >= 0) return true;  // above — keep original
        // MinValue makes every height count as non-colliding, so the picked pipe can go to any
        // depth under the cursor.
        __result = HeightTilesI.MinValue;
        return false;
    }

    // ---- Patch: TransportsConstructionHelper.CheckTerrainCollision ----
    public static bool CheckTerrainCollision_Prefix(TransportTrajectory trajectory, ref bool __result)
    {
        if (!CheatPPManager.PipesUndergroundStatic) return true;
        try
        {
            if (!IsPipeProto(trajectory.TransportProto)) return true;
            // Pipe proto + toggle ON → terrain collision check passes
            __result = true;
            return false;
        }
        catch { return true; }
    }

    // ---- Patch: TryFindPillarsForTrajectory ----
    // For pipes, runs its own placement: tiles at or below terrain height
    // count as supported, and pillars are placed greedily on the remaining
    // tiles that allow a pillar attachment.
    public static bool TryFindPillarsForTrajectory_Prefix(
        TransportTrajectory trajectory,
        out ImmutableArray<Tile3i> supportedTiles,
        out int newPillarsCount,
        out int reusedPillarsCount,
        ref bool __result)
    {
        // C# requires every out parameter to be assigned before any return. When the original runs
        // afterwards it overwrites these values and __result.
        supportedTiles = ImmutableArray<Tile3i>.Empty;
        newPillarsCount = 0;
        reusedPillarsCount = 0;

        // The original runs and sets its own result, so the false here has no effect.
        if (!CheatPPManager.PipesUndergroundStatic)
        {
            __result = false;
            return true;
        }

        try
        {
            if (!IsPipeProto(trajectory.TransportProto))
            {
                __result = false;
                return true;
            }

            var terrainManager = CheatPPManager.TerrainManagerInstance;
            // With no terrain manager, or no tiles to support, reports success with no pillars.
            if (terrainManager == null)
            {
                __result = true;
                return false;
            }

            var supportInfos = trajectory.TilesSupportInfo;
            if (supportInfos.IsEmpty)
            {
                __result = true;
                return false;
            }

            int maxRadius = trajectory.TransportProto.MaxPillarSupportRadius.Value;
            // A radius below 1 is raised to 1, so every pillar or ground tile covers at least its
            // direct neighbours.
            if (maxRadius < 1) maxRadius = 1;

            var supported = new bool[supportInfos.Length];

            // Pass 1: mark tiles at or below terrain as supported.
            for (int i = 0; i < supportInfos.Length; i++)
            {
                var pos = supportInfos[i].Position;
                int topZ = terrainManager.GetHeight(pos.Xy).Value.ToIntFloored();
                // Uses <=, unlike the delete check, so a tile at exactly the floored terrain
                // height is supported by the ground.
                if (pos.Z <= topZ)
                    MarkSupportedRange(supported, i, maxRadius);
            }

            // Pass 2: greedy pillar placement
            var results = new List<Tile3i>();
            for (int i = 0; i < supportInfos.Length; i++)
            {
                // Greedy in path order: each pillar covers up to maxRadius tiles on each side
                // along the support-info list. Radius 2 and no ground contact give pillars at
                // indices 0, 3, 6, …, each skipping the tiles it covers.
                if (supported[i])
                    continue;

                var info = supportInfos[i];
                // Tiles that take no pillar are skipped even if unsupported. They can remain
                // unsupported, and the result is still reported as success.
                if (info.PillarAttachmentType == TransportPillarAttachmentType.None)
                    continue;

                results.Add(info.Position);
                MarkSupportedRange(supported, i, maxRadius);
            }

            // supportedTiles holds only the positions of new pillars. Reuse of existing pillars is
            // never reported.
            supportedTiles = results.ToImmutableArray<Tile3i>();
            newPillarsCount = results.Count;
            reusedPillarsCount = 0;
            __result = true;
            return false;
        }
        catch (Exception)
        {
            // On failure, reports success with the empty outputs assigned at the start.
            __result = true;
            return false;
        }
    }

    private static void MarkSupportedRange(bool[] supported, int center, int maxRadius)
    {
        // Clamped to the array on both sides, e.g. center 5, radius 3, length 7 marks indices 2 to
        // 6.
        int start = Math.Max(0, center - maxRadius);
        int end = Math.Min(supported.Length - 1, center + maxRadius);
        for (int j = start; j <= end; j++)
            supported[j] = true;
    }

    public static void TryFindPillarsForTrajectory_Postfix()
    {
        if (s_inCheatPipePillarLookupDepth > 0) s_inCheatPipePillarLookupDepth--;
    }

    // IsAtGroundWithNoNeedForPillarBelow override: during a pillar lookup,
    // a height at or below the lowest non-colliding height counts as ground.
    public static bool IsAtGroundWithNoNeedForPillarBelow_Prefix(TerrainTile tile, HeightTilesI height, ref bool __result)
    {
        // Acts only while the pillar lookup counter is positive. Otherwise the original decides.
        if (s_inCheatPipePillarLookupDepth <= 0) return true;
        try
        {
            var lowestNonColliding = TransportHelper.GetLowestNonCollidingHeight(tile);
            // At or below the lowest non-colliding height counts as ground, so no pillar is needed
            // under it.
            if (height <= lowestNonColliding)
            {
                __result = true;
                return false;
            }
        }
        catch { }
        return true;
    }

    // ---- Preview: show a coloured line along the pipe being placed ----

    // ShowPreview — postfix: if the previewed trajectory is a pipe, show the line
    public static void ShowPreview_Postfix(Mafi.Unity.InputControl.Factory.TransportPreviewSpec previewSpec)
    {
        // With the toggle off, every preview hides any line left from earlier.
        if (!CheatPPManager.PipesUndergroundStatic) { HideLine(); return; }
        try
        {
            // Green for OK, red for error
            if (previewSpec.OkTraj.HasValue && IsPipeProto(previewSpec.OkTraj.Value.TransportProto))
            {
                ShowLine(previewSpec.OkTraj.Value, new Color(0.2f, 1f, 0.2f, 0.95f));
            }
            else if (previewSpec.ErrTraj.HasValue && IsPipeProto(previewSpec.ErrTraj.Value.TransportProto))
            {
                ShowLine(previewSpec.ErrTraj.Value, new Color(1f, 0.3f, 0.2f, 0.95f));
            }
            else
            {
                HideLine();
            }
        }
        catch
        {
            HideLine();
        }
    }

    // Clear — postfix: hide preview
    public static void Clear_Postfix()
    {
        HideLine();
    }

    // ---- LineRenderer helpers ----

    private static void EnsureLineRenderer()
    {
        if (s_lineRoot != null) return;

        s_lineRoot = new GameObject("CPP_UndergroundPipePreviewLine");
        // Created once and kept across scene loads. Later calls reuse it.
        UnityEngine.Object.DontDestroyOnLoad(s_lineRoot);

        s_lineRenderer = s_lineRoot.AddComponent<LineRenderer>();

        var shader = Shader.Find("Hidden/Internal-Colored");
        // Falls back to a second built-in shader if the first is not found.
        if (shader == null) shader = Shader.Find("Sprites/Default");

        var mat = new Material(shader);
        // ZTest Always with no depth writes draws the line through terrain, so a pipe below ground
        // stays visible. Queue 5000 draws it after the scene.
        mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        mat.SetInt("_ZWrite", 0);
        mat.SetInt("_Cull", 0);
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
        mat.renderQueue = 5000;

        s_lineRenderer.material = mat;
        s_lineRenderer.startWidth = 0.6f;
        s_lineRenderer.endWidth = 0.6f;
        s_lineRenderer.useWorldSpace = true;
        s_lineRenderer.numCapVertices = 2;
        s_lineRenderer.numCornerVertices = 2;

        // Starts hidden. ShowLine activates it when there is something to draw.
        s_lineRoot.SetActive(false);
    }

    private static void ShowLine(TransportTrajectory traj, Color color)
    {
        EnsureLineRenderer();
        var pivots = traj.Pivots;
        if (pivots.IsEmpty) { HideLine(); return; }

        // One point per pivot. Pivots are joined by straight segments drawn at tile centres.
        s_lineRenderer.positionCount = pivots.Length;
        for (int i = 0; i < pivots.Length; i++)
            s_lineRenderer.SetPosition(i, pivots[i].ToCenterVector3());

        s_lineRenderer.startColor = color;
        s_lineRenderer.endColor = color;

        if (!s_lineRoot.activeSelf)
            s_lineRoot.SetActive(true);
    }

    private static void HideLine()
    {
        if (s_lineRoot != null && s_lineRoot.activeSelf)
            s_lineRoot.SetActive(false);
    }

    // ---- TerrainCursor.TryComputeTerrainPosition: zero negative m_relativeHeight ----
    // A negative relative height is zeroed for the call so the cursor sits on
    // the terrain surface, then restored afterwards.
    public static void TryComputeTerrainPosition_Prefix(
        Mafi.Unity.InputControl.TerrainCursor __instance,
        out ThicknessTilesF __state)
    {
        // Zero means nothing to restore, since the postfix acts only on a negative saved value.
        __state = ThicknessTilesF.Zero;
        if (!CheatPPManager.PipesUndergroundStatic) return;
        try
        {
            var field = typeof(Mafi.Unity.InputControl.TerrainCursor).GetField("m_relativeHeight",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null) return;
            var currentVal = (ThicknessTilesF)field.GetValue(__instance);
            // Only a negative height is zeroed for the call, so the hover lands on the terrain
            // surface. Zero and positive heights are left alone.
            if (currentVal.IsNegative)
            {
                __state = currentVal;
                field.SetValue(__instance, ThicknessTilesF.Zero);
            }
        }
        catch { }
    }

    public static void TryComputeTerrainPosition_Postfix(
        Mafi.Unity.InputControl.TerrainCursor __instance,
        ThicknessTilesF __state)
    {
        // Restores whenever the prefix saved a value, even if the toggle changed in between, so
        // the height cannot stay zeroed.
        if (!__state.IsNegative) return;
        try
        {
            var field = typeof(Mafi.Unity.InputControl.TerrainCursor).GetField("m_relativeHeight",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null) return;
            field.SetValue(__instance, __state);
        }
        catch { }
    }
}
