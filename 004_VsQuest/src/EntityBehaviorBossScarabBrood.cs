/*
 * Runs a boss ability that freezes the boss, holds its yaw and channels for the windup plus
 * channel time while emitting periodic particles, then spawns each configured brood entry around
 * it. InitializeStages parses the stages. ActivateAbility starts the channel, OnAbilityTick drives
 * it and calls CompleteBrood once the end time passes, and StopAbility clears the active state.
 * Each spawned creature is tagged with the boss's id and code, and its id is kept in a list that
 * the population cap counts and that boss death or despawn empties by despawning them. Nearby
 * players get a HUD status entry at start, removed at completion and on stop.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Data;
using ArcanumLib.Geometry;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// <para><strong>File:</strong> src/bosses/EntityBehaviorBossScarabBrood.cs</para>
/// <para><strong>Module:</strong> Boss — Scarab Brood channel ability.</para>
/// <para><strong>Role:</strong> After a short channel/animation, spawns a configured
/// cluster of scarab-family entities (scarabs, locusts, voracious locusts) around
/// the boss, clamped by nearby/total population caps.</para>
/// <para><strong>Related:</strong> BossAbilityBase.</para>
/// </summary>
public class EntityBehaviorBossScarabBrood : BossAbilityBase
{
    /// <summary>
    /// Watched-attribute key written on each spawn with the boss's entity id; CountLivingSummons
    /// and DespawnAllSpawned compare against it, so only creatures carrying this boss's id are
    /// counted or removed.
    /// </summary>
    private const string SummonedByEntityIdKey = "brinevan:bossscarabbrood:summonedByEntityId";
    /// <summary>
    /// Written alongside the id key, holding the boss's entity code, only when that code is not
    /// blank.
    /// </summary>
    private const string SummonedByEntityCodeKey = "brinevan:bossscarabbrood:summonedByEntityCode";

    /// <summary>
    /// One creature type with an inclusive count range; SpawnBroodEntry uses minCount as is unless
    /// maxCount is strictly larger.
    /// </summary>
    private class BroodEntry
    {
        public string entityCode;
        public int minCount;
        public int maxCount;

        /// <summary>
        /// Missing counts default to 1 and a missing code to null; the stage parser drops entries
        /// whose code is blank.
        /// </summary>
        public void FromJson(JsonObject json)
        {
            entityCode = json["entityCode"].AsString(null);
            minCount = json["minCount"].AsInt(1);
            maxCount = json["maxCount"].AsInt(1);
        }
    }

    /// <summary>
    /// Per-stage settings; threshold, cooldown, target range, particle, sound and HUD fields come
    /// from the base stage and are filled by base.FromJson before the fields here.
    /// </summary>
    private class Stage : BossAbilityStage
    {
        public int windupMs;
        public int channelMs;
        public int particleIntervalMs;
        public float spawnRange;
        public float maxTotalNearby;
        public float nearbyRange;
        public string animation;

        public string spawnSound;
        public float spawnSoundRange;

        public List<BroodEntry> broodEntries = new List<BroodEntry>();

        public override void FromJson(JsonObject json)
        {
            base.FromJson(json);
            // Particle fields left empty or non-positive by the base parse fall back to a ring of
            // 16 particles at radius 2.5 and intensity 1.
            if (string.IsNullOrWhiteSpace(particleEffect)) particleEffect = "themedAuraRing";
            if (particleRadius <= 0f) particleRadius = 2.5f;
            if (particleCount <= 0) particleCount = 16;
            if (particleIntensity <= 0f) particleIntensity = 1f;

            windupMs = json["windupMs"].AsInt(500);
            channelMs = json["channelMs"].AsInt(3000);
            particleIntervalMs = json["particleIntervalMs"].AsInt(250);
            spawnRange = json["spawnRange"].AsFloat(8f);
            // Zero or below disables the population cap check in SpawnBroodEntry entirely.
            maxTotalNearby = json["maxTotalNearby"].AsFloat(0f);
            // Radius used when counting living summons; zero or below makes CountLivingSummons
            // count every tracked summon regardless of distance.
            nearbyRange = json["nearbyRange"].AsFloat(30f);
            animation = json["animation"].AsString(null);

            // Cast sound (played on ability start)
            sound = json["sound"].AsString(null);
            soundRange = json["soundRange"].AsFloat(24f);

            // Brood-pop sound (played once after spawning adds at end of channel)
            spawnSound = json["spawnSound"].AsString("game:sounds/creature/locust/hurt");
            spawnSoundRange = json["spawnSoundRange"].AsFloat(24f);

            // A brood array takes precedence; only when it is absent is the flat root-level form
            // read, which yields at most one entry.
            JsonObject[] arr = json["brood"]?.AsArray();
            if (arr == null)
            {
                // Backward-compatibility: legacy flat {entityCode,minCount,maxCount} at stage root.
                string legacyCode = json["entityCode"].AsString(null);
                if (!string.IsNullOrWhiteSpace(legacyCode))
                {
                    broodEntries.Add(new BroodEntry
                    {
                        entityCode = legacyCode,
                        minCount = json["minCount"].AsInt(1),
                        maxCount = json["maxCount"].AsInt(1)
                    });
                }
            }
            else
            {
                foreach (JsonObject entryJson in arr)
                {
                    // Null or missing elements and entries without a usable code are skipped, so
                    // broodEntries may end empty, and ActivateAbility then declines to start.
                    if (entryJson == null || !entryJson.Exists) continue;
                    BroodEntry entry = new BroodEntry();
                    entry.FromJson(entryJson);
                    if (!string.IsNullOrWhiteSpace(entry.entityCode)) broodEntries.Add(entry);
                }
            }
        }
    }

    private List<Stage> stages = new List<Stage>();
    private int activeStageIndex = -1;
    private Stage activeStage;
    private long channelStartMs;
    /// <summary>
    /// Absolute world time in milliseconds at which the channel ends and the brood spawns.
    /// </summary>
    private long channelEndMs;
    /// <summary>
    /// Reset to zero at activation, so the first tick emits particles whenever the world clock is
    /// already past one interval.
    /// </summary>
    private long lastParticleMs;
    /// <summary>
    /// Passed by reference to ApplyRotationLock on activation and every tick; reset to false in
    /// StopAbility.
    /// </summary>
    private bool yawLocked;
    private float lockedYaw;

    // Entity IDs of spawned brood members, kept in memory only.
    private readonly List<long> spawnedEntityIds = new List<long>();

    public EntityBehaviorBossScarabBrood(Entity entity) : base(entity)
    {
    }

    public override string PropertyName() => "bossscarabbrood";

    protected override string CooldownKey => "brinevan:bossscarabbrood:lastStartMs";

    protected override void InitializeStages(JsonObject attributes)
    {
        stages = ParseStages<Stage>(attributes);
    }

    protected override int GetStageCount() => stages.Count;
    /// <summary>
    /// Out-of-range indices return null rather than throwing, which ActivateAbility treats as a
    /// no-op.
    /// </summary>
    protected override object GetStage(int index) => (index < 0 || index >= stages.Count) ? null : stages[index];
    protected override float GetStageHealthThreshold(object stage) => ((Stage)stage).whenHealthRelBelow;
    protected override float GetStageCooldown(object stage) => ((Stage)stage).cooldownSeconds;
    protected override float GetMaxTargetRange(object stage) => ((Stage)stage).maxTargetRange;
    /// <summary>
    /// Blocks a new trigger while a channel is already running.
    /// </summary>
    protected override bool ShouldCheckAbility() => !IsAbilityActive;

    protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
    {
        Stage stage = stageObj as Stage;
        if (stage == null || Sapi == null || entity == null) return;
        // Returns before MarkCooldownStart, so a stage with no brood records no cooldown.
        if (stage.broodEntries.Count == 0) return;

        MarkCooldownStart();
        activeStage = stage;
        activeStageIndex = stageIndex;
        channelStartMs = Sapi.World.ElapsedMilliseconds;
        // Floored at 100 ms so a stage authored with zero times still spans a short window; the
        // defaults 500 + 3000 end the channel 3500 ms after start.
        channelEndMs = channelStartMs + Math.Max(100, stage.windupMs + stage.channelMs);
        lastParticleMs = 0;

        // Lock the boss in place for the whole channel.
        entity.StopAiAndFreeze();
        entity.ApplyRotationLock(ref yawLocked, ref lockedYaw);

        TryPlayAnimation(stage.animation);
        TryPlaySound(stage.sound, stage.soundRange, 0, stage.soundVolume);

        // Shared ability HUD.
        const float hudRange = 64f;
        // Uses the raw sum without the 100 ms floor; with defaults, 3500 ms becomes a 3.5 second
        // HUD entry.
        float insightHudDurationSec = (stage.windupMs + stage.channelMs) / 1000f;
        BossBehaviorUtils.ForEachAlivePlayerInRange(Sapi, entity.Pos.XYZ, entity.Pos.Dimension, hudRange, (sp, _) =>
        {
            string hudIcon = !string.IsNullOrWhiteSpace(stage.hudIcon) ? stage.hudIcon : "◈";
            string hudColor = !string.IsNullOrWhiteSpace(stage.hudColor) ? stage.hudColor : "#D4A44A";
            StatusEffectHelper.RegisterBossAbility(
                Sapi,
                sp.PlayerUID,
                PropertyName(),
                StatusEffectHelper.ResolveDebuffKey(stage.debuffNameKey, "scarab-brood", "Scarab Brood"),
                hudIcon,
                hudColor,
                insightHudDurationSec,
                insightHudDurationSec);
        });

        // ShouldCheckAbility reads this flag to keep new triggers out while the channel runs.
        SetAbilityActive(true);
    }

    /// <summary>
    /// Returning false ends the channel; the spawn happens in the same tick that first reaches
    /// channelEndMs.
    /// </summary>
    protected override bool OnAbilityTick(float dt)
    {
        if (Sapi == null || entity == null || activeStage == null) return false;

        long now = Sapi.World.ElapsedMilliseconds;
        // Reapplied every tick to hold the yaw captured at activation.
        entity.ApplyRotationLock(ref yawLocked, ref lockedYaw);

        // With the default 250 ms interval over a 3500 ms channel this emits about fourteen
        // bursts.
        if (now - lastParticleMs >= activeStage.particleIntervalMs)
        {
            lastParticleMs = now;
            SpawnChannelParticles(activeStage);
        }

        if (now >= channelEndMs)
        {
            CompleteBrood(activeStage);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clearing activeStage makes OnAbilityTick return false at once; spawned creatures are left
    /// alive here.
    /// </summary>
    protected override void StopAbility()
    {
        activeStage = null;
        activeStageIndex = -1;
        yawLocked = false;
        RemoveHudForAllPlayers();
    }

    private void CompleteBrood(Stage stage)
    {
        if (Sapi == null || entity == null || stage == null) return;

        TryStopAnimation(stage.animation);

        // Entries spawn in list order and each checks the cap against summons alive at that
        // moment, so earlier entries reduce what later ones may add.
        foreach (BroodEntry entry in stage.broodEntries)
        {
            SpawnBroodEntry(stage, entry);
        }

        TryPlaySound(stage.spawnSound, stage.spawnSoundRange, 0, stage.soundVolume);

        ParticleUtils.SpawnAuraSphere(Sapi, entity.Pos.XYZ, 4f, QuestParticleUtils.GetThemedColor(entity), 24, 0.4f);
        ParticleUtils.SpawnShockwave(Sapi, entity.Pos.XYZ, 4f, QuestParticleUtils.GetThemedColor(entity), 20, 0.5f);

        // Removal uses the same PropertyName key that ActivateAbility registered under.
        RemoveHudForAllPlayers();
    }

    private void SpawnBroodEntry(Stage stage, BroodEntry entry)
    {
        if (Sapi == null || entity == null || stage == null || entry == null) return;

        AssetLocation location = new AssetLocation(entry.entityCode);
        EntityProperties type = Sapi.World.GetEntityType(location);

        // If the authored game:* code misses, retry with the survival domain.
        if (type == null && string.Equals(location.Domain, "game", StringComparison.OrdinalIgnoreCase))
        {
            type = Sapi.World.GetEntityType(new AssetLocation("survival", location.Path));
        }
        if (type == null) return;

        int broodCount = entry.minCount;
        if (entry.maxCount > entry.minCount)
        {
            // Random.Next excludes its bound, so the +1 makes maxCount reachable: minCount 2 and
            // maxCount 5 gives Next(4), so 2 to 5.
            broodCount = entry.minCount + Sapi.World.Rand.Next(entry.maxCount - entry.minCount + 1);
        }

        // Enforce population caps before spawning.
        if (stage.maxTotalNearby > 0)
        {
            int currentNearby = CountLivingSummons(stage.nearbyRange);
            // The authored cap is scaled first, then living summons are subtracted; if the scaled
            // limit is 6 and 4 are nearby, a roll of 5 is cut to 2.
            broodCount = Math.Min(broodCount, EntityExtensions.GetScaledSummonLimit(entity, (int)stage.maxTotalNearby) - currentNearby);
            if (broodCount <= 0) return;
        }

        // The dimension number is folded into Y in steps of 32768 before SetPosWithDimension
        // places the spawn.
        int yOffset = entity.Pos.Dimension;
        for (int i = 0; i < broodCount; i++)
        {
            // Offsets are requested between half and the full spawnRange, so the default 8 asks
            // for 4 to 8 blocks out.
            Vec3d spawnPos = PositionUtils.GetRandomHorizontalOffset(entity, stage.spawnRange * 0.5, stage.spawnRange, Sapi.World.Rand);
            Vec3d spawnPosWithOffset = new Vec3d(spawnPos.X, spawnPos.Y + yOffset * 32768, spawnPos.Z);

            float spawnYaw = (float)(Sapi.World.Rand.NextDouble() * Math.PI * 2);

            Entity brood = Sapi.World.ClassRegistry.CreateEntity(type);
            // A failed creation skips that single spawn without retrying, so fewer than broodCount
            // may appear.
            if (brood == null) continue;

            // Tag the spawn before adding it so any death observer that looks it up
            // immediately can attribute it correctly.
            if (entity.EntityId != 0L)
            {
                brood.SetAndMarkDirty(SummonedByEntityIdKey, entity.EntityId);
            }
            string summonerCode = entity.Code?.ToString();
            if (!string.IsNullOrWhiteSpace(summonerCode))
            {
                brood.SetAndMarkDirty(SummonedByEntityCodeKey, summonerCode);
            }

            brood.Pos.SetPosWithDimension(spawnPosWithOffset);
            brood.Pos.SetFrom(brood.Pos);
            brood.Pos.Yaw = spawnYaw;

            Sapi.World.SpawnEntity(brood);
            // Only spawns that received a nonzero id are tracked, so caps and cleanup see just
            // those.
            if (brood.EntityId != 0L) spawnedEntityIds.Add(brood.EntityId);
        }
    }

    // ══════════════════════════════════════════════════════════
    //  Population caps
    // ══════════════════════════════════════════════════════════

    /// <summary>Counts living entities tagged as summoned by this boss within range.</summary>
    private int CountLivingSummons(float range)
    {
        int count = 0;
        // Iterates backwards so RemoveAt does not skip the following element; missing, dead or
        // differently tagged entries are pruned as a side effect.
        for (int i = spawnedEntityIds.Count - 1; i >= 0; i--)
        {
            Entity spawned = Sapi.World.GetEntityById(spawnedEntityIds[i]);
            if (spawned == null || !spawned.Alive)
            {
                spawnedEntityIds.RemoveAt(i);
                continue;
            }

            // Verify these summons are actually tagged by this boss.
            if (spawned.WatchedAttributes.GetLongSafe(SummonedByEntityIdKey, 0) != entity.EntityId)
            {
                spawnedEntityIds.RemoveAt(i);
                continue;
            }

            // Compares squared distances; summons outside the range stay tracked but are not
            // counted.
            if (range > 0 && spawned.Pos.SquareDistanceTo(entity.Pos) > (double)range * range) continue;
            count++;
        }

        return count;
    }

    /// <summary>Despawns all living summons tracked by this ability instance.</summary>
    private void DespawnAllSpawned()
    {
        if (Sapi == null) return;
        // Only live spawns still carrying this boss's id are despawned; the list is cleared
        // afterwards in every case that gets past the null check.
        for (int i = spawnedEntityIds.Count - 1; i >= 0; i--)
        {
            Entity spawned = Sapi.World.GetEntityById(spawnedEntityIds[i]);
            if (spawned != null && spawned.Alive &&
                spawned.WatchedAttributes.GetLongSafe(SummonedByEntityIdKey, 0) == entity.EntityId)
            {
                Sapi.World.DespawnEntity(spawned, new EntityDespawnData { Reason = EnumDespawnReason.Removed });
            }
        }

        spawnedEntityIds.Clear();
    }

    public override void OnEntityDeath(DamageSource damageSourceForDeath)
    {
        // Runs before the base handler, so the boss's summons go away whether it dies or is
        // despawned.
        DespawnAllSpawned();
        base.OnEntityDeath(damageSourceForDeath);
    }

    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        DespawnAllSpawned();
        base.OnEntityDespawn(despawn);
    }

    // ══════════════════════════════════════════════════════════
    //  Particles
    // ══════════════════════════════════════════════════════════

    private void SpawnChannelParticles(Stage stage)
    {
        if (Sapi == null || entity == null) return;
        Vec3d center = entity.Pos.XYZ;
        // Matching is case-insensitive, so the default themedAuraRing reaches the first case; null
        // or unknown names fall back to the ring.
        switch (stage.particleEffect?.ToLowerInvariant())
        {
            case "themedauraring":
                ParticleUtils.SpawnAuraRing(Sapi, center, stage.particleRadius, QuestParticleUtils.GetThemedColor(entity),
                    stage.particleCount, stage.particleIntensity);
                break;
            case "themedaurasphere":
                ParticleUtils.SpawnAuraSphere(Sapi, center, stage.particleRadius, QuestParticleUtils.GetThemedColor(entity),
                    stage.particleCount, stage.particleIntensity);
                break;
            case "spiral":
                ParticleUtils.SpawnSpiral(Sapi, center, stage.particleRadius, 2f,
                    QuestParticleUtils.GetThemedColor(entity), stage.particleCount, 0.25f);
                break;
            default:
                ParticleUtils.SpawnAuraRing(Sapi, center, stage.particleRadius, QuestParticleUtils.GetThemedColor(entity),
                    stage.particleCount, stage.particleIntensity);
                break;
        }
    }

    // ══════════════════════════════════════════════════════════
    //  HUD Management
    // ══════════════════════════════════════════════════════════

    private void RemoveHudForAllPlayers()
    {
        if (Sapi == null) return;
        const float hudRange = 64f;
        // Removal goes by proximity at call time, so players more than 64 blocks away when it runs
        // are not reached.
        IServerPlayer[] alivePlayers = BossBehaviorUtils.GetOnlinePlayersAround(Sapi,
            entity.Pos.XYZ, hudRange, hudRange);
        for (int i = 0; i < alivePlayers.Length; i++)
        {
            IServerPlayer player = alivePlayers[i];
            if (player == null) continue;
            StatusEffectHelper.Remove(Sapi, player.PlayerUID, PropertyName());
        }
    }
}
