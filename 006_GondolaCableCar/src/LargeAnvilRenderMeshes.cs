/*
 * Builds a line mesh that outlines each voxel where an anvil's current work differs from its
 * selected recipe. Both cube templates are scaled once, then one copy is placed at each
 * mismatching cell of the 16 by 6 by 16 grid. With no recipe the mesh comes back empty.
 */
namespace GondolaCableCar;

using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

internal static class LargeAnvilRenderMeshes
{
    internal static MeshData Outline(LargeAnvilVisual visual, int green, int red)
    {
        var mesh = new MeshData(24, 36, false, false, true, false);
        mesh.SetMode(EnumDrawMode.Lines);
        if (visual.Recipe == null)
        {
            return mesh;
        }
        MeshData cube = LineMeshUtil.GetCube(green);
        MeshData unwanted = LineMeshUtil.GetCube(red);
        for (int i = 0; i < cube.xyz.Length; i++)
        {
            cube.xyz[i] = cube.xyz[i] / 32F + 0.03125F;
            unwanted.xyz[i] = unwanted.xyz[i] / 32F + 0.03125F;
        }
        // Layers at or above the recipe's second dimension count as unwanted, so a shorter recipe
        // array is never indexed out of range.
        int length = visual.Recipe.GetLength(1);
        for (int x = 0; x < 16; x++)
        {
            for (int y = 0; y < 6; y++)
            {
                for (int z = 0; z < 16; z++)
                {
                    bool wanted = y < length && visual.Recipe[x, y, z];
                    byte actual = visual.Voxels[x, y, z];
                    // Red shows cells outside the selected recipe.
                    if (wanted && actual == 1 || !wanted && actual == 0)
                    {
                        continue;
                    }
                    // Green marks a wanted cell that is still empty; any other mismatch, including
                    // a wanted cell holding a value other than 0 or 1, uses the red cube.
                    MeshData part = (wanted && actual == 0 ? cube : unwanted).Clone();
                    // Layers start at height 0.625, so layer y = 2 sits at 0.75.
                    part.Translate(x / 16F, 0.625F + y / 16F, z / 16F);
                    mesh.AddMeshData(part);
                }
            }
        }
        return mesh;
    }
}
