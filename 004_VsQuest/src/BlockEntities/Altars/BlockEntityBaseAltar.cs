using ArcanumLib.Common;
using System;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest.BlockEntities.Altars
{
    /// <summary>
    /// Base Block Entity for all Altar types.
    /// Contains shared logic for ownership, effect radius, and particle visualization.
    /// Specific altar types should inherit from this and override behavior as needed.
    /// </summary>
    public abstract class BlockEntityBaseAltar : BlockEntity
    {
        #region Fields

        // Altar Identity
        protected string _altarType = "unknown";
        protected string _ownerCity = string.Empty;
        protected float _radius = 32f;
        protected bool _isActive = true;

        // Client audio
        private ILoadedSound _ambientSound;
        private long _soundCheckId;
        private bool _soundPlaying;
        private string _ambientSoundPath;
        private float _ambientSoundVolume;
        private float _ambientSoundRange;
        private float _ambientSoundPitch;
        private string _ambientMusicKey; // internet-radio key from blocktypes attributes
        private bool _ambientMusicPlaying; // we started this

        // Client animation (light-stream drift on altar models that ship one)
        private string _activeAnimCode;
        private bool _animPlaying;

        private BlockEntityAnimationUtil AnimUtil =>
            GetBehavior<BEBehaviorAnimatable>()?.animUtil;

        /// <summary>
        /// Client-only: reads the looping ambient sound settings from the block's `ambientSound` /
        /// `ambientSoundVolume` / `ambientSoundRange` blocktype attributes and starts the
        /// periodic state check. Subclasses get audio for free; no per-altar wiring
        /// needed beyond setting the attributes.
        /// </summary>
        protected void InitializeClient(ICoreAPI api)
        {
            if (!api.IsClient()) return;

            // Each attribute falls back to the same default twice: once when the key is absent,
            // once when the block or its attributes are null.
            _ambientSoundPath = Block?.Attributes?["ambientSound"].AsString("sounds/block/riftward.ogg") ?? "sounds/block/riftward.ogg";
            _ambientSoundVolume = Block?.Attributes?["ambientSoundVolume"].AsFloat(0.5f) ?? 0.5f;
            _ambientSoundRange = Block?.Attributes?["ambientSoundRange"].AsFloat(6f) ?? 6f;
            // Fixed pitch for every altar; unlike volume and range it is not read from attributes.
            _ambientSoundPitch = 0.75f;  // low, hollow seismic tone
            // Optional internet-radio source
            _ambientMusicKey = Block?.Attributes?["ambientMusicKey"].AsString(null);

            // The 1 s poll is what starts and stops sound, animation and the radio stream after a
            // state change; the direct calls below only cover the state present at load.
            _soundCheckId = api.Event.RegisterGameTickListener(OnSoundCheck, 1000);

            // Optional per-altar ambient animation — attributes.activeAnimation names the
            // animation in the model's animations list.
            _activeAnimCode = Block?.Attributes?["activeAnimation"].AsString("on-spin") ?? "on-spin";

            // If we're already active when the BE initializes (world reload, network sync),
            // kick off the sound + animation eagerly. Don't wait for the 1s poll.
            if (IsAltarActive)
            {
                ToggleAmbientSound(true);
                ToggleActiveAnimation(true);
            }
        }

        /// <summary>
        /// Client tick — keeps the ambient sound in sync with IsAltarActive. Safe on the server (no-op).
        /// </summary>
        private void OnSoundCheck(float dt)
        {
            // Registered from InitializeClient only, but the guard keeps the method harmless if
            // called on the server.
            if (Api?.IsClient() != true) return;
            bool shouldLoop = IsAltarActive;

            // Ambient sound (riftward)
            if (shouldLoop && !_soundPlaying) ToggleAmbientSound(true);
            else if (!shouldLoop && _soundPlaying) ToggleAmbientSound(false);

            // Ambient animation for the active altar light stream
            if (shouldLoop && !_animPlaying) ToggleActiveAnimation(true);
            else if (!shouldLoop && _animPlaying) ToggleActiveAnimation(false);

            UpdateAmbientUrlMusic();
        }

        /// <summary>
        /// Plays the altar's internet-radio stream while active (and only while
        /// the local player is in range); stops it when either lapses. Uses the
        /// shared AmbientMusicUrlSystem facade.
        /// </summary>
        private void UpdateAmbientUrlMusic()
        {
            if (Api?.IsClient() != true) return;
            if (Api is not ICoreClientAPI capi) return;

            bool playerInRange = IsLocalPlayerInRange(capi);
            // The stream needs three things at once: the altar is active, the local player is
            // within _radius (not the sound range), and a non-blank key is set.
            bool shouldMusic = IsAltarActive && playerInRange
                               && !string.IsNullOrWhiteSpace(_ambientMusicKey);

            // The music system is shared, so several altars in range drive one player; Stop from
            // any altar ends the stream for all.
            var music = capi.ModLoader.GetModSystem<AmbientMusicUrlSystem>(true);
            var active = music?.IsPlaybackActive ?? false;

            if (shouldMusic)
            {
                // Kick off when we haven't started it yet, or when playback died
                // (codec/server failure) so a failed stream can restart.
                if (!_ambientMusicPlaying || !active)
                {
                    // On a failed start the flag is cleared only if it was set and playback is
                    // dead; a never-started altar stays false and simply retries next poll.
                    if (music?.Start(_ambientMusicKey) == true)
                        _ambientMusicPlaying = true;
                    else if (_ambientMusicPlaying && !active)
                        _ambientMusicPlaying = false;
                }
            }
            else
            {
                // Stops only a stream this altar started, so an altar with no key never stops
                // another altar's music.
                if (_ambientMusicPlaying)
                {
                    music?.Stop();
                    _ambientMusicPlaying = false;
                }
            }
        }

        private bool IsLocalPlayerInRange(ICoreClientAPI capi)
        {
            var player = capi.World.Player?.Entity;
            if (player == null) return false;
            Vec3d playerPos = player.Pos.XYZ;
            // Measures from the block centre, e.g. block (10,64,10) gives (10.5,64.5,10.5).
            Vec3d altarPos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);
            return playerPos.DistanceTo(altarPos) <= _radius;
        }

        /// <summary>
        /// Play or stop the ambient animation. Start is idempotent (only acts on a
        /// rising edge).
        /// </summary>
        private void ToggleActiveAnimation(bool on)
        {
            BlockEntityAnimationUtil util = AnimUtil;
            // Altars without an animatable behaviour have no util; both edges are then skipped and
            // _animPlaying stays false.
            if (util == null) return;

            if (on)
            {
                if (!_animPlaying)
                {
                    util.StartAnimation(new AnimationMetaData
                    {
                        Animation = _activeAnimCode,
                        Code = _activeAnimCode,
                        EaseInSpeed = 1f,
                        EaseOutSpeed = 2f,
                        AnimationSpeed = 1f
                    });
                    _animPlaying = true;
                }
            }
            else
            {
                if (_animPlaying)
                {
                    util.StopAnimation(_activeAnimCode);
                    _animPlaying = false;
                }
            }
        }

        /// <summary>
        /// Start/stop the ambient sound. Idempotent on either edge. The sound loops,
        /// so DisposeOnFinish must be false and we fade in once and hold.
        /// </summary>
        private void ToggleAmbientSound(bool on)
        {
            if (Api?.IsClient() != true) return;

            if (on)
            {
                // A sound that is still fading out counts as not playing, so a new handle is
                // loaded; the old one is disposed by its own fade callback.
                if (_ambientSound == null || !_ambientSound.IsPlaying)
                {
                    // Starts at volume 0 and fades to the configured volume over 1 s, so no click
                    // on start.
                    _ambientSound = ((IClientWorldAccessor)Api.World).LoadSound(new SoundParams
                    {
                        Location = new AssetLocation(_ambientSoundPath),
                        ShouldLoop = true,
                        Position = Pos.ToVec3f().Add(0.5f, 0.5f, 0.5f),
                        DisposeOnFinish = false,
                        Volume = 0f,
                        Pitch = _ambientSoundPitch,
                        Range = _ambientSoundRange,
                        SoundType = EnumSoundType.Ambient
                    });
                    if (_ambientSound != null)
                    {
                        _ambientSound.Start();
                        _ambientSound.FadeTo(_ambientSoundVolume, 1f, _ => { });
                        // Random start offset keeps neighbouring altars of the same type from
                        // looping in phase.
                        _ambientSound.PlaybackPosition = _ambientSound.SoundLengthSeconds * (float)Api.World.Rand.NextDouble();
                    }
                }
                else
                {
                    // Already playing → fade back up to full volume.
                    if (_ambientSound.IsPlaying)
                        _ambientSound.FadeTo(_ambientSoundVolume, 1f, _ => { });
                }
                // Set even if LoadSound returned null, so the poll won't retry loading every
                // second.
                _soundPlaying = true;
            }
            else
            {
                // The callback nulls the field only after the fade; turning the sound on again
                // before then replaces the handle, and the late callback may clear the new
                // reference.
                _ambientSound?.FadeOut(0.5f, s =>
                {
                    s.Dispose();
                    _ambientSound = null;
                });
                _soundPlaying = false;
            }
        }

        /// <summary>
        /// Cleanup audio handle + tick listener. Called from OnBlockRemoved /
        /// OnBlockUnloaded.
        /// </summary>
        protected void CleanupClientSound()
        {
            if (Api?.IsClient() != true) return;
            if (_soundCheckId != 0)
            {
                Api.Event.UnregisterGameTickListener(_soundCheckId);
                _soundCheckId = 0;
            }
            // Stop the animation first.
            ToggleActiveAnimation(false);

            // Disposed at once rather than faded, since the block is gone or unloaded.
            _ambientSound?.Dispose();
            _ambientSound = null;
            _soundPlaying = false;

            // Stop the internet-radio stream this altar was driving.
            if (_ambientMusicPlaying)
            {
                (Api as ICoreClientAPI)?.ModLoader.GetModSystem<AmbientMusicUrlSystem>(true)?.Stop();
                _ambientMusicPlaying = false;
            }
        }

        /// <summary>
        /// Resolve the model's animator (for altars that ship an animation) before the
        /// meshing thread needs it.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            BlockEntityAnimationUtil util = AnimUtil;
            // Sets up the animator only once; later tessellations see a non-null animator and skip
            // this.
            if (util?.animator == null && !string.IsNullOrEmpty(_activeAnimCode))
            {
                // Uses the block's shape path so the animation names in attributes.activeAnimation
                // resolve against that model.
                util?.InitializeAnimator(Block?.Shape?.Base?.Path ?? "riftward", null, null, null);
            }
            return base.OnTesselation(mesher, tessThreadTesselator);
        }

        #endregion

        #region Properties

        /// <summary>The type of altar (e.g., "undead", "rifts", "spirits").</summary>
        public string AltarType => _altarType;

        /// <summary>The name of the city that owns this altar.</summary>
        public string OwnerCity => _ownerCity;

        /// <summary>The radius in blocks of the altar's effect.</summary>
        public float Radius => _radius;

        /// <summary>Whether the altar is currently active and applying its effect.</summary>
        public bool IsActive => _isActive;

        /// <summary>
        /// True when the altar should apply its effect and run its ambient sound and animation.
        /// Override in subclasses that gate on fuel/power.
        /// </summary>
        protected virtual bool IsAltarActive => _isActive;

        #endregion

        #region Block Entity Lifecycle

        /// <summary>
        /// Called when the Block Entity is loaded in the world.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            // Particle ticks and subclass setup run on the server only; the client path is the
            // sound/animation setup below.
            if (api is ICoreServerAPI sapi)
            {
                // Register particle spawning tick handler on the server
                _particleTickId = sapi.Event.RegisterGameTickListener(OnParticleTick, 3000);

                // Let subclasses do additional server-side setup
                OnAltarInitialized(sapi);
            }

            // Called on both sides; InitializeClient returns at once on the server.
            InitializeClient(api);
        }

        /// <summary>
        /// Called after the BlockEntity is placed by a player.
        /// </summary>
        public override void OnBlockPlaced(ItemStack? byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);

            // Initialize from block attributes
            _altarType = Block?.Attributes?["altarType"].AsString("unknown") ?? "unknown";
            // Placement resets radius, type and active state from the blocktype, discarding
            // nothing saved since the block is new.
            _radius = Block?.Attributes?["radius"].AsFloat(32f) ?? 32f;
            _isActive = true;

            MarkDirty(true);
        }

        /// <summary>
        /// Sets the owner city name for this altar.
        /// </summary>
        public void SetOwner(string cityName)
        {
            _ownerCity = cityName;
            MarkDirty(true);
        }

        #endregion

        #region Interaction

        /// <summary>
        /// Called when a player right-clicks on this altar.
        /// Toggles the altar on/off by default. Can be overridden by subclasses.
        /// </summary>
        public virtual void OnInteract(IPlayer byPlayer)
        {
            // Toggling is server-authoritative; the client sees the new state through the
            // MarkDirty sync.
            if (Api?.IsServer() != true) return;
            if (byPlayer is not IServerPlayer serverPlayer) return;

            // Toggle active state
            _isActive = !_isActive;

            // Update the effect system for altars that use it
            if (Api is ICoreServerAPI sapi)
            {
                var effectSystem = sapi.ModLoader.GetModSystem<VsQuest.Altars.System.AltarEffectSystem>();
                // Keeps the effect system's flag in step with _isActive; turning off removes
                // current effects from all online players immediately.
                effectSystem?.SetActive(Pos, _isActive);
            }

            MarkDirty(true);
            // Redraws the block so the client re-tessellates with the new state.
            Api.World.BlockAccessor.MarkBlockDirty(Pos);

            // Show status to the player
            ShowStatus(serverPlayer);
        }


        #endregion

        #region Particle Effects

        /// <summary>
        /// Called on a tick to spawn visual particles while the altar is active.
        /// </summary>
        private void OnParticleTick(float dt)
        {
            if (Api?.IsServer() != true) return;
            // Uses _isActive directly, not IsAltarActive, so fuel-gated subclasses still spawn
            // particles when unpowered.
            if (!_isActive) return;
            if (Api is not ICoreServerAPI sapi) return;

            // Allow subclass to spawn particles
            SpawnAltarParticles(sapi);
        }

        protected long _particleTickId;

        /// <summary>
        /// Spawn specific particles for this altar type. Override in subclasses.
        /// </summary>
        protected abstract void SpawnAltarParticles(ICoreServerAPI sapi);

        /// <summary>
        /// Called when the altar is initialized on the server. Override for setup.
        /// </summary>
        protected abstract void OnAltarInitialized(ICoreServerAPI sapi);

        /// <summary>
        /// Server tick hook for custom altar logic.
        /// </summary>
        protected abstract void OnAltarTick(ICoreServerAPI sapi);

        /// <summary>
        /// Called when the altar block is removed. Override for cleanup.
        /// </summary>
        protected abstract void OnAltarRemoved(ICoreServerAPI sapi);

        #endregion

        #region Helper Methods

        /// <summary>
        /// Show status message to player. Override in subclasses to customize.
        /// </summary>
        protected abstract void ShowStatus(IServerPlayer player);

        /// <summary>
        /// Checks whether a point lies within the altar's radius of the given position.
        /// </summary>
        protected bool IsWithinRadius(BlockPos pos, double targetX, double targetY, double targetZ)
        {
            double dx = targetX - pos.X;
            double dy = targetY - pos.Y;
            double dz = targetZ - pos.Z;
            // Measured from the block corner, not the centre, unlike the client range check.
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return distance <= _radius;
        }

        #endregion

        #region Overrides

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();

            // Tick ids are only registered on the server, so unregistering is limited to that side
            // too.
            if (Api is ICoreServerAPI sapi)
            {
                // Unregister tick
                sapi.Event.UnregisterGameTickListener(_particleTickId);

                // Let subclass cleanup
                OnAltarRemoved(sapi);
            }

            CleanupClientSound();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();

            if (Api is ICoreServerAPI sapi)
            {
                // Unregister tick
                sapi.Event.UnregisterGameTickListener(_particleTickId);

                // Let subclass cleanup
                OnAltarUnloaded(sapi);
            }

            CleanupClientSound();
        }

        /// <summary>
        /// Called when the block is unloaded. Override to customize (e.g., save to pool).
        /// </summary>
        protected virtual void OnAltarUnloaded(ICoreServerAPI sapi)
        {
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Keys use a mod-scoped prefix to avoid clashing with base-game tree attributes;
            // defaults match the field initialisers.
            _altarType = tree.GetString("brinevan:altar:type", "unknown");
            _ownerCity = tree.GetString("brinevan:altar:owner", "");
            _radius = tree.GetFloat("brinevan:altar:radius", 32f);
            _isActive = tree.GetBool("brinevan:altar:active", true);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("brinevan:altar:type", _altarType);
            // Radius and type are saved so an altar keeps its placed values even if the blocktype
            // attributes later change.
            tree.SetString("brinevan:altar:owner", _ownerCity);
            tree.SetFloat("brinevan:altar:radius", _radius);
            tree.SetBool("brinevan:altar:active", _isActive);
        }

        #endregion
    }
}
