using System;
using System.Collections.Concurrent;
using System.Linq;
using zenvonix.Modules.Pets.Data;
using zenvonix.Modules.Pets.Network;
using zenvonix.Modules.Pets.Gui;
using zenvonix.Modules.Pets.Server;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Pets.Entity;

/// <summary>
/// The pet's entity behavior: right-click to pet/feed, Ctrl+right-click for the
/// command wheel, sparkles for well-loved pets, shoulder/heel carrying, blinking
/// and the orphan check. The tamed-* attributes it keeps current are read by
/// the pet's wander task.
/// </summary>
public class EntityBehaviorCosmeticPet : EntityBehavior
{
    public override string PropertyName() => "cyterexcosmeticpet";

    public string OwnerUid => entity.WatchedAttributes.GetString("cyterexpet:owner") ?? "";
    public string PetId => entity.WatchedAttributes.GetString("cyterexpet:id") ?? "";

    public string Mode => entity.WatchedAttributes.GetString("cyterexpet:mode") ?? "follow";
    public bool IsStaying => Mode == "stay";
    /// <summary>
    /// The perch and social members below are plain fields, not watched attributes, so each side
    /// keeps its own copy and none of them is synced.
    /// </summary>
    public bool IsResting;

    /// <summary>Animation queued for the pet; cleared when it is carried.</summary>
    public string PendingAnimation;

    /// <summary>
    /// The wield mode the pet is in: riding the keeper's shoulder ("shoulder")
    /// or at their side ("follow"). Empty = on the ground.
    /// </summary>
    public string Perch => entity.WatchedAttributes.GetString("cyterexpet:perch") ?? "";

    /// <summary>Where the keeper has put the pet down to stay.</summary>
    public Vec3d StayAnchor;

    /// <summary>
    /// Any non-empty perch counts as perched, including values other than "shoulder" and "follow".
    /// </summary>
    public bool IsPerched => Perch.Length > 0;

    /// <summary>Whether the wield modes are in play. Always true.</summary>
    public bool CanPerch => true;

    /// <summary>The spot the pet is resting at.</summary>
    public Vec3d PerchAnchor;

    /// <summary>
    /// When the wander brain may next start a social display. 0 at spawn so
    /// the first one comes around on its own.
    /// </summary>
    public long NextTrickMs;

    /// <summary>
    /// The perch task's wake-up signal: it clears the rest back to the ground
    /// and drops this, which ends the nap so the following task takes over.
    /// </summary>
    public bool WakeRequested;

    /// <summary>
    /// Server: the rejection rule hit, so resting is not tried again until
    /// this elapses, however much social energy is banked.
    /// Client: the "won't settle here" feedback was already given, so the
    /// abort's stopped return does not say it twice.
    /// </summary>
    public long RestBlockedUntilMs;

    /// <summary>
    /// EntityId of the other pet in an in-progress social display, 0 when
    /// solo.
    /// </summary>
    public long SocialTargetId;

    /// <summary>ElapsedMilliseconds at which the current display ends, so a
    /// client that missed the clearing packet self-heals.</summary>
    public long SocialUntilMs;

    /// <summary>Whether a social display is actually in play: a partner is
    /// named and its time has not lapsed.</summary>
    public bool IsSocializing =>
        SocialTargetId != 0 && entity.World.ElapsedMilliseconds < SocialUntilMs;

    /// <summary>
    /// Every place that changes the pet's mode goes through here, so the
    /// attribute write and the watched-path sync can never drift apart.
    /// </summary>
    public void SetMode(string mode)
    {
        // The attribute is set and then marked dirty so clients get the new mode; a set without
        // the mark would leave them on the old one.
        entity.WatchedAttributes.SetString("cyterexpet:mode", mode);
        entity.WatchedAttributes.MarkPathDirty("cyterexpet:mode");
    }

    private IServerPlayer ownerPlayerCache;
    private long ownerCacheUntilMs;

