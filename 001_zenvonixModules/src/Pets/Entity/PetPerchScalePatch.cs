using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Pets.Entity;

using Entity = Vintagestory.API.Common.Entities.Entity;

// Pets perched on the owner's shoulder render at half size; head perches and all other pets
// stay full size. Only the model matrix is scaled.
internal static class PetPerchScalePatch
{
    internal const float ShoulderScale = 0.5f;

    internal static void ApplyManualPatches(Harmony harmony, ILogger logger)
    {
        MethodInfo? load = AccessTools.Method(typeof(EntityShapeRenderer), "loadModelMatrix");
        if (load == null)
        {
            logger?.Warning("[Pets] EntityShapeRenderer.loadModelMatrix not found — perch scale patch skipped.");
            return;
        }
        harmony.Patch(load, postfix: new HarmonyMethod(typeof(PetPerchScalePatch), nameof(Postfix)));
    }

    private static void Postfix(EntityShapeRenderer __instance, Entity entity)
    {
        EntityBehaviorCosmeticPet? pet = entity.GetBehavior<EntityBehaviorCosmeticPet>();
        // Seat id "shoulder" is the only case that gets scaled.
        if (pet?.Perch != PetPerchMountable.Shoulder) return;   // head perch and unperched pets stay full size

        float[] m = __instance.ModelMat;
        // Scales about the block-centred pivot at x and z of 0.5 with the feet fixed, so the
        // smaller model shrinks in place instead of sliding towards the corner.
        Mat4f.Translate(m, m, 0.5f, 0f, 0.5f);
        Mat4f.Scale(m, m, new[] { ShoulderScale, ShoulderScale, ShoulderScale });
        Mat4f.Translate(m, m, -0.5f, 0f, -0.5f);
    }
}
