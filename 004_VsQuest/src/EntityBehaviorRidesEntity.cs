using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Makes an entity ride another living entity as a passive passenger.
    ///
    /// `ridesentity` is player-mount style: the rider is fixed to its mount,
    /// follows the mount until the mount dies, plays a ride animation, and damage aimed at the rider
    /// is passed to the mount. When the mount is gone or dead, the server
    /// dismounts the rider and makes it aggressive towards the mount's last attacker.
    ///
    /// Authoring (entity behaviors[]):
    ///   { "code": "ridesentity", "attributes": {
    ///       "seatHeight": 0.95,                   // world-Y offset while seated
    ///       "rideAnimation": "elkhold-ride-stablefast", // optional; which animation to loop (server+client)
    ///       "passDamageToMount": true             // apply damage to mount instead of rider; default true
    ///   }}
    ///
    /// The `rideAnimation` keeps the rider looking like it is sitting, matching
    /// the mounted animation so the rider does not stand upright while riding.
    /// </summary>
    public class EntityBehaviorRidesEntity : EntityBehavior, IRenderer
    {
        /// <summary>
        /// Zero means not mounted. The value lives in WatchedAttributes so clients see mounting and
        /// dismounting, and EntityBehaviorSpawnsRider sets it before the rider spawns.
        /// </summary>
        public const string MountIdKey = "brinevan:mountId";

        private double seatHeight;
        private string rideAnimation;
        private bool animStarted;
        private bool passDamageToMount;

        public EntityBehaviorRidesEntity(Entity entity) : base(entity) { }

        public override string PropertyName() { return "ridesentity"; }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            seatHeight = attributes["seatHeight"].AsDouble(0.95);
            // An empty string disables the ride animation.
            rideAnimation = attributes["rideAnimation"].AsString("rideelk-idle");
            passDamageToMount = attributes["passDamageToMount"].AsBool(true);

            if (entity.Api is ICoreClientAPI clientApi)
            {
                // The renderer only exists on the client. It is unregistered on despawn so it
                // stops referencing the entity.
                clientApi.Event.RegisterRenderer(this, EnumRenderStage.Before, "ridesentity");
            }
        }

        public double RenderOrder => 0.5;
        public int RenderRange => 999;

        /// <summary>
        /// Re-seats the rider every frame before rendering, so it stays on the mount between game
        /// ticks.
        /// </summary>
        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            long mountId = MountId;
            if (mountId == 0) return;
            Entity mount = entity.World.GetEntityById(mountId);
            if (mount == null || !mount.Alive) return;

            entity.Pos.SetPos(mount.Pos.X, mount.Pos.Y + seatHeight, mount.Pos.Z);
            entity.Pos.Yaw = mount.Pos.Yaw;

            if (entity is EntityAgent rider)
            {
                rider.BodyYaw = (mount as EntityAgent)?.BodyYaw ?? mount.Pos.Yaw;
            }
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);
            if (entity.Api is ICoreClientAPI clientApi)
            {
                clientApi.Event.UnregisterRenderer(this, EnumRenderStage.Before);
            }
        }

        public void Dispose() { }

        public long MountId => entity.WatchedAttributes.GetLong(MountIdKey, 0);
        public bool IsMounted => MountId != 0;

        public override void OnGameTick(float deltaTime)
        {
            long mountId = MountId;
            if (mountId == 0)
            {
                StopPose();
                return;
            }

            Entity mount = entity.World.GetEntityById(mountId);
            if (mount == null || !mount.Alive)
            {
                // Only the server clears the mount id. Clients pick up the cleared watched
                // attribute and stop the pose on a later tick.
                if (entity.Api.Side == EnumAppSide.Server && (mount == null || !mount.Alive))
                {
                    // The mount may be null here. Dismount then finds no attacker and only clears
                    // the seat.
                    Dismount(mount);
                }
                return;
            }

            // Follow the mount: seated pose on top of it.
            entity.Pos.SetPos(mount.Pos.X, mount.Pos.Y + seatHeight, mount.Pos.Z);
            entity.Pos.Yaw = mount.Pos.Yaw;

            // Keep the rider from sliding off.
            entity.Pos.Motion.Set(0, 0, 0);

            if (entity.Api.Side == EnumAppSide.Client)
            {
                entity.Pos.SetPos(mount.Pos.X, mount.Pos.Y + seatHeight, mount.Pos.Z);
                entity.Pos.Yaw = mount.Pos.Yaw;
            }

            if (entity is EntityAgent rider)
            {
                rider.BodyYaw = (mount as EntityAgent)?.BodyYaw ?? mount.Pos.Yaw;
                // Keep the passenger static while mounted.
                rider.Controls.StopAllMovement();
            }

            // Maintain the ride animation (both sides; the visual pose).
            if (!animStarted && !string.IsNullOrEmpty(rideAnimation))
            {
                entity.AnimManager?.StartAnimation(rideAnimation);
                animStarted = true;
            }
            else if (animStarted && entity.AnimManager != null && !entity.AnimManager.IsAnimationActive(new string[] { rideAnimation }))
            {
                // Restarts the ride animation whenever it is no longer active, so the seated pose
                // keeps looping.
                entity.AnimManager.StartAnimation(rideAnimation);
            }
        }

        private void StopPose()
        {
            if (!animStarted) return;
            entity.AnimManager?.StopAnimation(rideAnimation);
            animStarted = false;
        }

        private void Dismount(Entity mount)
        {
            entity.WatchedAttributes.SetLong(MountIdKey, 0);
            // Marks the cleared id for sync so clients stop the pose. Once cleared,
            // BossProvocation no longer treats the rider as mounted.
            entity.WatchedAttributes.MarkPathDirty(MountIdKey);
            StopPose();

            // Transfer the provocation: the rider turns on whatever last hit the mount.
            Entity attacker = mount?.GetBehavior<EntityBehaviorHealth>() != null
                ? LastAttacker(mount) : null;
            if (attacker != null)
            {
                entity.GetBehavior<EntityBehaviorEmotionStates>()
                    ?.TryTriggerState("aggressiveondamage", attacker.EntityId);
            }
        }

        private static Entity LastAttacker(Entity mount)
        {
            // Written by EntityBehaviorSpawnsRider on the mount, and only for players. Zero means
            // no player has hit it.
            long id = mount.WatchedAttributes.GetLong("brinevan:lastAttackerId", 0);
            return id != 0 ? mount.World.GetEntityById(id) : null;
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (!passDamageToMount || !IsMounted || entity.Api.Side != EnumAppSide.Server)
            {
                return;
            }

            Entity mount = entity.World.GetEntityById(MountId);
            if (mount != null && mount.Alive && damage > 0)
            {
                float originalDamage = damage;
                // The rider takes nothing. The mount takes the full amount with the same source,
                // so the mount's spawnsrider behaviour also records the attacking player.
                damage = 0;
                mount.ReceiveDamage(damageSource, originalDamage);
            }
        }
    }

    /// <summary>
    /// Server-side companion that makes the mount spawn its rider once and
    /// remember who attacked it. When the mount is removed other than by death
    /// or unloading, a rider still mounted on it is removed too.
    /// </summary>
    public class EntityBehaviorSpawnsRider : EntityBehavior
    {
        const string RiderIdKey = "brinevan:riderId";

        private string riderCode;
        private bool checkedRider;

        public EntityBehaviorSpawnsRider(Entity entity) : base(entity) { }

        public override string PropertyName() { return "spawnsrider"; }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            riderCode = attributes["riderCode"].AsString();
        }

        public override void OnGameTick(float deltaTime)
        {
            // Runs once per loaded instance on the first live server tick. checkedRider is not
            // saved, so after a reload this runs again and relies on the stored rider id.
            if (checkedRider || entity.Api.Side != EnumAppSide.Server || !entity.Alive) return;
            checkedRider = true;

            // Reloaded mounts already carry their rider's id.
            if (entity.WatchedAttributes.GetLong(RiderIdKey, 0) != 0 || string.IsNullOrWhiteSpace(riderCode)) return;

            ICoreServerAPI server = (ICoreServerAPI)entity.Api;
            EntityProperties riderType = server.World.GetEntityType(new AssetLocation(riderCode));
            if (riderType == null)
            {
                // Not retried, because checkedRider is already set.
                server.Logger.Warning("[spawnsrider] Unknown rider '{0}'", riderCode);
                return;
            }

            Entity rider = server.World.ClassRegistry.CreateEntity(riderType);
            rider.Pos.SetFrom(entity.Pos);
            // Spawns one block up. The rider's first tick snaps it to seatHeight.
            rider.Pos.Y += 1;

            // Set before spawning so the rider is mounted from its first tick and never runs a
            // tick with mount id 0.
            rider.WatchedAttributes.SetLong(EntityBehaviorRidesEntity.MountIdKey, entity.EntityId);
            server.World.SpawnEntity(rider);

            // Read only after SpawnEntity has run, as the rider's id is assigned on spawn. A
            // nonzero value here stops the spawn being repeated after a reload.
            entity.WatchedAttributes.SetLong(RiderIdKey, rider.EntityId);
        }

        // Remember the player behind an attack, so the provocation can follow
        // the rider when it is driven off this entity (see the rider's
        // Dismount). Does not cancel the damage.
        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            // The cause entity is preferred so a shooter counts rather than its projectile.
            // Non-player sources are ignored.
            Entity source = damageSource?.GetCauseEntity() ?? damageSource?.SourceEntity;
            if (source is EntityPlayer player)
            {
                entity.WatchedAttributes.SetLong("brinevan:lastAttackerId", player.EntityId);
            }
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);
            // On death the rider is kept. Its own tick then dismounts it and turns it on the
            // mount's last attacker.
            if (entity.Api.Side != EnumAppSide.Server || despawn?.Reason == EnumDespawnReason.Death) return;
            // An unload is chunk streaming, not a real removal; the rider stays.
            if (despawn?.Reason == EnumDespawnReason.Unload) return;

            long riderId = entity.WatchedAttributes.GetLong(RiderIdKey, 0);
            Entity rider = riderId != 0 ? entity.World.GetEntityById(riderId) : null;
            // A rider that has already dismounted is left alive. Only a rider still seated is
            // removed with its mount.
            if (rider != null && rider.Alive
                && rider.GetBehavior<EntityBehaviorRidesEntity>()?.IsMounted == true)
            {
                rider.Die(EnumDespawnReason.Removed);
            }
        }
    }

    /// <summary>
    /// Whether an entity that is passive until provoked has been provoked.
    /// Entities without that flag always count as provoked; a mounted rider
    /// never does, otherwise it counts once it is aggressive after damage.
    /// </summary>
    public static class BossProvocation
    {
        public static bool IsProvoked(Entity entity)
        {
            // A null entity, or one without passiveUntilProvoked, always counts as provoked.
            if (entity == null || entity.Properties?.Attributes?["passiveUntilProvoked"].AsBool(false) != true) return true;
            // Being mounted overrides any emotion state.
            if (entity.GetBehavior<EntityBehaviorRidesEntity>()?.IsMounted == true) return false;
            return entity.GetBehavior<EntityBehaviorEmotionStates>()?.IsInEmotionState("aggressiveondamage") == true;
        }
    }

    /// <summary>
    /// Entity behavior that drives the client-side song playback for entities
    /// receiving SongPacket / SongStopPacket, so the bosses can play their theme.
    ///
    /// Authoring (entity behaviors[]):
    ///   { "code": "musicplayer" }  // no exposed attributes for the bosses
    /// </summary>
    public class EntityBehaviorMusicPlayer : EntityBehavior
    {
        /// <summary>
        /// Only one track at a time. A start packet that arrives while a track exists is ignored.
        /// </summary>
        private MusicTrack currentTrack;
        /// <summary>The URL this boss plays through BossMusicUrlSystem when the core config's BossMusic.UrlMap names it.</summary>
        private string currentUrl;

        public EntityBehaviorMusicPlayer(Entity entity) : base(entity) { }

        public override string PropertyName() { return "musicplayer"; }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);

            // Use the container inventory's first slots as hand slots when the
            // entity has none.
            if (entity is EntityAgent agent && agent.RightHandItemSlot == null)
            {
                EntityBehaviorContainer container = entity.GetBehavior<EntityBehaviorContainer>();
                if (container?.Inventory != null)
                {
                    agent.RightHandItemSlot = container.Inventory[0];
                    // A single-slot inventory only supplies the right hand.
                    if (container.Inventory.Count > 1)
                    {
                        agent.LeftHandItemSlot = container.Inventory[1];
                    }
                }
            }
        }

        public override void OnReceivedServerPacket(int packetid, byte[] data, ref EnumHandling handled)
        {
            base.OnReceivedServerPacket(packetid, data, ref handled);

            if (entity.World.Side != EnumAppSide.Client)
            {
                return;
            }

            if (!(entity.Api is ICoreClientAPI capi))
            {
                return;
            }

            // 201 starts the song and 202 stops it.
            if (packetid == 201)
            {
                if (currentTrack != null)
                {
                    return;
                }
                if (currentUrl != null) return;

                string url = null;
                if (entity.Code != null && capi.ModLoader.GetModSystem<QuestSystem>()?.CoreConfig?.BossMusic?.UrlMap?.TryGetValue(entity.Code.ToString(), out url) == true
                    && !string.IsNullOrWhiteSpace(url))
                {
                    if (capi.ModLoader.GetModSystem<BossMusicUrlSystem>()?.Start(url) == true) currentUrl = url;
                    return;
                }

                SongPacket pkt;
                try
                {
                    pkt = SerializerUtil.Deserialize<SongPacket>(data);
                }
                catch
                {
                    // A packet that fails to deserialize is dropped without starting anything.
                    return;
                }

                // A location without a domain resolves to "game".
                AssetLocation loc = AssetLocation.Create(pkt.SoundLocation, "game");
                currentTrack = capi.StartTrack(loc, 99f, EnumSoundType.MusicGlitchunaffected, delegate (ILoadedSound sound)
                {
                    if (sound == null) { return; }
                    // Seeks to the server-sent offset instead of starting from the beginning.
                    sound.PlaybackPosition = pkt.SecondsPassed;
                });
            }
            else if (packetid == 202)
            {
                currentTrack?.Stop();
                currentTrack = null;
                StopUrl();
            }
        }

        public override void OnGameTick(float deltaTime)
        {
            base.OnGameTick(deltaTime);

            if (entity.World.Side != EnumAppSide.Client)
            {
                return;
            }

            // Drive volume from player distance.
            if (currentTrack?.Sound == null || !currentTrack.Sound.IsPlaying)
            {
                return;
            }

            if (!(entity.Api is ICoreClientAPI capi) || capi.World?.Player == null)
            {
                return;
            }

            Vec3d playerPos = capi.World.Player.Entity.Pos?.XYZ;
            if (playerPos == null) { return; }

            float distance = GameMath.Sqrt(playerPos.SquareDistanceTo(
                entity.Pos.X + 0.5,
                entity.Pos.Y + 0.5,
                entity.Pos.Z + 0.5));

            // Worked numbers: distance 10 gives log10(7)=0.845, 1/0.845-0.8 ≈ 0.38. Full volume
            // holds up to about 5.1 blocks. Volume reaches 0 at about 25.4 blocks. At 1.43 blocks
            // or less, log10(1)=0 makes the quotient infinite, which clamps to 1.
            float volume = GameMath.Clamp(
                1f / (float)Math.Log10(Math.Max(1f, distance * 0.7f)) - 0.8f,
                0f, 1f);

            currentTrack.Sound.SetVolume(volume);

            // Pitch follows the glitch strength.
            float glitch = capi.Render.ShaderUniforms.GlitchStrength;
            // Glitch 0 gives pitch 1. Glitch 0.95 or more clamps to the 0.1 floor.
            currentTrack.Sound.SetPitch(GameMath.Clamp(1f - glitch, 0.1f, 1f));
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            // Stopped before the base call so the song cannot outlive the entity.
            currentTrack?.Stop();
            currentTrack = null;
            StopUrl();
            base.OnEntityDespawn(despawn);
        }

        private void StopUrl()
        {
            var music = (entity.Api as ICoreClientAPI)?.ModLoader.GetModSystem<BossMusicUrlSystem>();
            if (currentUrl != null && music?.CurrentKey == currentUrl) music.Stop();
            currentUrl = null;
        }
    }
}
