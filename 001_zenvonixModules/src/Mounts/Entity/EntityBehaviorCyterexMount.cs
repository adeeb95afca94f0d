/*
 * Entity behavior for owned mounts that does different work on each side. On both sides it eases
 * the gait move speed toward the mount's sand multiplier while the mount stands on sand. The
 * client plays step sounds by horizontal distance and restarts each rider's suggested seat
 * animation. The server checks every 5 seconds that the owner is riding or nearby, and removes or
 * dismisses the mount when not. A sneaking right-click by the owner opens the mount bag through
 * MountService. The definition comes lazily from MountCatalog.Instance.
 */
using System.Linq;
using zenvonix.Modules.Mounts.Data;
using zenvonix.Modules.Mounts.Server;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Mounts.Entity
{
    public class EntityBehaviorCyterexMount : EntityBehavior
    {
        /// <summary>
        /// The watched attribute that holds the owning player's UID; an empty value makes the
        /// server remove the entity.
        /// </summary>
        public const string OwnerAttr = "cyterexmount:owner";
        private MountDefinition? def;
        private EntityBehaviorGait? gait;
        private float sinceCheck;
        private float abandonedFor;
        private Vec3d? lastPos;
        private double stepDist;
        private const double StepEvery = 0.85;
        private double speedMul = 1;

        public EntityBehaviorCyterexMount(Vintagestory.API.Common.Entities.Entity entity) : base(entity) { }

        public string OwnerUid => entity.WatchedAttributes.GetString(OwnerAttr, "") ?? "";

        public override void AfterInitialized(bool onFirstSpawn)
        {
            base.AfterInitialized(onFirstSpawn);
            gait = entity.GetBehavior<EntityBehaviorGait>();
            // The server clears any pitch or roll the mount starts with, so it sits level.
            if (entity.World.Side == EnumAppSide.Server && (entity.Pos.Pitch != 0 || entity.Pos.Roll != 0))
            {
                entity.Pos.Pitch = 0;
                entity.Pos.Roll = 0;
            }
        }

        /// <summary>
        /// The lookup is cached once found; while it yields null, every access tries again.
        /// </summary>
        private MountDefinition? Def => def ??= MountCatalog.Instance?.ForEntity(entity);

        public override void OnGameTick(float dt)
        {
            if (!entity.Alive) return;
            UpdateSandSpeed(dt);
            if (entity.World.Side == EnumAppSide.Server) KeeperTick(dt);
            else { StepTick(); KeepRiderPoses(); }
        }

        private void KeepRiderPoses()
        {
            var m = entity.GetInterface<IMountable>();
            if (m == null) return;
            foreach (var seat in m.Seats)
            {
                if (seat?.Passenger is not EntityAgent rider || rider.AnimManager == null) continue;
                var anim = seat.SuggestedAnimation;
                // Only seats whose suggested animation is not already running get it restarted, so
                // active animations are not restarted each tick.
                if (anim == null || rider.AnimManager.IsAnimationActive(anim.Code)) continue;
                rider.AnimManager.StartAnimation(anim);
            }
        }

        private void UpdateSandSpeed(float dt)
        {
            // A multiplier of exactly 1 means no sand effect, so the gait modifier is left
            // untouched.
            if (gait == null || Def == null || Def.SandSpeedMultiplier == 1f) return;
            double target = 1;
            if (entity.OnGround)
            {
                var block = entity.World.BlockAccessor.GetBlock(entity.Pos.AsBlockPos.DownCopy());
                if (block.BlockMaterial == EnumBlockMaterial.Sand) target = Def.SandSpeedMultiplier;
            }
            // speedMul moves a fraction of the way each tick: with dt 0.1 the factor is 0.3, so
            // going from 1 toward 0.5 gives 0.85. Any dt of about 0.34 or more jumps straight to
            // the target.
            speedMul += (target - speedMul) * GameMath.Clamp(dt * 3, 0f, 1f);
            gait.MoveSpeedModifier = speedMul;
        }

        private static readonly AssetLocation[] Steps = {
            new("zenvonix", "sounds/creature/mount-scorpion/step1"),
            new("zenvonix", "sounds/creature/mount-scorpion/step2"),
            new("zenvonix", "sounds/creature/mount-scorpion/step3"),
            new("zenvonix", "sounds/creature/mount-scorpion/step4"),
        };

        private void StepTick()
        {
            var pos = entity.Pos.XYZ;
            if (lastPos != null && entity.OnGround)
            {
                double dx = pos.X - lastPos.X, dz = pos.Z - lastPos.Z;
                double moved = System.Math.Sqrt(dx * dx + dz * dz);
                // A jump of 2 or more blocks between ticks is not counted as walking.
                if (moved < 2) stepDist += moved;
                // One step sound per 0.85 blocks walked; the excess over 0.85 is dropped rather
                // than carried over.
                if (stepDist >= StepEvery)
                {
                    stepDist = 0;
                    var step = Steps[entity.World.Rand.Next(Steps.Length)];
                    entity.World.PlaySoundAt(step, entity, null, true, 14f, 0.45f);
                }
            }
            lastPos = pos;
        }

        private void KeeperTick(float dt)
        {
            sinceCheck += dt;
            // The check runs at most every 5 seconds, and the whole elapsed time counts toward
            // abandonment.
            if (sinceCheck < 5f) return;
            float elapsed = sinceCheck;
            sinceCheck = 0;

            string uid = OwnerUid;
            // A mount lacking an owner UID or the "ownedby" tree is removed outright.
            if (uid.Length == 0 || entity.WatchedAttributes.GetTreeAttribute("ownedby") == null)
            {
                entity.Die(EnumDespawnReason.Removed);
                return;
            }
            // mounted is the same proof of attendance as an online, near owner
            var seats = entity.GetBehavior<EntityBehaviorSeatable>();
            bool ridden = seats != null && seats.Seats.Any(s => s.Passenger != null);
            var owner = entity.World.PlayerByUid(uid)?.Entity;
            float maxDist = Def?.MaxOwnerDistance ?? 64;
            bool present = owner != null && owner.Pos.Dimension == entity.Pos.Dimension
                && owner.Pos.SquareDistanceTo(entity.Pos) <= maxDist * maxDist;
            // Any check with a rider or the owner in range resets the timer. With the 60-second
            // default, twelve 5-second checks in a row without either trigger Dismiss.
            abandonedFor = ridden || present ? 0 : abandonedFor + elapsed;
            if (abandonedFor >= (Def?.AbandonAfterSec ?? 60)) MountService.Current?.Dismiss(entity);
        }

        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot,
            Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
        {
            if (mode != EnumInteractMode.Interact) return;
            // Only the owner, while sneaking and not mounted on anything, gets the bag
            // interaction.
            if (byEntity is not EntityPlayer player || !player.Controls.ShiftKey || byEntity.MountedOn != null) return;
            if (player.PlayerUID != OwnerUid) return;
            // Both sides mark the interaction handled, but the bag is opened only on the server.
            handled = EnumHandling.PreventSubsequent;
            if (entity.World.Side == EnumAppSide.Server && player.Player is IServerPlayer sp)
                MountService.Current?.OpenBag(sp);
        }

        public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world,
            EntitySelection es, IClientPlayer player, ref EnumHandling handled)
        {
            // Non-owners and owners who are riding get no help entry.
            if (player?.PlayerUID != OwnerUid || player.Entity?.MountedOn != null) return null!;
            return new[] { new WorldInteraction
            {
                ActionLangCode = "zenvonix:mounts-bag-help",
                MouseButton = EnumMouseButton.Right,
                HotKeyCode = "sneak"
            }};
        }

        public override string PropertyName() => "cyterexmount";
    }
}
