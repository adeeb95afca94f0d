using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.RespawnBlackScreenFix
{
    /// <summary>
    /// Prevents a black screen after respawn caused by a non-finite local eye position.
    ///
    /// While the player is dead, secondsDead is kept at or above a small minimum before the
    /// local eye position is updated, and after the eye height update a local eye position
    /// that holds NaN or Infinity is rebuilt from the entity's eye height.
    /// </summary>
    internal static class RespawnBlackScreenFixPatch
    {
        // Lowest value secondsDead may have while the player is dead.
        private const float MIN_SECONDS_DEAD = 0.1f;

        // Player eye height, used to rebuild a corrupted eye position.
        private const double FALLBACK_EYE_HEIGHT = 1.7;

        [HarmonyPatch(typeof(EntityPlayer), "updateLocalEyePos")]
        internal static class Patch_EntityPlayer_updateLocalEyePos
        {
            /// <summary>
            /// Harmony injects the private secondsDead field through the triple-underscore name.
            /// </summary>
            private static void Prefix(EntityPlayer __instance, ref float ___secondsDead)
            {
                // Raised only while dead and below 0.1, so longer death times are left unchanged.
                if (!__instance.Alive && ___secondsDead < MIN_SECONDS_DEAD)
                {
                    ___secondsDead = MIN_SECONDS_DEAD;
                }
            }
        }

        [HarmonyPatch(typeof(EntityPlayer), "updateEyeHeight")]
        internal static class Patch_EntityPlayer_updateEyeHeight
        {
            private static void Postfix(EntityPlayer __instance)
            {
                // Only reconstruct the eye position when it is actually corrupted, so code that
                // assigns a real position keeps working.
                Vec3d eye = __instance.LocalEyePos;
                if (eye == null) return;
                if (IsFinite(eye.X) && IsFinite(eye.Y) && IsFinite(eye.Z)) return;

                eye.X = 0;
                // The property-based height is preferred; 1.7 is used only when the properties are
                // null.
                eye.Y = __instance.Properties?.EyeHeight ?? FALLBACK_EYE_HEIGHT;
                eye.Z = 0;
            }

            private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        }
    }
}