    /// <summary>
    /// The online keeper of this pet, looked up by the watched owner uid and
    /// cached for a few seconds. Server only; null on the client.
    /// </summary>
    public IServerPlayer OwnerPlayer
    {
        get
        {
            if (entity.Api is not ICoreServerAPI sapi) return null;
            string uid = OwnerUid;
            if (string.IsNullOrEmpty(uid)) return null;

            // The cache is reused only if the uid still matches, so an owner change takes effect
            // at once instead of after the 5 s window.
            if (ownerPlayerCache != null
                && ownerPlayerCache.PlayerUID == uid
                && entity.World.ElapsedMilliseconds < ownerCacheUntilMs)
            {
                return ownerPlayerCache;
            }

            ownerPlayerCache = sapi.World.AllOnlinePlayers
                .OfType<IServerPlayer>()
                .FirstOrDefault(p => p.PlayerUID == uid);
            // A null lookup is cached as well, so an offline keeper is looked up again at most
            // every 5 s.
            ownerCacheUntilMs = entity.World.ElapsedMilliseconds + 5000L;
            return ownerPlayerCache;
        }
    }

    public EntityPlayer OwnerEntity => OwnerPlayer?.Entity;

    public string SpeciesId => Def?.Species ?? PetId;
    public PetDefinition Def => PetCatalog.Instance?.Get(PetId);

    public EntityBehaviorCosmeticPet(Vintagestory.API.Common.Entities.Entity entity) : base(entity) { }

    public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot,
        Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
    {
        if (mode != EnumInteractMode.Interact) return;
        if (byEntity is not EntityPlayer ep) return;

        // Ctrl+right-click opens the all-commands wheel instead of the plain
        // interaction.
        bool ctrlClick = byEntity.Controls.CtrlKey;

        if (entity.Api.Side == EnumAppSide.Client)
        {
            // On the client the owner's Ctrl+right-click opens the wheel directly.
            if (ctrlClick && ep.PlayerUID == OwnerUid
                && entity.Api is ICoreClientAPI capi)
            {
                PetCommandWheel.TryOpen(capi, entity);
                handled = EnumHandling.PreventSubsequent;
            }
            return;
        }

        // On the server the owner's Ctrl+right-click tells their client to
        // open the wheel.
        if (ctrlClick && ep.PlayerUID == OwnerUid)
        {
            // This cast holds because the client branch above has already returned.
            var ssApi = (ICoreServerAPI)entity.Api;
            var ownerP = ssApi.World.AllOnlinePlayers
                .OfType<IServerPlayer>()
                .FirstOrDefault(p => p.PlayerUID == ep.PlayerUID);
            if (ownerP != null)
                PetNetwork.ServerInstance?.SendOpenWheel(ownerP, entity.EntityId);
            handled = EnumHandling.PreventSubsequent;
            return;
        }

        // Feeding or petting need the service; without it the click falls through unhandled.
        PetService svc = PetService.Current;
        if (svc == null) return;
        var api = (ICoreServerAPI)entity.Api;
        IServerPlayer sp = api.World.AllOnlinePlayers
            .OfType<IServerPlayer>()
            .FirstOrDefault(p => p.PlayerUID == ep.PlayerUID);
        if (sp == null) return;

        ItemStack held = itemslot?.Itemstack;
        PetDefinition def = Def;
        // Only the owner can feed; another player holding food gets no action, because the petting
        // branch below needs an empty hand.
        if (held != null && sp.PlayerUID == OwnerUid && def != null && def.IsFood(held.Collectible))
        {
            if (svc.TryFeed(sp, entity, itemslot)) handled = EnumHandling.PreventSubsequent;
        }
        else if (held == null)
        {
            if (svc.TryPet(sp, entity)) handled = EnumHandling.PreventSubsequent;
        }
    }

    // ---- master tick: perch keeping, sparkles + orphan check. No wandering is
    // driven here and no animation is hardcoded.

    private long lastSparkleMs;
    private string perchAnim;          // the clip played while carried.
    private long nextPerchCheckMs;
    private long lastOrphanCheckMs;

