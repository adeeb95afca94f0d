/*
 * Implements a cable-car cabin entity that rides a route or a medium loop circuit, and handles its
 * gear lever, two sliding doors, seats and visual sway. The server owns the gameplay state: gear
 * direction, door flags and route registration live in WatchedAttributes, which sync to clients.
 * On the client, modified-attribute listeners and per-tick checks replay lever and door animations
 * from those attributes. Door motion is timed locally on each side from the same open/closed
 * flags, using a smoothstep over a duration scaled by travel distance. Lever clicks on the server
 * compute the next gear from the route record and pass a command to the route manager. Shape
 * tesselation filters and reorders elements so window parts are drawn last.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

public sealed class EntityGondolaCabin : Entity, ISeatInstSupplier, IMountableListener, IRopeTiedCreatureCarrier
{
    /// <summary>
    /// Two smoothing followers: one eases the pitch sent to renderer.xangle, the other eases the
    /// roll sent to renderer.zangle, so angle targets are not applied in a single jump.
    /// </summary>
    private readonly CabinAngleFollower longitudinalSway = new();
    private readonly CabinAngleFollower lateralSway = new();
    /// <summary>
    /// Set on the first game tick, not in Initialize, so registration with GondolaMovingFrame
    /// happens once and is undone in OnEntityDespawn.
    /// </summary>
    private bool movingFrameRegistered;
    /// <summary>
    /// Selection box layout: the lever box sits at a base index (6, or 9 for cargo), and the left
    /// and right door boxes follow at base+1 and base+2.
    /// </summary>
    internal const int LeverSelectionBoxIndex = 6;
    internal const int CargoLeverSelectionBoxIndex = 9;
    /// <summary>
    /// Time for a full 0-to-1 door swing; partial swings take proportionally less.
    /// </summary>
    internal const int DoorTravelMilliseconds = 900;
    /// <summary>
    /// Frame count the door progress (0..1) is scaled to when seeking into a door open or close
    /// animation.
    /// </summary>
    internal const float DoorAnimationLastFrame = 27f;
    internal const string LeftDoorOpenAttribute = "leftDoorOpen";
    internal const string RightDoorOpenAttribute = "rightDoorOpen";
    internal const string BothDoorsClosedAttribute = "bothDoorsClosed";
    private static readonly AssetLocation DoorOpenSound =
        new("gondolacablecar:sounds/entity/cabin/dooropen");
    private static readonly AssetLocation DoorShutSound =
        new("gondolacablecar:sounds/entity/cabin/doorshut");
    private static readonly string[] LeftDoorOpenAnimations = ["door-left-open", "door-left-opened"];
    private static readonly string[] LeftDoorClosedAnimations = ["door-left-close", "door-left-closed"];
    private static readonly string[] RightDoorOpenAnimations = ["door-right-open", "door-right-opened"];
    private static readonly string[] RightDoorClosedAnimations = ["door-right-close", "door-right-closed"];
    /// <summary>
    /// Gear the lever animation was last started for; int.MinValue is a sentinel that matches no
    /// ordinary gear, which forces a replay on the next client tick.
    /// </summary>
    private int animatedGear = int.MinValue;
    private EntityBehaviorSeatable? seatableBehavior;
    /// <summary>
    /// Holds the real selection box top while BeginVisualFrame has raised it;
    /// suspensionPivotApplied says whether a restore is pending.
    /// </summary>
    private float originalSelectionBoxY2;
    private bool suspensionPivotApplied;
    /// <summary>
    /// False until a route or circuit is resolved; the server retries the gear sync every tick
    /// until then.
    /// </summary>
    private bool serverGearSynchronized;
    private bool doorRuntimeInitialized;
    private bool doorVisualInitialized;
    private bool legacyMigrationFinished;
    private bool leftDoorVisualDirty;
    private bool rightDoorVisualDirty;
    /// <summary>
    /// Door progress uses 1 for fully open and 0 for closed; start, target and start time describe
    /// the current eased transition for each door.
    /// </summary>
    private float leftDoorStartProgress = 1f;
    private float leftDoorTargetProgress = 1f;
    private float rightDoorStartProgress = 1f;
    private float rightDoorTargetProgress = 1f;
    private long leftDoorTransitionStartMs;
    private long rightDoorTransitionStartMs;
    /// <summary>
    /// The listener delegates are kept so the exact same instances can be unregistered at despawn.
    /// </summary>
    private Action? leftDoorModifiedListener;
    private Action? rightDoorModifiedListener;
    private const string LastNonNeutralGearKey = "lastNonNeutralGearDirection";

    /// <summary>
    /// Stored in WatchedAttributes so the route binding persists with the entity and reaches
    /// clients.
    /// </summary>
    internal string? RouteId
    {
        get => WatchedAttributes.GetString("routeId");
        set => WatchedAttributes.SetString("routeId", value);
    }

    internal bool IsMediumLoopCabin => MediumCabinBinding.IsLoop(WatchedAttributes);
    internal string? MediumCircuitId => WatchedAttributes.GetString("mediumCircuitId", "");
    internal string? MediumCabinId => WatchedAttributes.GetString("mediumCabinId", "");

    /// <summary>
    /// Derived from the entity code path; any code not listed falls back to "passenger".
    /// </summary>
    internal string CabinVariant => Properties?.Code?.Path switch
    {
        "cabin-universal" => "universal",
        "cabin-viking" => "viking",
        "cabin-luxury" => "luxury",
        "cabin-steampunk" => "steampunk",
        "cabin-derelict" => "derelict",
        "cabin-cargo" => "cargo",
        _ => "passenger"
    };

    private int CurrentLeverSelectionBoxIndex =>
        CabinVariant == "cargo" ? CargoLeverSelectionBoxIndex : LeverSelectionBoxIndex;

    private int CurrentLeftDoorSelectionBoxIndex => CurrentLeverSelectionBoxIndex + 1;
    private int CurrentRightDoorSelectionBoxIndex => CurrentLeverSelectionBoxIndex + 2;

    public override bool ApplyGravity => false;
    public override bool IsInteractable => true;
    public override double FrustumSphereRadius => 6;

    /// <summary>
    /// An animal seat is built only when the seat id parses as a post index and either the config
    /// marks it as an animal seat or that post is registered on this cabin; every other seat
    /// becomes a normal cabin seat.
    /// </summary>
    public IMountableSeat CreateSeat(IMountable mountable, string seatId, SeatConfig config)
    {
        return GondolaAnimalTransport.TryPostSeatId(seatId, out int postIndex) &&
               (GondolaAnimalTransport.IsAnimalConfig(config) || GondolaAnimalTransport.IsRegisteredPost(this, postIndex))
            ? new GondolaAnimalSeat(mountable, seatId)
            : new GondolaCabinSeat(mountable, seatId, config);
    }

    bool IRopeTiedCreatureCarrier.TryMount(EntityAgent creature)
        => GondolaAnimalTransport.TryMount(this, creature);

    /// <summary>
    /// Mounting changes the rendered shape, so the shape is marked modified and the lever and door
    /// poses are reset so they replay.
    /// </summary>
    public void DidMount(EntityAgent entityAgent)
    {
        MarkShapeModified();
        InvalidateAnimatedPose();
    }

    public void DidUnmount(EntityAgent entityAgent)
    {
        MarkShapeModified();
        InvalidateAnimatedPose();
    }

    /// <summary>
    /// Client only: it resets the cached lever gear and door flags so the next tick replays the
    /// lever and places both doors in their static end pose.
    /// </summary>
    private void InvalidateAnimatedPose()
    {
        if (Api?.Side != EnumAppSide.Client) return;

        (int frameGear, bool initialized, bool leftDoorDirty, bool rightDoorDirty) =
            AnimatedPoseInvalidationPlan();
        animatedGear = frameGear;
        doorVisualInitialized = initialized;
        leftDoorVisualDirty = leftDoorDirty;
        rightDoorVisualDirty = rightDoorDirty;
    }

    internal static (int FrameGear, bool Initialized, bool LeftDoorDirty, bool RightDoorDirty)
        AnimatedPoseInvalidationPlan()
        => (int.MinValue, false, true, true);

    /// <summary>
    /// Setup runs on both sides; the door timeline is seeded before the side split so
    /// DoorOpenProgress works at once on clients too.
    /// </summary>
    public override void Initialize(EntityProperties properties, ICoreAPI api, long inChunkIndex3d)
    {
        base.Initialize(properties, api, inChunkIndex3d);
        seatableBehavior = GetBehavior<EntityBehaviorSeatable>();
        if (GondolaConstants.IsModularCabinVariant(CabinVariant) && seatableBehavior is not null)
        {
            // Modular cabins have their seat list normalized before anything reads it.
            seatableBehavior.Seats = GondolaCabinModules.NormalizeDynamicSeats(seatableBehavior.Seats);
        }
        InitializeDoorRuntime();

        if (api.Side == EnumAppSide.Client)
        {
            GondolaCabinVisualRuntime.Register(this);
            // Clients react to door flag changes from the server by starting a local transition
            // and marking that door's visual dirty.
            leftDoorModifiedListener = () => OnDoorAttributeModified(true);
            rightDoorModifiedListener = () => OnDoorAttributeModified(false);
            WatchedAttributes.RegisterModifiedListener(LeftDoorOpenAttribute, leftDoorModifiedListener);
            WatchedAttributes.RegisterModifiedListener(RightDoorOpenAttribute, rightDoorModifiedListener);
            // Both doors are dirty and doorVisualInitialized is still false, so the first client
            // tick places them in their static pose.
            leftDoorVisualDirty = true;
            rightDoorVisualDirty = true;
            return;
        }

        // The server fills in missing door flags first, then tries a gear sync; a failed sync is
        // retried in OnGameTick.
        EnsureDoorDefaults();
        serverGearSynchronized = TrySynchronizeGearFromRoute();
        // Plain route cabins register with the route manager; medium loop cabins register with the
        // medium world instead.
        if (!IsMediumLoopCabin)
        {
            GondolaCableCarModSystem.For(api)?.RouteManager?.RegisterLoadedCabin(this);
            return;
        }

        GondolaCableCarModSystem.For(api)?.MediumWorld?.Register(this);
    }

    public override void OnGameTick(float dt)
    {
        // While the cabin is locked the whole tick is skipped, including the base entity tick.
        if (VirtualTransportInteractionLocks.IsLocked(this)) return;

        // A medium cabin still tagged as an insertion candidate is checked once the placement
        // system no longer keeps that candidate: if the cabin cannot be resolved in its circuit,
        // it is emptied and removed; if it can, the tag is cleared so this check stops.
        if (Api.Side == EnumAppSide.Server &&
            IsMediumLoopCabin &&
            WatchedAttributes.HasAttribute("mediumInsertionCandidate"))
        {
            var system = GondolaCableCarModSystem.For(Api);
            var store = system?.MediumCircuits;
            if (store is not null && store.Writable &&
                system?.MediumPlacement?.KeepsCandidate(
                    WatchedAttributes.GetString("mediumInsertionCandidate")) != true)
            {
                if (MediumCabinBinding.Resolve(
                        WatchedAttributes,
                        EntityId,
                        store.Find(MediumCircuitId)) is null)
                {
                    GondolaCabinModules.Inventory(this)?.Clear();
                    Die(EnumDespawnReason.Removed);
                    return;
                }

                WatchedAttributes.RemoveAttribute("mediumInsertionCandidate");
                WatchedAttributes.MarkPathDirty("mediumInsertionCandidate");
            }
        }

        // Motion is zeroed before the base tick each time, so no velocity carries into it; with
        // ApplyGravity false the cabin does not drift on its own.
        Pos.Motion.Set(0, 0, 0);
        base.OnGameTick(dt);
        if (Api.Side == EnumAppSide.Client)
        {
            int frameGear = WatchedAttributes.GetInt("gearDirection");
            // The lever is replayed when the gear changed since the last replay or when the
            // expected lever animation has stopped playing.
            if (ShouldRestoreVisualAnimation(
                frameGear == animatedGear,
                IsLeverAnimationActive(frameGear)))
            {
                SynchronizeLeverVisual(frameGear);
            }

            // Door animations are checked every tick because an animation can end or be stopped
            // elsewhere; EnsureDoorAnimationActive restarts the one matching the current flag.
            if (leftDoorVisualDirty || rightDoorVisualDirty || !doorVisualInitialized) SynchronizeDoorVisuals();
            EnsureDoorAnimationActive(left: true);
            EnsureDoorAnimationActive(left: false);
        }
        else if (!serverGearSynchronized)
        {
            serverGearSynchronized = TrySynchronizeGearFromRoute();
        }

        // Legacy migration applies only to server-side, non-modular, non-medium cabins and is
        // retried until it reports success; it can despawn this cabin, hence the Alive check.
        if (Api.Side == EnumAppSide.Server &&
            !IsMediumLoopCabin &&
            !GondolaConstants.IsModularCabinVariant(CabinVariant) &&
            !legacyMigrationFinished)
        {
            var routeManager = GondolaCableCarModSystem.For(Api)?.RouteManager;
            if (routeManager is not null)
            {
                legacyMigrationFinished = routeManager.TryMigrateLegacyCabin(this);
                if (!Alive) return;
            }
        }
        // The closed flag is recomputed from the eased progress, so it turns true only after a
        // close transition has fully played out.
        if (Api.Side == EnumAppSide.Server) SynchronizeClosedDoorAudioState();
        AlignSeatedPlayerYaw();
        // Registration happens on the first tick that gets this far.
        if (!movingFrameRegistered)
        {
            GondolaMovingFrame.Register(this);
            movingFrameRegistered = true;
        }
    }

    /// <summary>
    /// Server only: absent door flags default to open. bothDoorsClosed is reset, and the timeline
    /// is re-seeded from the final flags.
    /// </summary>
    private void EnsureDoorDefaults()
    {
        if (!WatchedAttributes.TryGetBool(LeftDoorOpenAttribute).HasValue)
        {
            WatchedAttributes.SetBool(LeftDoorOpenAttribute, true);
            WatchedAttributes.MarkPathDirty(LeftDoorOpenAttribute);
        }

        if (!WatchedAttributes.TryGetBool(RightDoorOpenAttribute).HasValue)
        {
            WatchedAttributes.SetBool(RightDoorOpenAttribute, true);
            WatchedAttributes.MarkPathDirty(RightDoorOpenAttribute);
        }

        SetBothDoorsClosed(false);
        InitializeDoorRuntime();
    }

    /// <summary>
    /// Snaps both doors to their flag's end value (open 1, closed 0) with no transition in
    /// progress; without an Api the start time is 0.
    /// </summary>
    private void InitializeDoorRuntime()
    {
        long now = Api?.World.ElapsedMilliseconds ?? 0;
        leftDoorStartProgress = leftDoorTargetProgress =
            WatchedAttributes.GetBool(LeftDoorOpenAttribute, true) ? 1 : 0;
        rightDoorStartProgress = rightDoorTargetProgress =
            WatchedAttributes.GetBool(RightDoorOpenAttribute, true) ? 1 : 0;
        leftDoorTransitionStartMs = now;
        rightDoorTransitionStartMs = now;
        doorRuntimeInitialized = true;
    }

    /// <summary>
    /// A client listener; it seeds the timeline if needed and marks a door dirty only when a new
    /// transition actually started.
    /// </summary>
    private void OnDoorAttributeModified(bool left)
    {
        if (!doorRuntimeInitialized) InitializeDoorRuntime();
        bool open = WatchedAttributes.GetBool(
            left ? LeftDoorOpenAttribute : RightDoorOpenAttribute,
            true);
        if (BeginDoorTransition(left, open))
        {
            if (left) leftDoorVisualDirty = true;
            else rightDoorVisualDirty = true;
        }
    }

    /// <summary>
    /// Returns false when the door is already heading to that end. Otherwise the new transition
    /// starts from the door's current eased position, so reversing mid-swing does not jump.
    /// </summary>
    private bool BeginDoorTransition(bool left, bool open)
    {
        float target = open ? 1f : 0f;
        float currentTarget = left ? leftDoorTargetProgress : rightDoorTargetProgress;
        if (Math.Abs(currentTarget - target) <= 0.0001f) return false;

        long now = Api.World.ElapsedMilliseconds;
        float current = DoorOpenProgress(left, now);
        if (left)
        {
            leftDoorStartProgress = current;
            leftDoorTargetProgress = target;
            leftDoorTransitionStartMs = now;
        }
        else
        {
            rightDoorStartProgress = current;
            rightDoorTargetProgress = target;
            rightDoorTransitionStartMs = now;
        }

        return true;
    }

    /// <summary>
    /// Derelict cabins always report fully open; for them ToggleDoor does nothing.
    /// </summary>
    internal float DoorOpenProgress(bool left)
    {
        if (CabinVariant == "derelict") return 1;
        if (!doorRuntimeInitialized) InitializeDoorRuntime();
        return DoorOpenProgress(left, Api.World.ElapsedMilliseconds);
    }

    /// <summary>
    /// Smoothstep easing over a duration scaled by distance. Example: closing from 0.5 takes 450
    /// ms, and at 225 ms linear is 0.5, eased is 0.5, so the result is 0.5 + (0 - 0.5) * 0.5 =
    /// 0.25.
    /// </summary>
    private float DoorOpenProgress(bool left, long now)
    {
        float start = left ? leftDoorStartProgress : rightDoorStartProgress;
        float target = left ? leftDoorTargetProgress : rightDoorTargetProgress;
        long transitionStart = left ? leftDoorTransitionStartMs : rightDoorTransitionStartMs;
        float distance = Math.Abs(target - start);
        if (distance <= 0.0001f) return target;

        double duration = DoorTravelMilliseconds * distance;
        double linear = Math.Clamp((now - transitionStart) / duration, 0, 1);
        double eased = linear * linear * (3 - 2 * linear);
        return (float)(start + (target - start) * eased);
    }

    /// <summary>
    /// Plays the dirty doors (or both, with a static pose, on first use) from the current flags,
    /// then clears the dirty and uninitialized state.
    /// </summary>
    private void SynchronizeDoorVisuals()
    {
        var (renderLeft, renderRight, initialPose) =
            DoorVisualUpdatePlan(doorVisualInitialized, leftDoorVisualDirty, rightDoorVisualDirty);
        if (renderLeft)
        {
            PlayDoorAnimation(
                left: true,
                open: WatchedAttributes.GetBool(LeftDoorOpenAttribute, true),
                initial: initialPose);
        }

        if (renderRight)
        {
            PlayDoorAnimation(
                left: false,
                open: WatchedAttributes.GetBool(RightDoorOpenAttribute, true),
                initial: initialPose);
        }

        doorVisualInitialized = true;
        leftDoorVisualDirty = false;
        rightDoorVisualDirty = false;
    }

    /// <summary>
    /// Before initialization both doors render in their static end pose; afterwards only dirty
    /// doors render, with the moving animation.
    /// </summary>
    internal static (bool RenderLeft, bool RenderRight, bool InitialPose)
        DoorVisualUpdatePlan(bool initialized, bool leftDirty, bool rightDirty)
        => initialized
            ? (leftDirty, rightDirty, false)
            : (true, true, true);

    /// <summary>
    /// All three lever animations are stopped first so only one gear pose plays; gear sign picks
    /// forward (&gt;0), reverse (&lt;0) or neutral.
    /// </summary>
    private void SynchronizeLeverVisual(int gear)
    {
        StopAnimation("lever-reverse");
        StopAnimation("lever-neutral");
        StopAnimation("lever-forward");
        StartAnimation(gear switch
        {
            > 0 => "lever-forward",
            < 0 => "lever-reverse",
            _ => "lever-neutral"
        });
        animatedGear = gear;
    }

    private bool IsLeverAnimationActive(int gear)
    {
        string name = gear switch
        {
            > 0 => "lever-forward",
            < 0 => "lever-reverse",
            _ => "lever-neutral"
        };
        return AnimManager?.IsAnimationActive(name) ?? false;
    }

    /// <summary>
    /// If neither the moving nor the static animation for the current flag is active, the door is
    /// replayed: in its static pose when progress already sits at the end (within 0.001), otherwise
    /// as the moving animation at the matching frame.
    /// </summary>
    private void EnsureDoorAnimationActive(bool left)
    {
        bool open = WatchedAttributes.GetBool(left ? LeftDoorOpenAttribute : RightDoorOpenAttribute, true);
        string[] expected = left
            ? open ? LeftDoorOpenAnimations : LeftDoorClosedAnimations
            : open ? RightDoorOpenAnimations : RightDoorClosedAnimations;
        if (!ShouldRestoreVisualAnimation(
                cachedStateMatches: true,
                AnimManager?.IsAnimationActive(expected) ?? false)) return;

        float expectedProgress = open ? 1 : 0;
        bool initial = Math.Abs(DoorOpenProgress(left) - expectedProgress) <= 0.001f;
        PlayDoorAnimation(left, open, initial);
    }

    /// <summary>
    /// Client only: it resets the cached pose and replays the lever and both doors at once, instead
    /// of waiting for the next tick.
    /// </summary>
    internal void RestoreAnimatedPoseAfterMount()
    {
        if (Api.Side != EnumAppSide.Client) return;
        InvalidateAnimatedPose();
        SynchronizeLeverVisual(WatchedAttributes.GetInt("gearDirection"));
        EnsureDoorAnimationActive(true);
        EnsureDoorAnimationActive(false);
    }

    /// <summary>
    /// True when the cached state is stale or the expected animation is not running.
    /// </summary>
    internal static bool ShouldRestoreVisualAnimation(
        bool cachedStateMatches,
        bool expectedAnimationActive)
    {
        return !cachedStateMatches || !expectedAnimationActive;
    }

    /// <summary>
    /// All four animations for that side are stopped so only one door pose plays. A moving
    /// animation is then seeked to the current progress: opening at 0.4 gives frame 0.4 * 27 =
    /// 10.8, and closing at 0.4 gives (1 - 0.4) * 27 = 16.2.
    /// </summary>
    private void PlayDoorAnimation(bool left, bool open, bool initial)
    {
        string side = left ? "left" : "right";
        StopAnimation($"door-{side}-open");
        StopAnimation($"door-{side}-close");
        StopAnimation($"door-{side}-opened");
        StopAnimation($"door-{side}-closed");
        string name = initial
            ? (open ? $"door-{side}-opened" : $"door-{side}-closed")
            : (open ? $"door-{side}-open" : $"door-{side}-close");
        StartAnimation(name);

        if (initial) return;
        var state = AnimManager?.GetAnimationState(name);
        if (state is not null)
        {
            float progress = DoorOpenProgress(left);
            state.CurrentFrame = (open ? progress : 1 - progress) * DoorAnimationLastFrame;
        }
    }

    private void SynchronizeClosedDoorAudioState()
    {
        bool closed = DoorOpenProgress(true) <= 0.001f && DoorOpenProgress(false) <= 0.001f;
        SetBothDoorsClosed(closed);
    }

    /// <summary>
    /// Writes and marks the attribute dirty only on change, so the server tick does not resync an
    /// unchanged value.
    /// </summary>
    private void SetBothDoorsClosed(bool closed)
    {
        if (WatchedAttributes.GetBool(BothDoorsClosedAttribute) == closed) return;
        WatchedAttributes.SetBool(BothDoorsClosedAttribute, closed);
        WatchedAttributes.MarkPathDirty(BothDoorsClosedAttribute);
    }

    /// <summary>
    /// Server side: the flag is flipped (absent counts as open) and the local transition starts, so
    /// server progress follows the same timeline as clients. bothDoorsClosed is cleared at once,
    /// and the sound plays at 24 blocks range, volume 0.58, without pitch randomization.
    /// </summary>
    private void ToggleDoor(bool left)
    {
        if (CabinVariant == "derelict") return;
        string attribute = left ? LeftDoorOpenAttribute : RightDoorOpenAttribute;
        bool open = !WatchedAttributes.GetBool(attribute, true);
        BeginDoorTransition(left, open);
        WatchedAttributes.SetBool(attribute, open);
        WatchedAttributes.MarkPathDirty(attribute);
        SetBothDoorsClosed(false);
        Api.World.PlaySoundAt(open ? DoorOpenSound : DoorShutSound, this, null, false, 24, 0.58f);
    }

    /// <summary>
    /// The seatable behavior is fetched lazily in case Initialize found none. Each seated player is
    /// turned to face the cabin yaw plus that seat's mount rotation.
    /// </summary>
    private void AlignSeatedPlayerYaw()
    {
        var seatable = seatableBehavior ??= GetBehavior<EntityBehaviorSeatable>();
        if (seatable is null) return;
        foreach (IMountableSeat seat in seatable.Seats)
        {
            if (seat.Passenger is not EntityPlayer player) continue;

            float yaw = RiderYaw(Pos.Yaw, seat.Config.MountRotation.Y);
            ApplyRiderYaw(player, yaw);
        }
    }

    /// <summary>
    /// Body yaw is pinned (range 0) and head yaw is allowed a range of PI/2 around the same center.
    /// New constraints are assigned only when center or range differ by more than 0.0001, so an
    /// unchanged constraint is not rebuilt every tick.
    /// </summary>
    internal static void ApplyRiderYaw(EntityPlayer player, float yaw)
    {
        if (player.BodyYawLimits is null ||
            Math.Abs(GameMath.AngleRadDistance(player.BodyYawLimits.CenterRad, yaw)) > 0.0001f ||
            Math.Abs(player.BodyYawLimits.RangeRad) > 0.0001f)
        {
            player.BodyYawLimits = new AngleConstraint(yaw, 0f);
        }

        if (player.HeadYawLimits is null ||
            Math.Abs(GameMath.AngleRadDistance(player.HeadYawLimits.CenterRad, yaw)) > 0.0001f ||
            Math.Abs(player.HeadYawLimits.RangeRad - GameMath.PI / 2) > 0.0001f)
        {
            player.HeadYawLimits = new AngleConstraint(yaw, GameMath.PI / 2);
        }
    }

    /// <summary>
    /// Mount rotation is in degrees and cabin yaw in radians. Example: cabin 6.0 rad and mount 90
    /// deg give 6.0 + 1.5708 = 7.5708, which wraps mod 2PI to 1.2876.
    /// </summary>
    internal static float RiderYaw(float cabinYaw, float mountYawDegrees)
        => (float)GameMath.Mod(cabinYaw + mountYawDegrees * GameMath.DEG2RAD, GameMath.TWOPI);

    /// <summary>
    /// With the shape renderer on the client, the selection box top is raised to 11.25 only for the
    /// duration of the ray test; finally restores it even if the test throws.
    /// </summary>
    public override bool IntersectsRay(
        Ray ray,
        AABBIntersectionTest intersectionTester,
        out double intersectionDistance,
        ref int selectionBoxIndex)
    {
        if (Api.Side != EnumAppSide.Client || Properties.Client?.Renderer is not EntityShapeRenderer)
        {
            return base.IntersectsRay(ray, intersectionTester, out intersectionDistance, ref selectionBoxIndex);
        }

        float savedY2 = SelectionBox.Y2;
        SelectionBox.Y2 = 11.25f;
        try
        {
            return base.IntersectsRay(ray, intersectionTester, out intersectionDistance, ref selectionBoxIndex);
        }
        finally
        {
            SelectionBox.Y2 = savedY2;
        }
    }

    /// <summary>
    /// Cleanup undoes the registrations from Initialize and the first tick. Listener fields are
    /// nulled so a second despawn call does not unregister them again.
    /// </summary>
    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        if (IsMediumLoopCabin)
        {
            GondolaCableCarModSystem.For(Api)?.MediumWorld?.Unregister(this);
        }
        GondolaMovingFrame.Unregister(this);
        GondolaRadioCompatibility.Untrack(this);
        if (leftDoorModifiedListener is not null)
        {
            WatchedAttributes.UnregisterListener(leftDoorModifiedListener);
            leftDoorModifiedListener = null;
        }
        if (rightDoorModifiedListener is not null)
        {
            WatchedAttributes.UnregisterListener(rightDoorModifiedListener);
            rightDoorModifiedListener = null;
        }
        GondolaCabinVisualRuntime.Unregister(this);
        base.OnEntityDespawn(despawn);
    }

    /// <summary>
    /// Updates sway angles every frame, but saves and raises the selection box top only once per
    /// Begin/End pair; the guard stops a second Begin from overwriting the saved value with 11.25.
    /// </summary>
    internal void BeginVisualFrame()
    {
        UpdateVisualAngles();
        if (suspensionPivotApplied) return;
        originalSelectionBoxY2 = SelectionBox.Y2;
        SelectionBox.Y2 = 11.25f;
        suspensionPivotApplied = true;
    }

    /// <summary>
    /// Restores the saved top only if BeginVisualFrame raised it.
    /// </summary>
    internal void EndVisualFrame()
    {
        if (!suspensionPivotApplied) return;
        SelectionBox.Y2 = originalSelectionBoxY2;
        suspensionPivotApplied = false;
    }

    /// <summary>
    /// Client renderer only. Pitch comes from circuit sway (medium loops) or the station angle
    /// (routes); roll is the curve bank plus wind side angle. Both go through their followers using
    /// elapsed milliseconds.
    /// </summary>
    private void UpdateVisualAngles()
    {
        if (Api.Side != EnumAppSide.Client || Properties.Client?.Renderer is not EntityShapeRenderer renderer)
        {
            return;
        }

        var route = GetRouteRecord();
        var windSpeed = Api.World.BlockAccessor.GetWindSpeedAt(Pos.XYZ);
        double speedOfTime = Api.World.Calendar.SpeedOfTime * Api.World.Calendar.CalendarSpeedMul;
        double curveBank = 0;
        double longitudinal;
        if (IsMediumLoopCabin)
        {
            var cache = GondolaCableCarModSystem.For(Api)?.ClientMediumCircuits;
            var circuit = cache is not null
                ? cache.Circuits.GetValueOrDefault(MediumCircuitId) : null;
            var cabin = MediumCabinBinding.Resolve(WatchedAttributes, EntityId, circuit);
            // An unresolved medium cabin gets zero pitch and zero bank.
            longitudinal = cabin is null
                ? 0
                : CabinAngleFollower.LocalPitch(
                    MediumCabinSway.At(circuit!, Api.World.Calendar.TotalHours, speedOfTime).Angle,
                    cache!.VisualDirection(circuit!),
                    true);
            if (cabin is not null)
            {
                // Bank is sampled at the cabin's place on the path (circuit progress plus cabin
                // offset); a paused circuit passes speed 0.
                curveBank = CabinAngleFollower.Bank(
                    cache!.VisualPath(circuit!),
                    circuit!.Progress + cabin.Offset,
                    circuit.MotionPaused ? 0 : circuit.Speed,
                    true);
            }
        }
        else
        {
            longitudinal = GondolaCabinVisualEffects.StationLongitudinalAngle(
                Pos.XYZ,
                Pos.Yaw,
                route,
                Api.World.Calendar.TotalHours,
                speedOfTime);
        }

        renderer.xangle = (float)longitudinalSway.Step(longitudinal, Api.World.ElapsedMilliseconds);
        float windScale = GondolaCabinVisualEffects.StationWindScale(Pos.XYZ, route);
        double windSide = GondolaCabinVisualEffects.WindSideAngle(
            windSpeed,
            Pos.Yaw,
            Api.World.Calendar.ElapsedSeconds,
            EntityId,
            windScale);
        renderer.zangle = (float)lateralSway.Step(curveBank + windSide, Api.World.ElapsedMilliseconds);
    }

    /// <summary>
    /// Medium cabins have no route record. The client route cache is tried first, then the server
    /// route manager.
    /// </summary>
    private RouteRecord? GetRouteRecord()
    {
        if (IsMediumLoopCabin) return null;
        var system = GondolaCableCarModSystem.For(Api);
        return system?.ClientRoutes.Get(RouteId) ?? system?.RouteManager?.GetRoute(RouteId);
    }

    /// <summary>
    /// Any non-neutral gear is also recorded as the last non-neutral direction, which the lever
    /// uses to alternate. Attributes are marked dirty only on change.
    /// </summary>
    internal void SetGearDirection(GondolaGearDirection direction)
    {
        int value = (int)direction;
        if (direction != GondolaGearDirection.Neutral &&
            WatchedAttributes.GetInt(LastNonNeutralGearKey) != value)
        {
            WatchedAttributes.SetInt(LastNonNeutralGearKey, value);
            WatchedAttributes.MarkPathDirty(LastNonNeutralGearKey);
        }
        if (WatchedAttributes.GetInt("gearDirection") == value) return;
        WatchedAttributes.SetInt("gearDirection", value);
        WatchedAttributes.MarkPathDirty("gearDirection");
    }

    /// <summary>
    /// Copies route binding, door flags and gear state to another cabin entity; a missing last-gear
    /// value copies as -1. SetGearDirection on the target overwrites the copied last-gear value
    /// whenever the copied gear is non-neutral.
    /// </summary>
    internal void CopyPersistentRuntimeStateTo(EntityGondolaCabin target)
    {
        target.RouteId = RouteId;
        target.WatchedAttributes.SetBool(
            LeftDoorOpenAttribute,
            WatchedAttributes.GetBool(LeftDoorOpenAttribute, true));
        target.WatchedAttributes.SetBool(
            RightDoorOpenAttribute,
            WatchedAttributes.GetBool(RightDoorOpenAttribute, true));
        target.WatchedAttributes.SetBool(
            BothDoorsClosedAttribute,
            WatchedAttributes.GetBool(BothDoorsClosedAttribute));
        target.WatchedAttributes.SetInt(
            LastNonNeutralGearKey,
            WatchedAttributes.GetInt(LastNonNeutralGearKey, -1));
        target.SetGearDirection((GondolaGearDirection)WatchedAttributes.GetInt("gearDirection"));
        // The SetBool/SetInt calls above do not mark paths dirty, so all four are marked here to
        // send them to clients.
        foreach (string path in new[]
        {
            LeftDoorOpenAttribute, RightDoorOpenAttribute,
            BothDoorsClosedAttribute, LastNonNeutralGearKey
        }) target.WatchedAttributes.MarkPathDirty(path);
    }

    /// <summary>
    /// Returns false when the circuit or route cannot be found yet, so the server tick keeps
    /// retrying; on success the entity gear mirrors the authoritative direction.
    /// </summary>
    private bool TrySynchronizeGearFromRoute()
    {
        RouteRecord? route;
        if (IsMediumLoopCabin)
        {
            var circuit = GondolaCableCarModSystem.For(Api)?.MediumCircuits?.Find(MediumCircuitId);
            if (MediumCabinBinding.Resolve(WatchedAttributes, EntityId, circuit) is null)
            {
                return false;
            }
            SetGearDirection((GondolaGearDirection)circuit!.Direction);
            return true;
        }
        route = GondolaCableCarModSystem.For(Api)?.RouteManager?.GetRoute(RouteId);
        if (route is null) return false;

        SetGearDirection(route.Cabin.Direction);
        return true;
    }

    /// <summary>
    /// Works on the shape returned by Clone after the material pass. Winter holder elements are
    /// filtered by whether the two related mods are enabled, and the tree is then reordered so
    /// window elements come last.
    /// </summary>
    public override void OnTesselation(ref Shape entityShape, string shapePathForLogging)
    {
        CabinSmallMaterialRenderer.Apply(this, ref entityShape);
        entityShape = entityShape.Clone();

        var elements = entityShape.Elements;
        if (elements is { Length: > 0 })
        {
            entityShape.Elements = OrderElementTreeForTransparency(
                GondolaCabinModules.FilterWinterHolders(elements, Api.ModLoader.IsModEnabled("skiandsnowboard"), Api.ModLoader.IsModEnabled("snowshoesforked")));
        }
        base.OnTesselation(ref entityShape, shapePathForLogging);
        InvalidateAnimatedPose();
    }

    /// <summary>
    /// OrderBy is stable, so elements keep their relative order and only window-bearing ones move
    /// back. Example: [frame, "left window", seat] becomes [frame, seat, "left window"].
    /// </summary>
    internal static ShapeElement[] OrderElementsForTransparency(ShapeElement[] elements)
        => [.. elements.OrderBy(ContainsWindowInSubtree)];

    /// <summary>
    /// Sort key: 1 when the element's name ends with " window" or any descendant's does, otherwise
    /// 0.
    /// </summary>
    private static int ContainsWindowInSubtree(ShapeElement element)
    {
        if (element.Name?.EndsWith(" window", StringComparison.Ordinal) == true) return 1;
        return element.Children?.Any(child => ContainsWindowInSubtree(child) == 1) == true ? 1 : 0;
    }

    /// <summary>
    /// Children are reordered recursively before the current level, so each level ends with its
    /// window subtrees.
    /// </summary>
    internal static ShapeElement[] OrderElementTreeForTransparency(ShapeElement[] elements)
    {
        foreach (var element in elements)
        {
            if (element.Children is { Length: > 0 })
                element.Children = OrderElementTreeForTransparency(element.Children);
        }
        return OrderElementsForTransparency(elements);
    }

    /// <summary>
    /// On the client the name follows the box the player is looking at on this cabin; otherwise box
    /// 0 is used. A seat bay holding a seat item shows that item's name.
    /// </summary>
    public override string GetName()
    {
        int selectionIndex = 0;
        if (Api is ICoreClientAPI clientApi &&
            clientApi.World.Player?.CurrentEntitySelection is { } selection &&
            selection.Entity?.EntityId == EntityId)
        {
            selectionIndex = selection.SelectionBoxIndex;
        }
        string selectionCode = GondolaCabinModules.SelectionCode(this, selectionIndex);
        if (selectionCode is not null && GondolaCabinModules.TryGetSeatSelectionBay(selectionCode, out int bay))
        {
            var stack = GondolaCabinModules.Inventory(this)?[GondolaCabinModules.LowerSlotIndex(bay)].Itemstack;
            if (GondolaCabinModules.IsSeat(stack)) return stack!.GetName();
        }
        var lookup = SelectionLanguageLookup(
            CurrentSelectionPart(selectionIndex), CabinVariant,
            WatchedAttributes.GetInt("gearDirection"));
        string code = lookup.Key;
        // Keys flagged as matching go through Lang.GetMatching; others use Lang.Get directly.
        return lookup.Matching
            ? Lang.GetMatching(code)
            : Lang.Get(code);
    }

    /// <summary>
    /// Returns empty so the cabin shows no info text.
    /// </summary>
    public override string GetInfoText()
    {
        return string.Empty;
    }

    /// <summary>
    /// Client packets are dropped while the cabin is locked.
    /// </summary>
    public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data)
    {
        if (VirtualTransportInteractionLocks.IsLocked(this)) return;
        base.OnReceivedClientPacket(player, packetid, data);
    }

    /// <summary>
    /// The lifting tool is handled on either side. Past that, only server-side player interactions
    /// are routed by selection part: doors toggle, module-type parts go to the base handling, and
    /// only the lever reaches the gear logic.
    /// </summary>
    public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
    {
        if (VirtualTransportInteractionLocks.IsLocked(this)) return;

        if (mode == EnumInteractMode.Interact &&
            itemslot?.Itemstack?.Collectible is ItemGondolaLiftingTool)
        {
            ItemGondolaLiftingTool.TryUse(byEntity, this);
            return;
        }

        if (mode != EnumInteractMode.Interact ||
            Api.Side != EnumAppSide.Server ||
            byEntity is not EntityPlayer serverPlayer)
        {
            base.OnInteract(byEntity, itemslot, hitPosition, mode);
            return;
        }

        var routeManager = GondolaCableCarModSystem.For(byEntity.World)?.RouteManager;

        int selectionBoxIndex = serverPlayer.EntitySelection?.SelectionBoxIndex ?? -1;
        var part = CurrentSelectionPart(selectionBoxIndex);
        if (part == GondolaCabinSelectionPart.LeftDoor)
        {
            ToggleDoor(left: true);
            return;
        }
        if (part == GondolaCabinSelectionPart.RightDoor)
        {
            ToggleDoor(left: false);
            return;
        }
        if (part is GondolaCabinSelectionPart.Storage or GondolaCabinSelectionPart.Seat
            or GondolaCabinSelectionPart.Module or GondolaCabinSelectionPart.Plaque
            or GondolaCabinSelectionPart.SnowGear or GondolaCabinSelectionPart.SkiPoles
            or GondolaCabinSelectionPart.Snowshoes or GondolaCabinSelectionPart.ToolRack
            or GondolaCabinSelectionPart.Tool or GondolaCabinSelectionPart.Lantern)
        {
            base.OnInteract(byEntity, itemslot, hitPosition, mode);
            return;
        }
        if (part != GondolaCabinSelectionPart.Lever) return;

        // Medium loop lever: nothing happens if the cabin is unbound, the system is missing or the
        // circuit is locked. On success the gear is reread from the store, since TryChange updates
        // the circuit; on failure the player receives the message as an error.
        if (IsMediumLoopCabin)
        {
            var system = GondolaCableCarModSystem.For(Api);
            var store = system?.MediumCircuits;
            var currentCircuit = store?.Find(MediumCircuitId);
            if (MediumCabinBinding.Resolve(WatchedAttributes, EntityId, currentCircuit) is null ||
                system is null || store is null ||
                VirtualTransportInteractionLocks.IsRouteLocked(Api.World, false, MediumCircuitId))
                return;
            if (MediumLoopControl.TryChange(store, currentCircuit!, system.Config, out string message))
            {
                SetGearDirection((GondolaGearDirection)store.Find(MediumCircuitId)!.Direction);
            }
            else
            {
                (serverPlayer.Player as IServerPlayer)?.SendIngameError(
                    "medium-loop-control", message);
            }
            return;
        }

        const string lastNonNeutralKey = LastNonNeutralGearKey;
        var route = routeManager?.GetRoute(RouteId);
        // A loaded route is authoritative; the visual entity attribute may lag these updates.
        var current = EffectiveLeverDirection(
            route,
            WatchedAttributes.GetInt("gearDirection"));
        // The entity gear is brought in line with the route before computing the next step.
        SetGearDirection(current);

        // Without a loaded route the last non-neutral gear comes from the attribute, with -1 when
        // absent.
        var lastNonNeutral = route is not null
            ? route.Cabin.LastNonNeutralDirection
            : (GondolaGearDirection)WatchedAttributes.GetInt(lastNonNeutralKey, -1);
        var next = NextLeverDirection(current, lastNonNeutral);

        if (next != GondolaGearDirection.Neutral)
        {
            WatchedAttributes.SetInt(lastNonNeutralKey, (int)next);
            WatchedAttributes.MarkPathDirty(lastNonNeutralKey);
        }

        // Gear maps to the command code sent to the route manager: Forward 5, Reverse 3, anything
        // else 4. This method does not change the entity gear to the next value itself.
        if (routeManager is not null)
        {
            routeManager.HandleControl((IServerPlayer)serverPlayer.Player, new RouteControlMessage
            {
                RouteId = RouteId,
                Command = next switch
                {
                    GondolaGearDirection.Forward => 5,
                    GondolaGearDirection.Reverse => 3,
                    _ => 4
                }
            });
        }
    }

    /// <summary>
    /// A running gear always goes to neutral; neutral goes to the opposite of the last direction.
    /// Forward becomes Neutral; Neutral after Forward becomes Reverse; Neutral after anything else
    /// becomes Forward.
    /// </summary>
    internal static GondolaGearDirection NextLeverDirection(
        GondolaGearDirection current,
        GondolaGearDirection lastNonNeutral) => current switch
    {
        GondolaGearDirection.Neutral => lastNonNeutral == GondolaGearDirection.Forward
            ? GondolaGearDirection.Reverse
            : GondolaGearDirection.Forward,
        _ => GondolaGearDirection.Neutral
    };

    /// <summary>
    /// The route's cabin direction wins; the entity attribute is used only when no route is loaded.
    /// </summary>
    internal static GondolaGearDirection EffectiveLeverDirection(
        RouteRecord? route,
        int entityDirectionValue) => route?.Cabin.Direction
        ?? (GondolaGearDirection)entityDirectionValue;

    /// <summary>
    /// Fixed cabins use the index layout. Modular cabins resolve the box through its selection
    /// code, and a Module box that holds an item becomes Seat or Storage depending on the item; an
    /// empty module stays Module.
    /// </summary>
    private GondolaCabinSelectionPart CurrentSelectionPart(int selectionBoxIndex)
    {
        if (!GondolaConstants.IsModularCabinVariant(CabinVariant))
            return SelectionPart(CabinVariant, selectionBoxIndex);

        string selectionCode = GondolaCabinModules.SelectionCode(this, selectionBoxIndex);
        var part = GondolaCabinModules.SelectionPartFromCode(selectionCode);
        int slotIndex = selectionCode is null ? -1 : GondolaCabinModules.SlotIndex(selectionCode);
        var stack = slotIndex >= 0 ? GondolaCabinModules.Inventory(this)?[slotIndex].Itemstack : null;
        if (part != GondolaCabinSelectionPart.Module || stack is null) return part;

        return GondolaCabinModules.IsSeat(stack)
            ? GondolaCabinSelectionPart.Seat
            : GondolaCabinSelectionPart.Storage;
    }

    /// <summary>
    /// Example: a passenger cabin (base 6) maps 0 to Body, 1 to Storage, 2..5 to Seat, 6 to Lever,
    /// 7/8 to the doors, and 9+ to Body. A cargo cabin (base 9) maps 1..6 to Storage, 7..8 to Seat,
    /// 9 to Lever, 10/11 to the doors, and 12+ to Body.
    /// </summary>
    internal static GondolaCabinSelectionPart SelectionPart(string cabinVariant, int selectionBoxIndex)
    {
        int baseIndex = cabinVariant == "cargo"
            ? CargoLeverSelectionBoxIndex
            : LeverSelectionBoxIndex;
        if (selectionBoxIndex == baseIndex) return GondolaCabinSelectionPart.Lever;
        if (selectionBoxIndex == baseIndex + 1) return GondolaCabinSelectionPart.LeftDoor;
        if (selectionBoxIndex == baseIndex + 2) return GondolaCabinSelectionPart.RightDoor;
        if (selectionBoxIndex <= 0) return GondolaCabinSelectionPart.Body;

        int firstBelowSeat = cabinVariant == "cargo" ? 6 : 1;
        if (selectionBoxIndex <= firstBelowSeat) return GondolaCabinSelectionPart.Storage;
        return selectionBoxIndex < baseIndex
            ? GondolaCabinSelectionPart.Seat
            : GondolaCabinSelectionPart.Body;
    }

    private static string LeverLanguageKey(int gearDirection) => gearDirection switch
    {
        > 0 => "block-stationcontrollever-north-forward",
        < 0 => "block-stationcontrollever-north-reverse",
        _ => "block-stationcontrollever-north-neutral"
    };

    /// <summary>
    /// Returns a language key plus whether it needs a matching lookup. Lever keys follow the gear
    /// sign, and unlisted parts fall back to the cabin variant's entity name.
    /// </summary>
    internal static (string Key, bool Matching) SelectionLanguageLookup(
        GondolaCabinSelectionPart part, string cabinVariant, int gearDirection)
    {
        if (part == GondolaCabinSelectionPart.Storage)
            return ("gondolacablecar:creature-cabin-selectionbox-rearCenterStorageLowerAP", true);
        if (part == GondolaCabinSelectionPart.Seat)
            return ("gondolacablecar:item-creature-cabin", false);
        if (part == GondolaCabinSelectionPart.Module)
            return ("gondolacablecar:creature-cabin-selectionbox-module", false);
        if (part == GondolaCabinSelectionPart.Plaque)
            return ("gondolacablecar:creature-cabin-selectionbox-plaque", false);
        if (part == GondolaCabinSelectionPart.SnowGear)
            return ("gondolacablecar:creature-cabin-selectionbox-snowgear", false);
        if (part == GondolaCabinSelectionPart.SkiPoles)
            return ("gondolacablecar:creature-cabin-selectionbox-skipoles", false);
        if (part == GondolaCabinSelectionPart.Snowshoes)
            return ("gondolacablecar:creature-cabin-selectionbox-snowshoes", false);
        if (part == GondolaCabinSelectionPart.ToolRack)
            return ("gondolacablecar:creature-cabin-selectionbox-toolrack", false);
        if (part == GondolaCabinSelectionPart.Tool)
            return ("gondolacablecar:creature-cabin-selectionbox-tool", false);
        if (part == GondolaCabinSelectionPart.Lantern)
            return ("gondolacablecar:creature-cabin-selectionbox-lantern", false);
        if (part == GondolaCabinSelectionPart.Lever)
            return ("gondolacablecar:" + LeverLanguageKey(gearDirection), false);
        if (part == GondolaCabinSelectionPart.LeftDoor || part == GondolaCabinSelectionPart.RightDoor)
            return ("gondolacablecar:creature-cabin-selectionbox-leftDoorAP", true);

        return ("gondolacablecar:" + cabinVariant switch
        {
            "cargo" => "entity-cabin-cargo",
            "universal" => "entity-cabin-universal",
            "viking" => "entity-cabin-viking",
            "luxury" => "entity-cabin-luxury",
            "steampunk" => "entity-cabin-steampunk",
            "derelict" => "entity-cabin-derelict",
            _ => "entity-cabin"
        }, false);
    }
}
