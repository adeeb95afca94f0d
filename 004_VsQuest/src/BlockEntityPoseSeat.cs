/*
 * Block entity that works as a single-seat mount: it is both the IMountable and its only seat.
 * Each read of Position builds the seat's world position and yaw from the block's "poseSeat"
 * config and side rotation. The sitter's player UID and entity id are saved with the block, and
 * Initialize mounts that sitter again. On the client, a tick listener restarts the pose animation
 * whenever it stops. When the sitter gets up, they are moved to the first free horizontal
 * neighbour unless the block was broken.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.API.Client;

namespace VsQuest
{
    public class BlockEntityPoseSeat : BlockEntity, IMountableSeat, IMountable
    {
        /// <summary>
        /// Written as "className" in the saved mount data so the seat can be found again from that
        /// data.
        /// </summary>
        public const string MountableClass = "cyterexposeseat";

        /// <summary>
        /// Current sitter, or null when the seat is empty; only its ids are saved.
        /// </summary>
        public Vintagestory.API.Common.EntityAgent MountedBy;

        private long mountedByEntityId;
        private string mountedByPlayerUid;
        private bool blockBroken;
        /// <summary>
        /// Id of the pose tick listener; 0 means none is registered.
        /// </summary>
        private long poseListener;

        private readonly EntityControls controls = new EntityControls();
        /// <summary>
        /// Position reuses and overwrites this one object on every read, so callers that keep it
        /// will see it change.
        /// </summary>
        private readonly EntityPos seatPos = new EntityPos();
        private AnimationMetaData meta;
        private Vec3f eyePos = new Vec3f(0, 1, 0);

        public bool DoTeleportOnUnmount { get; set; } = true;

        private BlockPoseSeat SeatBlock => Block as BlockPoseSeat;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            controls.OnAction = OnControls;

            JsonObject config = SeatBlock?.SeatConfig;
            string animation = config?["animation"].AsString(null);
            if (!string.IsNullOrEmpty(animation))
            {
                // Looks up metadata from the player animation system first; if there is none,
                // builds one from the animation code with ease speeds of 10.
                api.ModLoader.GetModSystem<PlayerAnimationSystem>(true)?.Metas.TryGetValue(animation, out meta);

                if (meta == null)
                {
                    meta = new AnimationMetaData()
                    {
                        Code = animation,
                        Animation = animation,
                        EaseInSpeed = 10,
                        EaseOutSpeed = 10,
                    }.Init();
                }
            }
            // Eye height defaults to 1 block when the config gives none.
            if (config != null) eyePos = new Vec3f(0, config["eyeHeight"].AsFloat(1), 0);

            // Restores a sitter saved with the seat.
            if (MountedBy == null && (mountedByEntityId != 0 || mountedByPlayerUid != null))
            {
                // A saved player UID takes priority over the saved entity id.
                EntityAgent sitter = mountedByPlayerUid != null
                    ? api.World.PlayerByUid(mountedByPlayerUid)?.Entity
                    : api.World.GetEntityById(mountedByEntityId) as EntityAgent;
                // Entities whose SidedProperties are not set yet are not mounted.
                if (sitter?.SidedProperties != null) sitter.TryMount(this);
            }
        }

        private void OnControls(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            // Sneaking gets the sitter up.
            if (action == EnumEntityAction.Sneak && on)
            {
                MountedBy?.TryUnmount();
                controls.StopAllMovement();
                // PassThrough lets the sneak action still reach other handlers.
                handled = EnumHandling.PassThrough;
            }
        }

        // IMountableSeat, read by EntityAgent whenever its pose needs a position.
        public EntityPos SeatPosition => Position;
        public EntityPos Position
        {
            get
            {
                BlockPoseSeat host = SeatBlock;
                JsonObject config = host?.SeatConfig;
                // The offset needs at least three entries and the facing at least two (x, z); the
                // defaults are the block centre and (-1, 0).
                double[] offset = config?["offset"].AsArray<double>(null, "game") ?? new double[] { 0.5, 0, 0.5 };
                double[] facing = config?["facing"].AsArray<double>(null, "game") ?? new double[] { -1, 0 };

                Vec3d p = host != null
                    ? host.Rotate(Pos, offset[0], offset[1], offset[2])
                    : new Vec3d(Pos.X + 0.5, Pos.InternalY, Pos.Z + 0.5);
                seatPos.SetPos(p.X, p.Y, p.Z);
                seatPos.Dimension = Pos.dimension;

                double radians = (host?.SideDeg ?? 0) * GameMath.DEG2RAD;
                double cos = Math.Cos(radians), sin = Math.Sin(radians);
                // Rotates the facing vector by SideDeg. Example: for north (0°) the default (-1,
                // 0) stays (-1, 0), so the yaw is Atan2(-1, 0) = -PI/2. For east (270°) it becomes
                // (0, -1), so the yaw is PI.
                double fx = (facing[0] * cos) + (facing[1] * sin);
                double fz = (-facing[0] * sin) + (facing[1] * cos);
                // yawOffsetDeg from the config is added on top, in degrees.
                float yaw = (float)Math.Atan2(fx, fz) + (float)((config?["yawOffsetDeg"].AsDouble(0) ?? 0) * GameMath.DEG2RAD);
                seatPos.Yaw = yaw;
                seatPos.Pitch = 0;
                seatPos.Roll = 0;
                return seatPos;
            }
        }

        public AnimationMetaData SuggestedAnimation => meta;
        public EntityControls Controls => controls;
        public IMountable MountSupplier => this;
        /// <summary>
        /// The sitter's yaw is held at the seat's yaw.
        /// </summary>
        public EnumMountAngleMode AngleMode => EnumMountAngleMode.FixateYaw;
        public Vec3f LocalEyePos => eyePos;

        Entity IMountableSeat.Passenger => MountedBy;

        public bool CanControl => false;
        public Entity Entity => null;
        public Matrixf RenderTransform => null;
        /// <summary>
        /// Returns a new one-element array, holding only this seat, on every read.
        /// </summary>
        public IMountableSeat[] Seats => new IMountableSeat[] { this };

        public bool SkipIdleAnimation => true;   // our animation is the pose; idle would fight it
        public float FpHandPitchFollow => 1;
        /// <summary>
        /// The seat id is fixed, and assignments to it are ignored.
        /// </summary>
        public string SeatId { get => "poseseat-0"; set { } }
        public SeatConfig Config { get => null; set { } }
        /// <summary>
        /// Uses the same field as the saved entity id, so a passenger id set before init is also
        /// used by the restore in Initialize.
        /// </summary>
        public long PassengerEntityIdForInit { get => mountedByEntityId; set => mountedByEntityId = value; }
        public double StepPitch => 0;
        public Entity Controller => MountedBy;
        public Entity OnEntity => null;
        public EntityControls ControllingControls => null;

        /// <summary>
        /// BlockPoseSeat.GetMountable reads posx, posy and posz back to find this block entity.
        /// </summary>
        public void MountableToTreeAttributes(TreeAttribute tree)
        {
            tree.SetString("className", MountableClass);
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.InternalY);
            tree.SetInt("posz", Pos.Z);
        }

        public void DidMount(EntityAgent entityAgent)
        {
            // A second agent is pushed off straight away; mounting the current sitter again
            // changes nothing.
            if (MountedBy != null && MountedBy != entityAgent)
            {
                // One sitter at a time.
                entityAgent.TryUnmount();
                return;
            }
            if (MountedBy == entityAgent) return;

            MountedBy = entityAgent;
            mountedByPlayerUid = (entityAgent as EntityPlayer)?.PlayerUID;
            mountedByEntityId = entityAgent.EntityId;

            // On the client, keep the pose animation running while seated.
            if (entityAgent.Api?.Side == EnumAppSide.Client && meta != null && poseListener == 0)
            {
                // Api is swapped to the sitter's API just for the registration and restored right
                // after; the listener runs KeepPose every 250 ms.
                var saved = Api;
                Api = entityAgent.Api;
                poseListener = RegisterGameTickListener(KeepPose, 250);
                Api = saved;
            }
            MarkDirty();
        }

        // Restarts the pose animation if it stopped while seated.
        private void KeepPose(float dt)
        {
            var anims = MountedBy?.AnimManager;
            if (anims != null && meta != null && !anims.IsAnimationActive(meta.Code)) anims.StartAnimation(meta);
        }

        public void DidUnmount(EntityAgent entityAgent)
        {
            if (meta != null) entityAgent.AnimManager?.StopAnimation(meta.Code);
            MountedBy = null;

            // Getting up should not leave someone standing inside the block.
            if (!blockBroken)
            {
                foreach (BlockFacing f in BlockFacing.HORIZONTALS)
                {
                    Vec3d p = Pos.ToVec3d().AddCopy(f).Add(0.5, 0.001, 0.5);
                    if (!Api.World.CollisionTester.IsColliding(Api.World.BlockAccessor, entityAgent.SelectionBox, p, false))
                    {
                        p.Y %= 32768;
                        entityAgent.TeleportTo(p);
                        break;
                    }
                }
            }

            mountedByEntityId = 0;
            mountedByPlayerUid = null;

            // Unregisters the pose listener and resets the id, so the next DidMount can register a
            // new one.
            if (poseListener != 0) { UnregisterGameTickListener(poseListener); poseListener = 0; }

            MarkDirty();
        }

        /// <summary>
        /// Only an empty seat accepts a new sitter.
        /// </summary>
        public bool CanMount(EntityAgent entityAgent) => !AnyMounted();
        public bool CanUnmount(EntityAgent entityAgent) => true;
        public bool AnyMounted() => MountedBy != null;
        public bool IsMountedBy(Entity entity) => MountedBy == entity;
        public bool IsBeingControlled() => false;

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            base.OnBlockBroken(byPlayer);
            // Set before unmounting so DidUnmount skips the teleport to a neighbouring block.
            blockBroken = true;
            MountedBy?.TryUnmount();
        }

        public override void OnBlockRemoved()
        {
            blockBroken = true;
            MountedBy?.TryUnmount();
            base.OnBlockRemoved();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            // Missing keys read as 0 and null, which means nobody is seated.
            mountedByEntityId = tree.GetLong("mountedByEntityId", 0);
            mountedByPlayerUid = tree.GetString("mountedByPlayerUid", null);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetLong("mountedByEntityId", mountedByEntityId);
            tree.SetString("mountedByPlayerUid", mountedByPlayerUid);
        }
    }
}
