/*
 * Finds which entities an ability affects and records them on the context. Resolve is the entry
 * point: it makes sure ctx.Targets exists, picks a shape resolver from def.Targeting, and then
 * sets the primary target and position. The area shapes gather nearby entities through the server
 * world, then filter each one by liveness and ValidTargets. Radius and Ground can also cut out a
 * horizontal inner ring. Ground writes its chosen centre back into ctx.Targets, so that object
 * must exist before the shape resolvers run.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Resolves ability targets from the Targeting mode and filters. Targeting semantics:
    /// Self -> the source entity. Radius -> entities within sphere around source. Cone -> within
    /// the forward cone (Angle + Range). Line -> within a ray in the source look direction
    /// (Range, with a small thickness). SingleTarget -> explicit ctx.Target (falls back to source).
    /// Ground -> sphere around ctx.Position (or source position).
    /// Filters (ValidTargets, IsAlive) are applied to every shape; MinRange to Radius and Ground.
    /// </summary>
    public class AbilityTargetResolver : ITargetResolver
    {
        public void Resolve(AbilityContext ctx, AbilityDef def)
        {
            if (ctx == null || ctx.Source == null) return;

            // Create Targets before resolving, because ResolveGround writes ctx.Targets.Position
            // and would fail on a fresh context.
            ctx.Targets = ctx.Targets ?? new AbilityTarget();
            ctx.Targets.Targets = ResolveTargets(ctx, def);
            // The primary target is the explicit ctx.Target, else the first resolved entity, else
            // the source. EquippedItem resolves to nothing, so it always falls back this way.
            ctx.Targets.PrimaryTarget = ctx.Target
                ?? (ctx.Targets.Targets.Length > 0 ? ctx.Targets.Targets[0] : ctx.Source);
            // A non-null ctx.Position overwrites any centre that ResolveGround stored. Ground
            // tries ctx.Position first anyway, so the two agree when it is set.
            if (ctx.Position != null) ctx.Targets.Position = ctx.Position;
        }

        /// <summary>Resolve candidate entities for the targeting shape and apply filters.</summary>
        private Entity[] ResolveTargets(AbilityContext ctx, AbilityDef def)
        {
            switch (def.Targeting)
            {
                case AbilityTargeting.Self:
                    return new Entity[] { ctx.Source };

                case AbilityTargeting.SingleTarget:
                {
                    // Self and SingleTarget return their entity directly and skip MatchesFilters.
                    // This means a dead or disallowed target is still returned.
                    var candidate = ctx.Target ?? ctx.Source;
                    return new Entity[] { candidate };
                }

                case AbilityTargeting.Radius:
                    return ResolveRadius(ctx, def);

                case AbilityTargeting.Cone:
                    return ResolveCone(ctx, def);

                case AbilityTargeting.Line:
                    return ResolveLine(ctx, def);

                case AbilityTargeting.Ground:
                    return ResolveGround(ctx, def);

                case AbilityTargeting.EquippedItem:
                    return Array.Empty<Entity>();

                default:
                    return new Entity[] { ctx.Source };
            }
        }

        private Entity[] ResolveRadius(AbilityContext ctx, AbilityDef def)
        {
            // Candidates come from a box of def.Range around GetCenter, which is ctx.Position when
            // set and the source otherwise. With no server API or a Range of 0 or less, only the
            // source comes back, and it still has to pass the filters.
            Entity[] candidates = GetEntitiesInRange(ctx, def);
            if (candidates == null) return Array.Empty<Entity>();

            var list = new List<Entity>();
            Vec3d center = GetCenter(ctx);

            foreach (Entity e in candidates)
            {
                if (e == null) continue;
                if (!MatchesFilters(e, ctx, def)) continue;
                // MinRange turns the sphere into a ring on the horizontal plane. For example, with
                // MinRange 3, an entity 2 blocks away sideways is skipped even if it stands far
                // above the centre.
                if (def.MinRange > 0f && e.Pos?.XYZ != null)
                {
                    double d = HorizontalDistance(e.Pos.XYZ, center);
                    if (d < def.MinRange) continue;
                }
                list.Add(e);
            }
            return list.ToArray();
        }

        private Entity[] ResolveCone(AbilityContext ctx, AbilityDef def)
        {
            Entity[] candidates = GetEntitiesInRange(ctx, def);
            if (candidates == null) return Array.Empty<Entity>();

            Entity source = ctx.Source;
            Vec3d sourcePos = source.Pos?.XYZ;
            if (sourcePos == null) return ResolveSelf(ctx);

            // The view vector is flattened to the XZ plane, so the cone ignores pitch. When
            // looking straight up or down the flattened vector is near zero, so it falls back to
            // +Z.
            Vec3f look = source.Pos.GetViewVector();
            Vec3d forward = new Vec3d(look.X, 0, look.Z);
            if (forward.Length() < 0.001) forward = new Vec3d(0, 0, 1);
            forward.Normalize();

            // Converts degrees to radians and halves the angle. Angle 60 gives a 30 degree
            // half-angle with cos 0.866. The default of 90 gives 45 degrees with cos 0.707.
            double halfAngleRad = 0.017453292f * (def.Angle > 0 ? def.Angle : 90f) / 2d;
            double cosHalf = Math.Cos(halfAngleRad);

            var list = new List<Entity>();
            foreach (Entity e in candidates)
            {
                if (e == null) continue;
                if (!MatchesFilters(e, ctx, def)) continue;
                Vec3d toEnt = e.Pos?.XYZ - sourcePos;
                if (toEnt == null) continue;
                toEnt.Y = 0;
                double len = toEnt.Length();
                // An entity at the source's own XZ spot has no direction to compare, so it counts
                // as inside the cone.
                if (len < 0.001) { list.Add(e); continue; }
                toEnt.Normalize();
                double dot = toEnt.Dot(forward);
                if (dot >= cosHalf) list.Add(e);
            }
            return list.ToArray();
        }

        private Entity[] ResolveLine(AbilityContext ctx, AbilityDef def)
        {
            Entity[] candidates = GetEntitiesInRange(ctx, def);
            if (candidates == null) return Array.Empty<Entity>();

            Entity source = ctx.Source;
            Vec3d sourcePos = source.Pos?.XYZ;
            if (sourcePos == null) return ResolveSelf(ctx);

            Vec3f look = source.Pos.GetViewVector();
            Vec3d dir = new Vec3d(look.X, 0, look.Z);
            if (dir.Length() < 0.001) dir = new Vec3d(0, 0, 1);
            dir.Normalize();

            // The beam's half-width grows with range. Range 12 gives 2 blocks, while any Range up
            // to 1.5 keeps the floor of 0.25.
            double lateralThreshold = Math.Max(0.25, def.Range / 6d);
            var list = new List<Entity>();
            foreach (Entity e in candidates)
            {
                if (e == null) continue;
                if (!MatchesFilters(e, ctx, def)) continue;
                Vec3d p = e.Pos?.XYZ;
                if (p == null) continue;
                Vec3d rel = p - sourcePos;
                // Distance along the flattened look direction. Negative values are behind the
                // source and are dropped, as are values past Range.
                double along = rel.Dot(dir);
                if (along < 0 || along > def.Range) continue;
                Vec3d proj = sourcePos + dir * along;
                // The projected point lies at the source's height, so the lateral distance also
                // counts vertical offset. An entity 3 blocks above the beam fails a 2-block
                // threshold.
                double lateral = (p - proj).Length();
                if (lateral <= lateralThreshold) list.Add(e);
            }
            return list.ToArray();
        }

        private Entity[] ResolveGround(AbilityContext ctx, AbilityDef def)
        {
            Vec3d center = ctx.Position;
            if (center == null) center = ctx.Targets?.Position;
            if (center == null) center = ctx.Source?.Pos?.XYZ;
            if (center == null) return ResolveSelf(ctx);
            // Without a server API or a positive Range, the source is returned without passing
            // through MatchesFilters.
            if (ctx.Sapi == null || def.Range <= 0) return new Entity[] { ctx.Source };

            Entity[] candidates = ctx.Sapi.World.GetEntitiesAround(center, def.Range, def.Range, null);
            if (candidates == null) return Array.Empty<Entity>();

            var list = new List<Entity>();
            foreach (Entity e in candidates)
            {
                if (e == null) continue;
                if (!MatchesFilters(e, ctx, def)) continue;
                if (def.MinRange > 0f)
                {
                    // An entity with no position gets double.MaxValue here, so it always passes
                    // the MinRange check.
                    double d = HorizontalDistance(e.Pos?.XYZ, center);
                    if (d < def.MinRange) continue;
                }
                list.Add(e);
            }

            ctx.Targets.Position = center;
            return list.ToArray();
        }

        // ---------------------------------------------------------------- helpers

        private Entity[] ResolveSelf(AbilityContext ctx) => new Entity[] { ctx.Source };

        private Entity[] GetEntitiesInRange(AbilityContext ctx, AbilityDef def)
        {
            // The source is returned as the only candidate, and callers then filter it like any
            // other entity.
            if (ctx.Sapi == null || def.Range <= 0f) return ResolveSelf(ctx);
            Vec3d center = GetCenter(ctx);
            if (center == null) return ResolveSelf(ctx);
            return ctx.Sapi.World.GetEntitiesAround(center, def.Range, def.Range, null);
        }

        private Vec3d GetCenter(AbilityContext ctx)
        {
            if (ctx.Position != null) return ctx.Position;
            return ctx.Source?.Pos?.XYZ;
        }

        private bool MatchesFilters(Entity e, AbilityContext ctx, AbilityDef def)
        {
            if (e == null) return false;

            // Only EntityAgent instances carry an Alive flag, so entities of other types are never
            // removed by this check.
            if (e is EntityAgent agent && !agent.Alive) return false;

            var validKinds = def.ValidTargets;
            // With no ValidTargets listed, every live entity except the caster matches.
            if (validKinds == null || validKinds.Count == 0)
            {
                return e != ctx.Source;
            }

            bool allowSelf = validKinds.Contains(AbilityTargetKind.Self);
            bool allowAny = validKinds.Contains(AbilityTargetKind.Any);

            // The caster itself matches only when Self or Any is listed. Any also accepts every
            // other entity at once.
            if (e == ctx.Source) return allowSelf || allowAny;
            if (allowAny) return true;

            foreach (var kind in validKinds)
            {
                if (kind == AbilityTargetKind.Self) continue;
                if (MatchesKind(e, kind)) return true;
            }
            return false;
        }

        private static double HorizontalDistance(Vec3d a, Vec3d b)
        {
            // A missing position counts as infinitely far, so MinRange never excludes it.
            if (a == null || b == null) return double.MaxValue;
            double dx = a.X - b.X;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        private bool MatchesKind(Entity e, AbilityTargetKind kind)
        {
            switch (kind)
            {
                case AbilityTargetKind.Player:
                    return e is EntityPlayer;
                case AbilityTargetKind.Creature:
                    // A creature is any agent that is not a player.
                    return e is EntityAgent && !(e is EntityPlayer);
                case AbilityTargetKind.Boss:
                    // A boss is recognised by having EntityBehaviorBoss attached, whatever its
                    // entity class.
                    return e.GetBehavior<EntityBehaviorBoss>() != null;
                case AbilityTargetKind.Self:
                case AbilityTargetKind.Any:
                    return true;
                default:
                    return false;
            }
        }
    }
}
