// Stand-in of the game's type Vintagestory.GameContent.EntityProjectileBase: a flying projectile: moves by its motion each tick, hits the first entity (ImpactOnEntity) or solid block (IsColliding) on its path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// Flies on the server only, testing its path in steps of a quarter block; unlike the game, it
    /// has no air drag and cannot be picked up.
    /// </summary>
    public abstract class EntityProjectileBase : Entity, IProjectile
    {
        public Entity FiredBy { get; set; }
        public float Damage { get; set; }
        public int DamageTier { get; set; }
        public EnumDamageType DamageType { get; set; } = EnumDamageType.PiercingAttack;
        public bool IgnoreInvFrames { get; set; }
        public ItemStack ProjectileStack { get; set; }
        public ItemStack WeaponStack { get; set; }
        /// <summary>
        /// Unlike the game, this stub never reads the drop chance, stack damage or weight.
        /// </summary>
        public float DropOnImpactChance { get; set; }
        public bool DamageStackOnImpact { get; set; }
        public bool NonCollectible { get; set; }
        public bool EntityHit { get; protected set; }
        public float Weight { get; set; } = 0.1f;
        public bool Stuck { get; set; }
        public bool Collectible { set => NonCollectible = !value; }
        /// <summary>Seconds the projectile flies before it is removed.</summary>
        public float Lifetime = 10f;
        /// <summary>Downward pull per second (blocks per second squared).</summary>
        public float Drop = 0.5f;
        float age;

        /// <summary>Aims the projectile from the shooter's eyes along its look direction at the given speed and puts it in the world.</summary>
        public static void SpawnProjectile(Entity projectile, EntityAgent byEntity, float speed, float accuracy, float drop, float deviation, float spread, float lifetime)
        {
            var pos = byEntity.SidedPos;
            double yaw = pos.Yaw, pitch = pos.Pitch;
            var dir = new Vec3d(-Math.Sin(yaw) * Math.Cos(pitch), -Math.Sin(pitch), -Math.Cos(yaw) * Math.Cos(pitch));
            var start = pos.XYZ.Add(byEntity.LocalEyePos);
            projectile.ServerPos.SetPos(start); projectile.Pos.SetPos(start);
            projectile.ServerPos.Motion.Set(dir.X * speed, dir.Y * speed, dir.Z * speed);
            projectile.Pos.Motion.Set(projectile.ServerPos.Motion);
            if (projectile is EntityProjectileBase p) { if (lifetime > 0) p.Lifetime = lifetime; p.Drop = drop; }
            byEntity.World.SpawnEntity(projectile);
        }

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (!Alive || Stuck || World == null || World.Side != EnumAppSide.Server) return;
            age += dt;
            if (age > Lifetime) { Die(EnumDespawnReason.Expire); return; }
            var from = ServerPos.XYZ;
            var motion = ServerPos.Motion;
            motion.Y -= Drop * dt;
            var to = from.AddCopy(motion.X, motion.Y, motion.Z);
            int steps = Math.Max(1, (int)Math.Ceiling(from.DistanceTo(to) * 4));
            for (int i = 1; i <= steps; i++)
            {
                var at = new Vec3d(from.X + (to.X - from.X) * i / steps, from.Y + (to.Y - from.Y) * i / steps, from.Z + (to.Z - from.Z) * i / steps);
                var hit = World.GetEntitiesAround(at, 1.5f, 2f, e => e != this && e.Alive && e.EntityId != FiredBy?.EntityId && e is EntityAgent)
                    .FirstOrDefault(e => at.X >= e.ServerPos.X + e.SelectionBox.X1 && at.X <= e.ServerPos.X + e.SelectionBox.X2
                        && at.Y >= e.ServerPos.Y + e.SelectionBox.Y1 && at.Y <= e.ServerPos.Y + e.SelectionBox.Y2
                        && at.Z >= e.ServerPos.Z + e.SelectionBox.Z1 && at.Z <= e.ServerPos.Z + e.SelectionBox.Z2);
                if (hit != null) { ServerPos.SetPos(at); Pos.SetPos(at); EntityHit = true; ImpactOnEntity(hit); return; }
                var block = World.BlockAccessor.GetBlock(new BlockPos((int)Math.Floor(at.X), (int)Math.Floor(at.Y), (int)Math.Floor(at.Z)));
                if (block != null && block.Id != 0 && block.CollisionBoxes != null && block.CollisionBoxes.Length > 0)
                {
                    ServerPos.SetPos(at); Pos.SetPos(at); Stuck = true;
                    IsColliding(ServerPos, motion.Length());
                    return;
                }
            }
            ServerPos.SetPos(to); Pos.SetPos(to);
        }

        /// <summary>The projectile met an entity: it deals its damage and is spent.</summary>
        protected virtual void ImpactOnEntity(Entity target)
        {
            if (!Alive) return;
            var src = new DamageSource { Source = FiredBy is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity, SourceEntity = this, CauseEntity = FiredBy, Type = DamageType, DamageTier = DamageTier, IgnoreInvFrames = IgnoreInvFrames };
            if (Damage > 0) target.ReceiveDamage(src, Damage);
            // Always removed after an entity hit, whereas the game's projectiles can fall and be
            // collected.
            Die(EnumDespawnReason.Removed);
        }

        /// <summary>The projectile met a solid block at the given speed.</summary>
        protected virtual void IsColliding(EntityPos pos, double impactSpeed) { Stuck = true; }
    }
}
