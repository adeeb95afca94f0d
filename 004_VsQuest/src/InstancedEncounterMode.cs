/*
 * Runs a wave-based encounter altar on both the server and the client. On the server it reads its
 * settings from block attributes, saved tree attributes and the admin dialog. Each tick it mirrors
 * one EncounterRunner's status and cooldown into fields that sync to clients, and it answers
 * packets to open the player or admin GUI, start an encounter, save config or reset cooldowns. It
 * also keeps an arena anchor registered, pushes passive HUD snapshots to nearby players while
 * nothing runs, and handles a crouch-to-charge pull of the wave's mobs. On the client the synced
 * fields and HUD snapshots drive the block's animation speed, looping sounds, particles, ambient
 * music and the hologram text with its cooldown countdown. Api, Pos and Block all resolve through
 * the host block entity, so Initialize has to run before anything else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ArcanumLib.Common;
using ArcanumLib.Geometry;
using ArcanumLib.Particles;
using VsQuest.Constants;
using VsQuest.Services;
using VsQuest.Systems.EncounterEngine;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Instanced encounter logic: starts the encounter session on click, shows
    /// the hologram with countdown/status, and routes cooldown gating through
    /// EncounterRunner. Opens the player-facing GUI with difficulty selection
    /// and encounter info, or the admin config GUI.
    /// </summary>
    public class InstancedEncounterMode : IEncounterMode
    {
        // Particle colors (centralized, see VsQuest.Constants.Colors)
        private static readonly int EmberColor = Colors.Ember;
        private static readonly int SparkColor = Colors.DefaultSpark;
        private static readonly int BurstColor = Colors.Burst;

        // Music target last started by this altar
        private string lastStartedMusicTarget;
        /// <summary>
        /// The config fields below start with fixed defaults. OnBlockPlaced overwrites them from
        /// block attributes, FromTreeAttributes overwrites them from saved values, and
        /// ApplyAdminConfigData overwrites them from the admin dialog. hologramRange also sets the
        /// passive HUD radius, with 48 used when it is not positive.
        /// </summary>
        private int hologramRange = 48;
        private bool hologramVisible = true;
        private bool hologramVisibleThroughWalls = true;
        private bool useLandClaimRegion = true;
        private int cooldownMinutes = 10;
        private float activationRange = 8f;
        private float zoneRadius = 40f;
        private int maxConcurrentPlayers = 4;
        private bool arenaKeepInventory = true;
        private float arenaRespawnRadius = 5f;
        private float arenaRadius = -1f;
        private int arenaSpawnDelayMs = 500;
        private bool arenaPreserveDiet = true;

        // Encounter(s) this altar starts. The block can declare several via
        // "encounterIds" (string array); otherwise the host's encounter is used.
        private BlockEntityEncounterControl host;
        /// <summary>
        /// Saved as one '|'-joined string and split back on load. It stays null until placement or
        /// a tree load fills it, and several methods fall back to a one-element array holding the
        /// host's EncounterId when it is null.
        /// </summary>
        private string[] encounterIds;

        // Block-side fallback Lang key
        private string nameKey;

        // Block entity packet ids
        private const int PacketOpenGui = 5000;
        /// <summary>
        /// 5000 and 5100 go from server to client to open the player or admin dialog. 5001, 5101
        /// and 5102 go from client to server to start an encounter, save admin config or reset
        /// cooldowns. Both sides dispatch on these exact values.
        /// </summary>
        private const int PacketStartEncounter = 5001;
        private const int PacketOpenAdminGui = 5100;
        private const int PacketSaveAdminConfig = 5101;
        private const int PacketResetCooldown = 5102;

        // Tree attribute keys
        private const string AttrEncounterIds = "brinevan:encounteraltar:encounterIds";
        private const string AttrHologramRange = "brinevan:encounteraltar:hologramRange";
        private const string AttrCooldownMinutes = "brinevan:encounteraltar:cooldownMinutes";
        private const string AttrActivationRange = "brinevan:encounteraltar:activationRange";
        private const string AttrZoneRadius = "brinevan:encounteraltar:zoneRadius";
        private const string AttrMaxConcurrentPlayers = "brinevan:encounteraltar:maxConcurrentPlayers";
        private const string AttrEncounterActive = "brinevan:encounteraltar:encounterActive";
        private const string AttrStatus = "brinevan:encounteraltar:lastStatus";
        private const string AttrCooldownEnd = "brinevan:encounteraltar:cooldownEndRealMs";
        private const string AttrCooldownEndAt = "brinevan:encounteraltar:cooldownEndServerMs";
        private const string AttrArenaEnabled = "brinevan:encounteraltar:arenaEnabled";
        private const string AttrArenaKeepInventory = "brinevan:encounteraltar:arenaKeepInventory";
        private const string AttrArenaYOffset = "brinevan:encounteraltar:arenaYOffset";
        private const string AttrArenaRespawnRadius = "brinevan:encounteraltar:arenaRespawnRadius";
        private const string AttrArenaRadius = "brinevan:encounteraltar:arenaRadius";
        private const string AttrArenaSpawnDelayMs = "brinevan:encounteraltar:arenaSpawnDelayMs";
        private const string AttrArenaPvpDisabled = "brinevan:encounteraltar:arenaPvpDisabled";
        private const string AttrDisableDefaultMobSpawns = "brinevan:encounteraltar:disableDefaultMobSpawns";
        private const string AttrRegionPvpDisabled = "brinevan:encounteraltar:regionPvpDisabled";
        private const string AttrRegionNoDamage = "brinevan:encounteraltar:regionNoDamage";
        private const string AttrDisableTemporalStabilityDrain = "brinevan:encounteraltar:disableTemporalStabilityDrain";
        private const string AttrRegionWarmth = "brinevan:encounteraltar:regionWarmth";
        private const string AttrHologramVisible = "brinevan:encounteraltar:hologramVisible";
        private const string AttrHologramVisibleThroughWalls = "brinevan:encounteraltar:hologramVisibleThroughWalls";
        private const string AttrUseLandClaimRegion = "brinevan:encounteraltar:useLandClaimRegion";
        /// <summary>
        /// These arena and region fields have no initializer, so they read false or zero until the
        /// definition, block attributes, saved tree or admin config sets them. arenaAnchorLoaded
        /// stops the definition defaults from being applied a second time once any of those sources
        /// has supplied values.
        /// </summary>
        private bool arenaEnabled;
        private float arenaYOffset;
        private bool arenaPvpDisabled;
        private bool arenaAnchorLoaded;
        private bool disableDefaultMobSpawns;
        private bool regionPvpDisabled;
        private bool regionNoDamage;
        private bool disableTemporalStabilityDrain;
        private float regionWarmth;

        // Snapshot-cached state for client rendering
        private int lastStatus;
        /// <summary>
        /// Wave, elapsed, limit and cooldown values come from the latest non-passive snapshot.
        /// lastSnapshotReceivedMs is the client's ElapsedMilliseconds when that snapshot arrived,
        /// and it is used to advance the timer smoothly until the next one.
        /// </summary>
        private int lastCurrentWave;
        private int lastTotalWaves;
        private long lastElapsedMs;
        private long lastTimeLimitMs;
        private long lastSnapshotReceivedMs;
        private long lastCooldownRemainingMs;
        // Cooldown end of the chosen runner on the server's elapsed-time clock.
        private long cooldownEndRealMs;
        // Server elapsed time at serialization, synced so the client can derive the remaining cooldown.
        private long serverCooldownEndAt;
        // Client-side absolute cooldown end derived from server absolute time and local ElapsedMilliseconds.
        private long clientCooldownEndMs;
        /// <summary>
        /// lastDifficultyId selects difficulty-specific music. activeEncounterId takes precedence
        /// over the host's encounter for definition lookups. previousActiveEncounterId detects a
        /// new run so the burst trackers reset. activeNameKey is the hologram title key.
        /// </summary>
        private string lastDifficultyId;
        private string activeEncounterId;
        private string previousActiveEncounterId;
        private string activeNameKey;

        // GUI handles
        private EncounterAltarConfigGui adminDlg;

        // Start/entry conditions (server-only, validated before allowing start)
        private EncounterStartConfig startConfig;

        // Idle animation
        private string idleAnimCode;
        /// <summary>
        /// currentIdleAnimSpeed records the last speed that was applied. animCheckId is the handle
        /// of the 1000 ms client listener that re-evaluates animation, sound and music.
        /// </summary>
        private float currentIdleAnimSpeed;
        private long animCheckId;
        private bool idlePlaying;
        private bool encounterActive;
        private float idleAnimSpeed = 0.1f;
        private float activeIdleAnimSpeed = 1.0f;

        // Procedural particles
        private long particleTickId;
        /// <summary>
        /// -1 means no wave has been seen in this run yet, so the first active snapshot only
        /// records the wave and does not fire a wave-clear burst.
        /// </summary>
        private int lastWaveSnapshot = -1;
        private bool lastBossSnapshot;

        // Sound effects
        private ILoadedSound idleSound;
        /// <summary>
        /// Both sounds are loaded once with looping on. UpdateSoundState only starts and stops
        /// them; it never reloads them.
        /// </summary>
        private ILoadedSound activeSound;

        // Ambient music (URL, per-altar)
        private string ambientMusicKey;
        private string ambientMusicUrl;
        private string ambientMusicTarget;
        private float ambientMusicRange = 40f;

        // Mob pull charge
        private bool mobPullEnabled = true;
        private float mobPullRadius = 5f;
        private float mobPullAliveThreshold = 0.3f;
        private int mobPullCooldownSeconds = 60;
        private string mobPullChargeSound = "";
        private string mobPullExecuteSound = "";
        private string mobPullCooldownTextKey = "";
        private string mobPullChannelingTextKey = "";
        private string mobPullDoneTextKey = "";
        private string mobPullNeedMoreTextKey = "";

        // Charging-crouch tracking: maps playerUid → server elapsedMilliseconds when crouching began
        private readonly Dictionary<string, long> crouchStartByPlayerUid = new Dictionary<string, long>();
        // Players currently crouching (for particle effects)
        private readonly HashSet<string> currentlyCrouching = new HashSet<string>();
        /// <summary>
        /// mobPullCooldownEndMs is shared by every player at this altar and is measured in
        /// wall-clock UTC milliseconds, whereas crouch starts use server elapsed time. The notified
        /// sets and the last-announced-second map make each notice fire once per hold instead of on
        /// every 1000 ms tick.
        /// </summary>
        private long mobPullTickId;
        private long mobPullCooldownEndMs;
        private long mobPullLastChargeSoundMs;
        private const string AttrMobPullCooldown = "brinevan:encounteraltar:mobPullCooldownEndMs";
        private readonly HashSet<string> mobPullCooldownNotified = new HashSet<string>();
        private readonly HashSet<string> mobPullNeedMoreNotified = new HashSet<string>();
        private readonly Dictionary<string, int> mobPullLastAnnouncedSecond = new Dictionary<string, int>();
        private long mobPullNeedMoreLastParticleMs;

        // Passive encounter HUD (status for nearby players while the altar is idle)
        private EncounterHudSnapshotSync passiveHudSync;
        /// <summary>
        /// Handle of the 5000 ms server listener. Zero means no listener is registered, and
        /// DisposePassiveHud checks for that before unregistering.
        /// </summary>
        private long passiveHudTickId;
        private const int PassiveHudTickIntervalMs = 5000;

        /// <summary>Convenience accessor: the host's animation util.</summary>
        private BlockEntityAnimationUtil AnimUtil => host?.GetBehavior<BEBehaviorAnimatable>()?.animUtil;

        // ===== IEncounterMode implementation =====

        /// <summary>Client init: idle/active/ambient behavior.</summary>
        public void InitializeClient(ICoreAPI api)
        {
            // The server returns here. Everything below registers client-only listeners and loads
            // client resources. The animator is prepared before UpdateAnimationState so the first
            // pass can already start the idle loop. MarkBlockDirty asks the client to redraw the
            // block with this state.
            if (!api.IsClient()) return;
            // Uses the block's animation code and speeds, or "idle", 0.1 and 1.0 when the
            // attributes or keys are absent.
            idleAnimCode = Block?.Attributes?["idleAnimation"].AsString("idle") ?? "idle";
            idleAnimSpeed = Block?.Attributes?["idleAnimationSpeed"].AsFloat(0.1f) ?? 0.1f;
            activeIdleAnimSpeed = Block?.Attributes?["activeAnimationSpeed"].AsFloat(1.0f) ?? 1.0f;
            animCheckId = api.Event.RegisterGameTickListener(OnAnimCheck, 1000);
            InitializeParticles(api);
            TryInitializeAnimator();
            UpdateAnimationState();
            InitializeSound(api);
            InitializeAmbientMusic();
            api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        private void TryInitializeAnimator()
        {
            var util = AnimUtil;
            // Returns when there is no animatable behavior or the animator already exists, so
            // repeated calls from OnTesselation never build a second animator. A block with no
            // shape path cannot be animated.
            if (util == null || util.animator != null) return;
            var shapePath = Block?.Shape?.Base?.Path;
            if (string.IsNullOrEmpty(shapePath)) return;
            try
            {
                // A failing shape load is logged and swallowed. The animator then stays null, and
                // UpdateAnimationState does nothing.
                util.InitializeAnimator(shapePath, null, null, null);
            }
            catch (System.Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[InstancedEncounterMode] Animator init failed: {0}", ex);
            }
        }

        private void OnAnimCheck(float dt)
        {
            // Runs once a second on the client and re-applies animation speed, looping sound and
            // ambient music from the latest encounterActive flag and player distance.
            if (!Api?.IsClient() ?? true) return;
            UpdateAnimationState();
            UpdateSoundState();
            UpdateAmbientUrlMusic();
        }

        private void UpdateAnimationState()
        {
            var util = AnimUtil;
            if (util?.animator == null) return;
            // Use mode-specific speeds: fast when active, slow when idle
            float speed = encounterActive ? activeIdleAnimSpeed : idleAnimSpeed;
            // The idle loop stays on in both states as long as an animation code is set. Only its
            // speed changes, so an active encounter plays the same loop faster rather than
            // switching to another animation.
            ToggleIdleAnimation(!string.IsNullOrEmpty(idleAnimCode), speed);
        }

        private void ToggleIdleAnimation(bool on, float speed)
        {
            var util = AnimUtil;
            if (util == null) return;
            if (on)
            {
                if (string.IsNullOrEmpty(idleAnimCode)) return;
                // If the loop is already running, only its speed is changed, so switching state
                // never restarts it from the beginning.
                if (util.activeAnimationsByAnimCode.TryGetValue(idleAnimCode, out var existing))
                {
                    existing.AnimationSpeed = speed;
                    idlePlaying = true;
                    currentIdleAnimSpeed = speed;
                    return;
                }
                if (util.animator == null) return;
                // idlePlaying takes StartAnimation's result. If the start fails, the next
                // once-a-second check tries again.
                idlePlaying = util.StartAnimation(new AnimationMetaData
                {
                    Animation = idleAnimCode,
                    Code = idleAnimCode,
                    EaseInSpeed = 1f,
                    EaseOutSpeed = 2f,
                    AnimationSpeed = speed,
                    BlendMode = EnumAnimationBlendMode.Average,
                    Weight = 1f
                });
                if (idlePlaying) currentIdleAnimSpeed = speed;
                return;
            }
            // Stopping only calls StopAnimation when idlePlaying says this class started the loop.
            if (idlePlaying)
            {
                util.StopAnimation(idleAnimCode);
                idlePlaying = false;
            }
        }

        // ===== Procedural particles =====

        private void InitializeParticles(ICoreAPI api)
        {
            if (!api.IsClient()) return;
            // The 200 ms cadence gives five ember batches a second while an encounter is active;
            // an idle altar spawns nothing.
            particleTickId = api.Event.RegisterGameTickListener(OnParticleTick, 200);
        }

        private void OnParticleTick(float dt)
        {
            if (!Api?.IsClient() ?? true) return;
            if (Pos == null) return;
            if (encounterActive)
                SpawnAmbientEmbers();
        }

        private void SpawnAmbientEmbers()
        {
            // Embers rise from one block above the block's center. Each call spawns 2 to 4 of them
            // (2 + Next(3)) on a ring of radius 0.3 to 1.1, and adds a sparkle with 3-in-10 odds.
            Vec3d basePos = new Vec3d(Pos.X + 0.5, Pos.Y + 1.0, Pos.Z + 0.5);
            var rand = Api.World.Rand;
            int emberCount = 2 + rand.Next(3);

            for (int i = 0; i < emberCount; i++)
            {
                double angle = rand.NextDouble() * Math.PI * 2;
                double radius = 0.3 + rand.NextDouble() * 0.8;
                double px = basePos.X + Math.Cos(angle) * radius;
                double pz = basePos.Z + Math.Sin(angle) * radius;
                double py = basePos.Y + rand.NextDouble() * 0.5;

                Api.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(EmberColor)
                    .Position(new Vec3d(px, py, pz), new Vec3d(px + 0.05, py + 0.3, pz + 0.05))
                    .Velocity(new Vec3f(-0.01f, 0.04f, -0.01f), new Vec3f(0.01f, 0.07f, 0.01f))
                    .Life(1.5f).Gravity(-0.02f)
                    .Size(1.0f, 0.02f).Cube()
                    .Build());
            }

            // Sparkle
            if (rand.Next(10) < 3)
            {
                double angle = rand.NextDouble() * Math.PI * 2;
                // The sparkle's two corner positions share one angle and radius, so it appears
                // somewhere on a vertical segment 0.8 to 1.6 blocks above the ember base.
                double r = 0.5 + rand.NextDouble() * 0.5;
                Api.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(SparkColor)
                    .Position(
                        new Vec3d(basePos.X + Math.Cos(angle) * r, basePos.Y + 0.8, basePos.Z + Math.Sin(angle) * r),
                        new Vec3d(basePos.X + Math.Cos(angle) * r, basePos.Y + 1.6, basePos.Z + Math.Sin(angle) * r))
                    .Velocity(new Vec3f(0f, 0.06f, 0f), new Vec3f(0f, 0.10f, 0f))
                    .Life(0.8f).Gravity(0f)
                    .Size(0.5f, 0f).Quad()
                    .Build());
            }
        }

        private void SpawnWaveClearBurst()
        {
            // Runs once per wave change. It fires 20 to 29 particles from 1.2 blocks above the
            // block in random horizontal directions, with upward speed 0.08 to 0.14. Each
            // particle's velocity ranges from half to all of its sampled value.
            Vec3d basePos = new Vec3d(Pos.X + 0.5, Pos.Y + 1.2, Pos.Z + 0.5);
            var rand = Api.World.Rand;
            int count = 20 + rand.Next(10);
            for (int i = 0; i < count; i++)
            {
                double angle = rand.NextDouble() * Math.PI * 2;
                double speed = 0.05 + rand.NextDouble() * 0.10;
                double vy = 0.08 + rand.NextDouble() * 0.06;
                Api.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(BurstColor)
                    .Position(basePos.AddCopy(-0.1, -0.1, -0.1), basePos.AddCopy(0.1, 0.1, 0.1))
                    .Velocity(
                        new Vec3f((float)(Math.Cos(angle) * speed * 0.5f), (float)(vy * 0.5f), (float)(Math.Sin(angle) * speed * 0.5f)),
                        new Vec3f((float)(Math.Cos(angle) * speed), (float)vy, (float)(Math.Sin(angle) * speed)))
                    .Life(1.2f).Gravity(-0.03f)
                    .Size(0.8f, 0.02f).Quad()
                    .Build());
            }
        }

        private void SpawnBossBurst()
        {
            // Runs when a boss wave begins. It fires 35 to 49 sparks with elevation between 0 and
            // 90 degrees, so they spread over the upper hemisphere rather than along a flat ring.
            Vec3d basePos = new Vec3d(Pos.X + 0.5, Pos.Y + 1.5, Pos.Z + 0.5);
            var rand = Api.World.Rand;
            int count = 35 + rand.Next(15);
            for (int i = 0; i < count; i++)
            {
                double angle = rand.NextDouble() * Math.PI * 2;
                double elev = rand.NextDouble() * Math.PI * 0.5;
                double speed = 0.08 + rand.NextDouble() * 0.15;
                float vx = (float)(Math.Cos(angle) * speed * Math.Cos(elev));
                float vy = (float)(Math.Sin(elev) * speed);
                float vz = (float)(Math.Sin(angle) * speed * Math.Cos(elev));
                Api.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(SparkColor)
                    .Position(basePos.AddCopy(-0.15, -0.15, -0.15), basePos.AddCopy(0.15, 0.15, 0.15))
                    .Velocity(new Vec3f(vx * 0.5f, vy * 0.5f, vz * 0.5f), new Vec3f(vx, vy, vz))
                    .Life(1.5f).Gravity(-0.04f)
                    .Size(1.0f, 0.03f).Quad()
                    .Build());
            }
        }

        // ===== Sound effects =====

        private void InitializeSound(ICoreAPI api)
        {
            // Only the idle loop starts here; the active loop is loaded but left for
            // UpdateSoundState to start. A missing attribute leaves that sound null, and every
            // later use checks for this. The range defaults to 5 blocks.
            if (!(api?.IsClient() ?? false)) return;
            if (api is not ICoreClientAPI capi) return;
            if (Block == null) return;

            var attrs = Block.Attributes;
            string idleLoc = attrs?["idleSound"]?.AsString(null);
            string activeLoc = attrs?["activeSound"]?.AsString(null);
            float range = attrs?["soundRange"]?.AsFloat(5f) ?? 5f;

            if (!string.IsNullOrWhiteSpace(idleLoc))
            {
                idleSound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation(idleLoc),
                    ShouldLoop = true,
                    DisposeOnFinish = false,
                    Range = range,
                    Volume = 1f,
                });
                idleSound?.Start();
            }

            if (!string.IsNullOrWhiteSpace(activeLoc))
            {
                activeSound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation(activeLoc),
                    ShouldLoop = true,
                    DisposeOnFinish = false,
                    Range = range,
                    Volume = 1f,
                });
            }
        }

        private void UpdateSoundState()
        {
            // Runs every second. Start is only called when a loop is not already playing, so a
            // playing track is never restarted.
            if (!Api?.IsClient() ?? true) return;
            if (encounterActive)
            {
                // Switch to active sound
                if (idleSound?.IsPlaying ?? false) idleSound.Stop();
                if (activeSound != null && !activeSound.IsPlaying) activeSound.Start();
            }
            else
            {
                // Switch to idle sound
                if (activeSound?.IsPlaying ?? false) activeSound.Stop();
                if (idleSound != null && !idleSound.IsPlaying) idleSound.Start();
            }
        }

        // ===== Ambient music (URL) =====

        private void InitializeAmbientMusic()
        {
            if (!Api?.IsClient() ?? true) return;
            if (Block == null) return;
            ambientMusicKey = Block.Attributes?["ambientMusicKey"].AsString(null);
            ambientMusicUrl = Block.Attributes?["ambientMusicUrl"].AsString(null);
            // The music range defaults to zoneRadius as it stands at client init and is clamped to
            // at least 1 block.
            ambientMusicRange = Math.Max(Block.Attributes?["ambientMusicRange"].AsFloat(zoneRadius) ?? zoneRadius, 1f);
            ResolveAmbientMusicTarget();
        }

        /// <summary>
        /// Resolves desired ambient music target. Prefers the configured encounter's
        /// ambientMusicKey, falling back to block-level music (key or URL).
        /// </summary>
        private void ResolveAmbientMusicTarget()
        {
            // At block level, a URL takes precedence over a key, and both empty give "". An
            // encounter's music takes precedence over block music, and a running difficulty's
            // music over the encounter's. For example, difficulty "hard" with its own key plays
            // that key; without one the encounter key plays, and without that the block target.
            string blockTarget = string.IsNullOrWhiteSpace(ambientMusicUrl) ? (ambientMusicKey ?? "") : ambientMusicUrl;
            if (string.IsNullOrWhiteSpace(host?.EncounterId))
            {
                ambientMusicTarget = blockTarget;
                return;
            }
            // Check encounter-level music first
            var encounterDef = host.GetEncounterDefinition();
            if (encounterDef == null)
            {
                ambientMusicTarget = blockTarget;
                return;
            }
            string encounterMusic = encounterDef.ambientMusicKey;
            // If a difficulty is running and has its own music, prefer it
            if (!string.IsNullOrWhiteSpace(lastDifficultyId) && encounterDef.difficulties != null
                && encounterDef.difficulties.TryGetValue(lastDifficultyId, out var diff)
                && !string.IsNullOrWhiteSpace(diff?.ambientMusicKey))
            {
                encounterMusic = diff.ambientMusicKey;
            }
            ambientMusicTarget = !string.IsNullOrWhiteSpace(encounterMusic) ? encounterMusic : blockTarget;
        }

        private void UpdateAmbientUrlMusic()
        {
            if (!Api?.IsClient() ?? true) return;
            if (Pos == null) return;
            if (Api is not ICoreClientAPI capi) return;
            // The target is resolved again on every tick because lastDifficultyId changes as
            // snapshots arrive.
            ResolveAmbientMusicTarget();
            if (capi.World.Player?.Entity is not EntityPlayer playerEntity) return;
            var playerPos = playerEntity.Pos.XYZ;
            var altarPos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);
            bool inRange = playerPos.DistanceTo(altarPos) <= ambientMusicRange;
            // Music plays only while the altar is idle, the local player is within
            // ambientMusicRange of the block center, and a target exists.
            bool shouldPlay = !encounterActive && inRange && !string.IsNullOrWhiteSpace(ambientMusicTarget);

            var music = capi.ModLoader.GetModSystem<AmbientMusicUrlSystem>(true);
            var currentKey = music?.CurrentKey;
            // Comparing with lastStartedMusicTarget lets this altar stop only a track it started
            // itself. Music started by something else is left alone.
            bool weStartedThis = !string.IsNullOrWhiteSpace(currentKey)
                && string.Equals(currentKey, lastStartedMusicTarget, StringComparison.OrdinalIgnoreCase);
            bool currentlyMatchesTarget = !string.IsNullOrWhiteSpace(currentKey)
                && string.Equals(currentKey, ambientMusicTarget, StringComparison.OrdinalIgnoreCase);

            // Start is only called when the current key differs from the target, so a matching
            // track keeps playing instead of restarting each second.
            if (shouldPlay && !currentlyMatchesTarget)
            {
                // Start (or switch to) the target track.
                bool started = music?.Start(ambientMusicTarget) == true;
                if (started) lastStartedMusicTarget = ambientMusicTarget;
            }
            else if (!shouldPlay && weStartedThis)
            {
                // Once an encounter starts, the track keeps playing but this altar gives up
                // ownership, so the idle path will not stop it later.
                if (encounterActive)
                {
                    // Leave the track playing during the encounter; just forget ownership.
                    lastStartedMusicTarget = null;
                }
                else
                {
                    music?.Stop();
                    lastStartedMusicTarget = null;
                }
            }
        }

        public void CleanupClient()
        {
            if (!Api?.IsClient() ?? true) return;
            // Each listener handle is zeroed after unregistering, so a second cleanup skips it.
            if (animCheckId != 0)
            {
                Api.Event.UnregisterGameTickListener(animCheckId);
                animCheckId = 0;
            }
            if (particleTickId != 0)
            {
                Api.Event.UnregisterGameTickListener(particleTickId);
                particleTickId = 0;
            }
            // The wave and boss trackers are reset so that a reloaded block does not fire a burst
            // on its first snapshot.
            lastWaveSnapshot = -1;
            lastBossSnapshot = false;
            ToggleIdleAnimation(false, 0f);
            idleSound?.Stop();
            idleSound?.Dispose();
            idleSound = null;
            activeSound?.Stop();
            activeSound?.Dispose();
            activeSound = null;
            if (Api is ICoreClientAPI capiMusic
                && capiMusic.ModLoader.GetModSystem<AmbientMusicUrlSystem>(true) is { } music)
            {
                string currentKey = music.CurrentKey;
                // The music is stopped only when the current key equals this altar's resolved
                // target, so a different track keeps playing.
                if (!string.IsNullOrWhiteSpace(currentKey)
                    && string.Equals(currentKey, ambientMusicTarget, StringComparison.OrdinalIgnoreCase))
                {
                    music.Stop();
                }
            }
        }

        /// <summary>
        /// Called when the block mesh is rebuilt. The animator may still be missing on early calls,
        /// and both steps handle that.
        /// </summary>
        public void OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tess)
        {
            // Only update animation state, DO NOT re-add behaviors or create new animator
            TryInitializeAnimator();
            UpdateAnimationState();
        }

        /// <summary>
        /// Loads arena defaults from the encounter definition's arena anchor config.
        /// </summary>
        private void LoadArenaDefaultsFromDefinition()
        {
            // If the definition has no arena anchor, the current field values are kept unchanged.
            var anchor = host?.GetEncounterDefinition()?.mode?.arenaAnchor;
            if (anchor == null) return;
            arenaEnabled = anchor.enabled;
            arenaKeepInventory = anchor.keepInventory;
            arenaYOffset = anchor.yOffset;
            arenaRespawnRadius = anchor.respawnRadius;
            arenaRadius = anchor.arenaRadius;
            arenaSpawnDelayMs = anchor.spawnDelayMs;
            arenaPvpDisabled = anchor.pvpDisabled;
            arenaPreserveDiet = anchor.preserveDiet;
        }

        /// <summary>
        /// Registers this altar block at its current location as an arena anchor
        /// with the server-wide EncounterRespawnRegistry.
        /// </summary>
        private void TryRegisterArenaAnchor()
        {
            // Server only; client copies keep the fields but never touch the registry. The old
            // anchor is removed before anything is registered, so turning the arena off or saving
            // new values does not leave a second entry behind.
            if (!Api?.IsServer() ?? true) return;
            if (Pos == null) return;
            // Always unregister first in case config changed at runtime
            TryUnregisterArenaAnchor();
            if (!arenaEnabled) return;
            // Resolve arena radius: explicit override > encounter-config > default
            var def = host?.GetEncounterDefinition();
            // A non-positive arenaRadius is resolved here and written back to the field. It
            // becomes the definition's zoneRadius when that is positive, and 40 otherwise. From
            // then on ToTreeAttributes saves the resolved value.
            if (arenaRadius <= 0)
            {
                arenaRadius = def?.zoneRadius > 0 ? def.zoneRadius : 40f;
            }
            var registry = Api.ModLoader?.GetModSystem<EncounterRespawnRegistry>(true);
            if (registry == null) return;
            try
            {
                // The registry gets a new BlockPos built from X, Y, Z and dimension.
                // TryUnregisterArenaAnchor builds its key the same way.
                registry.RegisterAnchor(
                    new BlockPos(Pos.X, Pos.Y, Pos.Z, Pos.dimension),
                    arenaYOffset,
                    arenaKeepInventory,
                    arenaRespawnRadius,
                    arenaSpawnDelayMs,
                    arenaPvpDisabled,
                    arenaPreserveDiet,
                    arenaRadius);
            }
            catch (System.Exception ex)
            {
                QuestLog.Error("encounter/combat", "[InstancedEncounterMode] Failed to register arena anchor: {0}", ex);
            }
        }

        private void TryUnregisterArenaAnchor()
        {
            if (!Api?.IsServer() ?? true) return;
            if (Pos == null) return;
            var registry = Api.ModLoader?.GetModSystem<EncounterRespawnRegistry>(true);
            if (registry == null) return;
            try
            {
                // Uses the same coordinates and dimension as TryRegisterArenaAnchor, so it matches
                // the registered anchor.
                registry.UnregisterAnchor(new BlockPos(Pos.X, Pos.Y, Pos.Z, Pos.dimension));
            }
            catch (System.Exception ex)
            {
                QuestLog.Error("encounter/combat", "[InstancedEncounterMode] Failed to unregister arena anchor: {0}", ex);
            }
        }

        public string ModeId => "instanced";
        /// <summary>
        /// Api, Pos and Block are null until Initialize assigns host, which is why most methods
        /// guard against null.
        /// </summary>
        private ICoreAPI Api => host?.Api;
        private BlockPos Pos => host?.Pos;
        private Block Block => host?.Block;
        public string[] EncounterIds => encounterIds;
        public string NameKey => nameKey;
        public int HologramRange => hologramRange;
        internal EncounterStatus HologramStatus
        {
            get
            {
                // An explicit Cooldown, Preparing, Failed, Completed or Active status from the
                // server wins. Otherwise the local countdown decides. For example, with lastStatus
                // Inactive, clientCooldownEndMs 90000 and client time 60000, the result is
                // Cooldown for 30 more seconds, after which the stored status returns.
                if (lastStatus == (int)EncounterStatus.Cooldown) return EncounterStatus.Cooldown;
                if (lastStatus == (int)EncounterStatus.Preparing
                    || lastStatus == (int)EncounterStatus.Failed
                    || lastStatus == (int)EncounterStatus.Completed
                    || lastStatus == (int)EncounterStatus.Active) return (EncounterStatus)lastStatus;
                if (clientCooldownEndMs > 0 && Api?.World != null && Api.World.ElapsedMilliseconds < clientCooldownEndMs)
                {
                    return EncounterStatus.Cooldown;
                }
                return (EncounterStatus)lastStatus;
            }
        }
        private EncounterDefinition GetEncounterDefinition()
        {
            if (Api == null) return null;
            // activeEncounterId, which comes from live snapshots, takes precedence over the host's
            // encounter, so an altar bound to several encounters shows the running one's hologram
            // settings. The client reads the definition from the HUD system and the server from
            // the runner system. A lookup failure is logged and treated as no definition.
            var encounterId = !string.IsNullOrWhiteSpace(activeEncounterId) ? activeEncounterId : host?.EncounterId;
            if (string.IsNullOrWhiteSpace(encounterId)) return null;
            try
            {
                if (Api.IsClient())
                    return Api.ModLoader.GetModSystem<EncounterHudClientSystem>(true)?.GetDefinition(encounterId);
                return Api.ModLoader.GetModSystem<EncounterRunnerSystem>(true)?.GetDefinition(encounterId);
            }
            catch (System.Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[InstancedEncounterMode] Failed to get definition for {0}: {1}", encounterId, ex);
                return null;
            }
        }

        private EncounterHologramDefinition HologramConfig => GetEncounterDefinition()?.hologram;
        /// <summary>
        /// When the hologram config sets no separator, 18 box-drawing dashes are used.
        /// </summary>
        private string HologramSeparator => HologramConfig?.separator ?? new string('─', 18);
        public double[] HologramColor
        {
            get
            {
                // Config colors are looked up by the lowercase status name, such as "cooldown".
                // When the key is missing, the fixed RGBA values below are used, and the last
                // entry covers every status not listed.
                var colors = HologramConfig?.colors;
                if (colors != null && colors.TryGetValue(HologramStatus.ToString().ToLowerInvariant(), out double[] c))
                    return c;

                // Fallbacks
                return HologramStatus switch
                {
                    EncounterStatus.Active => new[] { 0.9, 0.25, 0.15, 1 },
                    EncounterStatus.Preparing => new[] { 0.25, 0.75, 1.0, 1 },
                    EncounterStatus.Cooldown => new[] { 0.25, 0.65, 0.95, 1 },
                    EncounterStatus.Completed => new[] { 0.35, 0.85, 0.4, 1 },
                    EncounterStatus.Failed => new[] { 0.85, 0.25, 0.25, 1 },
                    _ => new[] { 0.95, 0.8, 0.25, 1 },
                };
            }
        }
        /// <summary>
        /// The hologram floats 2.5 blocks above the block when the config gives no yOffset.
        /// </summary>
        public float HologramYOffset => HologramConfig?.yOffset ?? 2.5f;
        public bool HologramVisible => hologramVisible;
        public bool HologramVisibleThroughWalls => hologramVisibleThroughWalls;
        /// <summary>
        /// Radius within which default mob spawns are blocked; zero when they are not disabled.
        /// </summary>
        public float EffectiveSpawnBlockRadius => disableDefaultMobSpawns
            ? zoneRadius
            : 0f;

        /// <summary>
        /// These region values come straight from the config flags and do not depend on whether an
        /// encounter is running.
        /// </summary>
        public bool EffectivePvPDisabled => regionPvpDisabled;
        public bool EffectiveNoDamage => regionNoDamage;
        public bool EffectiveTemporalStabilitySuppressed => disableTemporalStabilityDrain;
        public float EffectiveWarmthBonus => regionWarmth;
        public float EffectiveZoneRadius => zoneRadius;
        public bool UseLandClaimRegion => useLandClaimRegion;

        public void Initialize(BlockEntityEncounterControl host)
        {
            // host must be assigned first, because Block, Api and Pos all resolve through it.
            // startConfig is built here and again in OnBlockPlaced, so placement picks up the
            // current block attributes.
            this.host = host;
            // Only filled when empty, so a name key that is already set is kept.
            if (string.IsNullOrWhiteSpace(nameKey))
                nameKey = Block?.Attributes?["nameKey"].AsString(null);
            startConfig = EncounterStartConfig.FromBlock(Block);
            InitializePassiveHud();
            InitializeMobPull();
            // preserveDiet is not saved and has no admin field, so it always comes from the
            // definition.
            arenaPreserveDiet = host?.GetEncounterDefinition()?.mode?.arenaAnchor?.preserveDiet ?? arenaPreserveDiet;
            // Registers the anchor with whatever values are loaded at this point. On the client,
            // or while arenaEnabled is false, the only effect is removing an older anchor on the
            // server.
            TryRegisterArenaAnchor();
        }

        public void OnBlockPlaced(ItemStack byItemStack)
        {
            // Refresh core config from block attributes on placement.
            var attrs = Block?.Attributes;
            // Multi-encounter support: block can declare encounterIds (array of encounter ids)
            // which this controller manages. Falls back to the single host encounterId.
            var hostsToken = attrs?["encounterIds"];
            // A declared array replaces encounterIds. A missing or empty array falls back to the
            // host's single encounter, or to null when the host has none.
            if (hostsToken != null && hostsToken.Exists && hostsToken.IsArray())
            {
                encounterIds = hostsToken.AsArray<string>(null, "game");
            }
            if (encounterIds == null || encounterIds.Length == 0) encounterIds = host?.EncounterId != null ? new[] { host.EncounterId } : null;
            nameKey = attrs?["nameKey"].AsString(null);
            // Hologram range defaults to encounter-level config; block attribute overrides only if explicitly set.
            var encDef = GetEncounterDefinition();
            var holoCfg = encDef?.hologram;
            // Hologram range comes from the block attribute first, then from a positive definition
            // range, then 48.
            int defaultHoloRange = (holoCfg?.range > 0) ? holoCfg.range : 48;
            hologramRange = attrs?["hologramRange"].AsInt(defaultHoloRange) ?? defaultHoloRange;
            hologramVisible = attrs?["hologramVisible"].AsBool(true) ?? true;
            hologramVisibleThroughWalls = attrs?["hologramVisibleThroughWalls"].AsBool(true) ?? true;
            useLandClaimRegion = attrs?["useLandClaimRegion"].AsBool(true) ?? true;
            // Every remaining setting is reset on placement to the block's attribute or its fixed
            // default, replacing any earlier value.
            cooldownMinutes = attrs?["cooldownMinutes"].AsInt(10) ?? 10;
            activationRange = attrs?["activationRange"].AsFloat(8f) ?? 8f;
            zoneRadius = attrs?["zoneRadius"].AsFloat(40f) ?? 40f;
            maxConcurrentPlayers = attrs?["maxConcurrentPlayers"].AsInt(4) ?? 4;
            disableDefaultMobSpawns = attrs?["disableDefaultMobSpawns"].AsBool(false) ?? false;
            regionPvpDisabled = attrs?["regionPvpDisabled"].AsBool(false) ?? false;
            regionNoDamage = attrs?["regionNoDamage"].AsBool(false) ?? false;
            disableTemporalStabilityDrain = attrs?["disableTemporalStabilityDrain"].AsBool(false) ?? false;
            regionWarmth = attrs?["regionWarmth"].AsFloat(0f) ?? 0f;

            // Start config (cost, Requirements/PlayerComponentRequirement) — read from block attributes.
            startConfig = EncounterStartConfig.FromBlock(Block);

            // Arena anchor config defaults come from the encounter definition, loaded once per host;
            // block attributes below remain explicit per-instance overrides.
            if (!arenaAnchorLoaded)
            {
                // Definition defaults are loaded only once per instance. The block's arenaEnabled
                // and arenaRadius attributes are then applied on top, and each defaults to the
                // value already loaded.
                LoadArenaDefaultsFromDefinition();
                arenaAnchorLoaded = true;
            }
            arenaEnabled = attrs?["arenaEnabled"].AsBool(arenaEnabled) ?? arenaEnabled;
            arenaRadius = attrs?["arenaRadius"].AsFloat(arenaRadius) ?? arenaRadius;

            // Registration happens after every arena field has its final value. MarkDirty(true)
            // then sends the new config to clients.
            TryRegisterArenaAnchor();

            host?.MarkDirty(true);
        }

        public void OnInteract(IPlayer byPlayer, bool isAdmin)
        {
            // Server only. Both branches send one block-entity packet to the clicking player, and
            // the client opens the matching dialog in OnReceivedServerPacket. Whether the click
            // counts as admin is decided by the caller.
            if (byPlayer == null || (!Api?.IsServer() ?? true)) return;
            if (byPlayer is not IServerPlayer sp) return;

            if (isAdmin)
            {
                // Admin click: open the admin config GUI.
                var adminData = BuildAdminConfigData();
                ((ICoreServerAPI)Api).Network.SendBlockEntityPacket(sp, Pos, PacketOpenAdminGui, SerializerUtil.Serialize(adminData));
            }
            else
            {
                // Normal click: open the player-facing GUI with difficulty + info.
                // Validation of Requirements/PlayerComponentRequirement happens when Start is clicked.
                var clientData = BuildGuiData(sp);
                ((ICoreServerAPI)Api).Network.SendBlockEntityPacket(sp, Pos, PacketOpenGui, SerializerUtil.Serialize(clientData));
            }
        }

        public void ToTreeAttributes(ITreeAttribute tree)
        {
            // The ids are written as one '|'-joined string, and FromTreeAttributes drops empty
            // entries when splitting it back.
            if (encounterIds != null && encounterIds.Length > 0) tree.SetString(AttrEncounterIds, string.Join("|", encounterIds));
            tree.SetInt(AttrHologramRange, hologramRange);
            tree.SetBool(AttrHologramVisible, hologramVisible);
            tree.SetBool(AttrHologramVisibleThroughWalls, hologramVisibleThroughWalls);
            tree.SetBool(AttrUseLandClaimRegion, useLandClaimRegion);
            tree.SetInt(AttrCooldownMinutes, cooldownMinutes);
            tree.SetFloat(AttrActivationRange, activationRange);
            tree.SetFloat(AttrZoneRadius, zoneRadius);
            tree.SetInt(AttrMaxConcurrentPlayers, maxConcurrentPlayers);

            // Mode-specific animation state
            tree.SetBool(AttrEncounterActive, encounterActive);

            // Hologram state (always current)
            tree.SetInt(AttrStatus, lastStatus);
            // cooldownEndRealMs is on the server's elapsed clock, which a client cannot compare
            // with its own. The server therefore saves its current time alongside, so the client
            // can take the difference.
            tree.SetLong(AttrCooldownEnd, cooldownEndRealMs);
            // Send the server's current elapsed time so clients can derive the remaining cooldown
            // independent of local ElapsedMilliseconds drift.
            if (Api?.IsServer() ?? false)
                serverCooldownEndAt = Api.World.ElapsedMilliseconds;
            // On the client the stored timestamp is only passed back unchanged, because the
            // assignment above runs only on the server.
            tree.SetLong(AttrCooldownEndAt, serverCooldownEndAt);

            // Arena anchor config
            tree.SetBool(AttrArenaEnabled, arenaEnabled);
            tree.SetBool(AttrArenaKeepInventory, arenaKeepInventory);
            tree.SetFloat(AttrArenaYOffset, arenaYOffset);
            tree.SetFloat(AttrArenaRespawnRadius, arenaRespawnRadius);
            tree.SetFloat(AttrArenaRadius, arenaRadius);
            tree.SetInt(AttrArenaSpawnDelayMs, arenaSpawnDelayMs);
            tree.SetBool(AttrArenaPvpDisabled, arenaPvpDisabled);

            // Region combat protection
            tree.SetBool(AttrDisableDefaultMobSpawns, disableDefaultMobSpawns);
            tree.SetBool(AttrRegionPvpDisabled, regionPvpDisabled);
            tree.SetBool(AttrRegionNoDamage, regionNoDamage);
            tree.SetBool(AttrDisableTemporalStabilityDrain, disableTemporalStabilityDrain);
            tree.SetFloat(AttrRegionWarmth, regionWarmth);
            ToTreeAttributesMobPull(tree);
        }

        public void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            // Load encounterId(s) from tree, falling back to block attributes for client side
            var idsStr = tree.GetString(AttrEncounterIds, null);
            // Ids are loaded from the saved string first, then from the block attribute array,
            // then from the host's single encounter.
            if (!string.IsNullOrWhiteSpace(idsStr))
                encounterIds = idsStr.Split('|', StringSplitOptions.RemoveEmptyEntries);

            if (encounterIds == null || encounterIds.Length == 0)
            {
                var hostsToken = Block?.Attributes?["encounterIds"];
                if (hostsToken != null && hostsToken.Exists && hostsToken.IsArray())
                    encounterIds = hostsToken.AsArray<string>(null, "game");
            }

            if (encounterIds == null || encounterIds.Length == 0)
                encounterIds = host?.EncounterId != null ? new[] { host.EncounterId } : null;

            // Each getter falls back to the current field, so any key missing from the tree leaves
            // the value already in memory.
            hologramRange = tree.GetInt(AttrHologramRange, hologramRange);
            hologramVisible = tree.GetBool(AttrHologramVisible, hologramVisible);
            hologramVisibleThroughWalls = tree.GetBool(AttrHologramVisibleThroughWalls, hologramVisibleThroughWalls);
            useLandClaimRegion = tree.GetBool(AttrUseLandClaimRegion, useLandClaimRegion);
            cooldownMinutes = tree.GetInt(AttrCooldownMinutes, cooldownMinutes);
            activationRange = tree.GetFloat(AttrActivationRange, activationRange);
            zoneRadius = tree.GetFloat(AttrZoneRadius, zoneRadius);
            maxConcurrentPlayers = tree.GetInt(AttrMaxConcurrentPlayers, maxConcurrentPlayers);

            // Client-side animation state (used by OnAnimCheck for play/pause switching)
            encounterActive = tree.GetBool(AttrEncounterActive, encounterActive);

            // Hologram state
            lastStatus = tree.GetInt(AttrStatus, lastStatus);
            cooldownEndRealMs = tree.GetLongSafe(AttrCooldownEnd, cooldownEndRealMs);
            serverCooldownEndAt = tree.GetLongSafe(AttrCooldownEndAt, serverCooldownEndAt);
            // Recompute the client-side countdown target from the server's clock so
            // the hologram stays in sync with the server timer.
            if (worldAccessForResolve.Side == EnumAppSide.Client && serverCooldownEndAt > 0L)
            {
                // The remaining cooldown is the server's cooldown end minus the server's time at
                // save, clamped at 0, and is then placed on the client's own clock. For example,
                // an end of 600000 saved at 480000 leaves 120000 ms; with a client time of 20000
                // the countdown ends at 140000. Without a cooldown the end is 0, the remaining
                // time clamps to 0, and the end equals the current time, so no cooldown is shown.
                long clientNow = worldAccessForResolve.ElapsedMilliseconds;
                long remainFromServer = Math.Max(0L, cooldownEndRealMs - serverCooldownEndAt);
                clientCooldownEndMs = clientNow + remainFromServer;
            }
            else
            {
                // On the server, or when the tree has no timestamp, the client countdown is
                // cleared.
                clientCooldownEndMs = 0;
            }

            // Arena anchor config
            arenaEnabled = tree.GetBool(AttrArenaEnabled, arenaEnabled);
            arenaKeepInventory = tree.GetBool(AttrArenaKeepInventory, arenaKeepInventory);
            arenaYOffset = tree.GetFloat(AttrArenaYOffset, arenaYOffset);
            arenaRespawnRadius = tree.GetFloat(AttrArenaRespawnRadius, arenaRespawnRadius);
            arenaRadius = tree.GetFloat(AttrArenaRadius, arenaRadius);
            arenaSpawnDelayMs = tree.GetInt(AttrArenaSpawnDelayMs, arenaSpawnDelayMs);
            arenaPvpDisabled = tree.GetBool(AttrArenaPvpDisabled, arenaPvpDisabled);

            // Region combat protection
            disableDefaultMobSpawns = tree.GetBool(AttrDisableDefaultMobSpawns, disableDefaultMobSpawns);
            regionPvpDisabled = tree.GetBool(AttrRegionPvpDisabled, regionPvpDisabled);
            regionNoDamage = tree.GetBool(AttrRegionNoDamage, regionNoDamage);
            disableTemporalStabilityDrain = tree.GetBool(AttrDisableTemporalStabilityDrain, disableTemporalStabilityDrain);
            regionWarmth = tree.GetFloat(AttrRegionWarmth, regionWarmth);
            FromTreeAttributesMobPull(tree);

            // Marking the anchor as loaded stops OnBlockPlaced from later replacing the restored
            // arena values with definition defaults. Registering again keeps the registry matched
            // to the restored config.
            arenaAnchorLoaded = true;
            // Keep the server-side arena anchor registry in sync with the effective config.
            TryRegisterArenaAnchor();

            // Keep block-asset fallback in sync regardless of source
            if (string.IsNullOrWhiteSpace(nameKey))
                nameKey = Block?.Attributes?["nameKey"].AsString(null);
        }

        public void OnRemovedServerSide()
        {
            // Server only. Aborts every encounter this altar manages, then removes the anchor and
            // stops the passive HUD and mob-pull listeners. Any exception is logged rather than
            // passed on.
            if (!Api?.IsServer() ?? true) return;
            try
            {
                var sapi = Api as ICoreServerAPI;
                var system = sapi?.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
                if (system == null) return;
                // Abort all encounters managed by this controller.
                var idsToDisable = encounterIds ?? (host?.EncounterId != null ? new[] { host.EncounterId } : null);
                if (idsToDisable == null) return;
                foreach (var enId in idsToDisable)
                {
                    if (string.IsNullOrWhiteSpace(enId)) continue;
                    system.AbortEncounter(enId);
                }
                TryUnregisterArenaAnchor();
                DisposePassiveHud();
                DisposeMobPull();
            }
            catch (System.Exception ex)
            {
                QuestLog.Error("encounter/combat", "[InstancedEncounterMode] Exception in OnRemovedServerSide: {0}", ex);
            }
        }

        public void OnBlockUnloaded()
        {
            // Unloading only stops listeners. Unlike OnRemovedServerSide, it leaves running
            // encounters and the arena anchor in place.
            if (Api?.IsServer() ?? false)
            {
                DisposePassiveHud();
                DisposeMobPull();
            }
            else if (Api?.IsClient() ?? false)
            {
                CleanupClient();
            }
        }

        /// <summary>
        /// Cooldown reset path — applies to every encounter bound to this altar.
        /// </summary>
        public void ResetCooldown()
        {
            // Clears this altar's cached cooldown so the next save sends no countdown. The status
            // reads Inactive until OnGameTick reads the runners again.
            if (!Api?.IsServer() ?? true) return;
            cooldownEndRealMs = 0;
            clientCooldownEndMs = 0;
            serverCooldownEndAt = 0;
            lastStatus = (int)EncounterStatus.Inactive;
            var sapi = Api as ICoreServerAPI;
            var system = sapi?.ModLoader.GetModSystem<EncounterRunnerSystem>(true);

            // Resolve the effective encounter-ID set, always including the current host.
            var ids = GetEncounterIdsForCheck();
            // The set ignores case, so the host's encounter, added below, is reset only once even
            // if the list already holds it with different casing.
            var effectiveIds = new HashSet<string>(ids ?? System.Linq.Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(this.host?.EncounterId))
                effectiveIds.Add(this.host.EncounterId);

            // Reset every runner bound to this altar.
            foreach (var enId in effectiveIds)
            {
                var runner = system?.GetRunner(enId);
                runner?.ResetCooldown();
            }

            // Force passive HUD re-sync so players see the new state immediately.
            if (passiveHudSync != null)
            {
                // Marking nearby players dirty makes the next passive HUD pass send them snapshots
                // that reflect the reset.
                var nearby = GetPlayersInPassiveHudRange();
                foreach (var uid in nearby) passiveHudSync.MarkDirty(uid);
            }

            host?.MarkDirty(true);
        }

        /// <summary>
        /// Periodic tick for cooldown timers etc.
        /// </summary>
        public void OnGameTick(float dt)
        {
            // Server only. Chooses one runner to mirror: the first Active or Preparing runner
            // among the ids, otherwise the preferred one (the host's encounter, or the first id),
            // otherwise the first id that has any state. For example, with ids [a, b], host a on
            // Cooldown and b Active, b is chosen and the hologram shows Active.
            if (!Api?.IsServer() ?? true) return;
            var sapi = Api as ICoreServerAPI;
            var system = sapi?.ModLoader.GetModSystem<EncounterRunnerSystem>(true);

            var ids = GetEncounterIdsForCheck();
            // newStatus stays 0 when no id has runner state. A cooldown end is taken only while
            // the chosen runner is on Cooldown, so leaving cooldown clears it.
            int newStatus = 0;
            long newCooldownEnd = 0;
            if (ids != null)
            {
                var preferredId = !string.IsNullOrWhiteSpace(host?.EncounterId)
                    ? host.EncounterId
                    : (ids.Length > 0 ? ids[0] : null);
                EncounterRunner preferredRunner = null;
                EncounterRunner activeRunner = null;
                EncounterRunner chosen;
                foreach (var enId in ids)
                {
                    if (string.IsNullOrWhiteSpace(enId)) continue;
                    var r = system?.GetRunner(enId);
                    if (r?.State == null) continue;
                    if (enId.Equals(preferredId, StringComparison.OrdinalIgnoreCase)) preferredRunner = r;
                    if (activeRunner == null && (r.State.status == EncounterStatus.Active || r.State.status == EncounterStatus.Preparing))
                        activeRunner = r;
                }
                chosen = activeRunner ?? preferredRunner;
                if (chosen == null)
                {
                    // Fallback: first encounter with any state
                    foreach (var enId in ids)
                    {
                        if (string.IsNullOrWhiteSpace(enId)) continue;
                        var r = system?.GetRunner(enId);
                        if (r?.State != null) { chosen = r; break; }
                    }
                }
                if (chosen?.State != null)
                {
                    newStatus = (int)chosen.State.status;
                    if (chosen.State.status == EncounterStatus.Cooldown)
                        newCooldownEnd = chosen.State.cooldownEndRealMs;
                }
            }
            // MarkDirty fires only when the status or cooldown end changes, so the tree is not
            // resent on every tick.
            if (newStatus != lastStatus || newCooldownEnd != cooldownEndRealMs)
            {
                lastStatus = newStatus;
                cooldownEndRealMs = newCooldownEnd;
                host?.MarkDirty(true);
            }

            // Passive encounter HUD tick
            TickPassiveHud(dt);
        }

        public void OnSnapshotUpdate(EncounterHudSnapshot snapshot)
        {
            // Client-only entry point for HUD snapshots delivered to this block.
            if ((!Api?.IsClient() ?? true) || Pos == null) return;
            if (snapshot == null) return;

            // Only apply snapshots for encounters this block instance manages — otherwise
            // a second altar of a different encounter would clobber the active state.
            var ids = GetEncounterIdsForCheck();
            // Ids are compared here with exact, case-sensitive equality, unlike the
            // case-insensitive checks used elsewhere in this class.
            bool matches = false;
            if (ids != null)
            {
                foreach (var id in ids) { if (id == snapshot.encounterId) { matches = true; break; } }
            }
            else if (host?.EncounterId == snapshot.encounterId) matches = true;
            // A passive snapshot only refreshes the countdown for a matching encounter and changes
            // nothing else.
            if (snapshot.passive)
            {
                if (matches && snapshot.cooldownRemainingMs > 0 && Api?.World != null)
                    clientCooldownEndMs = Api.World.ElapsedMilliseconds + snapshot.cooldownRemainingMs;
                return;
            }
            // A remove snapshot is handled before the match check, so it resets this altar's live
            // state whichever encounter it names.
            if (snapshot.remove)
            {
                activeEncounterId = null;
                previousActiveEncounterId = null;
                activeNameKey = null;
                lastStatus = (int)EncounterStatus.Inactive;
                lastCurrentWave = 0;
                lastTotalWaves = 0;
                lastElapsedMs = 0;
                lastTimeLimitMs = 0;
                lastCooldownRemainingMs = 0;
                clientCooldownEndMs = 0;
                lastDifficultyId = null;
                encounterActive = false;
                return;
            }
            if (!matches) return;

            activeEncounterId = snapshot.encounterId;
            // Cache the name key so the hologram can show the localized encounter name
            // instead of the raw encounter id.
            var system = Api.ModLoader.GetModSystem<EncounterHudClientSystem>(true);
            // If the definition has no name key, the raw encounter id is used as the title key.
            var def = system?.GetDefinition(snapshot.encounterId);
            activeNameKey = def?.nameKey;
            if (string.IsNullOrWhiteSpace(activeNameKey) && !string.IsNullOrWhiteSpace(activeEncounterId))
                activeNameKey = activeEncounterId;

            // Animation state (used by OnAnimCheck for play/pause switching)
            encounterActive = (snapshot.status == (int)EncounterStatus.Active
                              || snapshot.status == (int)EncounterStatus.Preparing);

            // Hologram state (always current)
            lastStatus = snapshot.status;
            lastCurrentWave = snapshot.currentWave;
            lastTotalWaves = snapshot.totalWaves;
            lastElapsedMs = snapshot.elapsedMs;
            lastTimeLimitMs = snapshot.timeLimitMs;
            lastSnapshotReceivedMs = Api.World.ElapsedMilliseconds;
            lastCooldownRemainingMs = snapshot.cooldownRemainingMs;
            // A positive remaining cooldown is placed on the local clock, in the same way as for
            // passive snapshots.
            if (snapshot.cooldownRemainingMs > 0 && Api?.World != null)
                clientCooldownEndMs = Api.World.ElapsedMilliseconds + snapshot.cooldownRemainingMs;

            lastDifficultyId = snapshot.difficultyId;
            // Snapshots that are neither Active nor Preparing stop here, so the burst trackers
            // only advance while a run is live.
            if (!encounterActive) return;

            // Detect new encounter start (status transitioned to active from a different run)
            bool newRun = !string.Equals(activeEncounterId, previousActiveEncounterId, StringComparison.OrdinalIgnoreCase);
            // A change in the running encounter id resets the trackers. A repeat run of the same
            // id keeps them.
            if (newRun)
            {
                previousActiveEncounterId = activeEncounterId;
                lastWaveSnapshot = -1;
                lastBossSnapshot = false;
            }

            // Detect wave clear (wave count changed) — but not on first tick of an encounter.
            bool waveAdvanced = snapshot.currentWave != lastWaveSnapshot && lastWaveSnapshot >= 0;
            // For example, previous wave 2 and snapshot wave 3 without a boss fire the wave-clear
            // burst. Wave 3 arriving as a new boss wave fires only the boss burst. The first
            // snapshot of a run, with lastWaveSnapshot at -1, fires nothing unless it is already a
            // boss wave.
            bool bossNew = snapshot.bossWave && !lastBossSnapshot;

            if (waveAdvanced && !bossNew) SpawnWaveClearBurst();
            if (bossNew) SpawnBossBurst();

            lastWaveSnapshot = snapshot.currentWave;
            lastBossSnapshot = snapshot.bossWave;
        }

        /// <summary>
        /// Ids for status checks, in this order: the block's encounterIds attribute array, then the
        /// ids set at placement or load, then the host's single encounter. Returns null when there
        /// are none. The block attribute is read again on every call.
        /// </summary>
        private string[] GetEncounterIdsForCheck()
        {
            var hostsToken = Block?.Attributes?["encounterIds"];
            if (hostsToken != null && hostsToken.Exists && hostsToken.IsArray())
            {
                var arr = hostsToken.AsArray<string>(null, "game");
                if (arr != null && arr.Length > 0) return arr;
            }
            if (encounterIds != null && encounterIds.Length > 0) return encounterIds;
            return host?.EncounterId != null ? new[] { host.EncounterId } : null;
        }

        private EncounterAltarGuiData BuildGuiData(IServerPlayer player)
        {
            // Builds the data for the player dialog on the server. The first id is the primary
            // encounter. With two or more ids, parallel per-encounter arrays are added.
            var system = (Api as ICoreServerAPI)?.ModLoader.GetModSystem<EncounterRunnerSystem>(true);

            // Resolve encounter IDs from block config, or fall back to host's encounterId
            var idsArr = encounterIds ?? (host?.EncounterId != null ? new[] { host.EncounterId } : null);

            // Default to first encounter for single-encounter view
            var data = new EncounterAltarGuiData
            {
                encounterId = idsArr is { Length: > 0 } ? idsArr[0] : host?.EncounterId,
            };

            // Multi-encounter support: if block declares multiple encounterIds
            if (idsArr is { Length: > 1 })
            {
                // Every array has idsArr's length, so index i in each one describes the same
                // encounter. A missing runner leaves that encounter's entries at false or 0.
                data.encounterIds = idsArr;
                data.encounterNameKeys = new string[idsArr.Length];
                data.encounterDescKeys = new string[idsArr.Length];
                data.encounterEndless = new bool[idsArr.Length];
                data.encounterActive = new bool[idsArr.Length];
                data.encounterCooldown = new bool[idsArr.Length];
                data.encounterCurrentWave = new int[idsArr.Length];
                data.encounterTotalWaves = new int[idsArr.Length];
                data.encounterModeSymbols = new string[idsArr.Length];
                data.encounterDifficultyIdsFlat = new string[idsArr.Length];
                data.encounterDifficultyNameKeysFlat = new string[idsArr.Length];
                data.encounterDifficultyDescKeysFlat = new string[idsArr.Length];
                data.encounterDifficultySymbolsFlat = new string[idsArr.Length];

                for (int i = 0; i < idsArr.Length; i++)
                {
                    var enDef = system?.GetDefinition(idsArr[i]);
                    data.encounterNameKeys[i] = enDef?.nameKey ?? idsArr[i];
                    data.encounterDescKeys[i] = enDef?.descKey ?? "";
                    data.encounterEndless[i] = enDef?.endlessMode ?? false;

                    var enRunner = system?.GetRunner(idsArr[i]);
                    if (enRunner != null)
                    {
                        data.encounterActive[i] = enRunner.IsActive;
                        data.encounterCooldown[i] = enRunner.IsOnCooldown;
                        data.encounterCurrentWave[i] = enRunner.State?.currentWaveIndex ?? 0;
                        data.encounterTotalWaves[i] = enRunner.State?.totalWaves ?? 0;
                    }

                    data.encounterModeSymbols[i] = enDef?.modeSymbol ?? "";
                    // Each encounter's difficulty list is flattened into one '|'-joined string per
                    // array slot. Each of the four strings lists the ids or keys in its own order.
                    data.encounterDifficultyIdsFlat[i] = BuildDifficultyIdsFlat(enDef);
                    data.encounterDifficultyNameKeysFlat[i] = BuildDifficultyNamesFlat(enDef);
                    data.encounterDifficultyDescKeysFlat[i] = BuildDifficultyDescsFlat(enDef);
                    data.encounterDifficultySymbolsFlat[i] = BuildDifficultySymbolsFlat(enDef);
                }

            }

            // Look up encounter definition for the primary (first) encounter —
            // it overrides the block-config metadata (nameKey, descKey, difficulties)
            var encounterDef = system?.GetDefinition(data.encounterId);
            // Without a definition for the primary encounter the dialog gets only encounterId,
            // with no name, description, difficulties or status.
            if (encounterDef != null)
            {
                // The name key comes from the definition, then the block nameKey, then the raw id.
                data.nameKey = encounterDef.nameKey ?? nameKey ?? data.encounterId;
                data.descKey = encounterDef.descKey;
                FillDifficulties(data, encounterDef);

                // Status
                var runner = system.GetRunner(data.encounterId);
                if (runner != null)
                {
                    data.isActive = runner.IsActive;
                    data.isOnCooldown = runner.IsOnCooldown;
                    // A runner without state reports zero waves.
                    data.currentWave = runner.State?.currentWaveIndex ?? 0;
                    data.totalWaves = runner.State?.totalWaves ?? 0;
                }
            }

            return data;
        }

        /// <summary>
        /// For an endless encounter the string starts with "endless", followed by the endless
        /// pool's difficulty ids; a pool of {hard, brutal} gives "endless|hard|brutal". Otherwise
        /// it holds the definition's difficulty keys, or "" when there are none or the definition
        /// is null.
        /// </summary>
        private static string BuildDifficultyIdsFlat(EncounterDefinition d)
        {
            if (d?.endlessMode ?? false)
            {
                var list = new List<string> { "endless" };
                if (d.endlessPool?.difficulties != null)
                    foreach (var kvp in d.endlessPool.difficulties) list.Add(kvp.Key);
                return string.Join("|", list);
            }
            return d?.difficulties != null ? string.Join("|", d.difficulties.Keys) : "";
        }

        /// <summary>
        /// Follows the same layout as the id string. Each entry is the difficulty's nameKey, or its
        /// id when the key is missing; an endless encounter's first entry is the pool's base name
        /// key or a fixed default.
        /// </summary>
        private static string BuildDifficultyNamesFlat(EncounterDefinition d)
        {
            if (d?.endlessMode ?? false)
            {
                var list = new List<string> { d.endlessPool?.baseDifficultyNameKey ?? "brinevan:encounter-difficulty-endless" };
                if (d.endlessPool?.difficulties != null)
                    foreach (var kvp in d.endlessPool.difficulties) list.Add(kvp.Value.nameKey ?? kvp.Key);
                return string.Join("|", list);
            }
            if (d?.difficulties != null)
            {
                var list = new List<string>();
                foreach (var kvp in d.difficulties) list.Add(kvp.Value.nameKey ?? kvp.Key);
                return string.Join("|", list);
            }
            return "";
        }

        /// <summary>
        /// Same layout, with each entry the difficulty's descKey, or "" when missing.
        /// </summary>
        private static string BuildDifficultyDescsFlat(EncounterDefinition d)
        {
            if (d?.endlessMode ?? false)
            {
                var list = new List<string> { d.endlessPool?.baseDifficultyDescKey ?? "brinevan:encounter-difficulty-endless-desc" };
                if (d.endlessPool?.difficulties != null)
                    foreach (var kvp in d.endlessPool.difficulties) list.Add(kvp.Value.descKey ?? "");
                return string.Join("|", list);
            }
            if (d?.difficulties != null)
            {
                var list = new List<string>();
                foreach (var kvp in d.difficulties) list.Add(kvp.Value.descKey ?? "");
                return string.Join("|", list);
            }
            return "";
        }

        /// <summary>
        /// Same layout, with each entry the difficulty's symbol, or its id when missing.
        /// </summary>
        private static string BuildDifficultySymbolsFlat(EncounterDefinition d)
        {
            if (d?.endlessMode ?? false)
            {
                var list = new List<string> { d.endlessPool?.baseDifficultySymbol ?? "endless" };
                if (d.endlessPool?.difficulties != null)
                    foreach (var kvp in d.endlessPool.difficulties) list.Add(kvp.Value.symbol ?? kvp.Key);
                return string.Join("|", list);
            }
            if (d?.difficulties != null)
            {
                var list = new List<string>();
                foreach (var kvp in d.difficulties) list.Add(kvp.Value.symbol ?? kvp.Key);
                return string.Join("|", list);
            }
            return "";
        }

        /// <summary>
        /// Fills the primary encounter's four difficulty arrays with matching indexes. Endless mode
        /// always produces at least the "endless" entry, even with no pool. A non-endless encounter
        /// without difficulties leaves the arrays null.
        /// </summary>
        private static void FillDifficulties(EncounterAltarGuiData data, EncounterDefinition def)
        {
            if (def.endlessMode)
            {
                if (def.endlessPool?.difficulties != null && def.endlessPool.difficulties.Count > 0)
                {
                    var idsList = new List<string> { "endless" };
                    var namesList = new List<string> { def.endlessPool.baseDifficultyNameKey ?? "brinevan:encounter-difficulty-endless" };
                    var descsList = new List<string> { def.endlessPool.baseDifficultyDescKey ?? "brinevan:encounter-difficulty-endless-desc" };
                    var symbolsList = new List<string> { def.endlessPool.baseDifficultySymbol ?? "endless" };

                    foreach (var kvp in def.endlessPool.difficulties)
                    {
                        idsList.Add(kvp.Key);
                        namesList.Add(kvp.Value.nameKey ?? kvp.Key);
                        descsList.Add(kvp.Value.descKey ?? "");
                        symbolsList.Add(kvp.Value.symbol ?? kvp.Key);
                    }

                    data.difficultyIds = idsList.ToArray();
                    data.difficultyNameKeys = namesList.ToArray();
                    data.difficultyDescKeys = descsList.ToArray();
                    data.difficultySymbols = symbolsList.ToArray();
                }
                else
                {
                    data.difficultyIds = new[] { "endless" };
                    data.difficultyNameKeys = new[] { def.endlessPool?.baseDifficultyNameKey ?? "brinevan:encounter-difficulty-endless" };
                    data.difficultyDescKeys = new[] { def.endlessPool?.baseDifficultyDescKey ?? "brinevan:encounter-difficulty-endless-desc" };
                    data.difficultySymbols = new[] { def.endlessPool?.baseDifficultySymbol ?? "endless" };
                }
            }
            else if (def.difficulties != null)
            {
                data.difficultyIds = new List<string>(def.difficulties.Keys).ToArray();
                data.difficultyNameKeys = new string[def.difficulties.Count];
                data.difficultyDescKeys = new string[def.difficulties.Count];
                data.difficultySymbols = new string[def.difficulties.Count];

                int i = 0;
                foreach (var kvp in def.difficulties)
                {
                    data.difficultyNameKeys[i] = kvp.Value.nameKey ?? kvp.Key;
                    data.difficultyDescKeys[i] = kvp.Value.descKey ?? "";
                    data.difficultySymbols[i] = kvp.Value.symbol ?? kvp.Key;
                    i++;
                }
            }
        }

        /// <summary>
        /// Server handler for the dialog's start request. Checks run in order, and each failure
        /// returns silently unless noted: resolve the id, require it to belong to this altar,
        /// require a definition, require its runner to be neither active nor on cooldown, refuse
        /// (with a chat notice) if another of this altar's encounters is active, gather
        /// participants, validate and take the entry cost (with a chat notice on failure), then
        /// start.
        /// </summary>
        private void TryStartEncounter(IServerPlayer player, string selectedEncounterId, string difficultyId)
        {
            var sapi = Api as ICoreServerAPI;
            if (sapi == null) return;

            var system = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            if (system == null) return;

            // An empty selection starts the host's own encounter.
            var encounterId = !string.IsNullOrWhiteSpace(selectedEncounterId) ? selectedEncounterId : host?.EncounterId;
            if (string.IsNullOrWhiteSpace(encounterId)) return;

            // Only encounters bound to this altar can be started from it.
            bool boundToAltar = string.Equals(encounterId, host?.EncounterId, StringComparison.OrdinalIgnoreCase)
                || (encounterIds != null && encounterIds.Contains(encounterId, StringComparer.OrdinalIgnoreCase));
            // The id must match the host's encounter or one of encounterIds, ignoring case, so a
            // request naming any other encounter is ignored.
            if (!boundToAltar) return;

            var encounterDef = system.GetDefinition(encounterId);
            if (encounterDef == null) return;

            var runner = system.GetRunner(encounterId);
            if (runner != null && (runner.IsActive || runner.IsOnCooldown)) return; // If isn't available, bail out silently

            // Guard against overlapping encounters — reject when another encounter
            // of this altar is already active.
            if (encounterIds != null)
                foreach (var altarEncounterId in encounterIds)
                {
                    if (altarEncounterId == encounterId) continue;
                    var other = system.GetRunner(altarEncounterId);
                    if (other != null && other.IsActive)
                    {
                        if (player != null)
                            player.SendMessage(GlobalConstants.InfoLogChatGroup,
                                LocalizationUtils.GetSafe("brinevan:encounter-msg-other-active"),
                                EnumChatType.Notification);
                        return;
                    }
                }

            // Participants are gathered within the altar's activationRange when positive, else the
            // definition's, else 16 blocks. When nobody is found, the requesting player is listed
            // alone.
            var listedPlayerUids = CollectNearbyPlayers(sapi, activationRange > 0 ? activationRange : (encounterDef.activationRange > 0 ? encounterDef.activationRange : 16f));
            if (listedPlayerUids.Count == 0 && player?.PlayerUID != null)
                listedPlayerUids.Add(player.PlayerUID);

            // Pre-start validations (requirements/cost)
            if (startConfig != null)
            {
                // The zone count uses activationRange or 8, separately from the radius above. The
                // entry cost is taken only after Validate returns no failure key; a failure key is
                // localized and sent as a chat notice.
                int playersInZone = EncounterStartValidator.CountPlayersInZone(sapi, Pos, activationRange > 0 ? activationRange : 8f);
                var failure = EncounterStartValidator.Validate(startConfig, player, Pos, sapi, playersInZone, encounterId);
                if (failure != null)
                {
                    player.SendMessage(GlobalConstants.InfoLogChatGroup, LocalizationUtils.GetSafe(failure), EnumChatType.Notification);
                    return;
                }
                EncounterStartValidator.ConsumeEntryCost(startConfig, player);
            }

            bool started = system.StartEncounter(
                encounterId, Pos,
                difficultyId, listedPlayerUids);

            if (started)
            {
                // The players who entered are locked out of this encounter for the altar's lockoutHours.
                var lockoutStore = startConfig?.lockoutHours > 0 ? sapi.ModLoader.GetModSystem<EncounterLockoutStore>(true) : null;
                // Lockouts are set only after a successful start with a positive lockoutHours, for
                // every listed participant, counted from the calendar's total hours.
                if (lockoutStore != null)
                    foreach (var uid in listedPlayerUids)
                        lockoutStore.SetLockout(uid, encounterId, startConfig.lockoutHours, sapi.World.Calendar.TotalHours);
                // Setting encounterActive here means the next save already reports the active
                // state, before OnGameTick updates the mirrored status.
                encounterActive = true;
                host?.MarkDirty(true);
            }
        }

        private void TryResetCooldowns(IServerPlayer player)
        {
            // Admin path for packet 5102. It resets every bound runner and sends fresh admin data
            // so an open dialog refreshes. Unlike ResetCooldown, it leaves the altar's cached
            // cooldown for OnGameTick to clear.
            if (player == null) return;
            var sapi = Api as ICoreServerAPI;
            var system = sapi?.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            if (system == null) return;

            var idsArr = encounterIds ?? (host?.EncounterId != null ? new[] { host.EncounterId } : null);
            if (idsArr == null) return;

            foreach (var enId in idsArr)
            {
                if (string.IsNullOrWhiteSpace(enId)) continue;
                var runner = system.GetRunner(enId);
                runner?.ResetCooldown();
            }

            var data = BuildAdminConfigData();
            sapi.Network.SendBlockEntityPacket(player, Pos, PacketOpenAdminGui, SerializerUtil.Serialize(data));
        }

        /// <summary>
        /// Returns the uids of online players in the block's dimension within radius of the block
        /// center. GetOnlinePlayersAround supplies candidates, and the squared-distance check keeps
        /// only those inside the sphere. With radius 8, offsets (4, 4, 4) pass (48 ≤ 64) and
        /// offsets (6, 0, 6) fail (72).
        /// </summary>
        private List<string> CollectNearbyPlayers(ICoreServerAPI sapi, float radius)
        {
            var result = new List<string>();
            float r = radius;
            float r2 = r * r;
            var center = new Vec3d(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5);
            foreach (var p in BossBehaviorUtils.GetOnlinePlayersAround(sapi, center, r, r))
            {
                if (p?.Entity?.Pos == null) continue;
                if (!p.Entity.Pos.Dimension.Equals(Pos.dimension)) continue;
                double dx = p.Entity.Pos.X - (Pos.X + 0.5);
                double dy = p.Entity.Pos.Y - (Pos.Y + 0.5);
                double dz = p.Entity.Pos.Z - (Pos.Z + 0.5);
                if (dx * dx + dy * dy + dz * dz <= r2)
                    result.Add(p.PlayerUID);
            }
            return result;
        }

        /// <summary>
        /// Creates a new dialog for every packet, and the dialog disposes itself when closed.
        /// </summary>
        private void OpenClientGui(EncounterAltarGuiData data)
        {
            if (Api is not ICoreClientAPI capi) return;
            var dlg = new EncounterAltarGui(Pos, capi)
            {
                Data = data
            };
            dlg.Rebuild();
            dlg.TryOpen();
            dlg.OnClosed += () => { dlg?.Dispose(); };
        }

        /// <summary>
        /// Copies the current settings for the admin dialog. A missing host encounter id is sent as
        /// "".
        /// </summary>
        private EncounterAltarConfigData BuildAdminConfigData()
        {
            return new EncounterAltarConfigData
            {
                encounterId = host?.EncounterId ?? "",
                hologramRange = hologramRange,
                hologramVisible = hologramVisible,
                hologramVisibleThroughWalls = hologramVisibleThroughWalls,
                useLandClaimRegion = useLandClaimRegion,
                cooldownMinutes = cooldownMinutes,
                activationRange = activationRange,
                zoneRadius = zoneRadius,
                maxConcurrentPlayers = maxConcurrentPlayers,
                arenaEnabled = arenaEnabled,
                arenaKeepInventory = arenaKeepInventory,
                arenaYOffset = arenaYOffset,
                arenaRespawnRadius = arenaRespawnRadius,
                arenaRadius = arenaRadius,
                arenaSpawnDelayMs = arenaSpawnDelayMs,
                arenaPvpDisabled = regionPvpDisabled,
                disableDefaultMobSpawns = disableDefaultMobSpawns,
                regionPvpDisabled = regionPvpDisabled,
                regionNoDamage = regionNoDamage,
                disableTemporalStabilityDrain = disableTemporalStabilityDrain
            };
        }

        /// <summary>
        /// A null payload is ignored. Otherwise each editable field is overwritten and the arena
        /// anchor is registered again with the new values. markDirty sends the tree to clients.
        /// </summary>
        private void ApplyAdminConfigData(EncounterAltarConfigData data, bool markDirty)
        {
            if (data == null) return;
            hologramRange = data.hologramRange;
            hologramVisible = data.hologramVisible;
            hologramVisibleThroughWalls = data.hologramVisibleThroughWalls;
            useLandClaimRegion = data.useLandClaimRegion;
            cooldownMinutes = data.cooldownMinutes;
            activationRange = data.activationRange;
            zoneRadius = data.zoneRadius;
            maxConcurrentPlayers = data.maxConcurrentPlayers;
            arenaEnabled = data.arenaEnabled;
            arenaKeepInventory = data.arenaKeepInventory;
            arenaYOffset = data.arenaYOffset;
            arenaRespawnRadius = data.arenaRespawnRadius;
            arenaRadius = data.arenaRadius;
            arenaSpawnDelayMs = data.arenaSpawnDelayMs;
            arenaPvpDisabled = data.regionPvpDisabled;
            disableDefaultMobSpawns = data.disableDefaultMobSpawns;
            regionPvpDisabled = data.regionPvpDisabled;
            regionNoDamage = data.regionNoDamage;
            disableTemporalStabilityDrain = data.disableTemporalStabilityDrain;
            TryRegisterArenaAnchor();
            if (markDirty) host?.MarkDirty(true);
        }

        /// <summary>
        /// Builds the hologram text on the client: the title, then a separator and status line,
        /// then wave progress while active, then a timer while active or preparing. Returns "" when
        /// the host has no encounter.
        /// </summary>
        public string GetHologramText()
        {
            var encounterId = host?.EncounterId;
            if (string.IsNullOrWhiteSpace(encounterId)) return "";

            var encDef = GetEncounterDefinition();
            var name = encDef?.nameKey;
            // Prefer the client snapshot's localized name key, then block nameKey, then definition nameKey, then fallback
            var resolvedName = !string.IsNullOrWhiteSpace(activeNameKey)
                ? activeNameKey
                : (!string.IsNullOrWhiteSpace(nameKey) ? nameKey : (!string.IsNullOrWhiteSpace(name) ? name : (!string.IsNullOrWhiteSpace(activeEncounterId) ? activeEncounterId : encounterId)));
            // A lookup that is empty or returns the key unchanged counts as untranslated, and the
            // raw encounter id is shown instead.
            var title = LocalizationUtils.GetSafe(resolvedName);
            if (string.IsNullOrWhiteSpace(title) || title == resolvedName)
                title = !string.IsNullOrWhiteSpace(activeEncounterId) ? activeEncounterId : encounterId;

            var sb = title;
            var status = HologramStatus;
            string statusText = null;
            string statusKey = status.ToString().ToLowerInvariant();
            // The status key comes from the hologram config first. For any status other than
            // Active without one, a key is built as "<prefix>-hologram-<status>", or
            // "hologram-<status>" when there is no prefix, e.g. "hologram-cooldown".
            if (HologramConfig?.statusKeys != null && HologramConfig.statusKeys.TryGetValue(statusKey, out string sk))
                statusText = sk;

            if (status != EncounterStatus.Active && string.IsNullOrWhiteSpace(statusText))
            {
                var prefix = GetEncounterDefinition()?.LocalizationPrefix ?? "";
                var key = string.IsNullOrEmpty(prefix)
                    ? $"hologram-{statusKey}"
                    : $"{prefix}-hologram-{statusKey}";
                statusText = key;
            }

            // Active has no status line. Every other status shows its localized text, or "" when
            // no key was found.
            string line = status switch
            {
                EncounterStatus.Active => "", // No status line while active
                EncounterStatus.Preparing => statusText is not null ? LocalizationUtils.GetSafe(statusText) : "",
                EncounterStatus.Cooldown => statusText is not null ? LocalizationUtils.GetSafe(statusText) : "",
                EncounterStatus.Completed => statusText is not null ? LocalizationUtils.GetSafe(statusText) : "",
                EncounterStatus.Failed => statusText is not null ? LocalizationUtils.GetSafe(statusText) : "",
                _ => statusText is not null ? LocalizationUtils.GetSafe(statusText) : "",
            };
            // During cooldown the countdown is appended as "<status text>: 4:05", or shown alone
            // when the status text is empty.
            if (status == EncounterStatus.Cooldown)
            {
                string cooldownStr = FormatCooldownTime();
                if (!string.IsNullOrWhiteSpace(cooldownStr))
                    line = string.IsNullOrWhiteSpace(line)
                        ? cooldownStr
                        : $"{line}: {cooldownStr}";
            }
            // The separator is added only when there is a status line.
            if (!string.IsNullOrEmpty(line)) sb += "\n" + HologramSeparator + "\n" + line;

            // Show wave progress while the encounter is active
            if (status == EncounterStatus.Active && lastTotalWaves > 0)
            {
                string waveKey = HologramConfig?.waveFormatKey;
                if (string.IsNullOrWhiteSpace(waveKey))
                {
                    var prefix = GetEncounterDefinition()?.LocalizationPrefix ?? "";
                    waveKey = string.IsNullOrEmpty(prefix) ? "hologram-wave" : $"{prefix}-hologram-wave";
                }
                // The wave index is zero-based, so the text shows currentWave + 1 of totalWaves;
                // index 2 of 5 reads as wave 3 of 5.
                sb += $"\n{LocalizationUtils.GetSafe(waveKey, lastCurrentWave + 1, lastTotalWaves)}";
            }

            // Show countdown for encounters with a time limit, elapsed time otherwise
            if (status == EncounterStatus.Active || status == EncounterStatus.Preparing)
            {
                // Between snapshots the timer advances by local elapsed time, but a gap of 5000 ms
                // or more is ignored. For example, with a limit of 300000, snapshot elapsed 120000
                // and 1500 ms since arrival: 300000 − 121500 = 178500 ms, or 178 s, shown as
                // "2:58". Without a limit, elapsed time counts up instead.
                long elapsed = lastElapsedMs;
                // Extrapolate elapsed time using client-side tick counter for smooth countdown between snapshots
                if (lastSnapshotReceivedMs > 0 && Api?.World != null)
                {
                    long delta = Api.World.ElapsedMilliseconds - lastSnapshotReceivedMs;
                    if (delta > 0 && delta < 5000) elapsed += delta;
                }
                long displayTime = lastTimeLimitMs > 0 ? Math.Max(0, lastTimeLimitMs - elapsed) : elapsed;
                int totalSec = (int)(displayTime / 1000);
                sb += $"\n{totalSec / 60}:{(totalSec % 60):00}";
            }

            return sb;
        }

        /// <summary>
        /// Rounds up to whole seconds, so time that remains never shows as 0:00; 59001 ms becomes
        /// 60 s and reads "1:00". Under an hour the result is M:SS. From one hour on, localized
        /// hour and minute units are joined, with minutes left out when zero and seconds dropped.
        /// If neither unit key localizes, H:MM is used, so 3725000 ms gives "1:02".
        /// </summary>
        private string FormatCooldownTime()
        {
            if (clientCooldownEndMs <= 0 || Api?.World == null) return "";
            long remainMs = clientCooldownEndMs - Api.World.ElapsedMilliseconds;
            if (remainMs <= 0) return "";
            long remainSec = (remainMs + 999) / 1000;
            long minutes = remainSec / 60;
            long seconds = remainSec % 60;
            long hours = minutes / 60;
            minutes = minutes % 60;
            if (hours > 0)
            {
                var locPrefix = GetEncounterDefinition()?.LocalizationPrefix ?? "";
                // Unit keys come from the hologram config, or are built from the localization
                // prefix, such as "hologram-cooldown-hour" when there is no prefix.
                string AvS(string suffix) => string.IsNullOrEmpty(locPrefix) ? "hologram-cooldown-" + suffix : locPrefix + "-hologram-cooldown-" + suffix;
                var hourKey = HologramConfig?.cooldownHourKey ?? AvS("hour");
                var minuteKey = HologramConfig?.cooldownMinuteKey ?? AvS("minute");

                var sb = new StringBuilder();
                AppendCooldownUnit(sb, hourKey, (int)hours);
                if (minutes > 0) AppendCooldownUnit(sb, minuteKey, (int)minutes);
                var value = sb.ToString();
                return value.Length > 0 ? value : $"{hours}:{minutes:D2}";
            }
            // Show M:SS (one minute must not be 0:60).
            return $"{minutes}:{seconds:D2}";
        }

        /// <summary>
        /// Skips a unit whose key is empty or does not localize (the text equals the key). Units
        /// are separated by a space.
        /// </summary>
        private void AppendCooldownUnit(StringBuilder sb, string key, int value)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            string text = LocalizationUtils.GetSafe(key, value);
            if (string.IsNullOrWhiteSpace(text) || text == key) return;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(text);
        }

        private void InitializeMobPull()
        {
            // Server only. When the block has attributes, each mob-pull setting is read with its
            // own default. The empty text-key defaults mean SendDiscovery sends nothing for that
            // notice unless it is configured. The 1000 ms listener is registered only when the
            // feature is enabled.
            if (!Api?.IsServer() ?? true) return;
            var attrs = Block?.Attributes;
            if (attrs != null && attrs.Exists)
            {
                mobPullEnabled = attrs["mobPullEnabled"].AsBool(true);
                mobPullRadius = attrs["mobPullRadius"].AsFloat(5f);
                mobPullAliveThreshold = attrs["mobPullAliveThreshold"].AsFloat(0.2f);
                mobPullCooldownSeconds = attrs["mobPullCooldownSeconds"].AsInt(60);
                mobPullChargeSound = attrs["mobPullChargeSound"].AsString("");
                mobPullExecuteSound = attrs["mobPullExecuteSound"].AsString("");
                mobPullCooldownTextKey = attrs["mobPullCooldownTextKey"].AsString("");
                mobPullChannelingTextKey = attrs["mobPullChannelingTextKey"].AsString("");
                mobPullDoneTextKey = attrs["mobPullDoneTextKey"].AsString("");
                mobPullNeedMoreTextKey = attrs["mobPullNeedMoreTextKey"].AsString("");
            }
            if (mobPullEnabled)
            {
                mobPullTickId = Api.Event.RegisterGameTickListener(OnMobPullTick, 1000);
            }
        }

        private void DisposeMobPull()
        {
            // Zeroing the handle means a second call, from removal and then unload, does nothing.
            if (mobPullTickId != 0)
            {
                Api?.Event?.UnregisterGameTickListener(mobPullTickId);
                mobPullTickId = 0;
            }
        }

        private void FromTreeAttributesMobPull(ITreeAttribute tree)
        {
            // Only the shared cooldown end is saved; crouch progress is lost on reload.
            mobPullCooldownEndMs = tree.GetLongSafe(AttrMobPullCooldown, 0L);
        }

        private void ToTreeAttributesMobPull(ITreeAttribute tree)
        {
            tree.SetLong(AttrMobPullCooldown, mobPullCooldownEndMs);
        }

        /// <summary>
        /// Server-side tick: detects players crouching at the altar while encounter is Active
        /// and pulls remaining encounter mobs into the arena if alive count &lt;= threshold.
        /// </summary>
        private void OnMobPullTick(float dt)
        {
            if (!Api?.IsServer() ?? true) return;
            if (Pos == null) return;
            if (!mobPullEnabled) return;

            // Get live encounter runner — only run while encounter is Active
            var activeRunner = GetActiveRunnerForMobPull();
            // Without an Active runner (Preparing does not count), all charge tracking is cleared.
            if (activeRunner?.State == null || activeRunner.State.status != EncounterStatus.Active)
            {
                // Fully reset all charge state so no particles/UI are stuck after zone empties
                crouchStartByPlayerUid.Clear();
                currentlyCrouching.Clear();
                mobPullCooldownNotified.Clear();
                mobPullNeedMoreNotified.Clear();
                mobPullLastAnnouncedSecond.Clear();
                return;
            }

            var sapi = Api as ICoreServerAPI;
            if (sapi == null) return;

            // Two clocks are in use: crouch timing uses server elapsed milliseconds, while the
            // shared cooldown is compared with wall-clock UTC milliseconds because
            // mobPullCooldownEndMs is stored on that clock.
            long nowElapsed = sapi.World.ElapsedMilliseconds;
            long wallNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var altarPos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);

            // Iterates over a copied list of online players. Distance is measured in three
            // dimensions from the block center.
            foreach (var player in QuestOnlinePlayers.All.ToList())
            {
                if (player?.Entity == null) continue;
                double dist = player.Entity.Pos.XYZ.DistanceTo(altarPos);
                string uid = player.PlayerUID;
                bool crouching = player.Entity.Controls?.Sneak ?? false;

                if (dist <= mobPullRadius)
                {
                    if (crouching)
                    {
                        // First tick of a hold. During the cooldown, tracking starts anyway so the
                        // cooldown notice can fire after 3 s. Outside the cooldown the player must
                        // first meet the kill requirement. Until then, a one-time notice is sent
                        // and the hold is not tracked, so the 5 s charge only begins once enough
                        // mobs are dead.
                        if (!crouchStartByPlayerUid.TryGetValue(uid, out long crouchStart))
                        {
                            // During the shared cooldown, start tracking so the cooldown notice can be shown.
                            if (wallNow < mobPullCooldownEndMs)
                            {
                                crouchStartByPlayerUid[uid] = nowElapsed;
                                currentlyCrouching.Add(uid);
                                mobPullNeedMoreNotified.Remove(uid);
                                continue;
                            }
                            int needKills = ComputeNeedMoreKills(activeRunner);
                            if (needKills > 0)
                            {
                                if (mobPullNeedMoreNotified.Add(uid))
                                {
                                    SendDiscovery(player, mobPullNeedMoreTextKey, needKills.ToString());
                                    SpawnNeedMoreParticles(sapi, player.Entity.Pos.XYZ);
                                }
                                continue;
                            }
                            crouchStartByPlayerUid[uid] = nowElapsed;
                            currentlyCrouching.Add(uid);
                            continue;
                        }

                        // A charge takes 5000 ms from the tick on which tracking began. With the
                        // 1000 ms listener, elapsed 1000 leaves 4000 and announces "4", counting
                        // down to "1" at 4000, and at 5000 the pull runs.
                        long elapsedSinceCrouch = nowElapsed - crouchStart;
                        long remainingChargeMs = 5000L - elapsedSinceCrouch;

                        if (wallNow < mobPullCooldownEndMs)
                        {
                            mobPullNeedMoreNotified.Remove(uid);
                            // The cooldown notice waits until the hold has lasted 3 s, then fires
                            // once per hold, with seconds rounded up; 42300 ms left reads 43.
                            if (elapsedSinceCrouch >= 3000L && mobPullCooldownNotified.Add(uid))
                            {
                                long remainCooldownMs = mobPullCooldownEndMs - wallNow;
                                int remainCooldownSec = (int)((remainCooldownMs + 999) / 1000);
                                SendDiscovery(player, mobPullCooldownTextKey, remainCooldownSec.ToString());
                            }
                            continue;
                        }

                        // The kill requirement is checked again on every tick. If kills are needed
                        // again during a charge, the hold is dropped and has to start over.
                        int needMoreKills = ComputeNeedMoreKills(activeRunner);
                        if (needMoreKills > 0)
                        {
                            if (mobPullNeedMoreNotified.Add(uid))
                            {
                                SendDiscovery(player, mobPullNeedMoreTextKey, needMoreKills.ToString());
                                SpawnNeedMoreParticles(sapi, player.Entity.Pos.XYZ);
                            }
                            // Not enough kills mid-charge: reset this player's hold.
                            crouchStartByPlayerUid.Remove(uid);
                            currentlyCrouching.Remove(uid);
                            mobPullCooldownNotified.Remove(uid);
                            mobPullLastAnnouncedSecond.Remove(uid);
                            continue;
                        }

                        if (remainingChargeMs > 0)
                        {
                            int remainingChargeSec = (int)((remainingChargeMs + 999) / 1000);
                            // Announces only when the displayed second changes, so each number is
                            // sent once.
                            if (!mobPullLastAnnouncedSecond.TryGetValue(uid, out int lastSec) || lastSec != remainingChargeSec)
                            {
                                mobPullLastAnnouncedSecond[uid] = remainingChargeSec;
                                SendDiscovery(player, mobPullChannelingTextKey, remainingChargeSec.ToString());
                            }
                        }

                        // needMoreKills is already known to be at most 0 here. After the attempt,
                        // all of this player's tracking is cleared whether or not anything moved,
                        // so the next hold starts again from the first-tick path.
                        if (needMoreKills <= 0 && elapsedSinceCrouch >= 5000L)
                        {
                            TryExecuteMobPull(sapi, player, activeRunner, wallNow);
                            // Reset tracking after execute so remaining mobs can be pulled when they become eligible again
                            crouchStartByPlayerUid.Remove(uid);
                            currentlyCrouching.Remove(uid);
                            mobPullCooldownNotified.Remove(uid);
                            mobPullNeedMoreNotified.Remove(uid);
                            mobPullLastAnnouncedSecond.Remove(uid);
                            continue;
                        }
                    }
                    else
                    {
                        // Standing up drops all of this player's charge state at once, as does
                        // leaving the radius below.
                        crouchStartByPlayerUid.Remove(uid);
                        currentlyCrouching.Remove(uid);
                        mobPullCooldownNotified.Remove(uid);
                        mobPullNeedMoreNotified.Remove(uid);
                        mobPullLastAnnouncedSecond.Remove(uid);
                    }
                }
                else
                {
                    crouchStartByPlayerUid.Remove(uid);
                    currentlyCrouching.Remove(uid);
                    mobPullCooldownNotified.Remove(uid);
                    mobPullNeedMoreNotified.Remove(uid);
                    mobPullLastAnnouncedSecond.Remove(uid);
                }
            }

            // Spawn charging particles around the altar
            if (currentlyCrouching.Count > 0)
            {
                // Effects follow the strongest charge. Intensity is elapsed/5000 clamped to 0..1,
                // so a player 2500 ms into a hold gives 0.5. Holds tracked during the cooldown
                // count as well.
                float maxIntensity = 0f;
                foreach (var uid in currentlyCrouching)
                {
                    if (crouchStartByPlayerUid.TryGetValue(uid, out long cs))
                    {
                        float intensity = (nowElapsed - cs) / 5000f;
                        if (intensity > maxIntensity) maxIntensity = intensity;
                    }
                }
                maxIntensity = GameMath.Clamp(maxIntensity, 0f, 1f);
                SpawnChargeEffects(sapi, altarPos, maxIntensity);
            }
        }

        /// <summary>
        /// Moves the runner's living mobs that are still inside the encounter region to a ring
        /// around the altar, provided the shared cooldown is over and the alive ratio is at or
        /// below the threshold. The cooldown starts only when at least one mob was moved.
        /// </summary>
        private void TryExecuteMobPull(ICoreServerAPI sapi, IPlayer triggerPlayer, EncounterRunner runner, long wallNow)
        {
            // Shared cooldown check
            if (wallNow < mobPullCooldownEndMs) return;

            // Threshold check: alive <= totalMobsInWave * threshold
            if (runner?.State == null) return;
            if (runner.State.status != EncounterStatus.Active) return;
            int aliveCount = runner.State.aliveMobEntityIds?.Count ?? 0;
            int totalInWave = runner.State.totalMobsInWave;
            if (totalInWave <= 0) return;
            // For example, 3 alive of 10 gives 0.3, which passes a 0.3 threshold; 4 of 10 (0.4)
            // does not. totalInWave ≤ 0 has already returned, so there is no division by zero.
            float aliveRatio = (float)aliveCount / totalInWave;
            if (aliveRatio > mobPullAliveThreshold) return;

            // The target point is the block's horizontal center at its base height, whereas the
            // charge effects use +0.5 on Y.
            var altarPos = Pos.ToVec3d().Add(0.5, 0, 0.5);
            int dim = runner.Dimension;

            // Verify trigger player is within same dimension
            if (triggerPlayer?.Entity == null || triggerPlayer.Entity.Pos.Dimension != dim) return;

            int pulledCount = 0;

            // Only transport the encounter's own controller-owned mobs
            // that are still inside the encounter region.
            var toPull = runner.State.aliveMobEntityIds?.ToList() ?? new List<long>();
            // Works on a copy of the alive ids. Missing or dead entities, and those outside the
            // region according to IsInside, are skipped.
            foreach (long id in toPull)
            {
                var e = sapi.World.GetEntityById(id);
                if (e == null || !e.Alive) continue;
                if (runner?.IsInside(e.Pos.XYZ, e.Pos.Dimension) != true) continue;
                TeleportEntityNearAltar(e, altarPos, dim);
                pulledCount++;
            }

            if (pulledCount > 0)
            {
                // The cooldown is wall-clock based: a 60 s setting adds 60000 ms to wallNow.
                // MarkDirty saves it through ToTreeAttributesMobPull.
                mobPullCooldownEndMs = wallNow + (mobPullCooldownSeconds * 1000L);

                // Everyone nearby hears it at the altar
                if (!string.IsNullOrWhiteSpace(mobPullExecuteSound))
                    BossEffectPlayer.PlaySoundAt(sapi, altarPos, mobPullExecuteSound, 32f, 1f);

                // Server-side particles so everyone nearby sees it
                SpawnReturnPuff(sapi, altarPos);

                // Player-specific feedback message
                SendDiscovery(triggerPlayer, mobPullDoneTextKey, pulledCount.ToString());

                QuestLog.Info("encounter/combat", "[MobPull] Player {0} pulled {1} mobs to the Duat altar.",
                    triggerPlayer?.PlayerName ?? "?", pulledCount);

                host?.MarkDirty(true);
            }
        }

        /// <summary>
        /// Returns the first runner among the altar's ids whose status is Active; Preparing,
        /// Cooldown and other states are skipped. Returns null when there is none.
        /// </summary>
        private EncounterRunner GetActiveRunnerForMobPull()
        {
            var sapi = Api as ICoreServerAPI;
            var system = sapi?.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            var ids = encounterIds ?? (host?.EncounterId != null ? new[] { host.EncounterId } : null);
            if (ids == null) return null;
            EncounterRunner found = null;
            foreach (var id in ids)
            {
                if (string.IsNullOrWhiteSpace(id)) continue;
                var runner = system?.GetRunner(id);
                if (runner?.State == null) continue;
                if (runner.State.status == EncounterStatus.Active)
                {
                    found = runner;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Kills still needed before a pull is allowed: alive count minus floor(total × threshold),
        /// never below 0. With 10 mobs and threshold 0.3, 3 may stay alive, so 5 alive means 2 more
        /// kills. A wave with no recorded total needs none.
        /// </summary>
        private int ComputeNeedMoreKills(EncounterRunner runner)
        {
            int alive = runner?.State?.aliveMobEntityIds?.Count ?? 0;
            int total = runner?.State?.totalMobsInWave ?? 0;
            if (total <= 0) return 0;
            int threshold = (int)Math.Floor(total * mobPullAliveThreshold);
            int needKills = alive - threshold;
            return Math.Max(0, needKills);
        }

        private void SpawnNeedMoreParticles(ICoreServerAPI sapi, Vec3d aroundPos)
        {
            long nowElapsed = sapi.World.ElapsedMilliseconds;
            // Throttled to one burst every 600 ms across all players, because the timestamp is
            // shared.
            if (nowElapsed - mobPullNeedMoreLastParticleMs < 600L) return;
            mobPullNeedMoreLastParticleMs = nowElapsed;

            // Red/blood burst around the player to indicate the kill requirement has not been met.
            Vec3d center = aroundPos.AddCopy(0, 0.15, 0);

            // Blood ring pulses around the player
            int ringCount = 16;
            // 16 particles spaced evenly on a ring of radius 0.9 to 1.2 around the player, each
            // moving outward along its own angle.
            for (int i = 0; i < ringCount; i++)
            {
                double a = i / (double)ringCount * Math.PI * 2;
                double r = 0.9 + sapi.World.Rand.NextDouble() * 0.3;
                Vec3d pos = center.AddCopy(Math.Cos(a) * r, 0.05, Math.Sin(a) * r);
                Vec3f vel = new Vec3f(
                    (float)(Math.Cos(a) * 0.12),
                    0.08f + (float)sapi.World.Rand.NextDouble() * 0.06f,
                    (float)(Math.Sin(a) * 0.12));
                Vec3f velSpread = new Vec3f(vel.X + 0.03f, vel.Y + 0.04f, vel.Z + 0.03f);
                new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(Colors.Blood)
                    .Position(pos, 0.04f)
                    .Velocity(vel, velSpread)
                    .Life(0.7f).Gravity(0.02f)
                    .Size(0.12f, 0.24f).Quad()
                    .Spawn(sapi);
            }

            // Ember flare above player
            new ParticleEffectBuilder()
                .Count(6, 10)
                .Color(Colors.Ember)
                .Position(center, 0.15f)
                .VelocityUp(0.1f, 0.25f)
                .Life(0.5f).Gravity(0.06f)
                .Size(0.08f, 0.16f).Quad()
                .Spawn(sapi);

            // Small ground-level blood sparkles so the player understands more deaths are needed.
            new ParticleEffectBuilder()
                .Count(4, 6)
                .Color(Colors.Blood)
                .Position(center, 0.08f)
                .VelocityUp(0.05f, 0.15f)
                .Life(0.4f).Gravity(0.01f)
                .Size(0.10f, 0.20f).Quad()
                .Spawn(sapi);
        }

        /// <summary>
        /// Moves one entity to a random horizontal spot around altarPos, using radii 1.5 and 3, 0.1
        /// above that point, then spawns arrival dust and embers there. The Y given to
        /// SetPosWithDimension includes an offset scaled by dim.
        /// </summary>
        private void TeleportEntityNearAltar(Entity entity, Vec3d altarPos, int dim)
        {
            // Random position around altar within 1.5-3 block radius
            Vec3d offset = PositionUtils.GetRandomHorizontalOffset(altarPos, 1.5, 3, sapi.World.Rand);

            // Slightly above ground
            Vec3d teleportPos = new Vec3d(offset.X, offset.Y + 0.1, offset.Z);

            // IsTeleport is set only around the position change.
            entity.IsTeleport = true;
            var finalPos = new Vec3d(teleportPos.X, teleportPos.Y + dim * 32768, teleportPos.Z);
            entity.Pos.SetPosWithDimension(finalPos);
            entity.Pos.SetFrom(entity.Pos);
            entity.IsTeleport = false;

            // Arrival burst: soft ground dust ring + a small ember flash.
            Vec3d burstCenter = teleportPos.AddCopy(0, 0.10, 0);
            ParticleUtils.SpawnAuraRing(sapi, burstCenter, 0.7f, Colors.AncientDust, 8, 0.22f);
            new ParticleEffectBuilder()
                .Count(5, 8)
                .Color(Colors.AncientDust)
                .Position(teleportPos, 0.15f)
                .VelocityUp(0.05f, 0.25f)
                .Life(0.8f).Gravity(0.02f)
                .Size(0.12f, 0.22f).Quad()
                .Spawn(sapi);
            new ParticleEffectBuilder()
                .Count(3, 5)
                .Color(Colors.Ember)
                .Position(teleportPos, 0.12f)
                .VelocityUp(0.1f, 0.3f)
                .Life(0.5f).Gravity(0.01f)
                .Size(0.08f, 0.16f).Quad()
                .Spawn(sapi);
        }

        private void SpawnChargeEffects(ICoreServerAPI sapi, Vec3d center, float intensity)
        {
            // Play charging sound at most every 2s
            long nowElapsed = sapi.World.ElapsedMilliseconds;
            // The charge sound plays at most once every 2000 ms. Its volume rises from 0.5 at zero
            // intensity to 0.9 at full.
            if (!string.IsNullOrWhiteSpace(mobPullChargeSound))
            {
                if (nowElapsed - mobPullLastChargeSoundMs >= 2000L)
                {
                    // Higher pitch as charging intensifies
                    float charEffectVolume = 0.5f + intensity * 0.4f;
                    BossEffectPlayer.PlaySoundAt(sapi, center, mobPullChargeSound, 18f, charEffectVolume);
                    mobPullLastChargeSoundMs = nowElapsed;
                }
            }

            // 1. Core ember burst
            new ParticleEffectBuilder()
                .Count(3 + (int)(intensity * 8), 5 + (int)(intensity * 8))
                .Color(Colors.Ember)
                .Position(center, 0.15f)
                .VelocityUp(0.1f + intensity * 0.3f, 0.25f + intensity * 0.5f)
                .Life(0.7f + intensity * 0.5f).Gravity(0.01f)
                .Size(0.1f + intensity * 0.15f, 0.25f + intensity * 0.2f).Quad()
                .Spawn(sapi);

            // 2. Tight Spiral Orb: Ember and AncientDust rotating rapidly around chest height
            int orbCount = 10 + (int)(intensity * 18);
            // 10 to 28 particles (10 + intensity × 18) laid along one and a half turns. The spawn
            // radius narrows from 0.5–1.5 at zero intensity to 0.5–0.9 at full, and the height
            // rises from −0.15 to 0.65, so the swirl tightens and lifts as the charge builds.
            for (int i = 0; i < orbCount; i++)
            {
                double t = (double)i / orbCount;
                double angle = t * Math.PI * 2 * 1.5; // 1.5 spins

                // Tight spiral close to body
                double rStart = angle + sapi.World.Rand.NextDouble() * 0.4;
                double radius = 0.5 + (1.0 - intensity * 0.6) * sapi.World.Rand.NextDouble();
                double elev = 0.05 + intensity * 0.8;

                Vec3d spawnPos = center.AddCopy(
                    Math.Cos(rStart) * radius,
                    elev - 0.2,
                    Math.Sin(rStart) * radius
                );

                // Rotational directional velocity (tangential)
                float tangVel = 0.1f + intensity * 0.25f;
                float vertVel = 0.05f + intensity * 0.1f;
                Vec3f vel = new Vec3f(
                    (float)(-Math.Cos(rStart) * tangVel - Math.Sin(rStart) * vertVel),
                    0.05f + intensity * 0.15f,
                    (float)(-Math.Sin(rStart) * tangVel + Math.Cos(rStart) * vertVel)
                );
                Vec3f velSpread = new Vec3f(vel.X + 0.04f, vel.Y + 0.08f, vel.Z + 0.04f);

                new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(sapi.World.Rand.Next(2) == 0 ? Colors.AncientDust : Colors.Ember)
                    .Position(spawnPos, 0.05f)
                    .Velocity(vel, velSpread)
                    .Life(0.8f + intensity * 0.6f).Gravity(0.005f)
                    .Size(0.08f + intensity * 0.08f, 0.16f + intensity * 0.14f).Quad()
                    .Spawn(sapi);
            }

            // 3. Dust Ring expands around the feet (ground level)
            int ringCount = 12 + (int)(intensity * 12);
            // 12 to 24 dust particles on a ring of radius 1.2 to 1.5 at ground level, drifting
            // along the ring.
            for (int i = 0; i < ringCount; i++)
            {
                double a = (double)i / ringCount * Math.PI * 2;
                double rDusty = 1.2 + sapi.World.Rand.NextDouble() * 0.3;
                Vec3d ringPos = center.AddCopy(Math.Cos(a) * rDusty, 0.05, Math.Sin(a) * rDusty);
                Vec3f ringVel = new Vec3f(
                    (float)(Math.Cos(a + Math.PI / 2) * 0.04),
                    0.02f,
                    (float)(Math.Sin(a + Math.PI / 2) * 0.04)
                );
                Vec3f ringVelSpread = new Vec3f(ringVel.X + 0.02f, 0.05f, ringVel.Z + 0.02f);
                new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(Colors.AncientDust)
                    .Position(ringPos, 0.04f)
                    .Velocity(ringVel, ringVelSpread)
                    .Life(1.0f + intensity * 1.0f).Gravity(0f)
                    .Size(0.06f, 0.14f).Quad()
                    .Spawn(sapi);
            }
        }

        private void SpawnReturnPuff(ICoreServerAPI sapi, Vec3d center)
        {
            // Ground shockwave ring
            int ringSimCount = 20;
            // 20 dust particles on a ring of radius 1.2 to 2.0, with velocities pointing at the
            // center, so the ring closes in on the altar.
            for (int i = 0; i < ringSimCount; i++)
            {
                double a = (Math.PI * 2) / ringSimCount * i + sapi.World.Rand.NextDouble() * 0.2;
                double r = 1.2 + sapi.World.Rand.NextDouble() * 0.8;
                Vec3d ringPos = center.AddCopy(Math.Cos(a) * r, 0.05, Math.Sin(a) * r);
                Vec3f ringVel = new Vec3f(
                    (float)(-Math.Cos(a) * 0.35),
                    0.05f,
                    (float)(-Math.Sin(a) * 0.35)
                );
                Vec3f ringVelSpread = new Vec3f(ringVel.X * 1.2f, 0.15f, ringVel.Z * 1.2f);
                new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(Colors.AncientDust)
                    .Position(ringPos, 0.04f)
                    .Velocity(ringVel, ringVelSpread)
                    .Life(0.45f).Gravity(0f)
                    .Size(0.16f, 0.28f).Quad()
                    .Spawn(sapi);
            }

            // Spiral ember column descending toward the center
            int columnCount = 24;
            // 24 embers along two turns of a spiral. The radius grows from 0.2 to about 1.35 while
            // the height drops from 1.2 to about 0.34, and every ember moves downward.
            for (int i = 0; i < columnCount; i++)
            {
                double t = (double)i / columnCount;
                double angle = t * Math.PI * 2 * 2;
                double r = 0.2 + t * 1.2;
                double elev = 1.2 - t * 0.9;
                Vec3d colPos = center.AddCopy(Math.Cos(angle) * r, elev, Math.Sin(angle) * r);

                Vec3f colVel = new Vec3f(
                    (float)(-Math.Cos(angle) * 0.15 - Math.Sin(angle) * 0.08),
                    -0.15f - (float)(t * 0.2),
                    (float)(-Math.Sin(angle) * 0.15 + Math.Cos(angle) * 0.08)
                );
                Vec3f colVelSpread = new Vec3f(colVel.X + 0.04f, colVel.Y - 0.05f, colVel.Z + 0.04f);

                new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(Colors.Ember)
                    .Position(colPos, 0.04f)
                    .Velocity(colVel, colVelSpread)
                    .Life(0.6f).Gravity(0f)
                    .Size(0.1f, 0.22f).Quad()
                    .Spawn(sapi);
            }

            // Vertical flash
            new ParticleEffectBuilder()
                .Count(8, 12).Color(Colors.HolyGold)
                .Position(center, 0.2f)
                .VelocityUp(0.2f, 0.5f)
                .Life(0.5f).Gravity(0.02f)
                .Size(0.15f, 0.3f).Quad()
                .Spawn(sapi);

            // Dust sweep
            new ParticleEffectBuilder()
                .Count(10, 15).Color(Colors.AncientDust)
                .Position(center, 0.25f)
                .VelocityUp(0f, 0.15f)
                .Life(1.1f).Gravity(0.015f)
                .Size(0.12f, 0.25f).Quad()
                .Spawn(sapi);
        }

        private void SendDiscovery(IPlayer player, string key, string arg)
        {
            // Nothing is sent when the text key is empty, which is the attribute default, or when
            // the player is not a server player. arg, when given, is the message's only argument.
            if (string.IsNullOrWhiteSpace(key) || player is not IServerPlayer sp) return;
            var msg = new ShowDiscoveryMessage { Notification = key };
            if (arg != null) msg.Args = new[] { arg };
            sapi?.Network.GetChannel("brinevan")?.SendPacket(msg, sp);
        }

        /// <summary>
        /// Server API view of Api; null on the client.
        /// </summary>
        private ICoreServerAPI sapi => Api as ICoreServerAPI;

        /// <summary>
        /// Client side. Packet 5000 opens a new player dialog every time. Packet 5100 reuses an
        /// admin dialog that is already open and only updates its data, so saves and resets refresh
        /// it in place.
        /// </summary>
        public void OnReceivedServerPacket(int packetid, byte[] bytes)
        {
            if (packetid == PacketOpenGui)
            {
                var data = SerializerUtil.Deserialize<EncounterAltarGuiData>(bytes);
                OpenClientGui(data);
            }
            else if (packetid == PacketOpenAdminGui)
            {
                var data = SerializerUtil.Deserialize<EncounterAltarConfigData>(bytes);
                if (adminDlg == null || !adminDlg.IsOpened())
                {
                    adminDlg = new EncounterAltarConfigGui(Pos, Api as ICoreClientAPI) { Data = data };
                    adminDlg.TryOpen();
                    adminDlg.OnClosed += () => { adminDlg?.Dispose(); adminDlg = null; };
                }
                else
                {
                    adminDlg.UpdateFromServer(data);
                }
            }
        }

        public void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] bytes)
        {
            // Start requests need no privilege, because binding and availability are checked in
            // TryStartEncounter. Saving config and resetting cooldowns require controlserver, and
            // a save is answered with the fresh admin data.
            if (fromPlayer is not IServerPlayer player) return;
            if (packetid == PacketStartEncounter)
            {
                var data = SerializerUtil.Deserialize<EncounterAltarGuiData>(bytes);
                TryStartEncounter(player, data?.encounterId, data?.difficultyId);
            }
            else if (packetid == PacketSaveAdminConfig)
            {
                if (!player.HasPrivilege(Privilege.controlserver)) return;
                var data = SerializerUtil.Deserialize<EncounterAltarConfigData>(bytes);
                ApplyAdminConfigData(data, true);
                var resp = BuildAdminConfigData();
                ((ICoreServerAPI)Api).Network.SendBlockEntityPacket(player, Pos, PacketOpenAdminGui, SerializerUtil.Serialize(resp));
            }
            else if (packetid == PacketResetCooldown)
            {
                if (!player.HasPrivilege(Privilege.controlserver)) return;
                TryResetCooldowns(player);
            }
        }

        #region Passive encounter HUD

        private void InitializePassiveHud()
        {
            // Server only. Any earlier sync and listener are disposed first, so calling this again
            // never leaves two running. The sync object is given this altar's snapshot builder.
            if (!Api?.IsServer() ?? true) return;

            DisposePassiveHud();
            try
            {
                var sapi = Api as ICoreServerAPI;
                if (sapi == null) return;
                passiveHudSync = new EncounterHudSnapshotSync(
                    sapi,
                    "brinevan-encounter-hud",
                    BuildPassiveSnapshot,
                    5000);
                passiveHudTickId = sapi.Event.RegisterGameTickListener(
                    TickPassiveHud,
                    PassiveHudTickIntervalMs);
            }
            catch (Exception ex)
            {
                QuestLog.Error("system/errors", "[InstancedEncounterMode.PassiveHud] Initialize failed: {0}", ex);
            }
        }

        private void DisposePassiveHud()
        {
            // The handle and the sync are cleared after disposal, so repeated calls do nothing. A
            // failing Dispose is logged and the reference is still dropped.
            if (passiveHudTickId != 0 && Api != null)
            {
                Api.Event.UnregisterGameTickListener(passiveHudTickId);
                passiveHudTickId = 0;
            }
            try
            {
                passiveHudSync?.Dispose();
            }
            catch (Exception ex)
            {
                QuestLog.Error("system/errors", "[InstancedEncounterMode.PassiveHud] Dispose failed: {0}", ex);
            }
            passiveHudSync = null;
        }

        private void TickPassiveHud(float dt)
        {
            // Reached from both the 5000 ms listener and OnGameTick. Nothing is sent while any
            // bound encounter is active. Otherwise every nearby player is marked dirty, and
            // ProcessUpdates receives the current time and the set of nearby uids.
            if (passiveHudSync == null || (!Api?.IsServer() ?? true)) return;
            try
            {
                if (AnyEncounterActive()) return;
                var nearby = GetPlayersInPassiveHudRange();
                foreach (var uid in nearby)
                    passiveHudSync.MarkDirty(uid);
                passiveHudSync.ProcessUpdates(Api.World.ElapsedMilliseconds, nearby);
            }
            catch (Exception ex)
            {
                QuestLog.Error("system/errors", "[InstancedEncounterMode.PassiveHud] TickPassiveHud failed for host '{0}' at {1}: {2}", host?.EncounterId ?? "?", Pos, ex);
            }
        }

        /// <summary>
        /// True only when some bound runner has state and reports IsActive.
        /// </summary>
        private bool AnyEncounterActive()
        {
            if (!Api?.IsServer() ?? true) return false;
            var sapi = Api as ICoreServerAPI;
            var system = sapi?.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            if (system == null) return false;
            var ids = GetEncounterIdsForCheck();
            if (ids == null) return false;
            foreach (var encId in ids)
            {
                if (string.IsNullOrWhiteSpace(encId)) continue;
                var runner = system.GetRunner(encId);
                if (runner?.State != null && runner.IsActive)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The radius is hologramRange, or 48 when that is not positive, measured as squared
        /// distance from the block center. Only players in the same dimension and in the Playing
        /// state are included. The set ignores case, so a uid appears once.
        /// </summary>
        private HashSet<string> GetPlayersInPassiveHudRange()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if ((!Api?.IsServer() ?? true) || Pos == null) return result;
            var sapi = Api as ICoreServerAPI;
            if (sapi == null) return result;
            float r = (hologramRange > 0 ? hologramRange : 48);
            double r2 = r * r;
            var center = new Vec3d(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5);
            int dim = Pos.dimension;
            foreach (var p in QuestOnlinePlayers.All)
            {
                if (p == null) continue;
                if (p.ConnectionState != EnumClientState.Playing) continue;
                if (p.Entity?.Pos == null) continue;
                if (!p.Entity.Pos.Dimension.Equals(dim)) continue;
                double dx = p.Entity.Pos.X - center.X;
                double dy = p.Entity.Pos.Y - center.Y;
                double dz = p.Entity.Pos.Z - center.Z;
                if (dx * dx + dy * dy + dz * dz <= r2)
                    result.Add(p.PlayerUID);
            }
            return result;
        }

        private EncounterHudSnapshot BuildPassiveSnapshot(IServerPlayer player)
        {
            try
            {
                // Passive hologram state: fabricate a minimal snapshot for this altar
                string passiveId = !string.IsNullOrWhiteSpace(host?.EncounterId)
                    ? host.EncounterId
                    : (encounterIds is { Length: > 0 } ? encounterIds[0] : null);
                // The encounter id is the host's encounter, else the first bound id, else a block
                // "encounterId" attribute. With none, a non-passive remove snapshot is returned,
                // which the client treats as a full reset.
                if (string.IsNullOrWhiteSpace(passiveId))
                    passiveId = Block?.Attributes?["encounterId"]?.AsString(null);
                if (string.IsNullOrWhiteSpace(passiveId))
                    return new EncounterHudSnapshot { encounterId = null, remove = true };

                int status = (int)EncounterStatus.Inactive;
                long cooldownRemaining = 0;

                var sapi = Api as ICoreServerAPI;
                var system = sapi?.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
                // Only Cooldown with a positive end is reported as Cooldown; every other runner
                // state, Active included, is sent as Inactive. The remaining time is clamped at 0.
                if (system != null && !string.IsNullOrWhiteSpace(passiveId))
                {
                    var runner = system.GetRunner(passiveId);
                    if (runner?.State != null
                        && runner.State.status == EncounterStatus.Cooldown
                        && runner.State.cooldownEndRealMs > 0)
                    {
                        status = (int)EncounterStatus.Cooldown;
                        cooldownRemaining = runner.State.cooldownEndRealMs - sapi.World.ElapsedMilliseconds;
                        if (cooldownRemaining < 0) cooldownRemaining = 0;
                    }
                }

                // Passive snapshots carry fixed placeholder combat values. The per-encounter
                // status lines travel in modifierName.
                var snapshot = new EncounterHudSnapshot
                {
                    encounterId = passiveId,
                    status = status,
                    passive = true,
                    elapsedMs = 0,
                    timeLimitMs = 0,
                    speedkillLimitMs = 0,
                    bossName = null,
                    bossHealthPercent = 0,
                    bossWave = false,
                    aliveParticipants = 1,
                    totalParticipants = 1,
                    modifierName = BuildPassiveStatusText() ?? "",
                    cooldownRemainingMs = cooldownRemaining,
                    challenges = new List<ChallengeEntry>()
                };
                return snapshot;
            }
            catch (Exception ex)
            {
                QuestLog.Error("system/errors", "[InstancedEncounterMode.PassiveHud] BuildPassiveSnapshot failed for host '{0}' at {1}: {2}", host?.EncounterId ?? "?", Pos, ex);
                // If building fails, an Inactive passive snapshot is still returned using the same
                // id order, so the player's HUD keeps an entry for this altar.
                var fallbackId = !string.IsNullOrWhiteSpace(host?.EncounterId)
                    ? host.EncounterId
                    : (encounterIds is { Length: > 0 } ? encounterIds[0] : null);
                if (fallbackId == null)
                    fallbackId = Block?.Attributes?["encounterId"]?.AsString(null);
                if (string.IsNullOrWhiteSpace(fallbackId))
                    return new EncounterHudSnapshot { encounterId = null, remove = true };
                return new EncounterHudSnapshot
                {
                    encounterId = fallbackId,
                    status = (int)EncounterStatus.Inactive,
                    passive = true,
                    elapsedMs = 0,
                    timeLimitMs = 0,
                    speedkillLimitMs = 0,
                    bossName = null,
                    bossHealthPercent = 0,
                    bossWave = false,
                    aliveParticipants = 1,
                    totalParticipants = 1,
                    modifierName = "",
                    cooldownRemainingMs = 0,
                    challenges = new List<ChallengeEntry>()
                };
            }
        }

        private string BuildPassiveStatusText()
        {
            // Returns one line per encounter bound to this host, separated by '\n'.
            // Sent as the snapshot's modifierName, one status line per entry.
            try
            {
                // Returns null, not "", when nothing could be built, and the caller then sends "".
                // A failure on one encounter's line is logged and skipped without dropping the
                // other lines.
                if (!Api?.IsServer() ?? true) return null;
                var sapi = Api as ICoreServerAPI;
                var system = sapi?.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
                if (system == null) return null;
                var sb = new StringBuilder();
                var ids = GetEncounterIdsForCheck();
                if (ids == null) return null;
                foreach (var encId in ids)
                {
                    if (string.IsNullOrWhiteSpace(encId)) continue;
                    string line;
                    try { line = BuildEncounterStatusLine(encId, system, sapi); }
                    catch (Exception ex)
                    {
                        QuestLog.Warning("system/errors", "[InstancedEncounterMode.PassiveHud] BuildEncounterStatusLine failed for '{0}': {1}", encId, ex);
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(line);
                }
                return sb.Length > 0 ? sb.ToString() : null;
            }
            catch (Exception ex)
            {
                QuestLog.Error("system/errors", "[InstancedEncounterMode.PassiveHud] BuildPassiveStatusText failed: {0}", ex);
                return null;
            }
        }

        private string BuildEncounterStatusLine(string encounterId, EncounterRunnerSystem system, ICoreServerAPI sapi)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(encounterId)) return null;
                var encDef = system.GetDefinition(encounterId);
                string displayName = !string.IsNullOrWhiteSpace(encDef?.nameKey)
                    ? LocalizationUtils.GetSafe(encDef.nameKey)
                    : encounterId;

                // The line takes one of three forms: "<name> - M:SS" while cooldown time remains,
                // "<name> - ..." while Active or Preparing, and "<name> - <available label>"
                // otherwise, including after a cooldown has expired. The name is the localized
                // nameKey or the raw id.
                var runner = system.GetRunner(encounterId);
                if (runner?.Status == EncounterStatus.Cooldown && runner.State?.cooldownEndRealMs > 0)
                {
                    long remainingMs = runner.State.cooldownEndRealMs - sapi.World.ElapsedMilliseconds;
                    if (remainingMs > 0)
                    {
                        string cdText = FormatCooldownMs(remainingMs);
                        return displayName + " - " + cdText;
                    }
                }

                if (runner != null && (runner.Status == EncounterStatus.Active || runner.Status == EncounterStatus.Preparing))
                    return displayName + " - ...";

                string available = GetStatusLabel("hud-available");
                return displayName + " - " + available;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[InstancedEncounterMode.PassiveHud] BuildEncounterStatusLine internal failure for '{0}': {1}", encounterId, ex);
                return null;
            }
        }

        /// <summary>
        /// Rounds up to whole seconds. It returns H:MM from one hour on and M:SS below that, so
        /// 3725000 ms gives "1:02" and 65000 ms gives "1:05". Zero or negative input gives "0:00".
        /// </summary>
        private string FormatCooldownMs(long remainingMs)
        {
            // Compact H:MM or M:SS countdown for altar HUD statuses.
            if (remainingMs <= 0) return "0:00";
            long totalSeconds = (remainingMs + 999) / 1000; // ceil
            long minutes = totalSeconds / 60;
            long seconds = totalSeconds % 60;
            long hours = minutes / 60;
            minutes = minutes % 60;
            if (hours > 0) return $"{hours}:{minutes:D2}";
            return $"{minutes}:{seconds:D2}";
        }

        private string GetStatusLabel(string suffix)
        {
            // Prefer this encounter's own localization prefix so other packs
            // can supply status text, then the legacy key.
            string prefix = host?.GetEncounterDefinition()?.LocalizationPrefix ?? "brinevan";
            // Tries a key built from the host definition's localization prefix (or a fixed default
            // prefix), then a second fixed key. When neither resolves, the key built from the
            // prefix is returned as it is.
            string encounterKey = prefix + "-" + suffix;
            string legacyKey = "melnevio:encounter-" + suffix;
            if (HasHudText(encounterKey)) return LocalizationUtils.GetSafe(encounterKey);
            if (HasHudText(legacyKey)) return LocalizationUtils.GetSafe(legacyKey);
            return encounterKey;
        }

        private bool HasHudText(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            string value = LocalizationUtils.GetSafe(key);
            // A key counts as translated only when the lookup is not blank and differs from the
            // key, ignoring case.
            return !string.IsNullOrWhiteSpace(value) && !string.Equals(value, key, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