    public override void OnGameTick(float deltaTime)
    {
        // Blinking runs on the client: it owns the animator.
        if (entity.Api.Side == EnumAppSide.Client)
        {
            TickBlink();
            checkPerchMount();
            return;
        }

        long now = entity.World.ElapsedMilliseconds;

        // Perched on the keeper? Just go where they go; put down if they are gone.
        if (IsPerched)
        {
            // A perched pet whose keeper is missing or dead is put down on the same tick.
            var pOwner = OwnerEntity;
            if (pOwner != null && pOwner.Alive) keepNearOwner(pOwner);
            else SetPerch("");
        }

        // Example: with a 4000 ms step, a max-friendship pet sparkles about 15 times a minute; the
        // timestamp moves forward even when no sparkles spawn.
        if (now - lastSparkleMs >= 4000)
        {
            lastSparkleMs = now;
            PetService svc = PetService.Current;
            PetsConfig cfg = ZenvoNix.Config.Pets;
            if (svc != null && Def != null
                && svc.GetFriendshipLevel(OwnerUid, SpeciesId) >= PetFriendship.MaxLevel(cfg.FriendshipThresholds))
            {
                SpawnSparkles();
            }
        }

        // Belt and suspenders: if the manager no longer tracks this pet (stale
        // load residue), despawn rather than leave an untracked hovering entity.
        if (now - lastOrphanCheckMs >= 5000)
        {
            lastOrphanCheckMs = now;
            PetService svc = PetService.Current;
            // With no service, nothing can track the pet, so it is removed rather than left
            // running.
            if (svc == null) { entity.Die(EnumDespawnReason.Removed); return; }
            IServerPlayer sp = OwnerPlayer;
            // An offline keeper counts as orphaned too, so a pet despawns within about 5 s of its
            // keeper leaving.
            if (sp == null || !svc.Manager.IsActivePet(entity.EntityId, OwnerUid))
            {
                entity.Die(EnumDespawnReason.Removed);
                return;
            }

            // Stay mode is bounded: once the keeper is beyond the configured
            // radius from the stay spot, the pet goes back to following.
            if (IsStaying && StayAnchor != null && sp.Entity != null
                && sp.Entity.Pos.SquareDistanceTo(StayAnchor)
                    > Math.Pow(ZenvoNix.Config.Pets.StayMaxDistance, 2))
            {
                StayAnchor = null;
                SetMode("follow");
                svc.NotifyOwner(sp, "pets-msg-follow",
                    entity.GetBehavior<EntityBehaviorNameTag>()?.DisplayName ?? PetId);
            }
        }
    }

    // ---- Perching ---------------------------------------------------------
    // Shoulder and follow both ride the vanilla mount as a passenger. The
    // client keeps itself mounted on the seat the synced perch names
    // (checkPerchMount).

