/*
 * Harmony patches that gate client-side input from an entity's watched attributes, merge worn-item
 * light into a player's light, and skip repulsion work for dead entities. The three input patches
 * first check the same player switch in HarmonyPatchSwitches, then ask the JumpControlPatch
 * helpers whether to clear action flags in EntityControls before the game reads them. Those
 * helpers share the static BlockJumpLocal flag and the "brinevan:" attribute keys. The light
 * postfix changes the getter's returned bytes. The repulsion prefixes return false to skip the
 * original method. The partitioning postfix overwrites the largest touch distance after
 * partitioning.
 */
using ArcanumLib.Common;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest.Harmony.Players
{
    public static class JumpControlPatch
    {
        /// <summary>
        /// Static and process-wide: while set, ShouldBlockJump returns true for every entity on the
        /// client, whatever its attributes say.
        /// </summary>
        public static bool BlockJumpLocal;
        /// <summary>
        /// Returns false on the server or when the entity or world is null. The attribute defaults
        /// to true, so an entity without the key may jump.
        /// </summary>
        internal static bool ShouldBlockJump(Entity entity)
        {
            if (!(entity?.World?.IsClient() ?? false)) return false;
            if (BlockJumpLocal) return true;
            if (entity.WatchedAttributes == null) return false;
            return !entity.WatchedAttributes.GetBool("brinevan:canjump", true);
        }
        /// <summary>
        /// Blocks sneaking when canshift is false, or while the grab timestamp is still ahead of
        /// World.ElapsedMilliseconds. For example, with nosneakuntil 5000, elapsed 4200 blocks and
        /// elapsed 5000 does not. A value of 0 or less turns the timer off.
        /// </summary>
        internal static bool ShouldBlockSneak(Entity entity)
        {
            if (!(entity?.World?.IsClient() ?? false)) return false;
            if (entity.WatchedAttributes == null) return false;
            if (!entity.WatchedAttributes.GetBool("brinevan:canshift", true)) return true;
            long noSneakUntil = entity.WatchedAttributes.GetLongSafe("brinevan:bossgrab:nosneakuntil", 0L);
            if (noSneakUntil > 0 && entity.World.ElapsedMilliseconds < noSneakUntil) return true;
            return false;
        }
        /// <summary>
        /// A missing canuseitems key defaults to true, which leaves item use allowed.
        /// </summary>
        internal static bool ShouldBlockItemUse(Entity entity)
        {
            if (!(entity?.World?.IsClient() ?? false)) return false;
            if (entity.WatchedAttributes == null) return false;
            return !entity.WatchedAttributes.GetBool("brinevan:canuseitems", true);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PModuleOnGround), nameof(PModuleOnGround.DoApply))]
    public static class PModuleOnGround_JumpBlockPatch
    {
        /// <summary>
        /// Runs before DoApply, so the cleared jump flag is what the ground module reads on this
        /// tick. The flag is only cleared and never restored here.
        /// </summary>
        public static void Prefix(Entity entity, EntityControls controls)
        {
            if (!HarmonyPatchSwitches.PlayerEnabled(HarmonyPatchSwitches.Player_EntityAgent_OnGameTick_Unified)) return;
            if (controls == null) return;
            if (JumpControlPatch.ShouldBlockJump(entity))
            {
                controls.Flags[(int)EnumEntityAction.Jump] = false;
            }
        }
    }

    /// <summary>
    /// Blocks jump/sneak inputs for ALL entity types (players AND NPCs/creatures).
    /// Uses EntityBehaviorControlledPhysics.MotionAndCollision which runs for every entity
    /// with the behavior — the same base class used by players and creatures alike.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EntityBehaviorControlledPhysics), "MotionAndCollision")]
    public static class BehaviorControlledPhysics_JumpBlockPatch
    {
        /// <summary>
        /// Clearing the flags before MotionAndCollision means the physics step for this tick never
        /// sees a jump or sneak. When BlockJumpLocal is set, this clears jump for every entity with
        /// the behavior on the client.
        /// </summary>
        public static void Prefix(EntityBehaviorControlledPhysics __instance, EntityControls controls)
        {
            if (!HarmonyPatchSwitches.PlayerEnabled(HarmonyPatchSwitches.Player_EntityAgent_OnGameTick_Unified)) return;
            Entity entity = __instance.Entity;
            if (entity == null || controls == null) return;
            if (JumpControlPatch.ShouldBlockJump(entity))
            {
                controls.Flags[(int)EnumEntityAction.Jump] = false;
            }
            if (JumpControlPatch.ShouldBlockSneak(entity))
            {
                controls.Flags[(int)EnumEntityAction.Sneak] = false;
            }
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(EntityPlayer), "OnGameTick")]
    public static class EntityPlayer_ItemUseBlockPatch
    {
        /// <summary>
        /// Clears both mouse-button flags before the player's tick runs, so held clicks do not
        /// reach item use on the client while canuseitems is false.
        /// </summary>
        public static void Prefix(EntityPlayer __instance)
        {
            if (!HarmonyPatchSwitches.PlayerEnabled(HarmonyPatchSwitches.Player_EntityAgent_OnGameTick_Unified)) return;
            if (!(__instance?.World?.IsClient() ?? false)) return;
            if (__instance.Controls == null) return;
            if (JumpControlPatch.ShouldBlockItemUse(__instance))
            {
                __instance.Controls.Flags[(int)EnumEntityAction.LeftMouseDown] = false;
                __instance.Controls.Flags[(int)EnumEntityAction.RightMouseDown] = false;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EntityPlayer), nameof(EntityPlayer.LightHsv), MethodType.Getter)]
    public class PlayerWearableLightPatch
    {
        /// <summary>
        /// Picks the single worn item in the character inventory with the highest V byte (index 2)
        /// and merges it into the light computed by the original getter. For example, with worn
        /// items of V 7 and 12, only the 12 is merged. Ties keep the first slot, because the
        /// comparison is strict.
        /// </summary>
        public static void Postfix(EntityPlayer __instance, ref byte[] __result)
        {
            if (!HarmonyPatchSwitches.PlayerEnabled(HarmonyPatchSwitches.Player_EntityPlayer_LightHsv_Wearable)) return;
            if (__instance == null) return;
            IPlayer player = __instance.Player;
            if (player?.InventoryManager == null) return;
            IInventory inventory = player.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName);
            if (inventory == null) return;

            byte[] bestLight = null;
            IBlockAccessor blockAccessor = __instance.World?.BlockAccessor;
            foreach (ItemSlot slot in inventory)
            {
                if (slot?.Itemstack == null) continue;
                
                ItemStack stack = slot.Itemstack;
                if (stack.Collectible == null || stack.Collectible.LightHsv == null) continue;
                // Cheap pre-filter on the item's static light before the per-stack GetLightHsv
                // call. The value that call returns is checked again below.
                if (stack.Collectible.LightHsv[2] <= 0) continue;

                // When there is no block accessor, the collectible's static LightHsv is used
                // directly.
                byte[] itemLight = blockAccessor != null ? stack.Collectible.GetLightHsv(blockAccessor, null, stack) : stack.Collectible.LightHsv;
                if (itemLight == null || itemLight[2] <= 0) continue;

                if (bestLight == null || itemLight[2] > bestLight[2])
                {
                    bestLight = itemLight;
                }
            }

            if (bestLight != null)
            {
                __result = ColorUtil.MergeLightHSV(__result, bestLight);
            }
        }
    }

    /// <summary>
    /// Skips EntityBehaviorRepulseAgents.AfterPhysicsTick for dead entities.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EntityBehaviorRepulseAgents), "AfterPhysicsTick")]
    public static class EntityBehaviorRepulseAgents_AfterPhysicsTick_Patch
    {
        /// <summary>
        /// Returning false skips the original method. A null entity yields true, so the original
        /// still runs.
        /// </summary>
        public static bool Prefix(EntityBehaviorRepulseAgents __instance)
        {
            Entity entity = __instance.entity;
            return entity?.Alive ?? true;
        }
    }

    /// <summary>
    /// Skips EntityBehaviorRepulseAgents.OnGameTick for dead entities.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EntityBehaviorRepulseAgents), "OnGameTick")]
    public static class EntityBehaviorRepulseAgents_OnGameTick_Patch
    {
        /// <summary>
        /// Same rule as the AfterPhysicsTick prefix: a dead entity skips the tick, and a null
        /// entity still runs it.
        /// </summary>
        public static bool Prefix(EntityBehaviorRepulseAgents __instance)
        {
            Entity entity = __instance.entity;
            return entity?.Alive ?? true;
        }
    }

    /// <summary>
    /// Skips EntityBehaviorRepulseAgents.WalkEntity when either the behavior's entity
    /// or the walked entity is dead.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EntityBehaviorRepulseAgents), "WalkEntity")]
    public static class EntityBehaviorRepulseAgents_WalkEntity_Patch
    {
        public static bool Prefix(EntityBehaviorRepulseAgents __instance, Entity e, ref bool __result)
        {
            Entity entity = __instance.entity;
            // A null entity compares unequal to false, so only a non-null, dead entity triggers
            // the skip.
            if (entity?.Alive == false || e?.Alive == false)
            {
                // skip walking if either entity is dead
                __result = true;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// After PartitionEntities runs, sets LargestTouchDistance to the largest touchDistance
    /// among the living creatures in the given collection.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EntityPartitioning), "PartitionEntities")]
    public static class EntityPartitioning_PartitionEntities_Patch
    {
        /// <summary>
        /// With zero or one entity, the value left by the original method stays. Otherwise it is
        /// overwritten, and becomes 0 if no living creature is present. For example, living
        /// creatures at 0.6 and 1.2 plus a dead one at 3.0 give 1.2.
        /// </summary>
        public static void Postfix(EntityPartitioning __instance, ICollection<Entity> entities)
        {
            if (entities == null || entities.Count <= 1) return;
            double max = 0.0;
            foreach (Entity e in entities)
                if (e.IsCreature && e.Alive && e.touchDistance > max)
                    max = e.touchDistance;
            __instance.LargestTouchDistance = max;
        }
    }

    /// <summary>
    /// Suppresses repulsion for dead entities.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EntityBehaviorEllipsoidalRepulseAgents), "Repulse")]
    public static class EntityBehaviorEllipsoidalRepulseAgents_Repulse_Patch
    {
        /// <summary>
        /// A dead entity skips Repulse and reports true to the caller. Living or null entities run
        /// the original.
        /// </summary>
        public static bool Prefix(EntityBehaviorEllipsoidalRepulseAgents __instance, ref bool __result)
        {
            Entity entity = __instance.entity;
            if (entity?.Alive == false)
            {
                __result = true;
                return false;
            }
            return true;
        }
    }
}
