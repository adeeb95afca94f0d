/*
 * Fires a fan of one to twelve straight-moving projectiles from in front of the casting player,
 * each driven by its own 50 ms server tick listener. Apply reads the args, may append an automatic
 * Sound step to the follow-up list, and computes one launch direction per projectile. Launch moves
 * each projectile until it times out, would enter a solid block, or comes within hitRadius of a
 * living agent. Every ending calls Detonate, which gathers living agents around that point and
 * runs childDefId and the follow-up effects against a new context centred there.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Particles;
using VsQuest.Constants;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using static VsQuest.ActiveAbilityEffectBase;

namespace VsQuest
{
    /// <summary>
    /// Optional traveling projectile: move straight from offset origin, hit the first living agent other than the caster
    /// or a block, and detonate into an explosion entity and/or `then:` follow-up effects.
    /// Args: count (int,1), speed (float,0.8), lifetimeSec (float,3), spreadAngle (float,0),
    ///       startOffsetY (float,1), startOffsetForward (float,0.8),
    ///       hitRadius (float,1.2), onHitRadius (float,4), wallStop (bool,true),
    ///       homing (bool,false), homingRange (float,15), homingStrength (float,0.04),
    ///       color (string), particleIntensity (float,1), childDefId (string).
    /// </summary>
    public class ProjectileEffect : IAbilityEffect
    {
        public string Type => "Projectile";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            var player = ctx?.Source as EntityPlayer;
            if (player == null) return;
            var sapi = ctx.Sapi;
            if (sapi == null) return;

            // --- Parse all parameters ---
            int count = Math.Clamp((int) effect.GetArg<float>("count", "projectileCount", 1f), 1, 12);
            // Speed is distance per tick, not per second: the default 0.8 at one tick per 50 ms is
            // about 16 blocks a second.
            float speed = Math.Max(0.05f, effect.GetArg<float>("speed", "projectileSpeed", 0.8f));
            float lifetimeSec = Math.Max(0.1f, effect.GetArg<float>("lifetimeSec", 3f));
            // Spread is the full width of the fan in degrees.
            float spread = Math.Clamp(effect.GetArg<float>("spreadAngle", "projectileSpread", 0f), 0f, 360f);
            float startY = effect.GetArg<float>("startOffsetY", 1f);
            float startFwd = effect.GetArg<float>("startOffsetForward", 0.8f);
            float hitRadius = Math.Max(0.1f, effect.GetArg<float>("hitRadius", 1.2f));
            float onHitRadius = Math.Max(0.1f, effect.GetArg<float>("onHitRadius", "explosionRadius", 4f));
            bool wallStop = effect.GetArg<bool>("wallStop", true);
            bool homing = effect.GetArg<bool>("homing", false);
            float homingRange = Math.Max(1f, effect.GetArg<float>("homingRange", 15f));
            float homingStrength = Math.Clamp(effect.GetArg<float>("homingStrength", 0.04f), 0f, 1f);
            float pi = effect.GetArg<float>("particleIntensity", 1f);
            string childDefId = effect.GetArg<string>("childDefId", "");
            string sound = effect.GetArg<string>("sound", "");
            string trailKind = effect.GetArg<string>("trailKind", "auraSphere");   // "auraSphere" | "shockwave" | "" (none)
            string explosionSound = effect.GetArg<string>("explosionSound", "");
            float explosionSoundVolume = effect.GetArg<float>("explosionSoundVolume", 1f);
            float explosionSoundRange = effect.GetArg<float>("explosionSoundRange", 32f);

            var then = effect.Then;
            // Auto-play explosion sound if provided and the author hasn't wired a Sound child step
            bool hasSoundChild = then != null && then.Exists(e => e != null && string.Equals(e.Type, "Sound", StringComparison.OrdinalIgnoreCase));
            if (!hasSoundChild && !string.IsNullOrWhiteSpace(explosionSound))
            {
                // The new list copies the existing follow-ups and adds a Sound step, so
                // effect.Then itself is left unchanged; an existing Sound step, in any letter
                // case, suppresses this automatic sound.
                then = new List<AbilityEffect>(then ?? new List<AbilityEffect>())
                {
                    new AbilityEffect
                    {
                        Type = "Sound",
                        Args = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase)
                        {
                            { "path", explosionSound },
                            { "volume", explosionSoundVolume },
                            { "range", explosionSoundRange }
                        }
                    }
                };
            }

            // --- Direction setup ---
            var facingVec = player.Pos.GetViewVector();
            // Flat horizontal projection.
            var startPos = player.Pos.XYZ.AddCopy(
                facingVec.X * startFwd,
                startY,
                facingVec.Z * startFwd);

            // The context color wins over the color arg, and -1 from ParseColor selects the
            // default.
            int color = ParseColor(ctx.ParticleColor ?? effect.GetArg<string>("color", ""));
            if (color == -1) color = VsQuest.Constants.Colors.DefaultVoidBarrage;

            // The launch sound plays once per cast, not once per projectile.
            if (!string.IsNullOrWhiteSpace(sound))
                sapi.World.PlaySoundAt(new AssetLocation(sound), player, null, pitch: 1.2f, range: 48, volume: 0.35f);

            // Trail at the muzzle so the player sees the projectile from t=0.
            SpawnTrail(sapi, startPos, color, trailKind, pi);

            // --- Fan spread: rotate aim perpendicular to facing ---
            double facingX = facingVec.X;
            double facingZ = facingVec.Z;

            // (-z, x) is the facing rotated 90 degrees in the XZ plane and serves as the sideways
            // axis for fanning.
            double perpX = -facingZ;   // perpendicular on XZ-plane
            double perpZ =  facingX;

            // This is half the spread in radians; a single projectile always flies straight along
            // the facing.
            double halfRad = count <= 1 ? 0 : (spread * Math.PI / 180.0) / 2.0;
            // Angles step evenly from -half to +half: count 3 with spread 30 gives -15, 0 and +15
            // degrees, a step of 15 per projectile.
            for (int i = 0; i < count; i++)
            {
                // Evenly spread across [-halfRad, +halfRad]
                double angle = count <= 1 ? 0 : -halfRad + i * (2.0 * halfRad / (count - 1));
                double cosA = Math.Cos(angle);
                double sinA = Math.Sin(angle);

                // Rotates the facing by angle in the XZ plane: cos keeps the forward part and sin
                // adds the sideways part.
                double dirX = facingX * cosA + perpX * sinA;
                double dirZ = facingZ * cosA + perpZ * sinA;

                // Vertical aim follows the view pitch but is held at no less than -0.2, so steep
                // downward looks still launch nearly level. Normalizing afterwards scales the
                // whole vector to length 1, and near-zero vectors are left as they are.
                var dir = new Vec3d(dirX, Math.Max(facingVec.Y, -0.2), dirZ);
                if (dir.Length() > 1e-3) dir.Normalize();

                Launch(sapi, player, startPos, dir, speed, lifetimeSec, hitRadius, onHitRadius, wallStop,
                    homing, homingRange, homingStrength, color, pi, childDefId, then, ctx, state, trailKind);
            }
        }

        // ------------------------------------------------------------------
        //  Launch a single projectile driven by a game tick listener
        // ------------------------------------------------------------------
        private static void Launch(
            ICoreServerAPI sapi,
            EntityPlayer player,
            Vec3d startPos, Vec3d dir,
            float speed, float lifetimeSec,
            float hitRadius, float onHitRadius,
            bool wallStop, bool homing,
            float homingRange, float homingStrength,
            int color, float pi,
            string childDefId, List<AbilityEffect> then,
            AbilityContext parentCtx, AbilityState parentState,
            string trailKind)
        {
            // Position and direction live in locals captured by the tick closure, so each
            // projectile keeps its own state.
            double posX = startPos.X, posY = startPos.Y, posZ = startPos.Z;
            double dirX = dir.X, dirY = dir.Y, dirZ = dir.Z;

            long startMs = sapi.World.ElapsedMilliseconds;
            // The default of 3 s becomes 3000 ms, about 60 ticks at 50 ms each.
            long lifetimeMs = (long) (lifetimeSec * 1000f);
            bool detonated = false;

            // Declared before registration so the closure can read the listener id it was given
            // and unregister itself.
            long tickId = 0;

            tickId = sapi.Event.RegisterGameTickListener((float dt) =>
            {
                // The detonated flag stops any tick that still arrives after unregistering. If the
                // caster dies, the projectile vanishes without detonating.
                if (detonated || !player.Alive)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }

                long elapsed = sapi.World.ElapsedMilliseconds - startMs;
                if (elapsed >= lifetimeMs)
                {
                    Detonate(sapi, player, new Vec3d(posX, posY, posZ), color, pi, onHitRadius,
                        childDefId, then, parentCtx, parentState);
                    detonated = true;
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }

                // --- Homing: nudge direction toward nearest valid target ---
                if (homing)
                {
                    // Only the horizontal direction is steered; dirY stays as it was at launch.
                    var (steerX, steerZ) = FindHomingDirection(sapi, player, posX, posY, posZ, homingRange);
                    if (steerX != null && steerZ != null)
                    {
                        double sX = steerX.Value;
                        double sZ = steerZ.Value;
                        double len = Math.Sqrt(sX * sX + sZ * sZ);
                        if (len > 0.01)
                        {
                            sX /= len;
                            sZ /= len;
                            // Blends the current heading with the unit direction to the target: at
                            // strength 0.04 each tick keeps 96% of the old heading, and strength 1
                            // turns fully toward the target at once.
                            dirX = dirX * (1f - homingStrength) + sX * homingStrength;
                            dirZ = dirZ * (1f - homingStrength) + sZ * homingStrength;
                            double norm = Math.Sqrt(dirX * dirX + dirZ * dirZ);
                            if (norm > 0.01) { dirX /= norm; dirZ /= norm; }
                        }
                    }
                }

                // The step per tick is fixed and does not use dt, so fewer ticks per second means
                // a slower projectile.
                double dx = dirX * speed;
                double dy = dirY * speed;
                double dz = dirZ * speed;

                double nextX = posX + dx;
                double nextY = posY + dy;
                double nextZ = posZ + dz;

                // --- Wall collision (only when wallStop is enabled) ---
                if (wallStop)
                {
                    // The block at the next position is checked, and it counts as solid when its
                    // Id is nonzero and its top face is solid.
                    var blockPos = new BlockPos((int) nextX, (int) nextY, (int) nextZ,
                        player.Pos.Dimension);
                    var block = sapi.World.BlockAccessor.GetBlock(blockPos);
                    if (block != null && block.Id != 0 &&
                        block.SideSolid[BlockFacing.UP.Index])
                    {
                        // Detonation happens at the current position, so the blast stays one step
                        // short of the wall.
                        Detonate(sapi, player, new Vec3d(posX, posY, posZ), color, pi, onHitRadius,
                            childDefId, then, parentCtx, parentState);
                        detonated = true;
                        sapi.Event.UnregisterGameTickListener(tickId);
                        return;
                    }
                }

                posX = nextX;
                posY = nextY;
                posZ = nextZ;

                // The trail is drawn before the hit check, so the tick that hits still shows a
                // trail puff.
                SpawnTrail(sapi, new Vec3d(posX, posY, posZ), color, trailKind, pi);

                // --- Entity hit ---
                foreach (var e in sapi.World.GetEntitiesAround(new Vec3d(posX, posY, posZ),
                    hitRadius, hitRadius))
                {
                    // Any living agent other than the caster triggers detonation here, NPCs
                    // included, whereas homing skips NPCs.
                    if (e == player) continue;
                    if (e is not EntityAgent agent) continue;
                    if (!agent.Alive) continue;
                    Detonate(sapi, player, new Vec3d(posX, posY, posZ), color, pi, onHitRadius,
                        childDefId, then, parentCtx, parentState);
                    detonated = true;
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }
            }, 50 /* interval ms */, 0 /* delay ms */);
        }

        // ------------------------------------------------------------------
        //  Find nearest non-NPC agent for homing correction
        // ------------------------------------------------------------------
        private static (double?, double?) FindHomingDirection(
            ICoreServerAPI sapi, EntityPlayer source,
            double posX, double posY, double posZ, float range)
        {
            // Starting nearestDist at range means only agents strictly closer than range are
            // chosen. Distance is measured in 3D, while the returned steer is horizontal only.
            EntityAgent nearest = null;
            double nearestDist = range;

            foreach (var e in sapi.World.GetEntitiesAround(new Vec3d(posX, posY, posZ),
                range, range))
            {
                if (e == source) continue;
                if (e is not EntityAgent agent) continue;
                if (!agent.Alive) continue;
                // Skip NPCs
                if (AbilityConditionHelper.IsNpc(agent)) continue;

                double d = agent.Pos.DistanceTo(new Vec3d(posX, posY, posZ));
                if (d < nearestDist)
                {
                    nearestDist = d;
                    nearest = agent;
                }
            }

            // Both parts are null when there is no target. Otherwise the raw, unnormalized XZ
            // offset is returned, and Launch normalizes it.
            if (nearest == null) return (null, null);

            double ddx = nearest.Pos.X - posX;
            double ddz = nearest.Pos.Z - posZ;
            return (ddx, ddz);
        }

        // ------------------------------------------------------------------
        //  Detonate at position: spawn explosion + apply child effects
        // ------------------------------------------------------------------
        private static void Detonate(ICoreServerAPI sapi, EntityPlayer source,
            Vec3d pos, int color, float pi, float onHitRadius,
            string childDefId, List<AbilityEffect> then,
            AbilityContext parentCtx, AbilityState parentState)
        {
            // Targets are the living agents other than the caster inside onHitRadius, and the
            // first in query order becomes PrimaryTarget.
            var targets = new List<Entity>();
            foreach (var e in sapi.World.GetEntitiesAround(pos, onHitRadius, onHitRadius))
            {
                if (e == null) continue;
                if (e == source) continue;
                if (e is EntityAgent agent && agent.Alive) targets.Add(e);
            }

            // The child context copies the parent's settings but moves Position and Targets to the
            // detonation point, so follow-ups act there rather than at the caster.
            var sub = new AbilityContext
            {
                Api = parentCtx.Api,
                Sapi = sapi,
                Source = source,
                Player = parentCtx.Player,
                Position = pos,
                ParticleColor = parentCtx.ParticleColor,
                IconAsset = parentCtx.IconAsset,
                SourceKind = parentCtx.SourceKind,
                CastStyle = parentCtx.CastStyle,
                ResolvedParams = parentCtx.ResolvedParams,
                Targets = new AbilityTarget
                {
                    Position = pos,
                    PrimaryTarget = targets.Count > 0 ? targets[0] : null,
                    Targets = targets.ToArray()
                }
            };

            var mgr = sapi.ModLoader.GetModSystem<AbilitySystem>();

            // Execute childDefId (explosion entity, or any other ability)
            if (!string.IsNullOrWhiteSpace(childDefId))
            {
                // childDefId runs through the ability system first, before any inline follow-ups.
                mgr?.TryExecute(childDefId, sub);
            }

            // Execute inline then-effects through the shared AbilityEffectRegistry
            if (then != null && then.Count > 0)
            {
                // The parent context's registry is preferred, with the ability system's as
                // fallback; if there is neither, the follow-ups are skipped.
                var effReg = parentCtx.EffectRegistry ?? mgr?.EffectRegistry;
                if (effReg != null)
                {
                    foreach (var eff in then)
                    {
                        if (eff == null) continue;
                        // All follow-ups share the parent AbilityState rather than a fresh one.
                        effReg.TryApply(sub, parentState, eff);
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        //  Tick trail: small burst centered on the projectile each tick.
        // ------------------------------------------------------------------
        private static void SpawnTrail(ICoreServerAPI sapi, Vec3d pos, int color, string trailKind, float pi)
        {
            // Kinds match case-insensitively, and an empty or unrecognized trailKind draws
            // nothing.
            if (sapi == null || string.IsNullOrWhiteSpace(trailKind)) return;
            switch (trailKind.ToLowerInvariant())
            {
                case "aurasphere":
                    // Each trail puff is a small burst of radius 0.6, with a base count of 6
                    // adjusted by the particle intensity.
                    ParticleUtils.SpawnAuraSphere(sapi, pos, 0.6f, color, RuneParticles.Count(6, pi), 0.2f);
                    break;
                case "shockwave":
                    ParticleUtils.SpawnShockwave(sapi, pos, 0.6f, color, RuneParticles.Count(6, pi), 0.2f);
                    break;
            }
        }
    }
}