    /// <summary>
    /// Put the pet into a wield mode ("shoulder" or "follow") or, on "", down.
    /// Server only.
    /// </summary>
    public void SetPerch(string where)
    {
        if (entity.Api.Side != EnumAppSide.Server || entity is not EntityAgent agent) return;

        // Idempotent on request: a wield mode is re-sent for the same state
        // every tick while its key is held, so a request already in effect
        // must touch nothing. The unmount below would stop the looping
        // "hold" clip and the guard above would start it again next tick,
        // strobing the carry animation.
        if (Perch == where) return;

        // The attribute is written before the seat lookup, so a failed lookup below has to write
        // "" back and mark the path dirty again.
        entity.WatchedAttributes.SetString("cyterexpet:perch", where);
        entity.WatchedAttributes.MarkPathDirty("cyterexpet:perch");

        if (where.Length > 0)
        {
            EntityPlayer owner = OwnerEntity;
            // With no keeper entity there is no seat, and the pet falls back to the ground instead
            // of being left half-perched.
            PetPerchSeat seat = owner == null ? null : PetPerchMountable.For(owner).Seat(where);
            if (seat == null)
            {
                // No keeper online or no seat for this mode: undo the attribute.
                entity.WatchedAttributes.SetString("cyterexpet:perch", "");
                entity.WatchedAttributes.MarkPathDirty("cyterexpet:perch");
            }
            else
            {
                // Clearing the stay and rest anchors and forcing follow mode keeps the wander task
                // from pulling a carried pet back to an old spot.
                StayAnchor = null;
                PerchAnchor = null;
                IsResting = false;
                // Any running task or pending animation is dropped.
                SetMode("follow");
                PendingAnimation = null;
                entity.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.StopTasks();
                PetDefinition def = Def;
                entity.AnimManager?.StopAnimation(def?.MoveAnimation ?? "walk");
                // "walk" is stopped explicitly as well, since MoveAnimation may name a different
                // clip and a walk could still be running.
                entity.AnimManager?.StopAnimation("walk");
                entity.AnimManager?.StopAnimation("fly");
                if (!string.IsNullOrEmpty(def?.RestAnimation))
                    entity.AnimManager?.StopAnimation(def.RestAnimation);
                // What the pet plays while carried: its rest clip on the
                // shoulder (or for fliers), idle otherwise.
                string held = "idle";
                // Example: a flier with a rest clip and RestPerch false plays that clip in both
                // "shoulder" and "follow"; a walker plays it only on the shoulder.
                if (def != null
                    && !def.RestPerch
                    && !string.IsNullOrEmpty(def.RestAnimation)
                    && (where == "shoulder" || def.Movement == PetMovement.Fly))
                {
                    held = def.RestAnimation;
                }

                if (!string.IsNullOrEmpty(held))
                    entity.AnimManager?.StartAnimation(held);

                perchAnim = held;
                // Start on the seat; the mounted tick keeps it there.
                keepNearOwner(owner);
                agent.TryMount(seat);
            }
        }
        else
        {
            // Unmounting happens even when no perch clip was recorded; perchAnim is cleared so a
            // later "" request does not stop a clip that is no longer running.
            agent.TryUnmount();
            if (!string.IsNullOrEmpty(perchAnim))
            {
                entity.AnimManager?.StopAnimation(perchAnim);
                perchAnim = null;
            }
        }
    }

    /// <summary>
    /// Move the pet to the keeper's position at their eye height and stop its
    /// motion.
    /// </summary>
    private void keepNearOwner(EntityPlayer owner)
    {
        entity.Pos.SetPos(
            owner.Pos.X,
            owner.Pos.Y + owner.LocalEyePos.Y,
            owner.Pos.Z);
        entity.Pos.Motion.Set(0, 0, 0);
    }

    /// <summary>
    /// Client: every 400 ms, match the mount to the synced perch. Unmount from
    /// a perch seat when the pet is down, otherwise mount the keeper's seat for
    /// the wanted mode if not already on it.
    /// </summary>
    private void checkPerchMount()
    {
        if (entity is not EntityAgent agent) return;
        long now = entity.World.ElapsedMilliseconds;
        if (now < nextPerchCheckMs) return;
        nextPerchCheckMs = now + 400;

        string wanted = Perch;
        if (wanted.Length == 0)
        {
            // Only a PetPerchSeat mount is undone here, so the pet leaves other mounts alone when
            // it is down.
            if (agent.MountedOn is PetPerchSeat) agent.TryUnmount();
            return;
        }
        // The client resolves the keeper through PlayerByUid rather than OwnerPlayer, because
        // OwnerPlayer returns null off the server.
        EntityPlayer owner = entity.World.PlayerByUid(OwnerUid)?.Entity;
        PetPerchSeat seat = owner == null ? null : PetPerchMountable.For(owner).Seat(wanted);
        if (seat == null) return;
        // Mounting only when the seat differs keeps the client from re-mounting every 400 ms while
        // it is already seated.
        if (!ReferenceEquals(agent.MountedOn, seat))
            agent.TryMount(seat);
    }

    /// <summary>Server: the single sparkle spawn; clients see it via the engine particle sync.</summary>
    private void SpawnSparkles()
    {
        Vec3d pos = entity.Pos.XYZ;
        var props = new SimpleParticleProperties(
            2f, 4f,
            ColorUtil.ToRgba(255, 235, 170, 90),
            pos.AddCopy(-0.25, 0.1, -0.25),
            pos.AddCopy(0.25, 0.8, 0.25),
            new Vec3f(-0.15f, 0.1f, -0.15f),
            new Vec3f(0.15f, 0.5f, 0.15f),
            1f, 0f, 0.4f, 1.2f, EnumParticleModel.Quad)
        {
            LightEmission = -1
        };
        entity.World.SpawnParticles(props);
    }

