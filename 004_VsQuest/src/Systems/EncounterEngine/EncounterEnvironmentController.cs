using System;
using System.Collections.Generic;
using ArcanumLib.Geometry;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest;
using VsQuest.Services;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Configuration for per-encounter environmental effects.
    /// Optional fields can be omitted.
    /// </summary>
    public class EncounterEnvironmentConfig
    {
        // === Weather (optional) ===
        public float fogDensity;
        /// <summary>
        /// Defaults to mid grey, given as three components.
        /// </summary>
        public float[] fogColor = new float[] { 0.5f, 0.5f, 0.5f };
        /// <summary>0-1. If > 0, apply ambient darkness modifier.</summary>
        public float darkness;
        /// <summary>0-1. If > 0, force rain intensity.</summary>
        public float rainIntensity;
        /// <summary>If true, override weather pattern during encounter and restore on end.</summary>
        public bool overrideWeather;
        /// <summary>Weather pattern code to set during encounter.</summary>
        public string weatherPatternCode;
        /// <summary>If true, restore previous weather when encounter ends.</summary>
        public bool restoreWeatherOnEnd = true;

        // === Ambient Sound (optional) ===
        /// <summary>Asset location for looping ambient sound (e.g. "game:sounds/environment/wind-strong").</summary>
        public string ambientSound;
        /// <summary>
        /// Volume and range are passed straight to PlaySoundAt on each replay.
        /// </summary>
        public float ambientSoundVolume = 0.5f;
        public float ambientSoundRange = 48f;

        // === Particles (optional) ===
        /// <summary>Particle type to spawn around the anchor. Uses ParticleEffectBuilder.</summary>
        public string particleType;
        /// <summary>Particle color override. 0 = use encounter color.</summary>
        public int particleColor;
        /// <summary>Number of particles to spawn per tick.</summary>
        public int particleCount = 5;
        /// <summary>Radius around the anchor for particle spawn.</summary>
        public float particleRadius = 30f;
        /// <summary>Height above the anchor for particle spawn.</summary>
        public float particleHeight = 20f;
        /// <summary>Particle spawn interval in milliseconds.</summary>
        public int particleIntervalMs = 500;

        // === Computed ===
        public bool IsActive => fogDensity > 0f || darkness > 0f || rainIntensity > 0f ||
                                overrideWeather || !string.IsNullOrWhiteSpace(ambientSound) ||
                                !string.IsNullOrWhiteSpace(particleType);
    }

    /// <summary>
    /// Controls per-encounter environmental effects during an active encounter.
    /// Supports weather overrides, ambient sounds, and particle effects.
    /// Effects are applied when encounter starts and removed/restored when it ends.
    /// Safe to dispose multiple times.
    /// </summary>
    public class EncounterEnvironmentController : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly EncounterEnvironmentConfig config;
        private readonly global::Vintagestory.API.MathTools.Vec3d anchorPos;
        private readonly int dimension;
        private readonly List<string> targetPlayerUids;
        /// <summary>
        /// A per-instance key, so cancelling this controller's ambient loop cannot cancel another
        /// controller's loop.
        /// </summary>
        private readonly string ambientSoundKey = $"encounter-ambient-{Guid.NewGuid():N}";

        private long particleTickId;
        private long ambientSoundCallbackId;
        private string previousWeatherPattern;
        private bool weatherOverridden;
        private bool active;
        private bool disposed;
        private readonly ParticleEffectBuilder particleBuilder = new ParticleEffectBuilder();

        public EncounterEnvironmentController(
            ICoreServerAPI sapi,
            EncounterEnvironmentConfig config,
            global::Vintagestory.API.MathTools.Vec3d anchorPos,
            int dimension,
            List<string> targetPlayerUids = null)
        {
            this.sapi = sapi;
            this.config = config;
            this.anchorPos = anchorPos;
            this.dimension = dimension;
            this.targetPlayerUids = targetPlayerUids ?? new List<string>();
        }

        /// <summary>Start environmental effects. Call when encounter begins.</summary>
        public void Start()
        {
            // Does nothing after Dispose or when the config enables no effect. In that case active
            // stays false, so a later Stop is a no-op.
            if (disposed || sapi == null || config == null || !config.IsActive)
                return;

            // Start has no guard against a second call. Calling it twice would register a second
            // particle listener and overwrite the id of the first.
            active = true;

            // Weather override
            if (config.overrideWeather && !string.IsNullOrWhiteSpace(config.weatherPatternCode))
            {
                try
                {
                    // Saves the current pattern so Stop can put it back. If the world has no
                    // pattern set, Stop removes the key again.
                    previousWeatherPattern = sapi.World.Config.GetString("weatherPattern", null);
                    sapi.World.Config.SetString("weatherPattern", config.weatherPatternCode);
                    weatherOverridden = true;
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterEnvironmentController] Failed to override weather: {0}", ex);
                }
            }

            // Ambient sound loop
            if (!string.IsNullOrWhiteSpace(config.ambientSound))
            {
                ScheduleAmbientSound();
            }

            // Particle spawning
            if (!string.IsNullOrWhiteSpace(config.particleType) && config.particleIntervalMs > 0)
            {
                // Particles need both a type and a positive interval; otherwise no listener is
                // registered.
                particleTickId = sapi.Event.RegisterGameTickListener(OnParticleTick, config.particleIntervalMs);
            }
        }

        /// <summary>Stop environmental effects. Call when encounter ends.</summary>
        public void Stop()
        {
            // Makes Stop idempotent, so the call from Dispose after an explicit Stop does nothing
            // more.
            if (!active) return;
            active = false;

            // Restore weather
            if (config?.restoreWeatherOnEnd == true && weatherOverridden)
            {
                try
                {
                    if (previousWeatherPattern == null)
                        sapi.World.Config.RemoveAttribute("weatherPattern");
                    else
                        sapi.World.Config.SetString("weatherPattern", previousWeatherPattern);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterEnvironmentController] Failed to restore weather: {0}", ex);
                }

                previousWeatherPattern = null;
                weatherOverridden = false;
            }

            // Stop particles
            if (particleTickId != 0)
            {
                sapi.Event.UnregisterGameTickListener(particleTickId);
                particleTickId = 0;
            }

            // Stop ambient sound
            if (ambientSoundCallbackId != 0)
            {
                // Cancels the pending deferred replay. Clearing the id lets a later schedule go
                // ahead.
                QuestDeferred.Cancel(ambientSoundKey);
                ambientSoundCallbackId = 0;
            }
        }

        /// <summary>Add a player to receive effects (e.g., when they join encounter).</summary>
        public void AddPlayer(string playerUid)
        {
            if (!string.IsNullOrWhiteSpace(playerUid) && !targetPlayerUids.Contains(playerUid))
                targetPlayerUids.Add(playerUid);
        }

        /// <summary>Remove a player from effects (e.g., when they leave encounter).</summary>
        public void RemovePlayer(string playerUid)
        {
            if (!string.IsNullOrWhiteSpace(playerUid))
                targetPlayerUids.Remove(playerUid);
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless and stops any further Start.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Stop();
        }

        #region Ambient Sound

        /// <summary>
        /// ambientSoundCallbackId works as a flag for a pending replay here, not as a real callback
        /// id. Setting it first prevents a second loop from being scheduled.
        /// </summary>
        private void ScheduleAmbientSound()
        {
            if (sapi == null || string.IsNullOrWhiteSpace(config.ambientSound) || ambientSoundCallbackId != 0)
                return;

            ambientSoundCallbackId = 1;
            // Replays every 2000 ms. The loop ends once active is cleared or the key is cancelled.
            QuestDeferred.Schedule(ambientSoundKey, () =>
            {
                if (!active || disposed) return;
                PlayAmbientSound();
                ambientSoundCallbackId = 0;
                ScheduleAmbientSound();
            }, 2000);
        }

        private void PlayAmbientSound()
        {
            try
            {
                // With no anchor the sound is skipped, but the loop keeps rescheduling.
                if (anchorPos != null)
                {
                    sapi.World.PlaySoundAt(
                        new AssetLocation(config.ambientSound),
                        anchorPos.X, anchorPos.Y + 1, anchorPos.Z,
                        null,
                        true,
                        config.ambientSoundRange,
                        config.ambientSoundVolume);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[EncounterEnvironmentController] Failed to play ambient sound: {0}", ex);
            }
        }

        #endregion

        #region Particles

        /// <summary>
        /// Exceptions are logged rather than thrown, so one failed spawn does not stop later ticks.
        /// </summary>
        private void OnParticleTick(float deltaTime)
        {
            if (!active || disposed || sapi == null || anchorPos == null)
                return;

            if (string.IsNullOrWhiteSpace(config.particleType))
                return;

            try
            {
                SpawnParticles();
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[EncounterEnvironmentController] Failed to spawn particles: {0}", ex);
            }
        }

        private void SpawnParticles()
        {
            var rand = sapi.World.Rand;
            // A color of 0 means use the shared environment color.
            int effectiveColor = config.particleColor != 0 ? config.particleColor : VsQuest.Constants.Colors.Environment;

            // One builder is reused, so each loop pass overwrites the position set by the previous
            // pass.
            var particleBuilder = this.particleBuilder;
            particleBuilder.Count(1, 2)
                .Color(effectiveColor)
                .Velocity(new global::Vintagestory.API.MathTools.Vec3f(0, 0.5f, 0), new global::Vintagestory.API.MathTools.Vec3f(0, 1.0f, 0))
                .Life(2.0f)
                .Gravity(0.5f)
                .Size(0.25f, 0.25f);

            // Each pass spawns one burst from a random point within particleRadius across the
            // ground and up to particleHeight above the anchor, drifting up to 1 block in each
            // axis.
            for (int i = 0; i < config.particleCount; i++)
            {
                // Random position in horizontal circle around the anchor
                var pos = PositionUtils.GetRandomHorizontalOffset(
                    anchorPos, 0, config.particleRadius, rand);

                // Random height above the anchor
                double height = anchorPos.Y + rand.NextDouble() * config.particleHeight;

                // Random spread for the end position
                double spreadX = (rand.NextDouble() - 0.5) * 2;
                double spreadY = (rand.NextDouble() - 0.5) * 2;
                double spreadZ = (rand.NextDouble() - 0.5) * 2;

                var origin = new global::Vintagestory.API.MathTools.Vec3d(
                    pos.X, height, pos.Z
                );
                var end = new global::Vintagestory.API.MathTools.Vec3d(
                    pos.X + spreadX, height + spreadY, pos.Z + spreadZ
                );

                sapi.World.SpawnParticles(particleBuilder.Position(origin, end).Build(), null);
            }
        }

        #endregion
    }
}
