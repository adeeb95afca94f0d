using HarmonyLib;
using Vintagestory.API.Common;

namespace UniversalDisplayLib.Materials {
    /// <summary>
    /// Makes grid recipes match only when their ingredients' materials agree, and writes the materials into the output.
    /// </summary>
    /// <remarks>
    /// Two patches, applied by <see cref="Apply"/> and removed by <see cref="Remove"/>:
    /// - a postfix on the grid recipe's matching;
    /// - a postfix on generating the output stack.
    ///
    /// Calls are reference counted, so the patches are removed only when the last user removes them.
    /// </remarks>
    public static class SameMaterialsPatch {
        /// <summary>
        /// Apply and Remove share this lock, so the count and the patching change together.
        /// </summary>
        static readonly object gate = new();

        public static void Apply(string id) {
            lock (gate) {
                // Only the first caller creates the Harmony instance and patches; later callers
                // only raise the count, so the id passed on later calls is ignored.
                if (users++ > 0) return;
                harmonyId = id;
                harmony   = new Harmony(harmonyId);

                harmony.Patch(AccessTools.Method(typeof(GridRecipe), "Matches", new[] {
                    typeof(IPlayer), typeof(IWorldAccessor), typeof(ItemSlot[]), typeof(int)
                }), postfix: new HarmonyMethod(typeof(SameMaterialsPatch), nameof(Postfix)));

                harmony.Patch(AccessTools.Method(typeof(RecipeBase), "GenerateOutputStack", new[] {
                    typeof(ItemSlot[]), typeof(ItemSlot)
                }), postfix: new HarmonyMethod(typeof(SameMaterialsPatch), nameof(OutputPostfix)));
            }
        }

        public static void Remove() {
            lock (gate) {
                // An unmatched call leaves the count at zero rather than negative, and the patches
                // are removed only when the count drops from one to zero.
                if (users == 0 || --users > 0) return;
                harmony?.UnpatchAll(harmonyId);
                harmony = null;
            }
        }

        public static void Postfix(GridRecipe __instance, IPlayer forPlayer, IWorldAccessor world,
                ItemSlot[] ingredients, int gridWidth, ref bool __result) {
            // Only matching recipes that carry materials are checked.
            if (!__result || __instance == null) return;
            // A recipe with neither CopyAttributesFrom nor material letters keeps its original
            // result.
            if (__instance.CopyAttributesFrom == null && MaterialRecipes.LettersOf(__instance).Count == 0) return;

            var system = world?.Api?.ModLoader.GetModSystem<MaterialsSystem>(true);
            // Without the materials system loaded, the original result stands, so recipes still
            // match as before.
            if (system != null && !system.SameMaterialsInGrid(forPlayer, __instance, ingredients, gridWidth)) __result = false;
        }

        /// <summary>
        /// Writes the materials of a grid recipe's ingredients into the output stack. Other recipe kinds are skipped.
        /// </summary>
        public static void OutputPostfix(RecipeBase __instance, ItemSlot[] inputSlots, ItemSlot outputSlot) {
            if (__instance is not GridRecipe grid) return;
            // Failures are logged instead of thrown, so the output is still produced, only without
            // its materials.
            try {
                MaterialRecipes.WriteOutput(grid, inputSlots, outputSlot);
            } catch (System.Exception exception) {
                MaterialRecipes.Logger?.Error("[Materials Kit] Could not give recipe {0} its materials: {1}",
                    grid.Name, exception);
            }
        }

        static string  harmonyId;
        static Harmony harmony;
        static int     users;
    }
}