    // ---- blinking ----------------------------------------------------------
    // Pets whose shape ships a "blink" clip with keyframes blink at random
    // intervals, with an occasional double blink.
    private long nextBlinkMs;
    private bool? hasBlink;

    private void TickBlink()
    {
        // The check is made once and stored; it needs both a declared "blink" animation and
        // keyframes in the loaded shape.
        hasBlink ??= entity.Properties?.Client?.Animations != null
            && entity.Properties.Client.Animations.Any(a => a.Code == "blink")
            && (entity.Properties.Client.LoadedShapeForEntity?.Animations?.Any(
                    a => a.Code == "blink" && a.KeyFrames != null && a.KeyFrames.Length > 0)
                ?? false);
        if (!hasBlink.Value) return;

        long now = entity.World.ElapsedMilliseconds;
        if (now < nextBlinkMs) return;

        var animator = entity.AnimManager?.Animator;
        if (animator == null) return;

        AnimationKeyFrame[] keyFrames = animator.GetAnimationState("blink")?.Animation?.KeyFrames;
        // If the animator has no keyframes, blinking is switched off for good on this entity
        // rather than checked every tick.
        if (keyFrames == null || keyFrames.Length == 0)
        {
            hasBlink = false;
            return;
        }

        Random rand = entity.World.Rand;
        // About 15% of blinks queue a second one 350 ms later; otherwise the next one comes 2500
        // to 6499 ms later.
        nextBlinkMs = now + (rand.NextDouble() < 0.15
            ? 350                       // double-blink
            : 2500 + rand.Next(4000));  // 2.5-6.5 seconds

        // Stop first so a late second blink restarts from the opening frame,
        // rather than the running state's truncation converging on it gradually.
        entity.AnimManager?.StopAnimation("blink");
        entity.AnimManager?.StartAnimation("blink");
    }

    // ---- Interaction help ("[R] Pet Cyterex Fox"). ---------------------
    // Cached by (owner, held-food) so the HUD does not rebuild it every frame.

    private WorldInteraction[] cachedHelp;
    private bool cachedHelpIsOwner;
    private bool cachedHelpHasFood;

    public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world,
        EntitySelection es, IClientPlayer player, ref EnumHandling handled)
    {
        if (!entity.Alive)
        {
            // An empty array stands in for a null base result so the HUD always gets a list.
            return base.GetInteractionHelp(world, es, player, ref handled) ?? Array.Empty<WorldInteraction>();
        }
        PetDefinition def = Def;
        ItemStack held = player.InventoryManager?.ActiveHotbarSlot?.Itemstack;
        bool isOwner = player.PlayerUID == OwnerUid;
        bool feed = isOwner && def != null && def.IsFood(held?.Collectible);

        // The cache key is only owner and food; the cached array is shared between calls, so it
        // must not be changed by callers.
        if (cachedHelp != null && cachedHelpIsOwner == isOwner && cachedHelpHasFood == feed) return cachedHelp;
        cachedHelpIsOwner = isOwner;
        cachedHelpHasFood = feed;
        var commands = new WorldInteraction
        {
            ActionLangCode = "zenvonix:pets-help-commands",
            MouseButton = EnumMouseButton.Right,
            HotKeyCode = "sprint",
        };
        var help = new WorldInteraction
        {
            ActionLangCode = feed ? "zenvonix:pets-help-feed" : "zenvonix:pets-help-pet",
            MouseButton = EnumMouseButton.Right,
        };
        // Only the owner sees the command-wheel hint, matching the owner-only Ctrl+right-click
        // check in OnInteract.
        cachedHelp = isOwner
            ? new[] { help, commands }
            : new[] { help };
        return cachedHelp;
    }
}
