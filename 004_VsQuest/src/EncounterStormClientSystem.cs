/*
 * Client mod system that turns the encounter HUD's latest snapshot into storm visuals and sound. A
 * 200 ms tick listener eases the current intensity toward the snapshot's stormIntensity. It then
 * drives, in order, an ambient modifier (fog density, fog colour, cloud darkness), a looping wind
 * sound, wave-change detection and a decaying camera shake. Both the snapshot and the encounter
 * definition come from EncounterHudClientSystem. A snapshot marked for removal drops the target to
 * zero, so the effects fade out. Dispose stops the tick and zeroes the modifier weights.
 */
using VsQuest.Systems.EncounterEngine;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Client-side visualization of encounter storms: fog, darkness, wind sound and screen shake.
    /// Uses values from the encounter config:
    /// - storm.maxFogDensity: fog density cap during storm
    /// - storm.maxDarkness: darkness scale
    /// - storm.fogColor: storm fog RGB color
    /// - difficulty.maxFogDensity: per-difficulty fog density override
    /// - difficulty.fogColor: per-difficulty fog color override
    /// </summary>
    public class EncounterStormClientSystem : ModSystem
    {
        #region Constants

        /// <summary>
        /// Key of the ambient modifier entry owned here. Effects are switched off by zeroing its
        /// weights, not by removing the entry.
        /// </summary>
        private const string ModifierKey = "brinevan:encounterstorm";
        private const float DefaultMaxFogDensity = 0.8f;
        private const float DefaultMaxDarkness = 0.5f;
        private static readonly float[] DefaultFogColor = { 0.7882353f, 0.6666667f, 0.2901961f };
        /// <summary>
        /// An intensity at or below this value counts as no storm, for both the visual cleanup and
        /// the wind sound.
        /// </summary>
        private const float SoundVolumeThreshold = 0.01f;

        #endregion

        #region Fields

        private ICoreClientAPI capi;
        private EncounterHudClientSystem hudClientSystem;
        private long tickListenerId;
        private ILoadedSound windSound;
        private float currentIntensity;
        private bool disposed;
        /// <summary>
        /// The wave last seen. The value -1 means none, so the first snapshot after a reset counts
        /// as a wave change.
        /// </summary>
        private int lastWave = -1;
        /// <summary>
        /// Together with shakeInitial and shakeDuration, this decays linearly from shakeInitial to
        /// zero over shakeDuration seconds.
        /// </summary>
        private float shakeRemaining;
        private float shakeInitial;
        private float shakeDuration = 1.0f;

        #endregion

        #region Lifecycle

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            hudClientSystem = api.ModLoader.GetModSystem<EncounterHudClientSystem>(true);
            // OnTick runs every 200 ms. The returned id is kept so Dispose can unregister the
            // listener.
            tickListenerId = api.Event.RegisterGameTickListener(OnTick, 200);
        }

        #endregion

        #region Tick Logic

        private void OnTick(float dt)
        {
            if (disposed || capi == null) return;

            var snap = hudClientSystem?.LastSnapshot;
            float targetIntensity = snap?.stormIntensity ?? 0f;

            // A removal snapshot forces a fade-out and resets lastWave, so the next encounter's
            // first wave shakes again.
            if (snap != null && snap.remove)
            {
                targetIntensity = 0f;
                lastWave = -1;
            }

            // Exponential easing with t = dt·2, clamped to 1. At a 0.2 s dt, t is 0.4, so
            // intensity moving from 0 toward 1 goes 0.4, 0.64, 0.784 over successive ticks.
            currentIntensity = Lerp(currentIntensity, targetIntensity, dt * 2.0f);
            ApplyStormEffects(currentIntensity);
            UpdateWindSound(currentIntensity);
            DetectWaveChange(snap);
            UpdateScreenShake(dt);
        }

        private void ApplyStormEffects(float intensity)
        {
            var mods = capi?.Ambient?.CurrentModifiers;
            if (mods == null) return;

            // ═══════════════════════════════════════════════════════════════
            // CLEANUP — disable modifier cleanly when no storm
            // ═══════════════════════════════════════════════════════════════
            if (intensity <= SoundVolumeThreshold)
            {
                // The weights go to zero but the entry stays, so a later storm reuses it.
                if (mods.TryGetValue(ModifierKey, out var cleanupMod))
                {
                    cleanupMod.FogDensity.Weight = 0f;
                    cleanupMod.FogMin.Weight = 0f;
                    cleanupMod.FogColor.Weight = 0f;
                    cleanupMod.CloudBrightness.Weight = 0f;
                }
                return;
            }

            // ═══════════════════════════════════════════════════════════════
            // STORM ACTIVE — resolve config data
            // Priority: difficulty-level → storm-level → hardcoded fallback
            // ═══════════════════════════════════════════════════════════════
            var snapshot = hudClientSystem?.LastSnapshot;
            var def = snapshot != null ? hudClientSystem?.GetDefinition(snapshot.encounterId) : null;
            var storm = def?.storm;

            // Determine values with fallback chain
            float maxDensity;
            // Difficulty-level fog density
            if (def?.difficulties != null
                && !string.IsNullOrWhiteSpace(snapshot?.difficultyId)
                && def.difficulties.TryGetValue(snapshot.difficultyId, out var diff)
                && diff.maxFogDensity >= 0f)
            {
                // A negative difficulty maxFogDensity falls through to the storm value or the
                // built-in default.
                maxDensity = diff.maxFogDensity;
            }
            else
            {
                maxDensity = storm?.maxFogDensity ?? DefaultMaxFogDensity;
            }

            // Darkness has no per-difficulty override, unlike density and colour.
            float maxDarkness = storm?.maxDarkness ?? DefaultMaxDarkness;
            float[] color = ResolveFogColor(snapshot, storm);

            // ═══════════════════════════════════════════════════════════════
            // APPLY MODIFIER
            // ═══════════════════════════════════════════════════════════════
            if (!mods.TryGetValue(ModifierKey, out var mod))
            {
                // The modifier is created on first use and stored under ModifierKey; later ticks
                // reuse the same object.
                mod = new AmbientModifier().EnsurePopulated();
                mods[ModifierKey] = mod;
            }

            // Example: maxDensity 0.8 at intensity 0.5 gives density 0.4 with weight 0.5. The
            // clamp keeps density within 0..maxDensity.
            float finalDensity = GameMath.Clamp(maxDensity * intensity, 0f, maxDensity);

            mod.FogDensity.Value = finalDensity;
            mod.FogDensity.Weight = intensity;

            mod.FogMin.Value = intensity * 0.02f;
            mod.FogMin.Weight = intensity * 0.5f;

            // Storm color applied via fog
            mod.FogColor.Value[0] = color[0];
            mod.FogColor.Value[1] = color[1];
            mod.FogColor.Value[2] = color[2];
            // Colour reaches full weight at half intensity: 0.25 gives weight 0.5, and 0.5 or more
            // gives 1.
            mod.FogColor.Weight = Math.Min(1f, 2f * intensity);

            // Darkness via cloud brightness reduction
            float darknessAmount = intensity * maxDarkness;
            // Example: intensity 1 with maxDarkness 0.5 gives cloud brightness 0.5 at weight 0.5.
            mod.CloudBrightness.Value = 1.0f - darknessAmount;
            mod.CloudBrightness.Weight = darknessAmount;
        }

        private void UpdateWindSound(float intensity)
        {
            if (capi == null) return;
            var snap = hudClientSystem?.LastSnapshot;

            // With no snapshot, a removal snapshot or near-zero intensity, a playing sound fades
            // out over 0.5 s. It is disposed in the callback, which also clears the field.
            if (snap == null || snap.remove || intensity <= SoundVolumeThreshold)
            {
                if (windSound != null && windSound.IsPlaying)
                {
                    windSound.FadeOut(0.5f, s => { s.Dispose(); windSound = null; });
                }
                return;
            }

            var storm = ResolveStormConfig(snap.encounterId);
            // No storm config means no sound, even while the visuals run on default values.
            if (storm == null) return;

            // A new loop starts at volume 0 at the player's position. The FadeTo below then raises
            // it, so the sound fades in.
            if (windSound == null || !windSound.IsPlaying)
            {
                windSound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation(storm.ambientSound),
                    ShouldLoop = true,
                    Position = capi.World.Player?.Entity?.Pos?.XYZ.ToVec3f() ?? new Vec3f(),
                    DisposeOnFinish = false,
                    Volume = 0f,
                    Pitch = 0.8f,
                    Range = storm.soundRange,
                    SoundType = EnumSoundType.Ambient
                });
                windSound?.Start();
            }

            if (windSound != null)
            {
                // Volume follows intensity on every tick. Example: maxSoundVolume 0.6 at intensity
                // 0.5 fades to 0.3 over 0.3 s.
                float targetVol = intensity * storm.maxSoundVolume;
                windSound.FadeTo(targetVol, 0.3f, s => { });
            }
        }

        private void DetectWaveChange(EncounterHudSnapshot snapshot)
        {
            if (snapshot == null || snapshot.remove) return;

            // Any change of wave number, including the first one seen, restarts the shake at
            // maxScreenShake. The shake duration is floored at 0.1 s.
            if (snapshot.currentWave != lastWave)
            {
                var storm = ResolveStormConfig(snapshot.encounterId);
                float shake = storm?.maxScreenShake ?? 0f;
                if (shake > 0f)
                {
                    shakeInitial = shake;
                    shakeRemaining = shake;
                    shakeDuration = Math.Max(0.1f, storm?.screenShakeDurationSeconds ?? 1f);
                }
            }

            lastWave = snapshot.currentWave;
        }

        private void UpdateScreenShake(float dt)
        {
            if (capi == null || shakeRemaining <= 0.01f) return;

            capi.World.SetCameraShake(shakeRemaining);
            // Linear decay: a shakeInitial of 0.6 over 1.5 s drops 0.4 per second, or 0.08 per 0.2
            // s tick. It snaps to zero once below 0.01.
            shakeRemaining -= (shakeInitial / shakeDuration) * dt;

            if (shakeRemaining < 0.01f) shakeRemaining = 0f;
        }

        #endregion

        #region Helpers

        private EncounterStormConfig ResolveStormConfig(string encounterId)
        {
            return hudClientSystem?.GetDefinition(encounterId)?.storm;
        }

        /// <summary>
        /// Fog color resolution: difficulty → storm → hardcoded fallback chain.
        /// </summary>
        private float[] ResolveFogColor(EncounterHudSnapshot snapshot, EncounterStormConfig storm)
        {
            // The difficulty colour wins only when it has at least three components. Otherwise the
            // storm colour is used, then the built-in default.
            if (snapshot != null && !string.IsNullOrWhiteSpace(snapshot.difficultyId))
            {
                var def = hudClientSystem?.GetDefinition(snapshot.encounterId);
                if (def?.difficulties != null && def.difficulties.TryGetValue(snapshot.difficultyId, out var diff))
                {
                    if (diff?.fogColor is { Length: >= 3 })
                        return diff.fogColor;
                }
            }

            return storm?.fogColor ?? DefaultFogColor;
        }

        private static float Lerp(float current, float target, float t)
        {
            t = GameMath.Clamp(t, 0f, 1f);
            return current + (target - current) * t;
        }

        #endregion

        #region Cleanup

        public override void Dispose()
        {
            // A second Dispose does nothing. The disposed flag also makes any pending OnTick
            // return early.
            if (disposed) return;
            disposed = true;

            if (capi != null && tickListenerId != 0)
            {
                capi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            // The sound is disposed immediately, without a fade.
            windSound?.Dispose();
            windSound = null;

            var mods = capi?.Ambient?.CurrentModifiers;
            if (mods != null && mods.TryGetValue(ModifierKey, out var mod))
            {
                mod.FogDensity.Weight = 0f;
                mod.FogMin.Weight = 0f;
                mod.FogColor.Weight = 0f;
                mod.CloudBrightness.Weight = 0f;
            }

            base.Dispose();
        }

        #endregion
    }
}
