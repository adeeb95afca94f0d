/*
 * Adjusts creature jumps through Harmony prefix and postfix pairs. Each prefix saves a private
 * last-jump timestamp in __state, and each postfix compares it with the new value to tell whether
 * the patched call started a jump. On EntityBehaviorRideable.SeatsToMotion, a jump inside the
 * mount's "jumpCooldownSec" is cancelled and the old timestamp is restored. On
 * PModuleOnGround.DoApply, a jump by a non-player entity gets a vertical motion scaled to the
 * mount's "jumpHeight".
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Mounts.Entity
{
    public static class MountJumpPatch
    {
        /// <summary>
        /// The jump height in blocks that the base jump force is taken to reach, used as the
        /// reference for scaling.
        /// </summary>
        private const float VanillaJumpBlocks = 1.2f;
        private static readonly AccessTools.FieldRef<PModuleOnGround, long> LastJump =
            AccessTools.FieldRefAccess<PModuleOnGround, long>("lastJump");
        private static readonly AccessTools.FieldRef<EntityBehaviorRideable, long> RideLastJump =
            AccessTools.FieldRefAccess<EntityBehaviorRideable, long>("lastJumpMs");
        private static readonly AccessTools.FieldRef<EntityBehaviorRideable, bool> RideJumpNow =
            AccessTools.FieldRefAccess<EntityBehaviorRideable, bool>("jumpNow");

        public static void Apply(Harmony harmony)
        {
            var doApply = AccessTools.Method(typeof(PModuleOnGround), "DoApply");
            harmony.Patch(doApply,
                prefix: new HarmonyMethod(typeof(MountJumpPatch), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(MountJumpPatch), nameof(Postfix)));

            var seats = AccessTools.Method(typeof(EntityBehaviorRideable), "SeatsToMotion");
            harmony.Patch(seats,
                prefix: new HarmonyMethod(typeof(MountJumpPatch), nameof(CooldownPrefix)),
                postfix: new HarmonyMethod(typeof(MountJumpPatch), nameof(CooldownPostfix)));
        }

        public static void CooldownPrefix(EntityBehaviorRideable __instance, out long __state)
            => __state = RideLastJump(__instance);

        public static void CooldownPostfix(EntityBehaviorRideable __instance, long __state)
        {
            // A jump started during this call is seen as jumpNow set together with a changed
            // timestamp.
            if (!RideJumpNow(__instance) || RideLastJump(__instance) == __state) return;
            var entity = __instance.entity;
            float cd = entity.Properties?.Attributes?["mount"]?["jumpCooldownSec"].AsFloat(0) ?? 0;
            // Example: with cooldown 1.5 and the previous jump 1000 ms ago, 1000 is below 1500, so
            // the jump is cancelled.
            if (cd <= 0 || entity.World.ElapsedMilliseconds - __state >= cd * 1000) return;
            RideJumpNow(__instance) = false;
            // Restoring the old timestamp keeps the cooldown measured from the last jump that was
            // allowed.
            RideLastJump(__instance) = __state;
        }


        public static void Prefix(PModuleOnGround __instance, out long __state)
            => __state = LastJump(__instance);

        public static void Postfix(PModuleOnGround __instance, Vintagestory.API.Common.Entities.Entity entity,
            EntityPos pos, long __state)
        {
            // Players and calls that did not jump are left as the game computed them.
            if (LastJump(__instance) == __state || entity is EntityPlayer) return;
            float h = entity.Properties?.Attributes?["mount"]?["jumpHeight"].AsFloat(0) ?? 0;
            if (h <= 0) return;
            // Jump height grows with the square of launch speed, so the speed is scaled by the
            // square root of the height ratio: "jumpHeight" 4.8 doubles the base jump speed.
            pos.Motion.Y = GlobalConstants.BaseJumpForce / 60f * MathF.Sqrt(h / VanillaJumpBlocks);
        }
    }
}
