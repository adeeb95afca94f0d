using System;
using System.Collections.Generic;
using System.Reflection;
using ArcanumLib;
using ArcanumLib.Particles;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Self-centred harvest sweep: every ripe fruit-tree part within range that the caster may
    /// use is picked in turn. The fruit streams to the caster in a short particle flight and is
    /// handed over once the flight ends. Tree structure is found by a BFS over adjacent
    /// fruit-tree parts, bounded by the sweep region.
    /// </summary>
    public class HarvestFruitEffect : ActiveAbilityEffectBase
    {
        const float FlightSec = 0.6f;

        /// <summary>The vanilla pick flow's private harvested flag; set on success.</summary>
        static readonly FieldInfo HarvestedField =
            typeof(BlockEntityFruitTreePart).GetField("harvested",
                BindingFlags.Instance | BindingFlags.NonPublic);

        public override string Type => "HarvestFruit";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (ctx?.Source is not EntityPlayer entity
                || entity.Player is not IServerPlayer player) return;
            var sapi = ctx.Sapi;
            if (sapi == null) return;

            float width = GetParam(ctx, effect, "width", 6f);
            int height = (int)GetParam(ctx, effect, "height", 12f);
            // The step is clamped to at least 20 ms; with the default 90 ms, ten targets are
            // spread over 0 to 810 ms.
            int displayMs = Math.Max(20, (int)GetParam(ctx, effect, "stepMs", 90f));

            // Without a configured colour, fall back to a leaf green.
            int parsed = ParseColor(effect?.GetArg<string>("particleColor", ""));
            int leafColor = parsed != -1 ? parsed : ColorUtil.ToRgba(255, 96, 150, 70);
            int goldColor = ColorUtil.ToRgba(255, 72, 196, 238);

            var targets = FindRipe(sapi, player, entity.Pos.XYZ, width, height);
            for (int i = 0; i < targets.Count; i++)
            {
                var pos = targets[i];
                sapi.Event.RegisterCallback(_ =>
                {
                    if (!entity.Alive) return;
                    var be = sapi.World.BlockAccessor.GetBlockEntity(pos)
                        as BlockEntityFruitTreePart;
                    // Each pick runs one step later than the last, so the part is read again here
                    // and skipped if its state no longer matches the scan.
                    if (be == null || !IsRipe(be)) return; // picked/changed by the player meanwhile
                    var fruit = Pick(sapi, be);
                    // With no resolvable drop table the vanilla interaction does the pick, and no
                    // stream or delayed hand-over runs for this part.
                    if (fruit == null) // no drop table found: fall back to the vanilla pick
                    {
                        be.OnBlockInteractStop(1.2f, player, new BlockSelection
                        {
                            Position = pos,
                            HitPosition = new Vec3d(0.5, 0.5, 0.5)
                        });
                        return;
                    }

                    Stream(sapi, pos, entity, leafColor, goldColor, fruit);
                    if (be.harvestingSound != null)
                        sapi.World.PlaySoundAt(be.harvestingSound, pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5,
                            null, true, 24f, 0.8f);
                    // The fruit is handed over only after the flight time, so the items arrive
                    // when the particles reach the caster.
                    sapi.Event.RegisterCallback(__ =>
                    {
                        // If the caster died in the meantime or the inventory is full, each stack
                        // is dropped half a block above the caster instead.
                        foreach (var stack in fruit)
                            if (!entity.Alive || !player.InventoryManager.TryGiveItemstack(stack))
                                sapi.World.SpawnItemEntity(stack, entity.Pos.XYZ.Add(0, 0.5, 0));
                    }, (int)(FlightSec * 1000));
                }, i * displayMs);
            }
        }

        /// <summary>
        /// Picks the part directly: marks it as no longer ripe, sets the harvested flag, marks
        /// the block entity dirty and pulls the fruit stacks from the tree type's drop table.
        /// Returns null when the drop table cannot be resolved.
        /// </summary>
        static List<ItemStack> Pick(ICoreServerAPI sapi, BlockEntityFruitTreePart be)
        {
            // Without the reflected field the pick cannot be marked harvested, so the vanilla
            // fallback is used.
            if (HarvestedField == null) return null;
            string branchCode = be.Block?.Attributes?["branchBlock"].AsString();
            if (branchCode == null) return null;
            var branch = sapi.World.GetBlock(
                    AssetLocation.Create(branchCode, be.Block.Code.Domain)) as BlockFruitTreeBranch;
            if (branch?.TypeProps == null || be.TreeType == null
                || !branch.TypeProps.TryGetValue(be.TreeType, out var props)) return null;

            // Order matters: the state and flag are changed before MarkDirty(true) so the resync
            // carries the picked state.
            be.FoliageState = EnumFoliageState.Plain;
            HarvestedField.SetValue(be, true);
            be.MarkDirty(true);

            var drops = new List<ItemStack>();
            foreach (var bdis in props.FruitStacks ?? Array.Empty<BlockDropItemStack>())
            {
                var stack = bdis.GetNextItemStack(1);
                if (stack == null) continue;
                drops.Add(stack);
                // A drop entry marked LastDrop ends the table; later entries are not rolled once
                // it has produced a stack.
                if (bdis.LastDrop) break;
            }
            return drops;
        }

        /// <summary>
        /// Ripe = ripe foliage state on a part that is not a cutting.
        /// </summary>
        static bool IsRipe(BlockEntityFruitTreePart be) =>
            be.FoliageState == EnumFoliageState.Ripe && be.PartType != EnumTreePartType.Cutting;

        /// <summary>
        /// Seeds a BFS with every fruit-tree part inside the sweep cube, then follows adjacent
        /// fruit-tree parts within the height band and a horizontal reach slightly wider than the
        /// cube. Returns the ripe positions the player may use, nearest first.
        /// </summary>
        public static List<BlockPos> FindRipe(ICoreServerAPI sapi, IServerPlayer player,
            Vec3d at, float width, int height)
        {
            var found = new List<BlockPos>();
            var blockAccessor = sapi.World.BlockAccessor;
            double reach = width / 2d;
            // Example: at.X = 10.3 and width 6 give minX = ceil(6.8) = 7 and maxX = 12, a
            // six-block span around the caster.
            int minX = (int)Math.Ceiling(at.X - reach - 0.5);
            int maxX = minX + Math.Max(1, (int)Math.Round(width)) - 1;
            int minZ = (int)Math.Ceiling(at.Z - reach - 0.5);
            int maxZ = minZ + Math.Max(1, (int)Math.Round(width)) - 1;
            // The band starts one block below the feet and spans height + 1 rows, so the default
            // 12 covers 13 rows.
            int yMin = (int)Math.Floor(at.Y) - 1;
            int yMax = yMin + height;
            // Example: width 6 allows neighbours whose centres lie up to 6.5 blocks from the
            // caster on X or Z.
            double horizontalReach = Math.Max(width, 1f) + 0.5;

            var seen = new HashSet<BlockPos>();
            var queue = new Queue<BlockPos>();
            for (int y = yMin; y <= yMax; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        var candidate = new BlockPos(x, y, z);
                        if (blockAccessor.GetBlockEntity(candidate) is BlockEntityFruitTreePart
                            && seen.Add(candidate)) queue.Enqueue(candidate);
                    }
                }
            }

            // The 4096 cap bounds the sweep on dense orchards; seeded parts already count toward
            // it, so a large cube can leave little room for neighbours.
            while (queue.Count > 0 && seen.Count < 4096)
            {
                var pos = queue.Dequeue();
                // A seed may have been removed between the scan and its dequeue; such positions
                // are dropped.
                if (blockAccessor.GetBlockEntity(pos) is not BlockEntityFruitTreePart be) continue;
                if (IsRipe(be) &&
                    sapi.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.Use))
                    found.Add(pos);

                // Only parts adjacent to this one are followed on.
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (dx == 0 && dy == 0 && dz == 0) continue;
                            var next = new BlockPos(pos.X + dx, pos.Y + dy, pos.Z + dz);
                            // Neighbours outside the height band are never visited, so a tree
                            // taller than the band is only partly picked.
                            if (next.Y < yMin || next.Y > yMax) continue;
                            // This horizontal bound is wider than the seed cube, so a tree whose
                            // trunk stands in the cube can be followed into branches just outside
                            // it.
                            if (Math.Abs(next.X + 0.5 - at.X) > horizontalReach
                                || Math.Abs(next.Z + 0.5 - at.Z) > horizontalReach) continue;
                            // Neighbours are added to seen before the block entity check, so empty
                            // or non-tree positions are tested once and never queued.
                            if (!seen.Add(next)) continue;
                            if (blockAccessor.GetBlockEntity(next) is BlockEntityFruitTreePart)
                                queue.Enqueue(next);
                        }
                    }
                }
            }

            // Sorting nearest first makes the staggered picks start next to the caster and move
            // outward, one every displayMs.
            found.Sort((a, b) => a.DistanceSqTo(at.X, at.Y, at.Z)
                .CompareTo(b.DistanceSqTo(at.X, at.Y, at.Z)));
            return found;
        }

        /// <summary>
        /// Fruit stream: a leaf-coloured puff at the picked part, a short gold trail flying
        /// toward the caster and cube particles of the picked fruit stacks riding the same flight.
        /// </summary>
        static void Stream(ICoreServerAPI sapi, BlockPos pos, EntityPlayer to,
            int leafColor, int goldColor, List<ItemStack> fruit)
        {
            Vec3d leaf = pos.ToVec3d().Add(0.5, 0.5, 0.5);
            // The target is 1.1 blocks above the caster's feet, so the stream heads for the upper
            // body.
            Vec3d reach = to.Pos.XYZ.Add(0, 1.1, 0).Sub(leaf);
            // Velocity is distance divided by flight time, so particles living FlightSec travel
            // the whole gap; a 3-block gap gives 5 blocks per second.
            var velocity = new Vec3f((float)(reach.X / FlightSec), (float)(reach.Y / FlightSec), (float)(reach.Z / FlightSec));
            StaffFx.Puff(sapi, leaf, 0.45, 0.4, leafColor, 10, 0.5f, 0.3f, 0.02f);
            var builder = new ParticleEffectBuilder()
                .Count(8, 12)
                .Color(goldColor)
                .Position(leaf.AddCopy(-0.2, -0.2, -0.2), leaf.AddCopy(0.2, 0.2, 0.2))
                .Velocity(velocity.Clone().Mul(0.85f), velocity.Clone().Mul(1.05f))
                .Life(FlightSec)
                .Gravity(0f)
                .Size(0.35f, 0.15f)
                .Quad();
            sapi.World.SpawnParticles(builder.Build());
            foreach (var stack in fruit)
                sapi.World.SpawnCubeParticles(leaf, stack, 0.25f, 6, FlightSec, null,
                    velocity.Clone().Add(0f, 0.25f, 0f));

        }
    }

    /// <summary>
    /// True when at least one ripe fruit-tree part the player may use sits inside the sweep
    /// region; on use without one, a localised "nothing to pick" error is shown.
    /// </summary>
    public class RipeFruitNearbyCondition : IAbilityCondition
    {
        public string Type => "RipeFruitNearby";

        public bool Evaluate(AbilityContext ctx, AbilityState state, AbilityCondition condition)
        {
            if (ctx?.Sapi is not ICoreServerAPI sapi
                || ctx.Source is not EntityPlayer entity
                || entity.Player is not IServerPlayer player) return false;

            float width = condition.GetArg("width", 6f);
            int height = condition.GetArg("height", 12);
            if (HarvestFruitEffect.FindRipe(sapi, player, entity.Pos.XYZ, width, height).Count > 0)
                return true;

            // The error is shown only on a direct use, so other triggers fail without a message.
            if (ctx.Trigger == AbilityTrigger.OnUse)
                player.SendIngameError("brinevan-noripefruit",
                    Lang.GetL(player.LanguageCode, "brinevan:ability-no-ripe-fruit"));
            return false;
        }
    }

    /// <summary>
    /// Heals the targets (or the primary target when no target list is set) by a flat amount,
    /// capped at max health. Targets without a health behavior are skipped.
    /// </summary>
    public class HealEffect : IAbilityEffect
    {
        public string Type => "Heal";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            float amount = effect.GetArg<float>("amount", 0f);
            // Zero or negative amounts do nothing; damage is not dealt through this effect.
            if (amount <= 0f) return;

            var list = ctx.Targets?.Targets;
            if (list == null || list.Length == 0)
            {
                if (ctx.Targets?.PrimaryTarget != null) ApplyHeal(ctx.Targets.PrimaryTarget, amount);
                return;
            }
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == null) continue;
                ApplyHeal(list[i], amount);
            }
        }

        static void ApplyHeal(Entity target, float amount)
        {
            var behavior = target.GetBehavior<EntityBehaviorHealth>();
            if (behavior == null) return;
            // Health is capped at MaxHealth, so healing an entity at full health changes nothing.
            behavior.Health = Math.Min(behavior.Health + amount, behavior.MaxHealth);
        }
    }
}
