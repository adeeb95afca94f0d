/*
 * Hosts two seats on an owner entity, a shoulder seat and a head seat, that other entities can
 * mount. For returns one cached host per owner, and each seat works out its position from the
 * owner's current pose every time it is read. DidMount and DidUnmount record who sits in a seat,
 * which AnyMounted checks. MountableToTreeAttributes saves the owner id and seat id, and Resolve
 * reads them back to find the same cached seat.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Pets.Entity;

using Entity = Vintagestory.API.Common.Entities.Entity;

/// <summary>IMountable host for the owner: a shoulder seat and a head seat riding their computed
/// positions. One instance is memoized per owner, which keeps the seats stable between lookups.</summary>
public sealed class PetPerchMountable : IMountable
{
    public const string ClassName = "cyterexpetperch";
    public const string Shoulder = "shoulder";
    public const string Head = "head";

    /// <summary>
    /// ConditionalWeakTable holds the owner key weakly, so the cached host is dropped once its
    /// owner entity is garbage collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Entity, PetPerchMountable> cache = new();

    public static PetPerchMountable For(Entity owner) => cache.GetValue(owner, o => new PetPerchMountable(o));

    public Entity Owner { get; }
    public IMountableSeat[] Seats { get; }

    private PetPerchMountable(Entity owner)
    {
        Owner = owner;
        Seats = new IMountableSeat[] { new PetPerchSeat(this, Shoulder, "Back"), new PetPerchSeat(this, Head, "Eyes") };
    }

    /// <summary>
    /// Gives null when no seat has that id.
    /// </summary>
    public PetPerchSeat? Seat(string id) => Array.Find(Seats, s => s.SeatId == id) as PetPerchSeat;

    public EntityPos Position => Owner.Pos;
    public double StepPitch => 0;
    public Entity? Controller => null;
    public Entity? OnEntity => Owner;
    public EntityControls? ControllingControls => null;

    /// <summary>
    /// True when either seat has a passenger.
    /// </summary>
    public bool AnyMounted() => Array.Exists(Seats, s => s.Passenger != null);
}

// Seat position is computed from the owner each time it is read, not stored.
public sealed class PetPerchSeat : IMountableSeat
{
    private readonly PetPerchMountable mountable;
    private readonly string apName;
    /// <summary>
    /// A single instance is reused, so every read of SeatPosition overwrites the object returned by
    /// the previous read.
    /// </summary>
    private readonly EntityPos seatPos = new();
    private readonly Matrixf mat = new();

    public PetPerchSeat(PetPerchMountable mountable, string seatId, string apName)
    {
        this.mountable = mountable;
        this.apName = apName;
        SeatId = seatId;
        Config = new SeatConfig { SeatId = seatId, APName = apName };
        Controls = new EntityControls();
    }

    public SeatConfig Config { get; set; }
    public string SeatId { get; set; }
    public long PassengerEntityIdForInit { get; set; }
    public Entity? Passenger { get; private set; }
    public bool DoTeleportOnUnmount { get; set; }

    public Entity? Entity => null;
    public IMountable MountSupplier => mountable;
    public bool CanControl => false;                    // rider never drives the host
    public EnumMountAngleMode AngleMode => EnumMountAngleMode.Unaffected;
    public AnimationMetaData? SuggestedAnimation => null;
    public bool SkipIdleAnimation => true;
    public float FpHandPitchFollow => 0;
    /// <summary>
    /// Creates a new vector on every read.
    /// </summary>
    public Vec3f LocalEyePos => new(0, 1, 0);
    public Matrixf? RenderTransform => null;
    public EntityControls Controls { get; }

    public EntityPos SeatPosition
    {
        get
        {
            Entity owner = mountable.Owner;
            PetsConfig cfg = ZenvoNix.Config.Pets;
            bool head = SeatId == PetPerchMountable.Head;
            float yaw = OwnerYaw(owner);

            // The local player's own perch follows the camera position; everyone else uses the
            // owner's position.
            double camX = owner.Pos.X, camY = owner.Pos.InternalY, camZ = owner.Pos.Z;
            // This branch runs only on the client, and only for the player that owns the local
            // view whose camera position is set.
            if (owner is EntityPlayer player
                && player.Api is ICoreClientAPI capi
                && capi.World.Player?.PlayerUID == player.PlayerUID
                && player.CameraPos != null)
            {
                camX = player.CameraPos.X; camY = player.CameraPos.Y; camZ = player.CameraPos.Z;
            }
            seatPos.SetPos(camX, camY, camZ);
            seatPos.Dimension = owner.Pos.Dimension;

            // Ride the owner's attachment point pose when the animator has one; otherwise
            // approximate a spot over the shoulder / on top of the head.
            AttachmentPointAndPose? pose = owner.AnimManager?.Animator?.GetAttachmentPointPose(apName);
            if (pose != null)
            {
                // The matrix is built in this order: the body yaw plus a quarter turn, a
                // half-block shift, the attachment point pose, then the configured perch offset.
                // Transforming the origin through it yields the seat's offset from the owner.
                mat.Identity();
                mat.RotateY(yaw + GameMath.PI_HALF);
                mat.Translate(-0.5f, 0, -0.5f);
                pose.MulUncentered(mat);
                if (head) mat.Translate(0, cfg.PerchHeadUp, 0);
                else mat.Translate(-cfg.PerchShoulderForward, cfg.PerchShoulderUp, -cfg.PerchShoulderRight);
                Vec4f t = mat.TransformVector(new Vec4f(0, 0, 0, 1f));
                float size = owner.Properties?.Client?.Size ?? 1;
                // A size below 0.05, including a missing or zero size, is treated as 1 so the
                // offset is not collapsed.
                if (size < 0.05f) size = 1f;
                seatPos.Add(t.X * size, t.Y * size, t.Z * size);
            }
            else
            {
                double eyes = owner.LocalEyePos?.Y ?? 1.6;
                double right = head ? 0 : cfg.PerchShoulderRight;
                // With yaw 0 and a shoulder offset of 0.4, the seat sits 0.4 towards negative X at
                // eye height minus 0.3. The head seat has no sideways offset and sits PerchHeadUp
                // above the eyes.
                seatPos.Add(-Math.Cos(yaw) * right, head ? eyes + cfg.PerchHeadUp : eyes - 0.3, Math.Sin(yaw) * right);
            }

            // Face the owner's heading; on the client the passenger is turned along with it.
            seatPos.Yaw = yaw;
            seatPos.Pitch = 0;
            seatPos.Roll = 0;
            // The passenger's own rotation is overwritten only on the client side.
            if (Passenger != null && Passenger.World.Side == EnumAppSide.Client)
            {
                Passenger.Pos.Yaw = yaw;
                Passenger.Pos.Pitch = 0;
                Passenger.Pos.Roll = 0;
            }
            return seatPos;
        }
    }

    /// <summary>
    /// Looked up once. If the field is absent it stays null, and OwnerYaw falls back to the body
    /// yaw.
    /// </summary>
    private static readonly FieldInfo? smoothedYawField =
        typeof(EntityPlayerShapeRenderer).GetField("smoothedBodyYaw",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    // Prefers the player renderer's smoothed body yaw when it is available (client side);
    // otherwise the body yaw, or the plain position yaw for non-agents.
    private static float OwnerYaw(Entity owner)
    {
        float yaw = owner is EntityAgent agent ? agent.BodyYaw : owner.Pos.Yaw;
        if (smoothedYawField != null
            && owner.Properties?.Client?.Renderer is EntityPlayerShapeRenderer renderer
            && smoothedYawField.GetValue(renderer) is float r)
        {
            yaw = r;
        }
        return yaw;
    }

    /// <summary>
    /// Resolve reads these three values back.
    /// </summary>
    public void MountableToTreeAttributes(TreeAttribute tree)
    {
        tree.SetString("className", PetPerchMountable.ClassName);
        tree.SetLong("ownerEntityId", mountable.Owner.EntityId);
        tree.SetString("seatId", SeatId);
    }

    public bool CanMount(EntityAgent entityAgent) => true;      // ownership is the caller's gate
    public bool CanUnmount(EntityAgent entityAgent) => true;
    public void DidMount(EntityAgent entityAgent) => Passenger = entityAgent;
    /// <summary>
    /// A passenger is cleared only when the entity unmounting is the current passenger. An unmount
    /// call for any other entity leaves the seat unchanged.
    /// </summary>
    public void DidUnmount(EntityAgent entityAgent)
    {
        if (Passenger == entityAgent) Passenger = null;
    }

    public static IMountableSeat? Resolve(IWorldAccessor world, TreeAttribute tree)
    {
        Entity? owner = world.GetEntityById(tree.GetLong("ownerEntityId"));
        // A missing seatId falls back to the shoulder seat, and an unknown id resolves to null. A
        // missing owner entity also yields null.
        return owner == null ? null : PetPerchMountable.For(owner).Seat(tree.GetString("seatId", PetPerchMountable.Shoulder));
    }
}
