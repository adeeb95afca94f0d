/*
 * Runs one boss-encounter block in two ways: a rotating "ambient" boss managed by a shared
 * orchestrator, or a "summon" altar where a player who holds the right quest starts a ritual that
 * spawns the boss. On the server, Initialize loads block and definition settings, registers the
 * block's anchor points, builds the fight subsystem and progression state, and joins the
 * orchestrator. The host's OnGameTick then drives anchor refresh, the ritual and collapse
 * animation, challenges, modifier rolls and the hologram data in that order. Interaction sends the
 * admin or info data to the client as block-entity packets, and an admin save comes back as a
 * packet that rewrites the configuration. State persists through the tree attribute pair, while
 * client and server each run their own tick to choose dormant, ready or active particles from the
 * shared fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using VsQuest.Constants;
using VsQuest.Services;
using VsQuest.Systems.Combat;
using VsQuest.Systems.EncounterEngine;
using VsQuest.Systems.EncounterEngine.Combat;
using VsQuest.Systems.BossLifecycle;
using VsQuest.Systems.Modifiers;

namespace VsQuest
{
    /// <summary>
    /// One instance belongs to one BlockEntityEncounterControl host. Api, Pos and Block are all
    /// read through that host, so until Initialize stores it they are null, and most members return
    /// early or null-propagate.
    /// </summary>
    public class AmbientEncounterMode : IEncounterMode
    {
        /// <summary>
        /// Id returned by RegisterGameTickListener for the server FX tick. Zero means nothing is
        /// registered, which DisposeAmbientFx relies on to skip the unregister call.
        /// </summary>
        private long ambientFxTickId;
        /// <summary>
        /// World ElapsedMilliseconds when the last ambient sound played. Because it starts at zero,
        /// the first sound plays as soon as elapsed time exceeds the current interval.
        /// </summary>
        private long lastAmbientSoundMs;
        /// <summary>
        /// Same throttle clock as lastAmbientSoundMs, but used only for the summoning sound during
        /// a ritual, so the two sounds keep separate cadences.
        /// </summary>
        private long lastSummonSoundMs;
        /// <summary>
        /// Client-side listener id for OnParticleTickClient. Zero means no client particle tick is
        /// active.
        /// </summary>
        private long particleTickId;

        /// <summary>
        /// Sound asset code from the block's attributes. It is null when the block or its
        /// attributes are missing, and TryPlayAmbientSound then plays nothing.
        /// </summary>
        private string AmbientSoundCode => Block?.Attributes?["ambientSound"].AsString();
        /// <summary>
        /// Interval in seconds between ambient sounds while the boss is alive. It defaults to 1.9
        /// both when the attribute is absent and when the block has no attributes at all.
        /// </summary>
        private float AmbientSoundIntervalAlive => Block?.Attributes?["ambientSoundIntervalAlive"].AsFloat(1.9f) ?? 1.9f;
        /// <summary>
        /// Interval in seconds between ambient sounds when no live boss is present. The default is
        /// 5 seconds, which is much sparser than the alive cadence.
        /// </summary>
        private float AmbientSoundIntervalDormant => Block?.Attributes?["ambientSoundIntervalDormant"].AsFloat(5f) ?? 5f;
        /// <summary>
        /// Seconds between summoning sounds while a ritual runs. The default is 2.
        /// </summary>
        private float SummonSoundInterval => Block?.Attributes?["summonSoundInterval"].AsFloat(2f) ?? 2f;
        /// <summary>
        /// Alias kept so the server tick reads a single flag. The value comes from the FX style
        /// first and falls back to the block attribute, which defaults to true.
        /// </summary>
        private bool ServerAmbientParticlesEnabled => FxServerAmbientParticlesEnabled;

        /// <summary>
        /// Starts the server-side ambient FX tick. Its period comes from the FX style's
        /// ready.serverTickMs and falls back to 250 ms when no style or value is set.
        /// </summary>
        private void InitializeAmbientFx()
        {
            // When Api is null, !Api?.IsServer() is null and ?? true makes the guard return. A
            // host-less or client instance is therefore treated the same way. The same pattern
            // recurs throughout the class.
            if (!Api?.IsServer() ?? true) return;

            int tickMs = fxStyle?.ready?.serverTickMs ?? 250;
            ambientFxTickId = Api.Event.RegisterGameTickListener(OnAmbientFxTick, tickMs);
        }

        /// <summary>
        /// Stops the server FX tick. It is called from both removal and unload, so it has to cope
        /// with a listener that is already gone.
        /// </summary>
        private void DisposeAmbientFx()
        {
            if (!Api?.IsServer() ?? true) return;
            if (ambientFxTickId != 0)
            {
                Api.Event.UnregisterGameTickListener(ambientFxTickId);
                // Resetting the id to zero turns a second dispose, for example removal followed by
                // unload, into a no-op instead of a second unregister.
                ambientFxTickId = 0;
            }
        }

        /// <summary>
        /// Server tick that chooses this tick's visual and audio state. A collapse suppresses
        /// everything, a running ritual plays only the summoning sound, a live boss shows active
        /// particles, and otherwise the block shows dormant (cooldown or already summoned) or ready
        /// effects. It also clears a spawned-entity id whose entity has died or vanished.
        /// </summary>
        private void OnAmbientFxTick(float dt)
        {
            if (Api?.World == null || !Api.IsServer()) return;
            if (Pos == null) return;
            // While the collapse animation runs (CollapseDurationMs, 2500 ms), TickSummonRitual
            // owns the visuals, so this tick adds nothing on top.
            if (collapsing) return;

            // During a ritual only the summoning sound throttle runs; the ritual's own progress
            // callbacks produce the particles.
            if (summoning)
            {
                TryPlaySummoningSound();
                return;
            }

            bool bossIsAlive = false;
            // An id of zero means no boss is tracked, so the entity lookup is skipped and the boss
            // counts as not alive.
            if (spawnedEntityId > 0)
            {
                try
                {
                    var sapi = Api as ICoreServerAPI;
                    var spawnedEntity = sapi?.World?.GetEntityById(spawnedEntityId);
                    bossIsAlive = spawnedEntity != null && spawnedEntity.Alive;
                    if (!bossIsAlive && spawnedEntityId > 0)
                    {
                        // Clear stale entity reference when entity is dead or gone
                        spawnedEntityId = 0;
                        // The fight subsystem keeps its own copy of the id, so it is cleared here
                        // too. MarkDirty with redraw lets the cleared id reach storage and the
                        // client, whose particle tick tests spawnedEntityId > 0.
                        if (fightSubsystem != null) fightSubsystem.SpawnedEntityId = 0;
                        host?.MarkDirty(redrawOnClient: true);
                    }
                }
                catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[AmbientEncounterMode]"); }
            }

            if (bossIsAlive)
            {
                if (ServerAmbientParticlesEnabled)
                    SpawnServerActiveParticles();
                TryPlayAmbientSound(true);
                // A live boss ends the "summoned this cycle" state. Once the boss is gone the
                // block shows dormant during a cooldown or ready after it, rather than staying
                // dormant.
                summonTriggeredThisCycle = false;
            }
            else
            {
                // A missing calendar gives 0 hours, so any positive deadUntilTotalHours then
                // counts as a cooldown.
                double nowHours = Api.World.Calendar?.TotalHours ?? 0;
                bool isCooldown = deadUntilTotalHours > nowHours;

                if (ServerAmbientParticlesEnabled)
                {
                    // Example: deadUntil 130 and now 120 gives a cooldown, so dormant particles
                    // show. With deadUntil 0 and no summon this cycle, ready particles show
                    // instead.
                    if (isCooldown || summonTriggeredThisCycle)
                        SpawnServerDormantParticles();
                    else
                        SpawnServerReadyParticles();
                }

                TryPlayAmbientSound(false);
            }
        }

        /// <summary>
        /// Shows the live-boss look. A configured active style is delegated to EncounterFxSpawner
        /// with the style's effective Y offset and the current tier. Without a style a fixed
        /// built-in burst is used.
        /// </summary>
        private void SpawnServerActiveParticles()
        {
            float yOff = EffectiveFxYOffset;
            var stateStyle = fxStyle?.active;
            if (stateStyle != null)
            {
                EncounterFxSpawner.SpawnAmbientState(Api.World, Pos, yOff, stateStyle, tier);
                return;
            }

            // Built-in effects are centred on the block's horizontal middle (+0.5) and raised by
            // the yOffset field.
            double cx = Pos.X + 0.5;
            double cy = Pos.Y + yOffset;
            double cz = Pos.Z + 0.5;

            // 4 to 8 particles start in a 0.8 x 0.5 x 0.8 box and rise at 0.4 to 0.7. Slightly
            // negative gravity keeps them drifting upward over their 4-second life.
            Api.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(4, 8)
                .Color(Colors.AmbientAlive)
                .Position(new Vec3d(cx - 0.4, cy, cz - 0.4),
                          new Vec3d(cx + 0.4, cy + 0.5, cz + 0.4))
                .Velocity(new Vec3f(-0.05f, 0.4f, -0.05f),
                          new Vec3f(0.05f, 0.7f, 0.05f))
                .Life(4f)
                .Gravity(-0.01f)
                .Size(0.6f, 1.35f)
                .Build());
        }

        /// <summary>
        /// Dormant look, used during cooldown or after a summon this cycle. A configured dormant
        /// style takes over; otherwise a small, slow built-in puff is used.
        /// </summary>
        private void SpawnServerDormantParticles()
        {
            float yOff = EffectiveFxYOffset;
            var stateStyle = fxStyle?.dormant;
            if (stateStyle != null)
            {
                EncounterFxSpawner.SpawnAmbientState(Api.World, Pos, yOff, stateStyle, tier);
                return;
            }

            double cx = Pos.X + 0.5;
            double cy = Pos.Y + yOffset;
            double cz = Pos.Z + 0.5;

            // Only 1 to 3 particles in a 0.6-wide box, with slower rise and shorter life than the
            // active burst, so the idle state reads as quieter.
            Api.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(1, 3)
                .Color(Colors.AmbientDormant)
                .Position(new Vec3d(cx - 0.3, cy, cz - 0.3),
                          new Vec3d(cx + 0.3, cy + 0.3, cz + 0.3))
                .Velocity(new Vec3f(-0.02f, 0.15f, -0.02f),
                          new Vec3f(0.02f, 0.3f, 0.02f))
                .Life(2.5f)
                .Gravity(-0.005f)
                .Size(0.45f, 0.9f)
                .Build());
        }

        /// <summary>
        /// Ready look, meaning no boss and no cooldown. A configured ready style takes over;
        /// otherwise a rising column plus one orbiting spark is spawned.
        /// </summary>
        private void SpawnServerReadyParticles()
        {
            float yOff = EffectiveFxYOffset;
            var stateStyle = fxStyle?.ready;
            if (stateStyle != null)
            {
                EncounterFxSpawner.SpawnAmbientState(Api.World, Pos, yOff, stateStyle, tier);
                return;
            }

            double cx = Pos.X + 0.5;
            double cy = Pos.Y + yOffset;
            double cz = Pos.Z + 0.5;

            Api.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(3, 6)
                .Color(Colors.AmbientReady)
                .Position(new Vec3d(cx - 0.5, cy, cz - 0.5),
                          new Vec3d(cx + 0.5, cy + 0.5, cz + 0.5))
                .Velocity(new Vec3f(-0.04f, 0.3f, -0.04f),
                          new Vec3f(0.04f, 0.6f, 0.04f))
                .Life(3f)
                .Gravity(-0.015f)
                .Size(0.5f, 1.1f)
                .Build());

            var rand = Api.World.Rand;
            // The spark circles the centre at radius 0.8, with one revolution every 400 x 2π ≈
            // 2513 ms of world time. Example: at 1000 ms the angle is 2.5 rad, which puts the
            // spark near cx - 0.64, cz + 0.48.
            double angle = (Api.World.ElapsedMilliseconds / 400.0) % (Math.PI * 2);
            double sx = cx + Math.Cos(angle) * 0.8;
            double sz = cz + Math.Sin(angle) * 0.8;
            // The spark appears 0.5 to 1.0 above the column base and lives only 0.8 s, so each
            // tick leaves a short trail point along the circle.
            Api.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(1, 2)
                .Color(Colors.AmbientReadySpark)
                .Position(new Vec3d(sx - 0.1, cy + 0.5, sz - 0.1),
                          new Vec3d(sx + 0.1, cy + 1.0, sz + 0.1))
                .Velocity(new Vec3f(0, 0.1f, 0),
                          new Vec3f(0, 0.2f, 0))
                .Life(0.8f)
                .Gravity(-0.01f)
                .Size(0.3f, 0.5f)
                .Build());
        }

        /// <summary>
        /// Throttled ambient sound. It does nothing without a sound code and uses the alive or
        /// dormant interval from the block attributes. A live boss plays louder and carries
        /// farther: volume 0.25 with range 14, against 0.12 with range 10.
        /// </summary>
        private void TryPlayAmbientSound(bool isAlive)
        {
            string soundCode = AmbientSoundCode;
            if (string.IsNullOrWhiteSpace(soundCode)) return;

            long now = Api.World.ElapsedMilliseconds;
            // The interval is converted from seconds to milliseconds. Example: the 1.9 s alive
            // default becomes 1900 ms, so the sound repeats at most every 1.9 s of world time.
            int intervalMs = (int)((isAlive ? AmbientSoundIntervalAlive : AmbientSoundIntervalDormant) * 1000f);
            if (now - lastAmbientSoundMs < intervalMs) return;

            // The timestamp is updated before playing, so a play call that throws still waits a
            // full interval before the next attempt.
            lastAmbientSoundMs = now;
            double cx = Pos.X + 0.5;
            // The sound plays one block above the block's origin, at its horizontal centre.
            double cy = Pos.Y + 1.0;
            double cz = Pos.Z + 0.5;
            float volume = isAlive ? 0.25f : 0.12f;
            float range = isAlive ? 14f : 10f;

            try
            {
                Api.World.PlaySoundAt(new AssetLocation(soundCode),
                    cx, cy, cz, null, true, range, volume);
            }
            catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[AmbientEncounterMode]"); }
        }

        /// <summary>
        /// Summoning sound whose loudness follows ritual progress. The final volume is (0.6 +
        /// progress x 0.8) x 0.4. Example: progress 0 gives 0.24 and progress 1 gives 0.56. With no
        /// ritual object, progress counts as 0.
        /// </summary>
        private void TryPlaySummoningSound()
        {
            long now = Api.World.ElapsedMilliseconds;
            if (now - lastSummonSoundMs < (int)(SummonSoundInterval * 1000f)) return;
            lastSummonSoundMs = now;

            // ritualBrick is null between rituals, so the fallback to 0 keeps this call valid even
            // if summoning is set without one.
            float progress = ritualBrick?.Progress ?? 0f;
            float volume = 0.6f + progress * 0.8f;
            try
            {
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/translocate-active"),
                    Pos.X + 0.5, Pos.Y + 1, Pos.Z + 0.5, null, true, 24, volume * 0.4f);
            }
            catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[AmbientEncounterMode]"); }
        }

        /// <summary>
        /// Writes admin leash overrides onto the encounter definition's boss entries by list
        /// position. Only positive override values replace the configured leashRange or
        /// outOfCombatLeashRange; zero or negative values leave the definition's range as it is.
        /// </summary>
        private void ApplyLeashOverridesToConfig()
        {
            if (!Api?.IsServer() ?? true) return;

            var def = host?.GetEncounterDefinition();
            if (def?.mode?.bosses == null) return;

            for (int i = 0; i < def.mode.bosses.Count; i++)
            {
                var boss = def.mode.bosses[i];
                if (boss == null) continue;

                // Example: overrides [0, 25] with three bosses leave boss 0 unchanged, set boss 1
                // to 25, and leave boss 2 unchanged because the array is shorter than the list.
                if (leashOverrides != null && i < leashOverrides.Length && leashOverrides[i] > 0f)
                    boss.leashRange = leashOverrides[i];

                if (oocLeashOverrides != null && i < oocLeashOverrides.Length && oocLeashOverrides[i] > 0f)
                    boss.outOfCombatLeashRange = oocLeashOverrides[i];
            }
        }

        /// <summary>
        /// Id of this block's point in the ambient anchor store. It is built from dimension and
        /// coordinates on first registration and then persisted, so it stays stable across reloads.
        /// </summary>
        private string anchorId;
        /// <summary>
        /// Per-boss leash overrides from the admin GUI, indexed like def.mode.bosses. They are
        /// persisted as raw float bytes and reapplied by ApplyLeashOverridesToConfig.
        /// </summary>
        private float[] leashOverrides;
        private float[] oocLeashOverrides;
        /// <summary>
        /// Vertical offset used for built-in particles, the summon spawn point and the anchor
        /// point's YOffset. It comes from the saved tree, the block attribute or the admin GUI.
        /// </summary>
        private float yOffset;
        private string fxStyleId;
        /// <summary>
        /// Resolved style object for fxStyleId. When it is null, every effect uses its built-in
        /// fallback.
        /// </summary>
        private EncounterFxStyle fxStyle;
        private EncounterFxStyleSystem fxStyleSystem;
        private bool arenaEnabled;
        private bool arenaKeepInventory;
        private float arenaYOffset;
        private float arenaRespawnRadius = 5f;
        /// <summary>
        /// arenaRadius is not written to the tree. TryRegisterArenaAnchor resolves a non-positive
        /// value through the definition's fallback chain and keeps the result.
        /// </summary>
        private float arenaRadius = -1f; // -1 = auto
        private int arenaSpawnDelayMs = 500;
        private bool arenaPvpDisabled;
        private bool arenaPreserveDiet = true;
        /// <summary>
        /// Set once the arena fields have come from the definition, the saved tree or admin data.
        /// Initialize uses it so a saved configuration is not overwritten by definition defaults.
        /// </summary>
        private bool arenaAnchorLoaded;

        /// <summary>
        /// Tree attribute keys for this block's persisted settings. Renaming one means older saves
        /// no longer match it, and the field keeps its default on load.
        /// </summary>
        private const string AttrAnchorId = "brinevan:ambient:anchorId";
        private const string AttrLeashOverrides = "brinevan:ambient:leashOverrides";
        private const string AttrOocLeashOverrides = "brinevan:ambient:oocLeashOverrides";
        private const string AttrYOffset = "brinevan:ambient:yOffset";
        private const string AttrArenaEnabled = "brinevan:ambient:arenaEnabled";
        private const string AttrArenaKeepInventory = "brinevan:ambient:arenaKeepInventory";
        private const string AttrArenaYOffset = "brinevan:ambient:arenaYOffset";
        private const string AttrArenaRespawnRadius = "brinevan:ambient:arenaRespawnRadius";
        private const string AttrArenaSpawnDelayMs = "brinevan:ambient:arenaSpawnDelayMs";
        private const string AttrArenaPvpDisabled = "brinevan:ambient:arenaPvpDisabled";

        /// <summary>
        /// Registers this block as a point in the ambient anchor store under the encounter id. It
        /// runs from Initialize, placement, config save and every server OnGameTick, so the store
        /// keeps getting the current position and yOffset. Without an encounter id nothing is
        /// registered.
        /// </summary>
        private void TryRegisterAnchor()
        {
            if (!Api?.IsServer() ?? true) return;
            if (string.IsNullOrWhiteSpace(host?.EncounterId)) return;

            if (string.IsNullOrWhiteSpace(anchorId))
            {
                // Example: dimension 0 at 100, 64, -20 yields "brinevan:ambient:0:100:64:-20". An
                // id set earlier, for example loaded from the tree, is never rebuilt.
                anchorId = $"brinevan:ambient:{Pos.dimension}:{Pos.X}:{Pos.Y}:{Pos.Z}";
                // MarkDirty ensures the newly generated id is saved, so the next load reuses it
                // rather than minting it again.
                host?.MarkDirty(redrawOnClient: true);
            }

            try
            {
                var store = GetAmbientAnchorStore();
                if (store == null) return;

                var point = new AmbientAnchorPoint
                {
                    AnchorId = anchorId,
                    X = Pos.X,
                    Y = Pos.Y,
                    Z = Pos.Z,
                    Dimension = Pos.dimension,
                    YOffset = yOffset,
                    Order = 0
                };

                // Any store failure is logged rather than thrown, because this runs inside the
                // per-tick path.
                store.RegisterPoint(host.EncounterId, point);
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode] TryRegisterAnchor: {0}", ex);
            }
        }

        /// <summary>
        /// Fetches the store through the runner mod system. It returns null when that system or its
        /// store is missing, and callers then skip registration.
        /// </summary>
        private AmbientAnchorStore GetAmbientAnchorStore()
        {
            var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
            return runnerSystem?.GetAmbientAnchorStore();
        }

        /// <summary>
        /// Copies every arena setting, including radius and preserveDiet, from the definition's
        /// arenaAnchor section. When the section is missing nothing changes and arenaAnchorLoaded
        /// stays false.
        /// </summary>
        private void LoadArenaDefaultsFromDefinition()
        {
            var def = host?.GetEncounterDefinition()?.mode?.arenaAnchor;
            if (def == null) return;

            arenaEnabled = def.enabled;
            arenaKeepInventory = def.keepInventory;
            arenaYOffset = def.yOffset;
            arenaRespawnRadius = def.respawnRadius;
            arenaRadius = def.arenaRadius;
            arenaSpawnDelayMs = def.spawnDelayMs;
            arenaPvpDisabled = def.pvpDisabled;
            arenaPreserveDiet = def.preserveDiet;
            arenaAnchorLoaded = true;
        }

        /// <summary>
        /// Re-registers this block in the respawn registry with the current arena settings.
        /// Unregistering first means a changed setting replaces the old entry, and a disabled arena
        /// simply ends up without one.
        /// </summary>
        private void TryRegisterArenaAnchor()
        {
            if (!Api?.IsServer() ?? true) return;
            if (Pos == null) return;

            TryUnregisterArenaAnchor();

            if (!arenaEnabled) return;

            var def = host?.GetEncounterDefinition();

            // Auto radius fallback order: arenaAnchor.arenaRadius, then hologram range, then
            // activationRange, then zoneRadius, then 40. Example: arenaRadius 0 and hologram range
            // 32 resolve to 32. Because the field then stays positive, later calls keep 32.
            if (arenaRadius <= 0)
            {
                if ((def?.mode?.arenaAnchor is { } arenaCfg) && arenaCfg.arenaRadius > 0)
                    arenaRadius = arenaCfg.arenaRadius;
                else if ((def?.hologram?.range ?? 0) > 0)
                    arenaRadius = def.hologram.range;
                else if (def?.mode?.activationRange > 0)
                    arenaRadius = def.mode.activationRange;
                else if (def?.zoneRadius > 0)
                    arenaRadius = def.zoneRadius;
                else
                    arenaRadius = 40f;
            }

            var registry = Api.ModLoader?.GetModSystem<EncounterRespawnRegistry>(true);
            if (registry == null) return;

            try
            {
                // A fresh BlockPos carrying the dimension is passed. TryUnregisterArenaAnchor
                // builds an equal position, so both calls refer to the same coordinates.
                registry.RegisterAnchor(
                    new BlockPos(Pos.X, Pos.Y, Pos.Z, Pos.dimension),
                    arenaYOffset, arenaKeepInventory, arenaRespawnRadius,
                    arenaSpawnDelayMs, arenaPvpDisabled, arenaPreserveDiet,
                    arenaRadius);
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode] Failed to register arena anchor: {0}", ex);
            }
        }

        /// <summary>
        /// Removes this block's entry from the respawn registry. Errors are logged, so removal and
        /// re-registration continue even when the registry rejects the call.
        /// </summary>
        private void TryUnregisterArenaAnchor()
        {
            if (!Api?.IsServer() ?? true) return;
            if (Pos == null) return;

            var registry = Api.ModLoader?.GetModSystem<EncounterRespawnRegistry>(true);
            if (registry == null) return;

            try
            {
                registry.UnregisterAnchor(new BlockPos(Pos.X, Pos.Y, Pos.Z, Pos.dimension));
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode] Failed to unregister arena anchor: {0}", ex);
            }
        }

        // ---- Challenge Subsystem ----

        internal void TryInitializeChallenges() => fightSubsystem?.TryInitializeChallenges(tier);
        /// <summary>
        /// These fight-subsystem wrappers do nothing, or return empty, false or null, when the
        /// subsystem is absent. That is the case on the client, before InitializeFightSubsystem,
        /// after unload, and when the definition has no mode.
        /// </summary>
        internal void RestoreFightInstancesForPlayer(IServerPlayer player) =>
            fightSubsystem?.RestoreFightInstancesForPlayer(player);
        /// <summary>
        /// After rebuilding challenges and HUD for the current tier, the subsystem gets the
        /// modifier system and active modifier key again, so its new state carries the current
        /// roll.
        /// </summary>
        internal void ReinitializeChallengesAndHud()
        {
            fightSubsystem?.ReinitializeChallengesAndHud(tier);
            if (fightSubsystem != null)
            {
                fightSubsystem.ModifierSystem = modifierSystem;
                fightSubsystem.ActiveModifierKey = activeModifierKey;
            }
        }

        // ---- Boss Combat Integration ----

        internal void OnBossFightStart(string playerUid, string questId, string bossKey, int variant)
            => fightSubsystem?.OnBossFightStart(playerUid, questId, bossKey, variant);

        /// <summary>
        /// Combat events from the boss systems are routed to the fight subsystem, which tracks
        /// fight instances per player and quest.
        /// </summary>
        internal void OnBossDefeated(string bossKey, string questId, int variant)
            => fightSubsystem?.OnBossDefeated(bossKey, questId, variant);

        internal void DispatchCombatEvent(string playerUid, string questId, CombatEvent ev)
            => fightSubsystem?.DispatchCombatEvent(playerUid, questId, ev);

        internal void SoftResetForBoss(string bossKey) =>
            fightSubsystem?.SoftResetForBoss(bossKey);

        internal void SoftResetForQuest(string questId, string playerUid) =>
            fightSubsystem?.SoftResetForQuest(questId, playerUid);

        /// <summary>
        /// A new empty list is returned rather than null, so callers can iterate without a null
        /// check.
        /// </summary>
        internal List<EncounterChallengeConditionStatusEntry> GetChallengeConditionStatuses(string playerUid, string questId) =>
            fightSubsystem?.GetChallengeConditionStatuses(playerUid, questId) ?? new List<EncounterChallengeConditionStatusEntry>();

        internal List<string> GetCompletedChallenges(string playerUid, string questId) =>
            fightSubsystem?.GetCompletedChallenges(playerUid, questId) ?? new List<string>();

        internal bool HasActiveFightInstance(string playerUid, string questId) =>
            fightSubsystem?.HasActiveFightInstance(playerUid, questId) ?? false;

        internal Dictionary<string, ChallengeStatus> GetPlayerChallengeStatuses(string playerUid, string questId) =>
            fightSubsystem?.GetPlayerChallengeStatuses(playerUid, questId) ?? new Dictionary<string, ChallengeStatus>();

        internal IEnumerable<EncounterFightInstance> GetActiveFightInstances() =>
            fightSubsystem?.GetActiveFightInstances() ?? new List<EncounterFightInstance>();

        internal EncounterHudSnapshot GetChallengeHudData(IServerPlayer player) =>
            fightSubsystem?.GetChallengeHudData(player);

        /// <summary>
        /// Returns (null, null) when there is no subsystem, and callers must handle both tuple
        /// parts being null.
        /// </summary>
        internal (string nameText, string bossLine) GetStaticHudData() =>
            fightSubsystem?.GetStaticHudData() ?? (null, null);

        internal bool IsPlayerInHudRange(IServerPlayer player) =>
            fightSubsystem?.IsPlayerInHudRange(player) ?? false;

        // ---- Serialization & GUI ----

        private const string AttrBossKeys = "brinevan:ambient:bossKeys";
        /// <summary>
        /// Per-boss enabled flags are stored as one byte each, 1 for enabled and 0 for disabled, in
        /// the same order as the saved boss keys.
        /// </summary>
        private const string AttrBossEnabled = "brinevan:ambient:bossEnabled";

        /// <summary>
        /// Parallel arrays keyed by boss key, not by definition order. Empty arrays mean every boss
        /// counts as enabled in IsBossEnabled.
        /// </summary>
        private string[] bossKeys = Array.Empty<string>();
        private bool[] bossEnabled = Array.Empty<bool>();

        /// <summary>
        /// Client-side dialogs. Each is cleared by its own OnClosed handler, so a later packet
        /// opens a new one.
        /// </summary>
        private AmbientEncounterControlGui adminDlg;
        private AmbientEncounterInfoGui infoDlg;

        /// <summary>
        /// Writes summon state first, then anchor, arena, boss flags, hologram fields and leash
        /// overrides. Blank strings and empty arrays are skipped, so on load their fields keep
        /// whatever value they already hold.
        /// </summary>
        public void ToTreeAttributes(ITreeAttribute tree)
        {
            SerializeSummonState(tree);

            if (!string.IsNullOrWhiteSpace(anchorId))
                tree.SetString(AttrAnchorId, anchorId);
            tree.SetFloat(AttrYOffset, yOffset);
            tree.SetBool(AttrArenaEnabled, arenaEnabled);
            tree.SetBool(AttrArenaKeepInventory, arenaKeepInventory);
            tree.SetFloat(AttrArenaYOffset, arenaYOffset);
            tree.SetFloat(AttrArenaRespawnRadius, arenaRespawnRadius);
            tree.SetInt(AttrArenaSpawnDelayMs, arenaSpawnDelayMs);
            tree.SetBool(AttrArenaPvpDisabled, arenaPvpDisabled);

            if (bossKeys != null && bossKeys.Length > 0)
                tree[AttrBossKeys] = new StringArrayAttribute(bossKeys);

            if (bossEnabled != null && bossEnabled.Length > 0)
            {
                // Example: flags [true, false, true] are saved as bytes 1, 0, 1.
                byte[] bytes = new byte[bossEnabled.Length];
                for (int i = 0; i < bossEnabled.Length; i++) bytes[i] = (byte)(bossEnabled[i] ? 1 : 0);
                tree.SetBytes(AttrBossEnabled, bytes);
            }

            if (!string.IsNullOrWhiteSpace(holoNameKey)) tree.SetString(AttrHoloNameKey, holoNameKey);
            if (!string.IsNullOrWhiteSpace(holoBossNameKey)) tree.SetString(AttrHoloBossNameKey, holoBossNameKey);
            tree.SetBool(AttrHoloBossDead, holoBossDead);
            tree.SetInt(AttrHoloDisplayValue, holoDisplayValue);
            tree.SetInt(AttrHoloRespawnValue, holoRespawnValue);
            if (!string.IsNullOrWhiteSpace(holoRotationKey)) tree.SetString(AttrHoloRotationKey, holoRotationKey);
            if (!string.IsNullOrWhiteSpace(holoRespawnKey)) tree.SetString(AttrHoloRespawnKey, holoRespawnKey);
            if (!string.IsNullOrWhiteSpace(holoNextBossNameKey)) tree.SetString(AttrHoloNextBossNameKey, holoNextBossNameKey);

            if (leashOverrides != null && leashOverrides.Length > 0)
            {
                // The floats are stored as their raw 4-byte representations in machine byte order.
                // Example: [25f, 0f] becomes 8 bytes, and FromTreeAttributes reverses this with
                // the same BlockCopy.
                byte[] bytes = new byte[leashOverrides.Length * sizeof(float)];
                Buffer.BlockCopy(leashOverrides, 0, bytes, 0, bytes.Length);
                tree.SetBytes(AttrLeashOverrides, bytes);
            }

            if (oocLeashOverrides != null && oocLeashOverrides.Length > 0)
            {
                byte[] bytes = new byte[oocLeashOverrides.Length * sizeof(float)];
                Buffer.BlockCopy(oocLeashOverrides, 0, bytes, 0, bytes.Length);
                tree.SetBytes(AttrOocLeashOverrides, bytes);
            }
        }

        /// <summary>
        /// Hologram keys. These fields are computed on the server and synced to the client through
        /// the tree, where GetHologramText reads them.
        /// </summary>
        private const string AttrHoloNameKey = "brinevan:ambient:holoNameKey";
        private const string AttrHoloBossNameKey = "brinevan:ambient:holoBossNameKey";
        private const string AttrHoloBossDead = "brinevan:ambient:holoBossDead";
        private const string AttrHoloDisplayValue = "brinevan:ambient:holoDisplayValue";
        private const string AttrHoloRespawnValue = "brinevan:ambient:holoRespawnValue";
        private const string AttrHoloRotationKey = "brinevan:ambient:holoRotationKey";
        private const string AttrHoloRespawnKey = "brinevan:ambient:holoRespawnKey";
        private const string AttrHoloNextBossNameKey = "brinevan:ambient:holoNextBossNameKey";

        /// <summary>
        /// Inputs for GetHologramText: lang keys plus two integers. holoDisplayValue is the
        /// rounded-up number of days to the next rotation, and holoRespawnValue is the rounded-up
        /// number of hours until respawn.
        /// </summary>
        internal string holoNameKey;
        internal string holoBossNameKey;
        internal bool holoBossDead;
        internal int holoDisplayValue;
        internal int holoRespawnValue;
        internal string holoRotationKey;
        internal string holoRespawnKey;
        internal string holoNextBossNameKey;

        /// <summary>
        /// Each read passes the current field as its default, so a key missing from the tree leaves
        /// the field untouched. Summon state is read first, through the same helper pair used when
        /// saving.
        /// </summary>
        public void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            DeserializeSummonState(tree);

            anchorId = tree.GetString(AttrAnchorId, anchorId);
            yOffset = tree.GetFloat(AttrYOffset, yOffset);
            arenaEnabled = tree.GetBool(AttrArenaEnabled, arenaEnabled);
            arenaKeepInventory = tree.GetBool(AttrArenaKeepInventory, arenaKeepInventory);
            arenaYOffset = tree.GetFloat(AttrArenaYOffset, arenaYOffset);
            arenaRespawnRadius = tree.GetFloat(AttrArenaRespawnRadius, arenaRespawnRadius);
            arenaSpawnDelayMs = tree.GetInt(AttrArenaSpawnDelayMs, arenaSpawnDelayMs);
            arenaPvpDisabled = tree.GetBool(AttrArenaPvpDisabled, arenaPvpDisabled);
            // Set even when the tree held no arena keys. Initialize then keeps the loaded or
            // default arena values instead of the definition's, except preserveDiet.
            arenaAnchorLoaded = true;

            var arr = tree[AttrBossKeys] as StringArrayAttribute;
            // A tree without boss keys resets the list to empty, which makes every boss count as
            // enabled.
            bossKeys = arr?.value ?? Array.Empty<string>();

            byte[] enabledBytes = tree.GetBytes(AttrBossEnabled);
            if (enabledBytes != null && enabledBytes.Length > 0)
            {
                bossEnabled = new bool[enabledBytes.Length];
                // Any nonzero byte reads as enabled. An absent or empty entry leaves an empty
                // array, so all bosses count as enabled.
                for (int i = 0; i < enabledBytes.Length; i++) bossEnabled[i] = enabledBytes[i] != 0;
            }
            else bossEnabled = Array.Empty<bool>();

            holoNameKey = tree.GetString(AttrHoloNameKey, holoNameKey);
            holoBossNameKey = tree.GetString(AttrHoloBossNameKey, holoBossNameKey);
            holoBossDead = tree.GetBool(AttrHoloBossDead, holoBossDead);
            holoDisplayValue = tree.GetInt(AttrHoloDisplayValue, holoDisplayValue);
            holoRespawnValue = tree.GetInt(AttrHoloRespawnValue, holoRespawnValue);
            holoRotationKey = tree.GetString(AttrHoloRotationKey, holoRotationKey);
            holoRespawnKey = tree.GetString(AttrHoloRespawnKey, holoRespawnKey);
            holoNextBossNameKey = tree.GetString(AttrHoloNextBossNameKey, holoNextBossNameKey);

            byte[] ovBytes = tree.GetBytes(AttrLeashOverrides);
            // At least one whole float is required. Trailing bytes beyond a multiple of 4 are
            // dropped. Example: 9 bytes give a count of 2, and the last byte is ignored.
            if (ovBytes != null && ovBytes.Length >= sizeof(float))
            {
                int count = ovBytes.Length / sizeof(float);
                leashOverrides = new float[count];
                Buffer.BlockCopy(ovBytes, 0, leashOverrides, 0, count * sizeof(float));
            }

            byte[] oocOvBytes = tree.GetBytes(AttrOocLeashOverrides);
            if (oocOvBytes != null && oocOvBytes.Length >= sizeof(float))
            {
                int count = oocOvBytes.Length / sizeof(float);
                oocLeashOverrides = new float[count];
                Buffer.BlockCopy(oocOvBytes, 0, oocLeashOverrides, 0, count * sizeof(float));
            }
        }

        /// <summary>
        /// Builds the admin GUI payload. Boss data is taken from the definition in its order, with
        /// the saved key list used only when the definition has no bosses. It adds tier display
        /// names when any boss defines tiers and the orchestrator's current active boss. Enabled
        /// flags are matched to the saved flags by key.
        /// </summary>
        private AmbientEncounterControlData BuildConfigData()
        {
            string[] keys = bossKeys;
            string[] names = null;
            string[] entityCodes = null;
            string[] questIds = null;
            float[] leashRanges = null;
            float[] oocLeashRanges = null;
            double rotationDays = 0;
            string activeBossKey = null;
            bool hasTiers = false;
            string[] tierDisplayNames = null;

            try
            {
                var def = host?.GetEncounterDefinition();
                if (def?.mode?.bosses != null && def.mode.bosses.Count > 0)
                {
                    // Definition order replaces the saved key order here, so the GUI always lists
                    // bosses as the definition does.
                    keys = new string[def.mode.bosses.Count];
                    names = new string[def.mode.bosses.Count];
                    entityCodes = new string[def.mode.bosses.Count];
                    questIds = new string[def.mode.bosses.Count];
                    leashRanges = new float[def.mode.bosses.Count];
                    oocLeashRanges = new float[def.mode.bosses.Count];
                    rotationDays = def.mode.rotationDays;
                    for (int i = 0; i < keys.Length; i++)
                    {
                        keys[i] = def.mode.bosses[i].bossKey;
                        names[i] = def.mode.bosses[i].nameKey;
                        entityCodes[i] = def.mode.bosses[i].GetEntityCode();
                        questIds[i] = def.mode.bosses[i].questId;
                        leashRanges[i] = def.mode.bosses[i].leashRange;
                        oocLeashRanges[i] = def.mode.bosses[i].outOfCombatLeashRange;
                        // A single boss with a non-empty tier set is enough to turn on tier names
                        // and the tier selector data.
                        if (def.mode.bosses[i].tierSet?.tiers != null &&
                            def.mode.bosses[i].tierSet.tiers.Count > 0) hasTiers = true;
                    }
                }

                if (hasTiers && def != null)
                {
                    // For each of tiers 1 to 3, the name key comes from tierNameKeys[t], or from
                    // the encounter nameKey for tier 1 only. A translation that still begins with
                    // the key's domain prefix counts as unresolved. Example: raw key
                    // "mod:tier-one" echoed back as "mod:tier-one" is rejected.
                    tierDisplayNames = new string[3];
                    for (int t = 1; t <= 3; t++)
                    {
                        string rawVal = null;
                        if (def.tierNameKeys != null && def.tierNameKeys.TryGetValue(t.ToString(), out var tierKey) &&
                            !string.IsNullOrWhiteSpace(tierKey))
                        {
                            rawVal = tierKey;
                        }
                        else if (t == 1 && !string.IsNullOrWhiteSpace(def.nameKey))
                        {
                            rawVal = def.nameKey;
                        }

                        if (!string.IsNullOrWhiteSpace(rawVal))
                        {
                            string translated = LocalizationUtils.GetSafe(rawVal);
                            if (!string.IsNullOrWhiteSpace(translated) &&
                                !translated.StartsWith(rawVal.Split(':')[0] + ":", StringComparison.OrdinalIgnoreCase))
                            {
                                tierDisplayNames[t - 1] = translated;
                            }
                        }

                        // When no usable name exists, the GUI's own lang key is tried. If that key
                        // only echoes itself, the plain text "Tier t" is used.
                        if (string.IsNullOrWhiteSpace(tierDisplayNames[t - 1]))
                        {
                            string fallbackKey = LocalizationUtils.GetSafe($"brinevan:ambient-gui-tier-{t}");
                            tierDisplayNames[t - 1] = (!string.IsNullOrWhiteSpace(fallbackKey) && fallbackKey != $"brinevan:ambient-gui-tier-{t}")
                                ? fallbackKey
                                : $"Tier {t}";
                        }
                    }
                }

                // The active boss is read from the live orchestrator, not from saved state, so the
                // GUI reflects the current rotation.
                var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                var orchestrator = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);
                if (orchestrator != null)
                    activeBossKey = orchestrator.GetActiveBoss()?.bossKey;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterMode] Failed to read boss list: {0}", ex);
            }

            // Example: saved keys [a, b] with flags [true, false] and definition keys [b, c] give
            // [false, true]. The match ignores case, and a key with no saved flag defaults to
            // enabled.
            bool[] enabled = new bool[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                int idx = Array.FindIndex(bossKeys, k => string.Equals(k, keys[i], StringComparison.OrdinalIgnoreCase));
                enabled[i] = (idx >= 0 && idx < bossEnabled.Length) ? bossEnabled[idx] : true;
            }

            var result = new AmbientEncounterControlData
            {
                encounterId = host?.EncounterId,
                bossKeys = keys,
                bossNameKeys = names,
                bossEntityCodes = entityCodes,
                bossQuestIds = questIds,
                bossEnabled = enabled,
                bossLeashRanges = leashRanges,
                bossOutOfCombatLeashRanges = oocLeashRanges,
                yOffset = yOffset,
                activeBossKey = activeBossKey,
                rotationDays = rotationDays,
                tier = tier,
                hasTiers = hasTiers,
                tierDisplayNames = tierDisplayNames,
                arenaEnabled = arenaEnabled,
                arenaKeepInventory = arenaKeepInventory,
                arenaYOffset = arenaYOffset,
                arenaRespawnRadius = arenaRespawnRadius,
                arenaSpawnDelayMs = arenaSpawnDelayMs,
                arenaPvpDisabled = arenaPvpDisabled,
            };
            return result;
        }

        /// <summary>
        /// Builds the read-only player info payload: names, descriptions and enabled flags from the
        /// definition, plus the orchestrator's active boss, days left until rotation, and respawn
        /// hours when the boss is dead. Errors are logged, and whatever was filled in before the
        /// error is still returned.
        /// </summary>
        private AmbientEncounterInfoData BuildInfoData()
        {
            var data = new AmbientEncounterInfoData
            {
                encounterId = host?.EncounterId,
            };

            try
            {
                var def = host?.GetEncounterDefinition();
                data.encounterNameKey = def?.nameKey;
                data.encounterDescKey = def?.descKey;
                data.rotationDays = def?.mode?.rotationDays ?? 0;

                if (def?.mode?.bosses != null && def.mode.bosses.Count > 0)
                {
                    data.bossKeys = new string[def.mode.bosses.Count];
                    data.bossNameKeys = new string[def.mode.bosses.Count];
                    data.bossDescKeys = new string[def.mode.bosses.Count];
                    data.bossEntityCodes = new string[def.mode.bosses.Count];
                    data.bossEnabled = new bool[def.mode.bosses.Count];

                    for (int i = 0; i < def.mode.bosses.Count; i++)
                    {
                        var boss = def.mode.bosses[i];
                        data.bossKeys[i] = boss.bossKey;
                        data.bossNameKeys[i] = boss.nameKey;
                        data.bossDescKeys[i] = boss.descKey;
                        data.bossEntityCodes[i] = boss.GetEntityCode();

                        // Enabled state uses the same key lookup as BuildConfigData, so the player
                        // view and the admin view agree.
                        int bossIdx = Array.FindIndex(bossKeys, k => string.Equals(k, boss.bossKey, StringComparison.OrdinalIgnoreCase));
                        data.bossEnabled[i] = (bossIdx >= 0 && bossIdx < bossEnabled.Length) ? bossEnabled[bossIdx] : true;
                    }
                }

                var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                var orchestrator = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);
                if (orchestrator != null)
                {
                    var boss = orchestrator.GetActiveBoss();
                    data.activeBossKey = boss?.bossKey;

                    double nowHours = Api?.World?.Calendar?.TotalHours ?? 0;
                    double nextRotation = orchestrator.RotationSystem.GetNextRotationTime();
                    double hoursLeft = (nextRotation > nowHours) ? (nextRotation - nowHours) : 0;
                    double displayHoursPerDay = Api?.World?.Calendar?.HoursPerDay ?? 24.0;
                    // Example: 24 hours per day and the next rotation 50 hours away give ceil(50 /
                    // 24) = 3 days. A rotation time already passed gives 0 hours, which the next
                    // line raises to 1.
                    data.daysLeft = (int)Math.Ceiling(hoursLeft / displayHoursPerDay);
                    if (data.daysLeft < 1) data.daysLeft = 1;

                    if (orchestrator.DeadUntilTotalHours > nowHours)
                    {
                        data.bossDead = true;
                        // The remaining hours are rounded up. Example: 2.2 hours left shows as 3.
                        data.respawnHoursLeft = (int)Math.Ceiling(orchestrator.DeadUntilTotalHours - nowHours);
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterMode] BuildInfoData error: {0}", ex);
            }

            return data;
        }

        /// <summary>
        /// Applies admin GUI data in a fixed order. First boss flags, yOffset and tier (only values
        /// of 1 or more are accepted). Then the leash overrides are pushed into the definition and
        /// the anchor is refreshed with the new yOffset. Next come the arena settings and their
        /// re-registration, then an active-boss switch when it differs. A tier change finally
        /// rebuilds challenges and reruns boss assignment.
        /// </summary>
        private void ApplyConfigData(AmbientEncounterControlData data, bool markDirty)
        {
            if (data == null) return;
            bossKeys = data.bossKeys ?? Array.Empty<string>();
            bossEnabled = data.bossEnabled ?? Array.Empty<bool>();
            yOffset = data.yOffset;
            int oldTier = tier;
            // A tier of 0 or below in the payload means "keep the current tier", so tierChanged
            // stays false.
            if (data.tier >= 1) tier = data.tier;
            bool tierChanged = (tier != oldTier);
            // The arrays from the packet are stored as they are. A null array clears the override
            // list, and ApplyLeashOverridesToConfig then writes nothing.
            leashOverrides = data.bossLeashRanges;
            oocLeashOverrides = data.bossOutOfCombatLeashRanges;
            ApplyLeashOverridesToConfig();
            TryRegisterAnchor();

            arenaEnabled = data.arenaEnabled;
            arenaKeepInventory = data.arenaKeepInventory;
            arenaYOffset = data.arenaYOffset;
            arenaRespawnRadius = data.arenaRespawnRadius;
            arenaSpawnDelayMs = data.arenaSpawnDelayMs;
            arenaPvpDisabled = data.arenaPvpDisabled;
            arenaAnchorLoaded = true;
            TryRegisterArenaAnchor();

            if (!string.IsNullOrWhiteSpace(data.activeBossKey))
            {
                try
                {
                    var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                    var orchestrator = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);
                    string currentBoss = orchestrator?.GetActiveBoss()?.bossKey;
                    // The comparison ignores case, so SetActiveBoss runs only on a real change and
                    // a GUI round-trip of the same key does not switch the active boss.
                    if (orchestrator != null && !string.Equals(currentBoss, data.activeBossKey, StringComparison.OrdinalIgnoreCase))
                    {
                        orchestrator.SetActiveBoss(data.activeBossKey);
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterMode] Failed to set active boss: {0}", ex);
                }
            }

            if (tierChanged)
            {
                // Challenges are rebuilt for the new tier, and the modifier state is reattached as
                // in ReinitializeChallengesAndHud.
                fightSubsystem?.ReinitializeChallengesAndHud(tier);
                if (fightSubsystem != null)
                {
                    fightSubsystem.ModifierSystem = modifierSystem;
                    fightSubsystem.ActiveModifierKey = activeModifierKey;
                }
                // The boss is assigned again after the tier change, so the altar has an assigned
                // boss under the new tier's rules.
                TryAssignBoss();
            }

            if (markDirty) host?.MarkDirty(redrawOnClient: true);
        }

        /// <summary>
        /// Server-side interaction entry point. Admins always get the config dialog data. In summon
        /// mode other players go through the ritual flow, and in ambient mode they get the info
        /// dialog.
        /// </summary>
        public void OnInteract(IPlayer byPlayer, bool isAdmin)
        {
            if (byPlayer == null) return;
            if (!Api?.IsServer() ?? true) return;

            if (!(byPlayer is IServerPlayer sp))
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterMode] OnInteract: byPlayer is not an IServerPlayer for encounter '{0}' at {1}.", host?.EncounterId, Pos);
                return;
            }

            try
            {
                if (isAdmin)
                {
                    // The config data is serialized and sent only to the interacting player as a
                    // block-entity packet. OnReceivedServerPacket on that client opens or
                    // refreshes the admin dialog.
                    AmbientEncounterControlData data = BuildConfigData();
                    (Api as ICoreServerAPI).Network.SendBlockEntityPacket(sp, Pos,
                        PacketOpenAdminGui, SerializerUtil.Serialize(data));
                }
                else if (IsSummonMode)
                {
                    HandleSummonInteract(sp);
                }
                else
                {
                    AmbientEncounterInfoData data = BuildInfoData();
                    (Api as ICoreServerAPI).Network.SendBlockEntityPacket(sp, Pos,
                        PacketOpenPlayerInfo, SerializerUtil.Serialize(data));
                }
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode] OnInteract failed for encounter '{0}' at {1}: {2}", host?.EncounterId, Pos, ex);
            }
        }

        /// <summary>
        /// Packet ids shared by both sides. 2101 (save) and 2104 (respawn) go client to server;
        /// 2102 (admin dialog data) and 2103 (info dialog data) go server to client.
        /// </summary>
        private const int PacketSave = 2101;
        private const int PacketOpenAdminGui = 2102;
        private const int PacketOpenPlayerInfo = 2103;
        private const int PacketRespawnBoss = 2104;

        /// <summary>
        /// Client-side handler. Info packets open the player dialog; admin packets open the control
        /// dialog or refresh one that is already open. Every other id is ignored.
        /// </summary>
        public void OnReceivedServerPacket(int packetid, byte[] bytes)
        {
            try
            {
                if (packetid == PacketOpenPlayerInfo)
                {
                    AmbientEncounterInfoData data = SerializerUtil.Deserialize<AmbientEncounterInfoData>(bytes);
                    var clientApi = Api as ICoreClientAPI;
                    if (clientApi == null)
                    {
                        QuestLog.Warning("encounter/combat", "[AmbientEncounterMode] OnReceivedServerPacket: clientApi is null for encounter '{0}' at {1}.", host?.EncounterId, Pos);
                        return;
                    }
                    // An info packet that arrives while the dialog is open is dropped, and the
                    // open dialog keeps its first data.
                    if (infoDlg == null || !infoDlg.IsOpened())
                    {
                        infoDlg = new AmbientEncounterInfoGui(Pos, data, clientApi);
                        infoDlg.TryOpen();
                        // The close handler disposes the dialog and nulls the field, so the next
                        // packet creates a new one.
                        infoDlg.OnClosed += () =>
                        {
                            infoDlg?.Dispose();
                            infoDlg = null;
                        };
                    }
                    return;
                }

                if (packetid != PacketOpenAdminGui) return;

                var deserialized = SerializerUtil.Deserialize<AmbientEncounterControlData>(bytes);
                var capi = Api as ICoreClientAPI;

                // The admin dialog is created with the data on first open. After a save
                // round-trip, UpdateFromServer refreshes the open dialog in place.
                if (adminDlg == null || !adminDlg.IsOpened())
                {
                    adminDlg = new AmbientEncounterControlGui(Pos, capi);
                    adminDlg.Data = deserialized;
                    adminDlg.TryOpen();
                    adminDlg.OnClosed += () =>
                    {
                        adminDlg?.Dispose();
                        adminDlg = null;
                    };
                }
                else
                {
                    adminDlg.UpdateFromServer(deserialized);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode] OnReceivedServerPacket failed (packetid {0}) for encounter '{1}' at {2}: {3}", packetid, host?.EncounterId, Pos, ex);
            }
        }

        /// <summary>
        /// Server-side handler for admin actions. Only players with the controlserver privilege are
        /// served, and unknown packet ids are ignored.
        /// </summary>
        public void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] bytes)
        {
            if (!(fromPlayer is IServerPlayer sp)) return;
            if (!sp.HasPrivilege(Privilege.controlserver)) return;

            if (packetid == PacketRespawnBoss)
            {
                HandleRespawnRequest(sp);
            }
            else if (packetid == PacketSave)
            {
                // After saving, the server rebuilds and sends the config data back, so the open
                // dialog shows the resolved state, such as definition order and the active boss.
                AmbientEncounterControlData data = SerializerUtil.Deserialize<AmbientEncounterControlData>(bytes);
                ApplyConfigData(data, markDirty: true);
                AmbientEncounterControlData sendBack = BuildConfigData();
                (Api as ICoreServerAPI).Network.SendBlockEntityPacket(sp, Pos,
                    PacketOpenAdminGui, SerializerUtil.Serialize(sendBack));
            }
        }

        /// <summary>
        /// Admin respawn. Summon mode respawns the altar's own boss; ambient mode asks the
        /// orchestrator to force a respawn. The outcome is reported to the admin in chat.
        /// </summary>
        private void HandleRespawnRequest(IServerPlayer sp)
        {
            try
            {
                if (IsSummonMode)
                {
                    ForceRespawnSummonedBoss(sp);
                    return;
                }

                var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                var orchestrator = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);
                if (orchestrator == null)
                {
                    (Api as ICoreServerAPI).SendMessage(sp, GlobalConstants.GeneralChatGroup,
                        "<font color=\"#EF4444\">No ambient orchestrator found for this encounter.</font>",
                        EnumChatType.Notification);
                    return;
                }
                orchestrator.ForceRespawnBoss();
                (Api as ICoreServerAPI).SendMessage(sp, GlobalConstants.GeneralChatGroup,
                    "<font color=\"#22C55E\">Boss respawn triggered for '" + host?.EncounterId + "'.</font>",
                    EnumChatType.Notification);
            }
            catch (Exception ex)
            {
                QuestLog.Error("system/errors", "[AmbientEncounterMode] HandleRespawnRequest failed for encounterId='{0}': {1}",
                    host?.EncounterId, ex);
            }
        }

        /// <summary>
        /// Forced respawn for a summon altar. It makes sure a boss is assigned, removes any live
        /// summoned boss, clears cooldown and the summon flag, and spawns at the current tier
        /// without a player or quest. Because of that, no fight instance starts.
        /// </summary>
        private void ForceRespawnSummonedBoss(IServerPlayer sp)
        {
            var sapi = Api as ICoreServerAPI;
            if (sapi == null) return;

            TryAssignBoss();

            var boss = SummonConfig?.FindBoss(assignedBossKey);
            if (boss == null)
            {
                sapi.SendMessage(sp, GlobalConstants.GeneralChatGroup,
                    "<font color=\"#EF4444\">No boss assigned to this altar.</font>",
                    EnumChatType.Notification);
                return;
            }

            if (spawnedEntityId > 0)
            {
                var existing = sapi.World.GetEntityById(spawnedEntityId);
                if (existing != null && existing.Alive)
                {
                    // The existing boss dies with reason Removed rather than Death, and this
                    // method does not call OnSummonedBossKilled, so no cooldown or collapse
                    // follows.
                    existing.Die(EnumDespawnReason.Removed);
                }
            }

            spawnedEntityId = 0;
            deadUntilTotalHours = 0;
            summonTriggeredThisCycle = false;
            if (fightSubsystem != null) fightSubsystem.SpawnedEntityId = 0;
            // The spawn point is the block's horizontal centre, one block above the base plus
            // yOffset. RequestBossSpawn uses the same point.
            var point = new Vec3d(Pos.X + 0.5, Pos.Y + yOffset + 1f, Pos.Z + 0.5);
            long entityId = SpawnSummonedBoss(sapi, boss, point, tier, null, null);
            if (entityId > 0)
            {
                spawnedEntityId = entityId;
                if (fightSubsystem != null) fightSubsystem.SpawnedEntityId = entityId;
                host?.MarkDirty(redrawOnClient: true);
                sapi.SendMessage(sp, GlobalConstants.GeneralChatGroup,
                    $"<font color=\"#22C55E\">Respawned '{boss.bossKey}' at tier {tier}.</font>",
                    EnumChatType.Notification);
            }
            else
            {
                sapi.SendMessage(sp, GlobalConstants.GeneralChatGroup,
                    "<font color=\"#EF4444\">Boss respawn failed.</font>",
                    EnumChatType.Notification);
            }
        }

        /// <summary>
        /// Builds the hologram text from the synced keys: a title line, then a separator, the boss
        /// name, an optional respawn line and an optional rotation line. Without an encounter id it
        /// returns an empty string.
        /// </summary>
        public string GetHologramText()
        {
            string encounterId = host?.EncounterId;
            if (string.IsNullOrWhiteSpace(encounterId)) return "";

            string title = LocalizationUtils.GetSafe(holoNameKey);
            // A translation equal to its key is treated as missing, and the encounter id becomes
            // the title.
            if (string.IsNullOrWhiteSpace(title) || title == holoNameKey)
                title = encounterId;

            string text = title;

            if (!string.IsNullOrWhiteSpace(holoBossNameKey))
            {
                string bossName = LocalizationUtils.GetSafe(holoBossNameKey);
                if (string.IsNullOrWhiteSpace(bossName) || bossName == holoBossNameKey)
                    bossName = holoBossNameKey;

                text += $"\n{HologramSeparator}\n" + bossName;

                // The respawn line appears only while the boss is dead, formatted with the
                // rounded-up hours left. The rotation line is formatted with the days left.
                if (holoBossDead && !string.IsNullOrWhiteSpace(holoRespawnKey))
                    text += "\n" + LocalizationUtils.GetSafe(holoRespawnKey, holoRespawnValue);

                if (!string.IsNullOrWhiteSpace(holoRotationKey))
                    text += "\n" + LocalizationUtils.GetSafe(holoRotationKey, holoDisplayValue);
            }

            return text;
        }

        /// <summary>
        /// Recomputes every hologram field from the definition and the orchestrator on each server
        /// OnGameTick. MarkDirty runs only when a value actually changed, which avoids resyncing
        /// the block every tick.
        /// </summary>
        private void UpdateHologramDataServerSide()
        {
            if (string.IsNullOrWhiteSpace(host?.EncounterId)) return;

            try
            {
                var def = host.GetEncounterDefinition();
                // The title key is the tier-specific name when tierNameKeys has one for the
                // current tier; otherwise it is the encounter nameKey, or the encounter id.
                string encounterName = def?.nameKey ?? host.EncounterId;
                if (def?.tierNameKeys != null &&
                    def.tierNameKeys.TryGetValue(tier.ToString(), out var tierTitle) &&
                    !string.IsNullOrWhiteSpace(tierTitle))
                {
                    encounterName = tierTitle;
                }

                string rotationKey = def?.messages?.hologramRotationKey;
                string respawnKey = def?.messages?.hologramRespawnKey;
                string bossNameKey = null;

                bool bossDead = false;
                int holoDisplay = 0;
                int holoRespawn = 0;
                string nextBossNameKey = null;

                var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                var orchestrator = runnerSystem?.GetAmbientOrchestrator(host.EncounterId);
                if (orchestrator != null)
                {
                    // A summon altar shows its own assigned boss; ambient mode shows the
                    // orchestrator's active boss.
                    var boss = (IsSummonMode && !string.IsNullOrWhiteSpace(assignedBossKey))
                        ? SummonConfig?.FindBoss(assignedBossKey)
                        : orchestrator.GetActiveBoss();

                    // The boss line falls back from nameKey to questId to bossKey. GetHologramText
                    // shows an untranslatable key as it is.
                    bossNameKey = boss?.nameKey ?? boss?.questId ?? boss?.bossKey;

                    double nowHours = Api?.World?.Calendar?.TotalHours ?? 0;
                    if (IsSummonMode)
                    {
                        if (deadUntilTotalHours > nowHours)
                        {
                            bossDead = true;
                            // Example: deadUntil 130.2 and now 128.0 give 2.2 hours, shown as 3.
                            // Summon mode reads its own cooldown field, and ambient mode reads the
                            // orchestrator's.
                            holoRespawn = (int)Math.Ceiling(deadUntilTotalHours - nowHours);
                        }
                        else
                        {
                            bossDead = false;
                        }
                    }
                    else
                    {
                        if (orchestrator.DeadUntilTotalHours > nowHours)
                        {
                            bossDead = true;
                            holoRespawn = (int)Math.Ceiling(orchestrator.DeadUntilTotalHours - nowHours);
                        }
                        else
                        {
                            bossDead = false;
                        }
                    }

                    double nextRotation = orchestrator.RotationSystem.GetNextRotationTime();
                    double hoursLeft = (nextRotation > nowHours) ? (nextRotation - nowHours) : 0;
                    double displayHoursPerDay = Api?.World?.Calendar?.HoursPerDay ?? 24.0;
                    // The same rounding as BuildInfoData, with a minimum of one day. Without an
                    // orchestrator all values stay at 0 or false.
                    int daysLeft = (int)Math.Ceiling(hoursLeft / displayHoursPerDay);
                    if (daysLeft < 1) daysLeft = 1;
                    holoDisplay = daysLeft;
                }

                // The comparison is taken before the fields are assigned, so a change in any
                // single field triggers one MarkDirty.
                bool changed = holoNameKey != encounterName ||
                    holoBossNameKey != bossNameKey ||
                    holoBossDead != bossDead ||
                    holoDisplayValue != holoDisplay ||
                    holoRespawnValue != holoRespawn ||
                    holoRotationKey != rotationKey ||
                    holoRespawnKey != respawnKey ||
                    holoNextBossNameKey != nextBossNameKey;

                holoNameKey = encounterName;
                holoRotationKey = rotationKey;
                holoRespawnKey = respawnKey;
                holoBossNameKey = bossNameKey;
                holoBossDead = bossDead;
                holoDisplayValue = holoDisplay;
                holoRespawnValue = holoRespawn;
                holoNextBossNameKey = nextBossNameKey;

                if (changed) host?.MarkDirty(redrawOnClient: true);
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode] UpdateHologramDataServerSide: {0}", ex);
            }
        }
        /// <summary>
        /// Hands this mode to the encounter's orchestrator and lets the fight subsystem call the
        /// orchestrator's per-player HUD dirty marker. Nothing happens when either is missing.
        /// </summary>
        private void RegisterWithOrchestrator()
        {
            if (!Api?.IsServer() ?? true) return;
            if (!(Api is ICoreServerAPI sapi)) return;

            try
            {
                {
                    var runnerSystem = Api.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                    var orchestrator = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);
                    orchestrator?.RegisterMode(this);
                    if (fightSubsystem != null && orchestrator != null)
                        fightSubsystem.markHudDirtyExternal = orchestrator.MarkHudDirtyForPlayer;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode] RegisterWithOrchestrator failed for encounterId='{0}': {1}",
                    host?.EncounterId, ex);
            }
        }

        /// <summary>
        /// The reverse of RegisterWithOrchestrator. It also drops the HUD callback, so the fight
        /// subsystem no longer calls into the orchestrator.
        /// </summary>
        internal void UnregisterFromOrchestrator()
        {
            if (!Api?.IsServer() ?? true) return;
            if (!(Api is ICoreServerAPI sapi)) return;

            try
            {
                {
                    var runnerSystem = Api.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                    var orchestrator = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);
                    orchestrator?.UnregisterMode(this);
                    if (fightSubsystem != null)
                        fightSubsystem.markHudDirtyExternal = null;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode] UnregisterFromOrchestrator failed for encounterId='{0}': {1}",
                    host?.EncounterId, ex);
            }
        }
        private bool AmbientParticlesEnabled => FxAmbientParticlesEnabled;

        /// <summary>
        /// Starts the client particle tick when ambient particles are enabled. Its period is the
        /// style's ready.clientTickMs, or 300 ms by default.
        /// </summary>
        private void InitializeParticlesClient(ICoreAPI api)
        {
            if (!api?.IsClient() ?? true) return;
            if (!AmbientParticlesEnabled) return;

            int tickMs = fxStyle?.ready?.clientTickMs ?? 300;
            particleTickId = api.Event.RegisterGameTickListener(OnParticleTickClient, tickMs);
        }

        /// <summary>
        /// Client tick that uses only fields synced from the server, checked in this order: a
        /// spawned id means active, a cooldown means dormant, a summon this cycle also means
        /// dormant, and anything else means ready. Unlike the server tick, it does not look up
        /// whether the entity is alive.
        /// </summary>
        private void OnParticleTickClient(float dt)
        {
            if (!Api?.IsClient() ?? true) return;
            if (Pos == null) return;
            if (!AmbientParticlesEnabled) return;

            var style = fxStyle;
            float yOff = EffectiveFxYOffset;

            if (spawnedEntityId > 0)
            {
                var stateStyle = style?.active;
                if (stateStyle != null)
                    EncounterFxSpawner.SpawnAmbientState(Api.World, Pos, yOff, stateStyle, tier);
                else
                    SpawnLegacyAliveBeamParticles();
            }
            else if (deadUntilTotalHours > (Api.World.Calendar?.TotalHours ?? 0))
            {
                var stateStyle = style?.dormant;
                if (stateStyle != null)
                    EncounterFxSpawner.SpawnAmbientState(Api.World, Pos, yOff, stateStyle, tier);
                else
                    SpawnLegacyDormantBeamParticles();
            }
            else if (summonTriggeredThisCycle)
            {
                var stateStyle = style?.dormant;
                if (stateStyle != null)
                    EncounterFxSpawner.SpawnAmbientState(Api.World, Pos, yOff, stateStyle, tier);
                else
                    SpawnLegacyDormantBeamParticles();
            }
            else
            {
                var stateStyle = style?.ready;
                if (stateStyle != null)
                    EncounterFxSpawner.SpawnAmbientState(Api.World, Pos, yOff, stateStyle, tier);
                else
                    SpawnLegacyReadyBeamParticles();
            }
        }

        /// <summary>
        /// Built-in client particles for a live boss, used when the style has no active state. The
        /// colour can be overridden by the block attribute particleColor.
        /// </summary>
        private void SpawnLegacyAliveBeamParticles()
        {
            double cx = Pos.X + 0.5;
            double cy = Pos.Y + yOffset;
            double cz = Pos.Z + 0.5;

            Api.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(1, 2)
                .Color(ResolveColor("particleColor", Colors.AmbientAlive))
                .Position(new Vec3d(cx - 0.25, cy, cz - 0.25),
                          new Vec3d(cx + 0.25, cy + 0.3, cz + 0.25))
                .Velocity(new Vec3f(-0.08f, 0.15f, -0.08f),
                          new Vec3f(0.08f, 0.4f, 0.08f))
                .Life(2f)
                .Gravity(-0.005f)
                .Size(0.2f, 0.45f)
                .Build());
        }

        /// <summary>
        /// Built-in dormant wisps. Count(0, 1) means many ticks spawn nothing, which keeps the
        /// effect faint.
        /// </summary>
        private void SpawnLegacyDormantBeamParticles()
        {
            double cx = Pos.X + 0.5;
            double cy = Pos.Y + yOffset;
            double cz = Pos.Z + 0.5;

            Api.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(0, 1)
                .Color(ResolveColor("dormantParticleColor", Colors.AmbientDormant))
                .Position(new Vec3d(cx - 0.2, cy, cz - 0.2),
                          new Vec3d(cx + 0.2, cy + 0.2, cz + 0.2))
                .Velocity(new Vec3f(-0.02f, 0.05f, -0.02f),
                          new Vec3f(0.02f, 0.15f, 0.02f))
                .Life(1.8f)
                .Gravity(-0.003f)
                .Size(0.15f, 0.3f)
                .Build());
        }

        /// <summary>
        /// Built-in ready wisps with an orbiting spark, coloured from readyParticleColor.
        /// </summary>
        private void SpawnLegacyReadyBeamParticles()
        {
            double cx = Pos.X + 0.5;
            double cy = Pos.Y + yOffset;
            double cz = Pos.Z + 0.5;

            Api.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(1, 1)
                .Color(ResolveColor("readyParticleColor", Colors.AmbientReady))
                .Position(new Vec3d(cx - 0.2, cy, cz - 0.2),
                          new Vec3d(cx + 0.2, cy + 0.2, cz + 0.2))
                .Velocity(new Vec3f(-0.03f, 0.08f, -0.03f),
                          new Vec3f(0.03f, 0.2f, 0.03f))
                .Life(1.4f)
                .Gravity(-0.005f)
                .Size(0.2f, 0.35f)
                .Build());

            // The client spark orbits at radius 0.6 with a period of 600 x 2π ≈ 3770 ms, slower
            // and tighter than the server spark's 0.8 radius and 400 ms step.
            double angle = (Api.World.ElapsedMilliseconds / 600.0) % (Math.PI * 2);
            double sx = cx + Math.Cos(angle) * 0.6;
            double sz = cz + Math.Sin(angle) * 0.6;
            Api.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(0, 1)
                .Color(ResolveColor("readyParticleColor", Colors.AmbientReady))
                .Position(new Vec3d(sx - 0.05, cy + 0.4, sz - 0.05),
                          new Vec3d(sx + 0.05, cy + 0.7, sz + 0.05))
                .Velocity(new Vec3f(0, 0.03f, 0),
                          new Vec3f(0, 0.08f, 0))
                .Life(0.5f)
                .Gravity(-0.005f)
                .Size(0.1f, 0.2f)
                .Build());
        }

        /// <summary>
        /// Reads an integer colour from the block attributes only when the attribute exists;
        /// otherwise it returns the fallback.
        /// </summary>
        private int ResolveColor(string attrName, int fallback)
        {
            if (Block?.Attributes?[attrName].Exists ?? false)
                return Block.Attributes[attrName].AsInt(fallback);
            return fallback;
        }

        /// <summary>
        /// Stops the client particle tick, called from CleanupClient on unload. The id is reset so
        /// repeat calls do nothing.
        /// </summary>
        private void CleanupParticlesClient()
        {
            if (!Api?.IsClient() ?? true) return;
            if (particleTickId != 0)
            {
                Api.Event.UnregisterGameTickListener(particleTickId);
                particleTickId = 0;
            }
        }
        /// <summary>
        /// Progression state, set only by InitializeProgression. HasProgression guards every use,
        /// so all of these stay unused when the mode has no progression section.
        /// </summary>
        private bool progressionInitialized;
        private EncounterProgressionBridge progressionBridge;
        private EncounterProgressionContext progressionContext;
        private TemporaryModifierSystem modifierSystem;
        private string activeModifierKey;
        /// <summary>
        /// Calendar hour of the next modifier roll when no orchestrator is present. Zero disables
        /// rolling.
        /// </summary>
        private double nextModifierRollHours;
        private AmbientEncounterOrchestrator progressionOrchestrator;

        /// <summary>
        /// Static fallbacks shared by every instance in the process. Each is created once when its
        /// mod system is not loaded and then reused by later encounters.
        /// </summary>
        private static VsQuest.Systems.Progression.PitySystem fallbackPity;
        private static VsQuest.Systems.Progression.ProgressiveDifficultySystem fallbackProgressive;
        private static VsQuest.Systems.Progression.CaseProgressionSystem fallbackCaseProg;

        /// <summary>
        /// Sets up progression only when the mode config has a progression section. It resolves the
        /// player, pity, progressive and case systems, then picks a modifier system: the
        /// orchestrator's shared one, or a private one that loads its own configs. It builds the
        /// bridge, and finally sets the initial modifier key and roll schedule.
        /// </summary>
        private void InitializeProgression()
        {
            if (!Api?.IsServer() ?? true) return;
            var cfg = SummonConfig;
            if (cfg?.progression == null) return;
            if (!(Api is ICoreServerAPI sapi)) return;

            try
            {
                var runnerSystem = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
                progressionOrchestrator = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);

                var progressionSys = sapi.ModLoader.GetModSystem<VsQuest.Systems.Reputation.PlayerProgressionSystem>(true);
                // Lookup order: the loaded mod system, then the static fallback from an earlier
                // call, then a new fallback stored for later calls.
                var pity = sapi.ModLoader.GetModSystem<VsQuest.Systems.Progression.PitySystem>(true)
                    ?? fallbackPity
                    ?? (fallbackPity = new VsQuest.Systems.Progression.PitySystem(sapi));
                var progressive = sapi.ModLoader.GetModSystem<VsQuest.Systems.Progression.ProgressiveDifficultySystem>(true)
                    ?? fallbackProgressive
                    ?? (fallbackProgressive = new VsQuest.Systems.Progression.ProgressiveDifficultySystem(sapi));
                var caseProg = sapi.ModLoader.GetModSystem<VsQuest.Systems.Progression.CaseProgressionSystem>(true)
                    ?? fallbackCaseProg
                    ?? (fallbackCaseProg = new VsQuest.Systems.Progression.CaseProgressionSystem(sapi));

                if (progressionOrchestrator != null)
                {
                    modifierSystem = progressionOrchestrator.GetOrCreateModifierSystem(sapi);
                }
                else
                {
                    modifierSystem = new TemporaryModifierSystem(sapi);
                    modifierSystem.LoadConfigs();
                }

                progressionContext = new EncounterProgressionContext(
                    progressionSys, pity, progressive, modifierSystem, caseProg);
                // GetRawModifierKey is passed as a delegate, so the bridge reads the current
                // shared or local key each time rather than the key at construction.
                progressionBridge = new EncounterProgressionBridge(sapi, cfg, progressionContext, GetRawModifierKey);

                progressionBridge.RegisterDefinitions();

                progressionInitialized = true;

                if (progressionOrchestrator != null)
                {
                    // The first mode to initialize rolls the shared key, and later modes sharing
                    // the orchestrator adopt it, so every altar of the encounter shows the same
                    // modifier.
                    if (string.IsNullOrWhiteSpace(progressionOrchestrator.SharedActiveModifierKey))
                        progressionOrchestrator.SharedActiveModifierKey = modifierSystem.Roll(sapi.World.Rand);
                    activeModifierKey = progressionOrchestrator.SharedActiveModifierKey;

                    // Scheduling happens only when no shared roll time exists yet, so later modes
                    // do not push back a roll that is already scheduled.
                    if (progressionOrchestrator.SharedNextModifierRollHours <= 0)
                        ScheduleNextModifierRoll(sapi.World.Calendar.TotalHours);
                }
                else
                {
                    RollModifier(broadcast: false);
                    ScheduleNextModifierRoll(sapi.World.Calendar.TotalHours);
                }

                if (fightSubsystem != null)
                {
                    fightSubsystem.ModifierSystem = modifierSystem;
                    fightSubsystem.ActiveModifierKey = activeModifierKey;
                }

                QuestLog.Important("encounter/combat", "[AmbientEncounterMode.Progression] Initialized for encounterId='{0}'",
                    host?.EncounterId);
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode.Progression] Failed to initialize for encounterId='{0}': {1}",
                    host?.EncounterId, ex);
            }
        }

        /// <summary>
        /// The shared orchestrator key wins whenever it is set; the local key is used only without
        /// an orchestrator or before a shared key exists.
        /// </summary>
        internal string GetRawModifierKey() =>
            progressionOrchestrator?.SharedActiveModifierKey ?? activeModifierKey;

        private bool HasProgression => progressionInitialized && progressionBridge != null;
        internal bool HasProgressionForRewards => HasProgression;

        /// <summary>
        /// Rolls a new modifier key with the world's random source, writes it to the shared
        /// orchestrator slot and the fight subsystem, and optionally announces it in chat.
        /// </summary>
        internal void RollModifier(bool broadcast = true)
        {
            if (!HasProgression || modifierSystem == null) return;
            if (!(Api is ICoreServerAPI sapi)) return;

            activeModifierKey = modifierSystem.Roll(sapi.World.Rand);
            if (progressionOrchestrator != null)
                progressionOrchestrator.SharedActiveModifierKey = activeModifierKey;
            if (fightSubsystem != null)
                fightSubsystem.ActiveModifierKey = activeModifierKey;
            if (broadcast) BroadcastModifier();
        }

        /// <summary>
        /// Example: modifierIntervalDays 2 with 24 hours per day at hour 100 gives next = 148. An
        /// interval of 0 or less stores 0, which turns off timed rolls in TickModifier.
        /// </summary>
        private void ScheduleNextModifierRoll(double nowHours)
        {
            var cfg = SummonConfig;
            double intervalDays = cfg?.modifierIntervalDays ?? 0;
            double holoHours = Api?.World?.Calendar?.HoursPerDay ?? 24.0;
            double next = intervalDays <= 0 ? 0 : nowHours + (intervalDays * holoHours);
            nextModifierRollHours = next;
            if (progressionOrchestrator != null)
                progressionOrchestrator.SharedNextModifierRollHours = next;
        }

        /// <summary>
        /// Per-tick modifier upkeep. With an orchestrator, every mode copies the shared key each
        /// tick, but only the leader mode rolls once the shared time is reached. Without one, the
        /// mode rolls on its own schedule.
        /// </summary>
        internal void TickModifier()
        {
            if (!HasProgression) return;
            if (!(Api is ICoreServerAPI sapi)) return;

            if (progressionOrchestrator != null)
            {
                activeModifierKey = progressionOrchestrator.SharedActiveModifierKey;
                if (fightSubsystem != null)
                    fightSubsystem.ActiveModifierKey = activeModifierKey;

                // Non-leader modes stop after syncing, so one encounter rolls once per interval no
                // matter how many altars share it.
                if (!progressionOrchestrator.IsLeaderMode(this)) return;
                if (progressionOrchestrator.SharedNextModifierRollHours <= 0) return;
                double nowShared = sapi.World.Calendar.TotalHours;
                if (nowShared < progressionOrchestrator.SharedNextModifierRollHours) return;

                RollModifier(broadcast: true);
                ScheduleNextModifierRoll(nowShared);
            }
            else
            {
                if (nextModifierRollHours <= 0) return;
                double now = sapi.World.Calendar.TotalHours;
                if (now < nextModifierRollHours) return;

                RollModifier(broadcast: true);
                ScheduleNextModifierRoll(now);
            }
        }

        /// <summary>
        /// Announces the active modifier only when the definition sets a chat key. Each player gets
        /// the name and message in their own language. A message that resolves to its own key
        /// returns null for that player.
        /// </summary>
        private void BroadcastModifier()
        {
            if (!HasProgression || modifierSystem == null) return;
            if (!(Api is ICoreServerAPI sapi)) return;

            var def = host?.GetEncounterDefinition();
            string chatKey = def?.messages?.modifierChatKey;
            if (string.IsNullOrWhiteSpace(chatKey)) return;

            string nameKey = GetActiveModifierNameKey();
            string defaultModifierName = activeModifierKey ?? "";
            string discordKey = def?.messages?.modifierDiscordKey;

            // The server-locale modifier name is used for the discordText message; players get
            // their own localized name in the per-player callback below.
            string modifierName = string.IsNullOrWhiteSpace(nameKey)
                ? defaultModifierName
                : LocalizationUtils.GetL(Lang.CurrentLocale, nameKey, defaultModifierName) ?? defaultModifierName;

            string discordText = !string.IsNullOrWhiteSpace(discordKey)
                ? LocalizationUtils.GetL(Lang.CurrentLocale, discordKey, modifierName)
                : null;

            try
            {
                var discordKind = AmbientEncounterOrchestrator.ResolveDiscordKind(def?.messages?.discordBroadcastKind);
                GlobalChatBroadcastUtil.BroadcastGeneralChatWithDiscord(
                    sapi,
                    sp =>
                    {
                        string modifierNameForPlayer = string.IsNullOrWhiteSpace(nameKey)
                            ? defaultModifierName
                            : LocalizationUtils.GetL(sp.LanguageCode, nameKey, defaultModifierName) ?? defaultModifierName;
                        string text = LocalizationUtils.GetL(sp.LanguageCode, chatKey, modifierNameForPlayer);
                        if (string.IsNullOrWhiteSpace(text) || text == chatKey) return null;
                        return ChatFormatUtil.PrefixAlert(text);
                    },
                    discordText,
                    EnumChatType.Notification,
                    discordKind,
                    new ChatNotifyScope("encounter-modifier").ForEncounter(host?.EncounterId));
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterMode.Progression] BroadcastModifier failed: {0}", ex);
            }
        }

        /// <summary>
        /// The roll time comes from the same source TickModifier uses, either shared or local.
        /// </summary>
        internal double GetNextModifierRollHours() =>
            progressionOrchestrator != null
                ? progressionOrchestrator.SharedNextModifierRollHours
                : nextModifierRollHours;

        /// <summary>
        /// Returns null until progression is ready and a key has been rolled, so callers can fall
        /// back to the raw key.
        /// </summary>
        internal string GetActiveModifierNameKey()
        {
            if (!HasProgression || modifierSystem == null || string.IsNullOrWhiteSpace(activeModifierKey))
                return null;
            return modifierSystem.GetNameKey(activeModifierKey);
        }

        /// <summary>
        /// The progression forwards below return neutral defaults without progression: 0, an empty
        /// string, tier 1 or null.
        /// </summary>
        internal void ProcessBossKill(string playerUid, string bossKey, int variant, List<string> completedChallenges)
        {
            if (!HasProgression) return;
            progressionBridge.ProcessBossKill(playerUid, bossKey, variant, completedChallenges);
        }

        internal void RecordBestResult(string playerUid, string bossKey, int variant, double durationMinutes,
            int challengeCount, bool wasDeathless)
        {
            if (!HasProgression) return;
            progressionBridge.RecordBestResult(playerUid, bossKey, variant, durationMinutes, challengeCount, wasDeathless);
        }

        internal int GetPlayerReputation(string playerUid)
        {
            if (!HasProgression) return 0;
            return progressionBridge.GetReputation(playerUid);
        }

        internal int GetPlayerCurrency(string playerUid)
        {
            if (!HasProgression) return 0;
            return progressionBridge.GetCurrency(playerUid);
        }

        internal string GetPlayerRankName(string playerUid)
        {
            if (!HasProgression) return "";
            return progressionBridge.GetRankName(playerUid);
        }

        internal int GetPlayerMaxAccessibleTier(string playerUid)
        {
            if (!HasProgression) return 1;
            return progressionBridge.GetMaxAccessibleTier(playerUid);
        }

        internal ArcanumLib.Progression.IPityProvider GetPityProvider()
        {
            if (!HasProgression) return null;
            return progressionContext?.PitySystem;
        }

        internal VsQuest.Systems.Progression.CaseProgressionSystem GetCaseProgressionSystem()
        {
            if (!HasProgression) return null;
            return progressionContext?.CaseProgressionSystem;
        }

        /// <summary>
        /// Joins the player's progressive bonuses into one line. Example: {damage: 12.4} becomes
        /// "damage: +12%", because the "0" format rounds to a whole number.
        /// </summary>
        internal string GetProgressiveBuffText(string playerUid)
        {
            if (!HasProgression || progressionContext?.ProgressiveSystem == null) return "";
            var cfg = SummonConfig;
            if (string.IsNullOrWhiteSpace(cfg?.progression?.progressiveDefinitionId)) return "";
            var bonuses = progressionContext.ProgressiveSystem.GetBonuses(playerUid, cfg.progression.progressiveDefinitionId);
            if (bonuses == null || bonuses.Count == 0) return "";
            var lines = new List<string>();
            foreach (var kvp in bonuses)
            {
                lines.Add($"{kvp.Key}: +{kvp.Value:0}%");
            }
            return string.Join(", ", lines);
        }

        internal void SaveProgressionState()
        {
            if (!HasProgression) return;
            progressionContext?.Save();
        }

        /// <summary>
        /// Summon mode is chosen by the definition's spawnMode "summon", ignoring case. Anything
        /// else, including a missing definition, runs as ambient.
        /// </summary>
        private bool IsSummonMode => string.Equals(host?.GetEncounterDefinition()?.mode?.spawnMode, "summon", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The definition is read through the host on every access, so changes to the host's
        /// definition are seen immediately.
        /// </summary>
        private EncounterModeConfig SummonConfig => host?.GetEncounterDefinition()?.mode;

        private const string AttrTier = "brinevan:ambient:tier";
        private const string AttrSpawnedEntityId = "brinevan:ambient:spawnedEntityId";
        private const string AttrDeadUntil = "brinevan:ambient:deadUntil";
        private const string AttrAssignedBossKey = "brinevan:ambient:assignedBossKey";
        private const string AttrAssignedRotationTime = "brinevan:ambient:assignedRotationTime";
        private const string AttrSummonTriggered = "brinevan:ambient:summonTriggered";

        /// <summary>
        /// Current difficulty tier. It starts at 1, can be set from the block attribute on
        /// placement, can be changed only to values of 1 or more from the admin GUI, and is
        /// persisted.
        /// </summary>
        private int tier = 1;

        /// <summary>
        /// True only while a ritual runs. It is not persisted, so after a reload an interrupted
        /// ritual is not resumed.
        /// </summary>
        private bool summoning;
        private string summoningPlayerUid;
        private string summoningQuestId;
        /// <summary>
        /// Entity id of the summoned boss, with 0 meaning none. It is mirrored into
        /// fightSubsystem.SpawnedEntityId wherever it changes.
        /// </summary>
        private long spawnedEntityId;
        /// <summary>
        /// Calendar total hours when the summon cooldown ends. Values at or below the current time
        /// mean no cooldown.
        /// </summary>
        private double deadUntilTotalHours;
        private string assignedBossKey;
        /// <summary>
        /// Next-rotation time captured when the boss was assigned. ShouldRerollAssignedBoss
        /// compares it with the current next-rotation time to detect that a rotation has happened.
        /// </summary>
        private double assignedRotationTimeHours;
        /// <summary>
        /// True after a ritual completes and until a live boss is seen or a rotation or reset
        /// clears it. It keeps the altar in the dormant look after a summon.
        /// </summary>
        private bool summonTriggeredThisCycle;
        private EncounterSummonRitual ritualBrick;

        private void InitializeSummon()
        {
            if (!Api?.IsServer() ?? true) return;
            TryAssignBoss();
        }

        /// <summary>
        /// On placement the tier is taken from the block's "tier" attribute, keeping the current
        /// tier when it is missing. A boss is then assigned and the block is marked dirty so both
        /// get saved.
        /// </summary>
        private void OnBlockPlacedSummon()
        {
            if (!Api?.IsServer() ?? true) return;
            tier = Block?.Attributes?["tier"].AsInt(tier) ?? tier;
            TryAssignBoss();
            host?.MarkDirty(redrawOnClient: true);
        }

        /// <summary>
        /// Writes the summon fields. An empty boss key and a non-positive rotation time are
        /// skipped.
        /// </summary>
        private void SerializeSummonState(ITreeAttribute tree)
        {
            tree.SetInt(AttrTier, tier);
            tree.SetLong(AttrSpawnedEntityId, spawnedEntityId);
            tree.SetDouble(AttrDeadUntil, deadUntilTotalHours);
            tree.SetBool(AttrSummonTriggered, summonTriggeredThisCycle);
            if (!string.IsNullOrWhiteSpace(assignedBossKey))
                tree.SetString(AttrAssignedBossKey, assignedBossKey);
            if (assignedRotationTimeHours > 0)
                tree.SetDouble(AttrAssignedRotationTime, assignedRotationTimeHours);
        }

        private void DeserializeSummonState(ITreeAttribute tree)
        {
            tier = tree.GetInt(AttrTier, tier);
            spawnedEntityId = tree.GetLongSafe(AttrSpawnedEntityId, spawnedEntityId);
            deadUntilTotalHours = tree.GetDouble(AttrDeadUntil, deadUntilTotalHours);
            summonTriggeredThisCycle = tree.GetBool(AttrSummonTriggered, summonTriggeredThisCycle);
            assignedBossKey = tree.GetString(AttrAssignedBossKey, assignedBossKey);
            // The rotation time defaults to 0 instead of the current field, so a tree without it
            // clears the stored time.
            assignedRotationTimeHours = tree.GetDouble(AttrAssignedRotationTime, 0);
        }

        /// <summary>
        /// Chooses the altar's boss. The candidates are enabled bosses with keys, or every keyed
        /// boss when none is enabled. A current assignment that is still a candidate is kept unless
        /// a reroll is due. With at most one active boss the orchestrator's active boss is
        /// preferred; otherwise the pick is random.
        /// </summary>
        private void TryAssignBoss()
        {
            if (!Api?.IsServer() ?? true) return;
            if (string.IsNullOrWhiteSpace(host?.EncounterId)) return;

            EncounterModeConfig cfg = SummonConfig;
            if (cfg?.bosses == null) return;

            var allEnabled = cfg.bosses.Where(b => b != null && !string.IsNullOrWhiteSpace(b.bossKey) && IsBossEnabled(b.bossKey)).ToList();
            // When every boss is disabled, the altar still gets a boss from the full keyed list
            // rather than none.
            if (allEnabled.Count == 0)
            {
                allEnabled = cfg.bosses.Where(b => b != null && !string.IsNullOrWhiteSpace(b.bossKey)).ToList();
            }
            if (allEnabled.Count == 0) return;

            // An assignment that is no longer a candidate, because it was disabled or removed, is
            // not returned here. Control falls through and a replacement is picked.
            if (!string.IsNullOrWhiteSpace(assignedBossKey))
            {
                bool found = allEnabled.Any(b => string.Equals(b.bossKey, assignedBossKey, StringComparison.OrdinalIgnoreCase));
                if (found)
                {
                    if (!ShouldRerollAssignedBoss(cfg)) return;
                    var others = allEnabled.Where(b => !string.Equals(b.bossKey, assignedBossKey, StringComparison.OrdinalIgnoreCase)).ToList();
                    // A reroll excludes the current boss when another exists. Example: candidates
                    // [a, b, c] with b assigned leave [a, c].
                    if (others.Count > 0) allEnabled = others;
                    assignedBossKey = null;
                }
            }

            // With at most one active boss and a real choice, the altar follows the orchestrator's
            // active boss when that boss is still a candidate. After a reroll excluded it, the
            // pick falls through to random.
            if (cfg.activeBossCount <= 1 && allEnabled.Count > 1)
            {
                try
                {
                    var runnerSystem = Api.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                    var activeBoss = runnerSystem?.GetAmbientOrchestrator(host.EncounterId)?.GetActiveBoss();
                    if (activeBoss != null && allEnabled.Any(b => string.Equals(b.bossKey, activeBoss.bossKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        assignedBossKey = activeBoss.bossKey;
                        assignedRotationTimeHours = GetNextRotationHours();
                        host?.MarkDirty(redrawOnClient: true);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterMode.Summon] Failed to resolve active boss for {0}: {1}",
                        host?.EncounterId, ex);
                }
            }

            // Uniform random pick from the remaining candidates, with the current rotation time
            // recorded for later reroll checks.
            int idx = Api.World.Rand.Next(allEnabled.Count);
            assignedBossKey = allEnabled[idx].bossKey;
            assignedRotationTimeHours = GetNextRotationHours();
            host?.MarkDirty(redrawOnClient: true);
        }

        /// <summary>
        /// The next rotation time in calendar hours from the orchestrator. It returns 0 when any
        /// link is missing or the call throws, and callers treat 0 as unknown.
        /// </summary>
        private double GetNextRotationHours()
        {
            try
            {
                var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                return runnerSystem?.GetAmbientOrchestrator(host?.EncounterId)?.RotationSystem?.GetNextRotationTime() ?? 0;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterMode.Summon] GetNextRotationHours failed: {0}", ex);
                return 0;
            }
        }

        /// <summary>
        /// Treats the boss as alive when its entity is loaded, alive and not tagged with a
        /// different boss key. A tag mismatch clears the stored id. When the entity is not loaded,
        /// the runner's entity tracker is asked whether it still tracks the assigned boss.
        /// </summary>
        private bool IsAssignedBossAlive()
        {
            if (spawnedEntityId <= 0) return false;

            try
            {
                var sapi = Api as ICoreServerAPI;
                var entity = sapi?.World?.GetEntityById(spawnedEntityId);

                if (entity != null && entity.Alive)
                {
                    string tagged = entity.GetQuestTargetId();
                    if (!string.IsNullOrWhiteSpace(tagged) &&
                        !string.IsNullOrWhiteSpace(assignedBossKey) &&
                        !string.Equals(tagged, assignedBossKey, StringComparison.OrdinalIgnoreCase))
                    {
                        spawnedEntityId = 0;
                        if (fightSubsystem != null) fightSubsystem.SpawnedEntityId = 0;
                        host?.MarkDirty(redrawOnClient: true);
                        return false;
                    }
                    return true;
                }

                var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                var orch = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);
                var tracker = orch != null ? runnerSystem.EntityTracker : null;
                // Without a loaded entity, the tracker keeps a boss in an unloaded chunk counting
                // as alive, so no reroll or new summon happens while it exists elsewhere.
                if (tracker != null && !string.IsNullOrWhiteSpace(assignedBossKey) &&
                    tracker.TryGetTrackedBossPosition(assignedBossKey, 0, out _))
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterMode.Summon] IsAssignedBossAlive failed: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Reroll only when rerollOnRotation is on, the boss is not alive, and the rotation time is
        /// known and differs from the stored one, or none was stored. Example: stored 240 and
        /// current 480 give true.
        /// </summary>
        private bool ShouldRerollAssignedBoss(EncounterModeConfig cfg)
        {
            if (cfg?.rerollOnRotation != true) return false;
            if (IsAssignedBossAlive()) return false;

            double currentRotationTime = GetNextRotationHours();
            if (currentRotationTime <= 0) return false;

            return assignedRotationTimeHours <= 0 || currentRotationTime != assignedRotationTimeHours;
        }

        /// <summary>
        /// Called when the rotation advances. It clears the summon flag so the altar shows ready
        /// again. With rerolling on and no live boss, it schedules a deferred reassignment under a
        /// key unique to this encounter and position, with 100 as the delay argument.
        /// </summary>
        internal void NotifyRotationAdvanced()
        {
            if (!Api?.IsServer() ?? true) return;
            if (!IsSummonMode) return;

            summonTriggeredThisCycle = false;
            host?.MarkDirty(redrawOnClient: true);

            if (SummonConfig?.rerollOnRotation != true || IsAssignedBossAlive()) return;

            string deferKey = $"ambient-summon-reroll:{host?.EncounterId}:{Pos}";
            QuestDeferred.Schedule(deferKey, () =>
            {
                try
                {
                    if (!Api?.IsServer() ?? true) return;
                    if (IsAssignedBossAlive()) return;
                    // Clearing both fields makes TryAssignBoss pick fresh, with no kept assignment
                    // and no stored rotation time.
                    assignedBossKey = null;
                    assignedRotationTimeHours = 0;
                    TryAssignBoss();
                    host?.MarkDirty(redrawOnClient: true);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterMode.Summon] Deferred boss re-roll failed for '{0}': {1}",
                        host?.EncounterId, ex);
                }
            }, 100);
        }

        /// <summary>
        /// Spawns the assigned boss after a completed ritual. It reassigns if needed, spawns at the
        /// altar point for the current tier with the summoning player and quest, records the id and
        /// starts that player's fight. A spawn id of 0 only logs a warning.
        /// </summary>
        private void RequestBossSpawn()
        {
            if (!Api?.IsServer() ?? true) return;
            var sapi = Api as ICoreServerAPI;

            TryAssignBoss();

            try
            {
                EncounterModeConfig cfg = SummonConfig;
                if (cfg == null || string.IsNullOrWhiteSpace(assignedBossKey))
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterMode.Summon] No boss assigned for encounterId='{0}'", host?.EncounterId);
                    return;
                }

                AmbientBossEntry boss = cfg.FindBoss(assignedBossKey);
                if (boss == null)
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterMode.Summon] Boss '{0}' not found in config", assignedBossKey);
                    return;
                }

                Vec3d summonPoint = new Vec3d(Pos.X + 0.5, Pos.Y + yOffset + 1f, Pos.Z + 0.5);
                long entityId = SpawnSummonedBoss(sapi, boss, summonPoint, tier, summoningPlayerUid, summoningQuestId);

                if (entityId > 0)
                {
                    spawnedEntityId = entityId;
                    if (fightSubsystem != null) fightSubsystem.SpawnedEntityId = entityId;
                    host?.MarkDirty(redrawOnClient: true);

                    // A fight instance starts only when both player and quest are known. The admin
                    // forced respawn passes neither, so it never starts one.
                    if (!string.IsNullOrWhiteSpace(summoningPlayerUid) &&
                        !string.IsNullOrWhiteSpace(summoningQuestId))
                    {
                        OnBossFightStart(summoningPlayerUid, summoningQuestId, assignedBossKey, tier);
                    }
                }
                else
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterMode.Summon] Spawn returned 0 for boss='{0}'", assignedBossKey);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode.Summon] RequestBossSpawn failed: {0}", ex);
            }
        }

        /// <summary>
        /// Starts the summon cooldown from the per-tier anchor cooldown in days, defaulting to 1.
        /// Example: 1.5 days at 24 hours per day from hour 100 gives deadUntil 136. The spawned id
        /// is cleared at the same time.
        /// </summary>
        private void SetCooldownAfterDeath()
        {
            EncounterModeConfig cfg = SummonConfig;
            double twHours = Api?.World?.Calendar?.HoursPerDay ?? 24.0;
            double cooldownDays = cfg?.GetAnchorCooldownDays(tier) ?? 1.0;
            double nowHours = Api?.World?.Calendar?.TotalHours ?? 0;
            deadUntilTotalHours = nowHours + cooldownDays * twHours;
            spawnedEntityId = 0;
            if (fightSubsystem != null) fightSubsystem.SpawnedEntityId = 0;
            host?.MarkDirty(redrawOnClient: true);
        }

        /// <summary>
        /// Ids of 0 or below never match, so an altar with no boss cannot claim an unrelated
        /// entity.
        /// </summary>
        internal bool OwnsSummonedBoss(long entityId)
        {
            return entityId > 0 && spawnedEntityId == entityId;
        }

        /// <summary>
        /// On a kill the collapse animation starts first and then the cooldown is set. The collapse
        /// then suppresses server ambient effects for its duration.
        /// </summary>
        internal void OnSummonedBossKilled()
        {
            TriggerCollapseAnimation();
            SetCooldownAfterDeath();
        }

        /// <summary>
        /// The quest required for the assigned boss at the current tier, or null when config or
        /// boss is missing. It is used only for the "missing quest" message.
        /// </summary>
        private string GetRequiredQuestId(EncounterModeConfig cfg)
        {
            if (cfg == null) return null;
            var boss = cfg.FindBoss(assignedBossKey);
            if (boss == null) return null;
            return boss.GetQuestId(tier);
        }

        /// <summary>
        /// Finds a readable quest name: the "-title" entry, then the "-name" entry, each rejected
        /// when it begins with the quest id (an unresolved echo). The last resort is a plain lookup
        /// that falls back to the id.
        /// </summary>
        private string GetQuestDisplayName(IServerPlayer sp, string questId)
        {
            if (string.IsNullOrWhiteSpace(questId)) return questId;
            string display = LocalizationUtils.GetFromNested(questId + "-title", sp.LanguageCode);
            if (!string.IsNullOrWhiteSpace(display) && !display.StartsWith(questId, StringComparison.OrdinalIgnoreCase)) return display;
            string name = LocalizationUtils.GetFromNested(questId + "-name", sp.LanguageCode);
            if (!string.IsNullOrWhiteSpace(name) && !name.StartsWith(questId, StringComparison.OrdinalIgnoreCase)) return name;
            return LocalizationUtils.GetL(sp.LanguageCode, questId + "-name", questId) ?? questId;
        }

        /// <summary>
        /// Sends a coloured chat line to one player. A lang key is used only when it contains ':'
        /// and its translation does not begin with the key's domain prefix; otherwise the fallback
        /// text is sent. A null key always sends the fallback.
        /// </summary>
        private void SendSummonMessage(IServerPlayer sp, string locKey, string fallback, string color, params object[] args)
        {
            string msg = null;
            if (locKey != null && locKey.Contains(":"))
            {
                msg = LocalizationUtils.GetL(sp.LanguageCode, locKey, args);
                string safePrefix = locKey.Split(':')[0];
                if (string.IsNullOrWhiteSpace(msg) || msg.StartsWith(safePrefix + ":", StringComparison.OrdinalIgnoreCase))
                    msg = null;
            }
            msg ??= fallback;
            if (!(Api is ICoreServerAPI sapi)) return;
            sapi.SendMessage(sp, GlobalConstants.GeneralChatGroup,
                $"<font color=\"{color}\">{msg}</font>",
                EnumChatType.Notification);
        }

        /// <summary>
        /// Marks the start of the collapse animation in world milliseconds. TickCollapseAnimation
        /// runs it, and it is server-only because the tick that drives it is too.
        /// </summary>
        internal void TriggerCollapseAnimation()
        {
            if (!Api?.IsServer() ?? true) return;
            collapsing = true;
            collapseStartMs = Api.World.ElapsedMilliseconds;
        }

        /// <summary>
        /// Ritual vortex visuals. A configured summon style gets the ritual progress and tier;
        /// otherwise the built-in vortex is used.
        /// </summary>
        private void SpawnSummoningParticles(double progress)
        {
            float yOff = EffectiveFxYOffset;
            var stateStyle = fxStyle?.summon;
            if (stateStyle != null)
            {
                EncounterFxSpawner.SpawnSummonVortex(Api.World, Pos, yOff, stateStyle, progress, tier);
                return;
            }

            LegacySpawnSummoningParticles(progress);
        }

        /// <summary>
        /// Built-in vortex whose ring tightens and thickens as progress grows. Example at progress
        /// 0.5: radius 6 x (1 - 0.425) = 3.45, 3 + 3 = 6 particles, pull 0.55, size up to 0.6, and
        /// height Pos.Y + 2.75.
        /// </summary>
        private void LegacySpawnSummoningParticles(double progress)
        {
            double cx = Pos.X + 0.5;
            double cy = Pos.Y + 2.0 + progress * 1.5;
            double cz = Pos.Z + 0.5;
            var rand = Api.World.Rand;

            float radius = (float)(6 * (1.0 - (progress * 0.85)));
            float upBoost = (float)(0.8 * (1.0 - progress * 0.5));
            int count = 3 + (int)(progress * 6);
            float pull = 0.3f + (float)progress * 0.5f;
            // Tiers 1 to 3 have their own colours; any other tier value gets the default colour.
            int tierColor = tier switch { 1 => Colors.SummonTier1, 2 => Colors.SummonTier2, 3 => Colors.SummonTier3, _ => Colors.SummonTierDefault };

            double angleBase = Api.World.ElapsedMilliseconds / 600.0;
            for (int i = 0; i < count; i++)
            {
                double a = angleBase + i * (Math.PI * 2) / count;
                double ax = cx + Math.Cos(a) * radius;
                double az = cz + Math.Sin(a) * radius;
                // The vertical scatter shrinks with progress, from ±0.75 at the start to 0 at
                // completion, so the ring flattens as the ritual finishes.
                double ay = cy + (rand.NextDouble() - 0.5) * 1.5 * (1.0 - progress);

                // Each particle's velocity points back at the centre, scaled by pull, so the ring
                // visibly drains inward. A small 0.1 base keeps vy rising.
                float vx = (float)((cx - ax) * pull);
                float vz = (float)((cz - az) * pull);
                float vy = (float)((cy - ay) * pull * 0.3 + 0.1f);

                Api.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(tierColor)
                    .Position(new Vec3d(ax, ay, az), new Vec3d(ax + 0.05, ay + 0.05, az + 0.05))
                    .Velocity(new Vec3f(vx, vy, vz), new Vec3f(vx * 1.1f, vy + 0.03f, vz * 1.1f))
                    .Life(1.5f + (float)progress * 0.5f)
                    .Gravity(0f)
                    .Size(upBoost * 0.7f, upBoost)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>
        /// Burst played when a ritual completes, server only. A configured summonComplete style
        /// takes over; otherwise the built-in explosion and sounds play.
        /// </summary>
        private void SpawnSummonExplosion()
        {
            if (!Api?.IsServer() ?? true) return;

            float yOff = EffectiveFxYOffset;
            var stateStyle = fxStyle?.summonComplete;
            if (stateStyle != null)
            {
                EncounterFxSpawner.SpawnSummonComplete(Api.World, Pos, yOff, stateStyle, tier);
                return;
            }

            LegacySpawnSummonExplosion();
        }

        /// <summary>
        /// Built-in burst sized by tier. Tier 1 uses 20 particles of size 0.6, tier 2 uses 32 of
        /// size 0.8, and every other tier falls into the last branch with 48 of size 1.1.
        /// </summary>
        private void LegacySpawnSummonExplosion()
        {
            Vec3d origin = new Vec3d(Pos.X + 0.5, Pos.Y + 2.5, Pos.Z + 0.5);
            int exColor = tier switch { 1 => Colors.SummonTier1, 2 => Colors.SummonTier2, 3 => Colors.SummonTier3, _ => Colors.SummonTierDefault };
            float burstRadius = tier == 1 ? 3f : (tier == 2 ? 5f : 8f);
            int burstCount = tier == 1 ? 20 : (tier == 2 ? 32 : 48);
            float burstSize = tier == 1 ? 0.6f : (tier == 2 ? 0.8f : 1.1f);

            var rand = Api.World.Rand;
            for (int i = 0; i < burstCount; i++)
            {
                // Particles are evenly spaced around the circle. Example: 20 particles sit 2π / 20
                // apart, which is 18°, each pushed outward at a random speed of 0.4 to 0.7.
                float angle = (float)(Math.PI * 2.0 / burstCount * i);
                float outLen = 0.4f + (float)rand.NextDouble() * 0.3f;
                float dx = (float)Math.Cos(angle) * outLen;
                float dz = (float)Math.Sin(angle) * outLen;

                Api.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(exColor)
                    .Position(origin.AddCopy(-0.15, -0.15, -0.15), origin.AddCopy(0.15, 0.15, 0.15))
                    .Velocity(new Vec3f(dx * 0.8f, 0.08f, dz * 0.8f),
                              new Vec3f(dx * 1.2f, 0.2f, dz * 1.2f))
                    .Life(2f)
                    .Gravity(0.1f)
                    .Size(burstSize, burstSize * 0.5f)
                    .Quad()
                    .Build());
            }

            // A vertical beam whose height and particle count grow with tier: 3 and 16 for tier 1,
            // 5 and 28 for tier 2, 7 and 40 otherwise. Tiers above 1 get a wider 1.5 base.
            float beamHeight = tier == 1 ? 3f : (tier == 2 ? 5f : 7f);
            float beamWidth = tier == 1 ? 1f : 1.5f;
            int beamCount = tier == 1 ? 16 : (tier == 2 ? 28 : 40);

            Api.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(beamCount, beamCount + 8)
                .Color(Colors.ArcaneBright)
                .Position(origin.AddCopy(-beamWidth * 0.5, 0, -beamWidth * 0.5),
                          origin.AddCopy(beamWidth * 0.5, beamHeight * 0.3, beamWidth * 0.5))
                .Velocity(new Vec3f(-0.05f, 0.3f, -0.05f), new Vec3f(0.05f, 0.8f, 0.05f))
                .Life(2.5f)
                .Gravity(-0.02f)
                .Size(0.4f, 0.25f)
                .Quad()
                .Build());

            // Per-tier volume for the main completion sound: 0.4, 0.85 and 0.6 for tiers 1 to 3,
            // and 0.8 otherwise. The sound range defaults to 48 when the config has none.
            float explosionVolume = tier switch { 1 => 0.4f, 2 => 0.85f, 3 => 0.6f, _ => 0.8f };
            EncounterModeConfig cfg = SummonConfig;
            float soundRange = cfg?.summonCompleteSoundRange ?? 48f;
            if (!string.IsNullOrWhiteSpace(cfg?.summonCompleteSound))
                Api.World.PlaySoundAt(new AssetLocation(cfg.summonCompleteSound),
                    origin.X, origin.Y, origin.Z, null, true, soundRange, explosionVolume);
            // Tier 2 and above layer a second configured sound, at volume 0.5 for tier 2 and 0.35
            // for higher tiers.
            if (tier >= 2 && !string.IsNullOrWhiteSpace(cfg?.summonCompleteSoundTier2Plus))
            {
                Api.World.PlaySoundAt(new AssetLocation(cfg.summonCompleteSoundTier2Plus),
                    origin.X, origin.Y, origin.Z, null, true, soundRange,
                    tier == 2 ? 0.5f : 0.35f);
            }
        }

        // ---- Collapse Animation ----

        private bool collapsing;
        private long collapseStartMs;
        /// <summary>
        /// Length of the post-kill collapse animation in world milliseconds. During it the server
        /// ambient tick and the summon tick do nothing else.
        /// </summary>
        private const int CollapseDurationMs = 2500;

        /// <summary>
        /// Collapse visuals for a progress of 0 to 1. A configured collapse style takes over;
        /// otherwise the built-in implosion is used.
        /// </summary>
        private void SpawnCollapseParticles(double progress)
        {
            float yOff = EffectiveFxYOffset;
            var stateStyle = fxStyle?.collapse;
            if (stateStyle != null)
            {
                EncounterFxSpawner.SpawnCollapse(Api.World, Pos, yOff, stateStyle, progress, tier);
                return;
            }

            LegacySpawnCollapseParticles(progress);
        }

        private void LegacySpawnCollapseParticles(double progress)
        {
            double cx = Pos.X + 0.5;
            double cy = Pos.Y + 1.0;
            double cz = Pos.Z + 0.5;
            // The spawn ring shrinks linearly from radius 2 at the start to 0 at the end, and each
            // particle moves inward at 0.4 times its offset.
            double radius = 2.0 * (1.0 - progress);
            var rand = Api.World.Rand;

            for (int i = 0; i < 8; i++)
            {
                double angle = rand.NextDouble() * Math.PI * 2;
                double ax = cx + Math.Cos(angle) * radius;
                double az = cz + Math.Sin(angle) * radius;
                double ay = cy + rand.NextDouble() * 2.0;

                float vx = (float)((cx - ax) * 0.4);
                float vz = (float)((cz - az) * 0.4);

                Api.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(Colors.AmbientBase)
                    .Position(new Vec3d(ax, ay, az), new Vec3d(ax + 0.05, ay + 0.05, az + 0.05))
                    .Velocity(new Vec3f(vx, -0.1f, vz), new Vec3f(vx, 0, vz))
                    .Life(1.0f)
                    .Gravity(0f)
                    .Size(0.6f, 1.2f)
                    .Build());
            }
        }

        /// <summary>
        /// Advances the collapse and returns true while it is running, so the caller skips its
        /// other work. Example: 1000 ms elapsed gives progress 0.4. At 2500 ms or more the flag is
        /// cleared and false is returned.
        /// </summary>
        private bool TickCollapseAnimation()
        {
            if (!collapsing) return false;
            long elapsed = Api.World.ElapsedMilliseconds - collapseStartMs;
            if (elapsed >= CollapseDurationMs)
            {
                collapsing = false;
                return false;
            }
            SpawnCollapseParticles((double)elapsed / CollapseDurationMs);
            return true;
        }

        /// <summary>
        /// Runs a player's summon attempt. Challenges, fight instances and the boss assignment are
        /// prepared first. The checks then run in this order: valid config, the required quest,
        /// boss already up, cooldown, ritual already running, and no boss assigned. Only after all
        /// of them pass does the ritual start.
        /// </summary>
        private void HandleSummonInteract(IServerPlayer sp)
        {
            if ((Api?.IsServer() ?? false) && sp != null)
            {
                TryInitializeChallenges();
                RestoreFightInstancesForPlayer(sp);
                TryAssignBoss();
            }
            EncounterModeConfig cfg = SummonConfig;
            if (cfg == null)
            {
                SendSummonMessage(sp, null, "This anchor is not linked to a valid encounter.", "#EF4444");
                return;
            }

            string locPrefix = cfg.localizationPrefix ?? "";

            // Without the required quest, the reply names the quest, falling back to "tier N" when
            // it cannot be resolved. The lang key gets the same name as its argument.
            if (!ValidatePlayerQuest(sp, cfg, out string questId))
            {
                string questReqId = GetRequiredQuestId(cfg);
                string questName = GetQuestDisplayName(sp, questReqId) ?? $"tier {tier}";
                SendSummonMessage(sp, locPrefix + "-rift-no-quest",
                    $"You need the {questName} quest to activate this anchor.", "#A78BFA", questName);
                return;
            }
            // The quest id is kept so RequestBossSpawn can start the fight for this quest when the
            // ritual completes.
            summoningQuestId = questId;

            // ValidateBossAlive returns true only after telling the player the boss is already up.
            // On the false path it may already have set a cooldown, which ValidateCooldown then
            // reports.
            if (ValidateBossAlive(sp, cfg, locPrefix)) return;
            if (ValidateCooldown(sp, cfg)) return;

            if (summoning)
            {
                SendSummonMessage(sp, locPrefix + "-rift-summoning",
                    "The rift is already tearing... The Void prepares to reveal a creature.", "#A78BFA");
                return;
            }

            if (string.IsNullOrWhiteSpace(assignedBossKey))
            {
                SendSummonMessage(sp, locPrefix + "-rift-empty",
                    "The rift is empty. The Void has birthed nothing here yet.", "#6B7280");
                return;
            }

            // Recorded so the completed ritual spawns the boss for this player.
            summoningPlayerUid = sp.PlayerUID;

            var ritualConfig = host?.GetEncounterDefinition()?.summonRitualConfig;
            // Without a valid ritual config nothing is summoned and only a warning is logged; the
            // player gets no chat reply.
            if (ritualConfig != null && ritualConfig.IsValid())
            {
                StartRitualWithBrick(sp, ritualConfig, cfg);
            }
            else
            {
                QuestLog.Warning("encounter/challenges", "[AmbientEncounterMode.Summon] No valid summonRitualConfig for encounterId='{0}', summon aborted", host?.EncounterId);
            }
        }

        /// <summary>
        /// Creates the ritual at the altar centre, one block up in the block's dimension, and
        /// subscribes its four events. summoning is set before Start. When Start returns false the
        /// flag is cleared and the ritual is torn down, so a failed start leaves no state behind.
        /// </summary>
        private void StartRitualWithBrick(IServerPlayer sp,
            EncounterSummonRitualConfig ritualConfig, EncounterModeConfig cfg)
        {
            var sapi = Api as ICoreServerAPI;
            if (sapi == null) return;

            Vec3d altarPos = new Vec3d(Pos.X + 0.5, Pos.Y + 1, Pos.Z + 0.5);
            ritualBrick = new EncounterSummonRitual(sapi, ritualConfig, altarPos, Pos.dimension);
            ritualBrick.OnRitualComplete += OnRitualComplete;
            ritualBrick.OnRitualCancelled += OnRitualCancelled;
            ritualBrick.OnStageFired += OnRitualStageFired;
            ritualBrick.OnProgressTick += OnRitualProgressTick;

            summoning = true;

            if (!ritualBrick.Start(sp))
            {
                summoning = false;
                CleanupRitualBrick();
            }
        }

        /// <summary>
        /// Completion order matters. The flags are updated first so the visuals switch, the burst
        /// plays, the boss spawns, and only then is the ritual object unhooked and disposed.
        /// </summary>
        private void OnRitualComplete(string playerUid, Vec3d anchorPos)
        {
            summoning = false;
            summonTriggeredThisCycle = true;

            SpawnSummonExplosion();
            RequestBossSpawn();

            CleanupRitualBrick();
        }

        /// <summary>
        /// A cancel only clears the running flag and the ritual; no cooldown is applied, so the
        /// player can try again immediately.
        /// </summary>
        private void OnRitualCancelled(string playerUid, string reason)
        {
            summoning = false;
            CleanupRitualBrick();
        }

        private void OnRitualStageFired(int stageIndex, float progress)
        {
            TrySpawnVortexParticles(progress);
        }

        private void OnRitualProgressTick(float progress)
        {
            TrySpawnVortexParticles(progress);
        }

        /// <summary>
        /// The built-in vortex is drawn only when the ritual config lists no particle stages.
        /// Configured stages suppress it entirely.
        /// </summary>
        private void TrySpawnVortexParticles(float progress)
        {
            var ritualConfig = host?.GetEncounterDefinition()?.summonRitualConfig;
            if (ritualConfig?.particleStages == null || ritualConfig.particleStages.Count == 0)
            {
                SpawnSummoningParticles(progress);
            }
        }

        /// <summary>
        /// Unsubscribes every handler before disposing, so a disposed ritual cannot call back into
        /// this mode. The null check turns repeat calls into no-ops.
        /// </summary>
        private void CleanupRitualBrick()
        {
            if (ritualBrick != null)
            {
                ritualBrick.OnRitualComplete -= OnRitualComplete;
                ritualBrick.OnRitualCancelled -= OnRitualCancelled;
                ritualBrick.OnStageFired -= OnRitualStageFired;
                ritualBrick.OnProgressTick -= OnRitualProgressTick;
                ritualBrick.Dispose();
                ritualBrick = null;
            }
        }

        /// <summary>
        /// Per-tick summon upkeep, in summon mode on the server only. A running collapse takes the
        /// whole tick. Otherwise, a stored id whose entity is missing or dead is cleared, and a
        /// live boss ends the summon-this-cycle state.
        /// </summary>
        private void TickSummonRitual(float dt)
        {
            if (Api?.World == null || !Api.IsServer()) return;
            if (!IsSummonMode) return;

            long now = Api.World.ElapsedMilliseconds;

            if (TickCollapseAnimation()) return;

            if (spawnedEntityId > 0)
            {
                try
                {
                    var sapi = Api as ICoreServerAPI;
                    var entity = sapi?.World?.GetEntityById(spawnedEntityId);
                    if (entity == null || !entity.Alive)
                    {
                        spawnedEntityId = 0;
                        if (fightSubsystem != null) fightSubsystem.SpawnedEntityId = 0;
                        host?.MarkDirty(redrawOnClient: true);
                    }
                    else
                    {
                        summonTriggeredThisCycle = false;
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/challenges", "[AmbientEncounterMode.Summon] Entity check failed: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Spawns a boss through the orchestrator's spawn lifecycle and configures it in the
        /// callback. It returns the new entity id, or 0 when config, lifecycle or spawn is missing.
        /// </summary>
        private long SpawnSummonedBoss(ICoreServerAPI sapi, AmbientBossEntry boss,
            Vec3d point, int spawnTier, string playerUid, string questId)
        {
            EncounterModeConfig cfg = SummonConfig;
            if (cfg == null) return 0;

            var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
            var orchestrator = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);
            var lifecycle = orchestrator?.SpawnLifecycle;
            if (lifecycle == null)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterMode.Summon] No spawn lifecycle for encounterId='{0}', cannot spawn boss.", host?.EncounterId);
                return 0;
            }

            // The adapter's delegate returns null, so this spawn supplies no value through it.
            var adapter = new AmbientSpawnAdapter(boss, cfg, () => null);

            int dim = Pos.dimension;
            var entity = lifecycle.SpawnBoss(adapter, point, dim,
                configure: (e) => ConfigureSummonedBossEntity(sapi, e, boss, spawnTier, playerUid, questId, dim));

            if (entity == null)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterMode.Summon] Failed to spawn boss '{0}' via lifecycle.", boss.GetEntityCode());
                return 0;
            }

            return entity.EntityId;
        }

        /// <summary>
        /// Applies summon-specific entity configuration. The boss's own regen grace wins when
        /// positive, otherwise the mode default is used. Leash ranges are passed as 0 for summoned
        /// bosses.
        /// </summary>
        private void ConfigureSummonedBossEntity(ICoreServerAPI sapi, Entity entity,
            AmbientBossEntry boss, int spawnTier, string playerUid, string questId, int dim)
        {
            EncounterModeConfig cfg = SummonConfig;
            if (cfg == null || entity?.WatchedAttributes == null) return;

            int regenGrace = boss.regenGraceMs > 0 ? boss.regenGraceMs : cfg.bossRegenGraceMs;

            BossEntityConfigurator.Configure(entity, cfg, boss,
                sapi.World.Calendar.TotalHours, spawnTier,
                playerUid, questId, new BlockPos((int)entity.Pos.X, (int)entity.Pos.Y, (int)entity.Pos.Z, dim),
                leashRange: 0f, outOfCombatLeashRange: 0f,
                regenGraceMs: regenGrace);
        }

        /// <summary>
        /// Checks that the player holds the quest required for the assigned boss at this tier, and
        /// returns its id. A finished fight on that quest blocks the summon while the quest is
        /// still completable, meaning not yet turned in. Otherwise the finished fight is soft-reset
        /// and the summon may proceed.
        /// </summary>
        private bool ValidatePlayerQuest(IServerPlayer sp, EncounterModeConfig cfg,
            out string questId)
        {
            questId = null;

            var sapi = Api as ICoreServerAPI;
            QuestSystem questSystem = QuestSystemCache.Get(sapi);
            // When no quest system is found the check passes and questId stays null, so
            // RequestBossSpawn starts no fight instance later.
            if (questSystem == null) return true;

            try
            {
                var activeQuests = questSystem.GetPlayerQuests(sp.PlayerUID);
                if (activeQuests == null) return false;

                var boss = cfg.FindBoss(assignedBossKey);
                if (boss == null) return false;

                string requiredQuestId = boss.GetQuestId(tier);
                if (string.IsNullOrWhiteSpace(requiredQuestId)) return false;

                foreach (var aq in activeQuests)
                {
                    if (aq?.questId == null) continue;
                    // The match ignores case, and the first matching active quest decides the
                    // result.
                    if (!string.Equals(aq.questId, requiredQuestId, StringComparison.OrdinalIgnoreCase)) continue;
                    questId = aq.questId;

                    var existingInstance = fightSubsystem?.GetFightInstance(sp.PlayerUID, questId);
                    if (existingInstance?.Finished == true)
                    {
                        bool turnedIn = false;
                        try
                        {
                            aq.EnsureInitialized(sp);
                            turnedIn = aq.IsCompletable(sp);
                        }
                        catch (Exception ex)
                        {
                            QuestLog.Warning("encounter/challenges", "[AmbientEncounterMode.Summon] IsCompletable check failed for player={0} quest={1}: {2}", sp.PlayerUID, questId, ex);
                        }
                        if (turnedIn)
                        {
                            var turnInMsg = LocalizationUtils.GetSafeMatching(
                                (cfg?.localizationPrefix ?? "") + "-turn-in-first",
                                "Turn in the trial contract before summoning again.");
                            SendSummonMessage(sp, null, turnInMsg, "#EF4444");
                            questId = null;
                            return false;
                        }
                        // A finished fight on a quest that is no longer completable is cleared for
                        // this player and quest, so a new fight can be tracked.
                        fightSubsystem?.SoftResetFinishedForQuest(questId, sp.PlayerUID);
                        return true;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/challenges", "[AmbientEncounterMode.Summon] Quest validation failed for player={0}: {1}", sp.PlayerUID, ex);
            }
            return false;
        }

        private bool ValidateBossAlive(IServerPlayer sp, EncounterModeConfig cfg,
            string locPrefix)
        {
            // Decides whether a boss already occupies the altar and returns true only in that
            // case, after messaging the player. A live entity with no health reading is killed and
            // a cooldown starts. A live entity tagged for another boss is forgotten. A missing
            // entity still tracked elsewhere counts as up.
            if (spawnedEntityId <= 0) return false;

            var sapi = Api as ICoreServerAPI;
            var entity = sapi?.World?.GetEntityById(spawnedEntityId);
            // A live entity whose health fraction cannot be read is killed and a cooldown starts.
            // The stored id is cleared afterwards even when the kill throws.
            if (entity != null && entity.Alive && !entity.TryGetHealthFraction(out _))
            {
                try
                {
                    entity.Die(EnumDespawnReason.Death, null);
                    SetCooldownAfterDeath();
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/challenges", "[AmbientEncounterMode.Summon] Failed to kill zero-health zombie boss {0}: {1}", spawnedEntityId, ex);
                }
                spawnedEntityId = 0;
                if (fightSubsystem != null) fightSubsystem.SpawnedEntityId = 0;
                host?.MarkDirty(redrawOnClient: true);
                return false;
            }

            if (entity != null && entity.Alive)
            {
                string tagged = entity.GetQuestTargetId();
                if (!string.IsNullOrWhiteSpace(tagged) &&
                    !string.IsNullOrWhiteSpace(assignedBossKey) &&
                    !string.Equals(tagged, assignedBossKey, StringComparison.OrdinalIgnoreCase))
                {
                    spawnedEntityId = 0;
                    if (fightSubsystem != null) fightSubsystem.SpawnedEntityId = 0;
                    host?.MarkDirty(redrawOnClient: true);
                    return false;
                }

                // The "already spawned" reply gets the soft-reset hint appended, saying when the
                // idle boss will be removed.
                string softResetMsg = BuildSoftResetMessage(entity, cfg);
                SendSummonMessage(sp, locPrefix + "-rift-already-spawned",
                    "The creature is already awakened. It senses you." + softResetMsg, "#EF4444");
                return true;
            }

            if (entity == null && !string.IsNullOrWhiteSpace(assignedBossKey))
            {
                var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                var orch = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);
                var tracker = orch != null ? runnerSystem.EntityTracker : null;
                if (tracker?.TryGetTrackedBossPosition(assignedBossKey, 0, out _) ?? false)
                {
                    SendSummonMessage(sp, locPrefix + "-rift-already-spawned",
                        "The creature is already awakened. It senses you.", "#EF4444");
                    return true;
                }
            }

            // Reached only with a stored id whose entity is gone and, when a boss is assigned, no
            // longer tracked. A cooldown starts here as if the boss had been killed.
            SetCooldownAfterDeath();
            return false;
        }

        /// <summary>
        /// Tells when an idle boss will be removed. The reference time is the last boss-damage
        /// time, or else the spawn time, and remaining = reference + softResetIdleHours - now.
        /// Example: 2 hours, last damage at 100.0 and now 101.25 leave 0.75 hours, shown as "45.0"
        /// minutes.
        /// </summary>
        private string BuildSoftResetMessage(Entity entity, EncounterModeConfig cfg)
        {
            double softReset = cfg?.softResetIdleHours ?? 0;
            if (softReset <= 0) return "";

            double now = Api?.World?.Calendar?.TotalHours ?? 0;

            double lastDamage = entity.WatchedAttributes.GetDouble(
                "brinevan:bosshunt:lastBossDamageTotalHours", double.NaN);
            double refHours;
            if (!double.IsNaN(lastDamage) && lastDamage > 0)
                refHours = lastDamage;
            else
            {
                string prefix = cfg?.watchedAttributePrefix ?? "brinevan:ambient";
                refHours = EncounterAttrWriter.GetSpawnTimeHours(entity, prefix, now);
            }

            double remaining = (refHours + softReset) - now;
            // At or past the deadline the "voided" text is shown instead of a countdown. The
            // built-in English text is used when the lang key is missing.
            if (remaining <= 0)
            {
                string prefix = cfg?.localizationPrefix ?? "";
                string key = prefix + "-rift-voided";
                string resolved = LocalizationUtils.GetSafe(key);
                return (string.IsNullOrWhiteSpace(resolved) || resolved == key)
                    ? " The Void pulled the creature back.\nThe rift is ready to birth anew."
                    : " " + resolved;
            }

            double remainingMinutes = remaining * 60;
            string prefixVal = cfg?.localizationPrefix ?? "";
            string hourKey, minKey;
            // An hour or more is shown in hours with one decimal, and less than an hour in
            // minutes.
            if (remainingMinutes >= 60)
            {
                hourKey = prefixVal + "-rift-softreset-hours";
                string val = LocalizationUtils.GetSafe(hourKey, $"{remaining:0.0}");
                return (string.IsNullOrWhiteSpace(val) || val == hourKey)
                    ? $" The Void will consume it in {remaining:0.0} h without a fight."
                    : " " + val;
            }
            else
            {
                minKey = prefixVal + "-rift-softreset-mins";
                string val = LocalizationUtils.GetSafe(minKey, $"{remainingMinutes:0.0}");
                return (string.IsNullOrWhiteSpace(val) || val == minKey)
                    ? $" The Void will consume it in {remainingMinutes:0.0} min without a fight."
                    : " " + val;
            }
        }

        /// <summary>
        /// Returns true and messages the player while the cooldown runs. The hours left are
        /// formatted with one decimal. Example: 3.456 hours shows as "3.5".
        /// </summary>
        private bool ValidateCooldown(IServerPlayer sp, EncounterModeConfig cfg)
        {
            double now = Api.World.Calendar.TotalHours;
            if (deadUntilTotalHours <= now) return false;
            double left = deadUntilTotalHours - now;
            string locPrefix = cfg?.localizationPrefix ?? "";
            string val = $"{left:0.0}";
            SendSummonMessage(sp, locPrefix + "-rift-cooldown",
                $"The anchor is cooling down. Ready in {val}h.", "#A78BFA", val);
            return true;
        }

        private BlockEntityEncounterControl host;
        private EncounterFightSubsystem fightSubsystem;

        public string ModeId => "ambient";
        private ICoreAPI Api => host?.Api;
        private BlockPos Pos => host?.Pos;
        private Block Block => host?.Block;
        public string AnchorId => anchorId;
        private EncounterHologramDefinition HologramConfig => host?.GetEncounterDefinition()?.hologram;
        /// <summary>
        /// The default separator is 18 repeats of the box-drawing line character, used when the
        /// hologram config sets none.
        /// </summary>
        private string HologramSeparator => HologramConfig?.separator ?? new string('─', 18);
        public EncounterModeConfig ModeConfig => host?.GetEncounterDefinition()?.mode;

        public int HologramRange => hologramRange;
        public double[] HologramColor
        {
            get
            {
                var hg = HologramConfig;
                // The dead colour defaults to red and the alive colour to near-white (RGBA 0 to 1)
                // when the hologram config defines neither.
                if (holoBossDead)
                    return hg?.colors?["dead"] ?? new double[] { 0.95, 0.15, 0.15, 1.0 };
                return hg?.colors?["alive"] ?? new double[] { 0.95, 0.95, 0.95, 1.0 };
            }
        }
        public float HologramYOffset => HologramConfig?.yOffset ?? 2.5f;
        /// <summary>
        /// Vanilla mob spawning is blocked within zoneRadius only when the block sets
        /// disableDefaultMobSpawns; otherwise the radius is 0.
        /// </summary>
        public float EffectiveSpawnBlockRadius => disableDefaultMobSpawns ? zoneRadius : 0f;
        public bool EffectivePvPDisabled => false;
        public bool EffectiveNoDamage => false;
        public bool EffectiveTemporalStabilitySuppressed => false;
        public float EffectiveWarmthBonus => 0f;
        public float EffectiveZoneRadius => zoneRadius;
        public bool HologramVisible => true;
        public bool HologramVisibleThroughWalls => true;
        public bool UseLandClaimRegion => false;
        internal bool HasChallenges => fightSubsystem?.HasChallenges ?? false;

        private int hologramRange;
        private bool disableDefaultMobSpawns;
        private float zoneRadius;

        /// <summary>
        /// Wires the host and loads client- and server-visible settings. On the server it then
        /// runs, in this order: arena defaults, leash overrides, anchor registrations, an optional
        /// cooldown reset, the hologram, summon assignment, the fight subsystem, progression,
        /// orchestrator registration, and the FX tick. InitializeProgression must follow
        /// InitializeFightSubsystem so it can hand the modifier state to the subsystem.
        /// </summary>
        public void Initialize(BlockEntityEncounterControl host)
        {
            this.host = host;
            int baseRange = HologramConfig?.range > 0 ? HologramConfig.range : 32;
            // The block attribute hologramRange wins. Otherwise the hologram config's positive
            // range is used, with 32 as the last fallback.
            hologramRange = Block?.Attributes?["hologramRange"].AsInt(baseRange) ?? baseRange;
            LoadRegionDefaults();
            // The block's yOffset applies only while the field is still exactly 0. A non-zero
            // value already set, for example from the saved tree, is kept, while a saved 0 is
            // replaced by the block value.
            if (yOffset == 0f && (Block?.Attributes?["yOffset"].Exists ?? false))
                yOffset = Block.Attributes["yOffset"].AsFloat(yOffset);
            ResolveFxStyle();

            if (Api?.IsServer() ?? false)
            {
                if (!arenaAnchorLoaded)
                    LoadArenaDefaultsFromDefinition();
                else
                    // preserveDiet is not saved and has no admin field, so it always comes from
                    // the definition.
                    arenaPreserveDiet = host?.GetEncounterDefinition()?.mode?.arenaAnchor?.preserveDiet ?? arenaPreserveDiet;
                ApplyLeashOverridesToConfig();
                TryRegisterAnchor();
                TryRegisterArenaAnchor();

                var encCfg = host?.GetEncounterDefinition()?.mode;
                // With resetCooldownOnServerRestart set, a block initialized within the first 120
                // 000 ms (two minutes) of world time drops its cooldown and spawned id, so altars
                // come back ready after a restart.
                if (encCfg != null && encCfg.resetCooldownOnServerRestart
                    && Api.World.ElapsedMilliseconds < 120_000)
                {
                    deadUntilTotalHours = 0;
                    spawnedEntityId = 0;
                }
                UpdateHologramDataServerSide();
                InitializeSummon();
                InitializeFightSubsystem();
                InitializeProgression();
                RegisterWithOrchestrator();
                InitializeAmbientFx();
            }
        }

        /// <summary>
        /// Region settings come only from the block attributes. zoneRadius defaults to 40 and
        /// mob-spawn blocking defaults to off.
        /// </summary>
        private void LoadRegionDefaults()
        {
            var attrs = Block?.Attributes;

            disableDefaultMobSpawns = attrs?["disableDefaultMobSpawns"].AsBool(false) ?? false;
            zoneRadius = attrs?["zoneRadius"].AsFloat(40f) ?? 40f;
        }

        /// <summary>
        /// Creates the fight subsystem on the server only, and only when the definition has a mode
        /// section. Its tier is the one loaded or set before this call.
        /// </summary>
        private void InitializeFightSubsystem()
        {
            if (!Api?.IsServer() ?? true) return;
            if (!(Api is ICoreServerAPI sapi)) return;
            var def = host?.GetEncounterDefinition();
            if (def?.mode == null) return;

            fightSubsystem = new EncounterFightSubsystem(sapi, host, def.mode, null);
            fightSubsystem.Initialize(tier);
        }

        /// <summary>
        /// Fresh placement takes every setting from the block and definition, overwriting any
        /// earlier values. It then assigns a boss, registers both anchors and marks the block dirty
        /// so the setup is saved.
        /// </summary>
        public void OnBlockPlaced(ItemStack byItemStack)
        {
            if (!Api?.IsServer() ?? true) return;
            yOffset = Block?.Attributes?["yOffset"].AsFloat(yOffset) ?? yOffset;
            LoadRegionDefaults();
            LoadArenaDefaultsFromDefinition();
            ResolveFxStyle();
            OnBlockPlacedSummon();
            TryRegisterAnchor();
            TryRegisterArenaAnchor();
            host?.MarkDirty(redrawOnClient: true);
        }

        /// <summary>
        /// Tears down the block on removal. Any live summoned boss is despawned, the orchestrator
        /// cancels its spawn animation and despawns its active boss, and then this mode
        /// unregisters, disposes subsystems, the ritual and the FX tick, and finally removes the
        /// anchor store point and the arena anchor.
        /// </summary>
        public void OnRemovedServerSide()
        {
            if (!Api?.IsServer() ?? true) return;
            try
            {
                if (spawnedEntityId > 0)
                {
                    var sapi = Api as ICoreServerAPI;
                    var entity = sapi?.World?.GetEntityById(spawnedEntityId);
                    if (entity != null && entity.Alive)
                    {
                        try
                        {
                            sapi.World.DespawnEntity(entity, new EntityDespawnData { Reason = EnumDespawnReason.Removed });
                        }
                        catch (Exception ex)
                        {
                            QuestLog.Warning("encounter/combat", "[AmbientEncounterMode] Failed to despawn spawned entity {0} on block removal: {1}",
                                spawnedEntityId, ex);
                        }
                    }
                    spawnedEntityId = 0;
                    if (fightSubsystem != null) fightSubsystem.SpawnedEntityId = 0;
                }
                var runnerSystem = Api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                var orchestrator = runnerSystem?.GetAmbientOrchestrator(host?.EncounterId);
                orchestrator?.CancelSpawnAnimation();
                orchestrator?.DespawnActiveBoss();
                UnregisterFromOrchestrator();

                fightSubsystem?.Dispose();
                CleanupRitualBrick();
                DisposeAmbientFx();

                var store = GetAmbientAnchorStore();
                if (store != null && !string.IsNullOrWhiteSpace(anchorId) && !string.IsNullOrWhiteSpace(host?.EncounterId))
                    store.UnregisterPoint(host.EncounterId, anchorId);

                TryUnregisterArenaAnchor();
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode] Exception in OnRemovedServerSide: {0}", ex);
            }
        }

        /// <summary>
        /// Unloading stops the server-side ticks and subsystems but, unlike removal, leaves the
        /// bosses and the anchor registrations in place. Client particles are cleaned up on both
        /// sides.
        /// </summary>
        public void OnBlockUnloaded()
        {
            if (Api?.IsServer() ?? false)
            {
                UnregisterFromOrchestrator();
                DisposeAmbientFx();
                CleanupRitualBrick();
                fightSubsystem?.Dispose();
                fightSubsystem = null;
            }
            CleanupClient();
        }
        /// <summary>
        /// Clears the summon cooldown and the summon-this-cycle flag, so the altar shows ready on
        /// the next tick and accepts a new ritual.
        /// </summary>
        public void ResetCooldown()
        {
            deadUntilTotalHours = 0;
            summonTriggeredThisCycle = false;
            host?.MarkDirty(redrawOnClient: true);
        }

        /// <summary>
        /// Host tick order: anchor refresh (server only), challenge setup, the summon and collapse
        /// tick, challenge tick, modifier roll, HUD, and the hologram fields last, so the hologram
        /// reads the state this tick just produced.
        /// </summary>
        public void OnGameTick(float dt)
        {
            if (Api?.IsServer() ?? false)
            {
                TryRegisterAnchor();
            }
            fightSubsystem?.TryInitializeChallenges(tier);
            TickSummonRitual(dt);
            fightSubsystem?.TickChallenges(dt);
            TickModifier();
            fightSubsystem?.TickHud(dt);
            UpdateHologramDataServerSide();
        }

        /// <summary>
        /// A blank key counts as disabled. An empty saved list enables every boss, a listed key
        /// uses its flag (false when the flag array is shorter), and an unlisted key counts as
        /// enabled. Example: keys [a, b] with flags [true] make b disabled and c enabled.
        /// </summary>
        public bool IsBossEnabled(string bossKey)
        {
            if (string.IsNullOrWhiteSpace(bossKey) || bossKeys == null) return false;
            if (bossKeys.Length == 0) return true;
            for (int i = 0; i < bossKeys.Length; i++)
            {
                if (string.Equals(bossKeys[i], bossKey, StringComparison.OrdinalIgnoreCase))
                    return i < bossEnabled.Length && bossEnabled[i];
            }
            return true;
        }

        /// <summary>
        /// Looks up the block's fxStyle attribute in the FX style mod system. No attribute means
        /// built-in effects; an unknown id also leaves fxStyle null and logs a warning.
        /// </summary>
        private void ResolveFxStyle()
        {
            fxStyleId = Block?.Attributes?["fxStyle"].AsString();
            if (string.IsNullOrWhiteSpace(fxStyleId))
            {
                fxStyle = null;
                return;
            }
            if (fxStyleSystem == null)
                fxStyleSystem = Api?.ModLoader?.GetModSystem<EncounterFxStyleSystem>(true);
            fxStyle = fxStyleSystem?.GetStyle(fxStyleId);
            if (fxStyle == null)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterMode] FX style '{0}' not found for encounter '{1}' at {2}.",
                    fxStyleId, host?.EncounterId, Pos);
            }
        }

        /// <summary>
        /// The style's Y offset, when a style is resolved and its offset is set, replaces yOffset
        /// for styled effects only; built-in effects keep using yOffset.
        /// </summary>
        private float EffectiveFxYOffset => fxStyle?.yOffset ?? yOffset;
        /// <summary>
        /// Client particles are off by default and need either the style flag or the block
        /// attribute. Server particles default to on.
        /// </summary>
        private bool FxAmbientParticlesEnabled => fxStyle?.enableAmbientParticles ?? Block?.Attributes?["enableAmbientParticles"].AsBool(false) ?? false;
        private bool FxServerAmbientParticlesEnabled => fxStyle?.enableServerAmbientParticles ?? Block?.Attributes?["enableServerAmbientParticles"].AsBool(true) ?? true;

        public void InitializeClient(ICoreAPI api)
        {
            InitializeParticlesClient(api);
        }

        public void CleanupClient()
        {
            CleanupParticlesClient();
        }

        /// <summary>
        /// This mode adds no mesh of its own, and HUD snapshots are not used here.
        /// </summary>
        public void OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tess) { }

        public void OnSnapshotUpdate(EncounterHudSnapshot snapshot) { }

        /// <summary>
        /// Lets outside callers force an anchor registration. It returns false on the client,
        /// without an encounter id, or when registration throws.
        /// </summary>
        internal bool TryForceRegisterAnchorServerSide()
        {
            if (!Api?.IsServer() ?? true) return false;
            if (string.IsNullOrWhiteSpace(host?.EncounterId)) return false;
            try
            {
                TryRegisterAnchor();
                return true;
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterMode] TryForceRegisterAnchorServerSide: {0}", ex);
                return false;
            }
        }
    }
}
