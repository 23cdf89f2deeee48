/*
 * Replaces the game's handling of the quick-fulfill designations command so that dumping
 * designations are completed by raising terrain directly. TryApply finds the manager's
 * implementation of Invoke for IAction<QuickFulfillDesignationsCmd> through the interface map and
 * caches the private m_notFulfilledAreas field; without either one it does not patch. The prefix
 * collects the matching designations from that dictionary, raises each tile that lies below its
 * target height, reports success and skips the original method. For any other product, or when an
 * exception is thrown, the original runs instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.IdsCore;
using Mafi.Core.Input;
using Mafi.Core.Terrain.Designation;

namespace CheatPP
{
    public static class FillToolOceanFixPatch
    {
        private static FieldInfo s_notFulfilledAreasField;

        public static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                var managerType = typeof(Mafi.Core.Terrain.Designation.TerrainDesignationsManager);
                var actionInterface = typeof(Mafi.IAction<Mafi.Core.Terrain.Designation.QuickFulfillDesignationsCmd>);
                
                System.Reflection.MethodInfo targetMethod = null;
                try 
                {
                    // The interface map pairs each interface method with the class method that
                    // implements it. This also finds an Invoke that is implemented explicitly and
                    // cannot be found by its plain name.
                    var map = managerType.GetInterfaceMap(actionInterface);
                    for (int i = 0; i < map.InterfaceMethods.Length; i++)
                    {
                        if (map.InterfaceMethods[i].Name == "Invoke")
                        {
                            targetMethod = map.TargetMethods[i];
                            break;
                        }
                    }
                }
                catch (Exception) { }

                if (targetMethod == null) return;

                s_notFulfilledAreasField = managerType.GetField("m_notFulfilledAreas", BindingFlags.NonPublic | BindingFlags.Instance);

                if (s_notFulfilledAreasField == null) return;

                var prefix = typeof(FillToolOceanFixPatch).GetMethod("Invoke_Prefix", BindingFlags.Public | BindingFlags.Static);
                harmony.Patch(targetMethod, prefix: new HarmonyLib.HarmonyMethod(prefix));
            }
            catch (Exception) { }
        }

        public static bool Invoke_Prefix(object __instance, Mafi.Core.Terrain.Designation.QuickFulfillDesignationsCmd cmd)
        {
            try
            {
                // Only loose products that carry a terrain material are handled here; every other
                // product returns true, so the game's own Invoke runs.
                if (!(cmd.Product.ValueOrNull is Mafi.Core.Products.LooseProductProto proto) || proto.TerrainMaterial.ValueOrNull == null)
                    return true;
                
                var slimIdOption = new Mafi.Core.Products.TerrainMaterialSlimIdOption(proto.TerrainMaterial.ValueOrNull.SlimId);
                
                var dict = s_notFulfilledAreasField.GetValue(__instance) as System.Collections.IDictionary;
                if (dict == null) return true;

                var toProcess = new List<Mafi.Core.Terrain.Designation.TerrainDesignation>();
                var dumpingId = Mafi.Core.IdsCore.TerrainDesignators.DumpingDesignator;

                foreach (var val in dict.Values)
                {
                    if (val is Mafi.Core.Terrain.Designation.TerrainDesignation designation)
                    {
                        // A designation is kept only when its centre tile lies inside the command
                        // area and it is a non-forestry terraforming designation of the dumping
                        // designator.
                        if (!cmd.Area.ContainsVertex(designation.CenterTileCoord)) continue;
                        if (designation.IsForestry) continue;
                        if (!designation.Prototype.IsTerraforming) continue;
                        if (designation.Prototype.Id != dumpingId) continue;
                        
                        toProcess.Add(designation);
                    }
                }

                foreach (var designation in toProcess)
                {
                    designation.ForEachTile(delegate(Mafi.Core.Terrain.TerrainTile tile, Mafi.HeightTilesF newHeight)
                    {
                        var diff = newHeight - tile.Height;
                        // Only tiles below the target are raised, so nothing is dug. Example: a
                        // tile at height 3 with target 5 is set to 5 in the product's terrain
                        // material, and a tile already at 5 or above is skipped.
                        if (diff.IsZero || diff.IsNegative) return;

                        tile.TerrainManager.SetHeight(tile.CoordAndIndex, newHeight, slimIdOption);
                        tile.TerrainManager.DisruptExactly(tile.CoordAndIndex, Mafi.ThicknessTilesF.One);
                    });
                }

                // Success is reported even when no designation matched, and returning false then
                // keeps the original method from running.
                cmd.SetResultSuccess();
                return false; // Skip original game method entirely
            }
            catch (Exception) { return true; } // Fallback to original method on error
        }
    }
}
