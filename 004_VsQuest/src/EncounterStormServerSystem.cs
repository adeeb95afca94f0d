/*
 * While an encounter with a storm config runs, this system overrides the weather and wind patterns
 * of the weather region around the encounter's anchor. It puts the old patterns back when the
 * encounter completes, fails or starts its cooldown, all driven by quest event subscriptions.
 * encounterRegions maps each encounter to its region, and regionOverrides reference-counts
 * encounters per region, so the first one saves the original patterns and the last one restores
 * them. Automatic pattern changes are switched off while any override is held. A separate tick
 * spawns intensity-scaled particles around each active storm encounter.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Events;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Services;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    /// <summary>
    /// Weather control for encounter storms — overrides weather patterns
    /// for encounters configured to do so and spawns ambient storm particles.
    /// </summary>
    public class EncounterStormServerSystem : ModSystem
    {
        private ICoreServerAPI sapi;
        private EncounterRunnerSystem runnerSystem;
        private WeatherSystemServer weatherSystem;

        /// <summary>
        /// Kept so Dispose can end every event subscription made at startup.
        /// </summary>
        private readonly List<EventBusSubscription> _subscriptions = new List<EventBusSubscription>();

        /// <summary>
        /// Shared state for one weather region: how many encounters hold it, the pattern codes in
        /// place before the first override, and whether each override actually took effect.
        /// </summary>
        private sealed class RegionOverride
        {
            public int refs;
            public string previousWeather;
            public string previousWind;
            public bool weatherOverridden;
            public bool windOverridden;
        }

        private readonly Dictionary<(int x, int z), RegionOverride> regionOverrides = new Dictionary<(int x, int z), RegionOverride>();
        private readonly Dictionary<string, (int x, int z)> encounterRegions = new Dictionary<string, (int x, int z)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The engine's auto-change setting as it was before the first override, restored once no
        /// encounter holds a region.
        /// </summary>
        private bool previousAutoChange;

        private long particleTickId;
        /// <summary>
        /// Flips on every tick so particles are only spawned on every second call.
        /// </summary>
        private bool stormPass;
        private bool disposed;

        public override double ExecuteOrder() => 0.56;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            runnerSystem = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            weatherSystem = sapi.ModLoader.GetModSystem<WeatherSystemServer>(true);

            _subscriptions.Add(QuestEvents.Subscribe<EncounterStartedEvent>("encounter.started", OnEncounterStarted));
            _subscriptions.Add(QuestEvents.Subscribe<EncounterCompletedEvent>("encounter.completed", OnEncounterCompleted));
            _subscriptions.Add(QuestEvents.Subscribe<EncounterFailedEvent>("encounter.failed", OnEncounterFailed));
            _subscriptions.Add(QuestEvents.Subscribe<EncounterCooldownEvent>("encounter.cooldown.started", OnCooldownStarted));

            // With the skip in OnParticleTick, particles are spawned roughly every 600 ms.
            particleTickId = sapi.Event.RegisterGameTickListener(OnParticleTick, 300);
        }

        // --- Encounter lifecycle ---

        private void OnEncounterStarted(EncounterStartedEvent evt)
        {
            if (evt == null) return;
            var def = runnerSystem?.GetDefinition(evt.EncounterId);
            if (def?.storm == null) return;

            if (def.storm.overrideWeather && weatherSystem != null)
            {
                // A repeated start event for an already-registered encounter is ignored, so the
                // region's reference count is not raised twice.
                if (encounterRegions.ContainsKey(evt.EncounterId)) return;

                var anchor = GetAnchorPos(evt.EncounterId);
                if (anchor == null) return;

                int regionSize = sapi.WorldManager.RegionSize;
                // Integer division picks the region; e.g. anchor X 1000 with region size 512 gives
                // region X 1.
                var region = (anchor.X / regionSize, anchor.Z / regionSize);

                var sim = weatherSystem.getOrCreateWeatherSimForRegion(region.Item1, region.Item2);
                if (sim == null) return;

                // Checked before the encounter is added, so only the first active override saves
                // the auto-change setting and disables it.
                if (encounterRegions.Count == 0)
                {
                    previousAutoChange = weatherSystem.autoChangePatterns;
                    weatherSystem.autoChangePatterns = false;
                }

                // Original patterns are captured only when the region has no holder yet. A second
                // encounter in the same region reuses them, so the final restore returns to
                // pre-storm weather rather than the first encounter's storm.
                if (!regionOverrides.TryGetValue(region, out var ro))
                {
                    ro = new RegionOverride
                    {
                        previousWeather = sim.NewWePattern?.config?.Code,
                        previousWind = sim.CurWindPattern?.config?.Code
                    };
                    regionOverrides[region] = ro;
                }
                // Each registered encounter adds one reference, which RestoreWeather removes.
                ro.refs++;
                encounterRegions[evt.EncounterId] = region;
                ApplyWeatherOverrides(sim, def.storm, ro);
            }
        }

        private void OnEncounterCompleted(EncounterCompletedEvent evt)
        {
            if (evt == null) return;
            RestoreWeather(evt.EncounterId);
        }

        private void OnEncounterFailed(EncounterFailedEvent evt)
        {
            if (evt == null) return;
            RestoreWeather(evt.EncounterId);
        }

        private void OnCooldownStarted(EncounterCooldownEvent evt)
        {
            if (evt == null) return;
            RestoreWeather(evt.EncounterId);
        }

        // --- Weather management ---

        private void ApplyWeatherOverrides(WeatherSimulationRegion sim, EncounterStormConfig storm, RegionOverride ro)
        {
            if (!string.IsNullOrEmpty(storm.weatherPatternCode))
            {
                bool success = sim.SetWeatherPattern(storm.weatherPatternCode, true);
                // OR-assignment keeps a success from an earlier encounter in this region even if a
                // later pattern code fails.
                ro.weatherOverridden |= success;
                if (!success)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterStorm] Weather pattern '{0}' not found.",
                        storm.weatherPatternCode);
                }
            }

            if (!string.IsNullOrEmpty(storm.windPatternCode))
            {
                bool success = sim.SetWindPattern(storm.windPatternCode, true);
                ro.windOverridden |= success;
                if (!success)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterStorm] Wind pattern '{0}' not found.",
                        storm.windPatternCode);
                }
            }
        }

        /// <summary>
        /// Shared by the completed, failed and cooldown handlers.
        /// </summary>
        private void RestoreWeather(string encounterId)
        {
            if (string.IsNullOrEmpty(encounterId)) return;
            // Removing the mapping first means a second end event for the same encounter returns
            // here without decrementing the count again.
            if (!encounterRegions.Remove(encounterId, out var region)) return;
            if (weatherSystem == null) return;

            if (regionOverrides.TryGetValue(region, out var ro))
            {
                ro.refs--;
                // Patterns are restored only when the last encounter using this region ends.
                if (ro.refs <= 0)
                {
                    var sim = weatherSystem.getOrCreateWeatherSimForRegion(region.Item1, region.Item2);
                    if (sim != null)
                    {
                        // Restores only what was actually overridden and had a known previous
                        // code; otherwise the region keeps whatever pattern it has now.
                        if (ro.weatherOverridden && !string.IsNullOrEmpty(ro.previousWeather))
                            sim.SetWeatherPattern(ro.previousWeather, true);
                        if (ro.windOverridden && !string.IsNullOrEmpty(ro.previousWind))
                            sim.SetWindPattern(ro.previousWind, true);
                    }
                    regionOverrides.Remove(region);
                }
            }

            // Once no encounter holds any region, the saved auto-change setting is put back.
            if (encounterRegions.Count == 0)
            {
                weatherSystem.autoChangePatterns = previousAutoChange;
            }
        }

        /// <summary>
        /// Returns null when the encounter has no runner or state, which makes OnEncounterStarted
        /// skip the override.
        /// </summary>
        private BlockPos GetAnchorPos(string encounterId)
        {
            var runner = runnerSystem?.GetRunner(encounterId);
            if (runner?.State != null)
                return new BlockPos(runner.State.anchorX, runner.State.anchorY, runner.State.anchorZ, runner.State.anchorDim);
            return null;
        }

        // --- Ambient particle rain around storm centers ---

        private void OnParticleTick(float dt)
        {
            if (disposed || runnerSystem == null) return;
            stormPass = !stormPass;
            if (stormPass) return;

            foreach (var def in runnerSystem.GetDefinitions())
            {
                if (def?.storm == null) continue;
                var runner = runnerSystem.GetRunner(def.encounterId);
                if (runner == null || !runner.IsActive) continue;

                // Encounters with zero or negative intensity spawn no particles.
                float intensity = EncounterDefinitionHelpers.ComputeStormIntensity(def, runner.State);
                if (intensity <= 0) continue;

                SpawnStormParticles(def, runner, intensity);
            }
        }

        private void SpawnStormParticles(EncounterDefinition def, EncounterRunner runner, float intensity)
        {
            var storm = def.storm;
            // Offsets by 0.5 to centre on the anchor block.
            var center = new Vec3d(runner.State.anchorX + 0.5, runner.State.anchorY, runner.State.anchorZ + 0.5);

            var rand = sapi.World.Rand;
            // Count interpolates linearly between base and max and is truncated; e.g. base 10, max
            // 50, intensity 0.5 gives 10 + 40 × 0.5 = 30.
            int count = (int)(storm.baseParticleCount + (storm.maxParticleCount - storm.baseParticleCount) * intensity);
            int color = storm.particleColor;

            for (int i = 0; i < count; i++)
            {
                double angle = rand.NextDouble() * Math.PI * 2;
                // The distance lies between 30% and 100% of the storm radius, so particles fall in
                // a ring and the inner 30% stays clear.
                double dist = storm.stormRadius * (0.3 + rand.NextDouble() * 0.7);
                double px = center.X + Math.Cos(angle) * dist;
                double pz = center.Z + Math.Sin(angle) * dist;
                // Height is random between the anchor's Y and Y plus stormHeight.
                double py = center.Y + rand.NextDouble() * storm.stormHeight;

                // Adding π points the offset back toward the centre, so each particle's position
                // range leans inward by up to 0.3 × intensity blocks.
                float driftX = (float)(Math.Cos(angle + Math.PI) * 0.3 * intensity);
                float driftZ = (float)(Math.Sin(angle + Math.PI) * 0.3 * intensity);

                // Each loop iteration spawns two particles somewhere between the chosen point and
                // its inward-drifted end point.
                sapi.World.SpawnParticles(
                    new ParticleEffectBuilder()
                        .Count(2, 2)
                        .Color(color)
                        .Position(new Vec3d(px, py, pz), new Vec3d(px + driftX, py + 0.1, pz + driftZ))
                        .Velocity(new Vec3f(-0.05f, -0.02f, -0.05f), new Vec3f(0.05f, 0.04f, 0.05f))
                        .Life(2f)
                        .Gravity(-0.01f)
                        .Size(1.5f, 0.01f)
                        .Quad()
                        .Build(),
                    null);
            }
        }

        /// <summary>
        /// Clean up subscriptions and timers.
        /// </summary>
        public override void Dispose()
        {
            if (disposed) return;
            // Set first so repeated calls return early and any pending particle tick stops
            // running.
            disposed = true;

            foreach (var sub in _subscriptions)
                sub.Dispose();
            _subscriptions.Clear();

            if (sapi != null && particleTickId != 0)
            {
                sapi.Event.UnregisterGameTickListener(particleTickId);
                // Zeroed so the listener is not unregistered a second time.
                particleTickId = 0;
            }

            base.Dispose();
        }
    }
}
