/*
 * Lets a boss channel a spell that raises dead creatures lying near it. When the base class
 * triggers the ability, ActivateAbility picks corpses by each stage's filters, freezes the boss,
 * starts the animation, the sounds and the status-effect HUD, and records when the channel ends.
 * OnAbilityTick then runs each tick, spawning particles until either player-dealt damage reaches
 * the stage's threshold or the channel time runs out. Running out spawns a fresh entity on each
 * chosen corpse and despawns the corpse. StopAbility clears the shared channel state whichever way
 * the channel ended.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Data;
using ArcanumLib.Extensions;
using ArcanumLib.Particles;
using ArcanumLib.VintageStory.System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest
{
    public class EntityBehaviorBossResurrect : BossAbilityBase
    {
        /// <summary>
        /// Entity attributes written onto each raised creature, recording which boss raised it by
        /// entity id and by code.
        /// </summary>
        private const string SummonedByEntityIdKey = "brinevan:bossresurrect:summonedByEntityId";
        private const string SummonedByEntityCodeKey = "brinevan:bossresurrect:summonedByEntityCode";

        protected override string CooldownKey => "brinevan:bossresurrect:lastStartMs";

        /// <summary>
        /// Parsed from the behavior's JSON attributes, one per health-threshold stage; the base
        /// class selects among them by index.
        /// </summary>
        private List<Stage> stages = new List<Stage>();
        /// <summary>
        /// Set to -1 when no channel is running.
        /// </summary>
        private int activeStageIndex = -1;
        private Stage activeStage;

        private long channelStartMs;
        private long channelEndMs;
        /// <summary>
        /// Sum of positive damage from player sources since the current channel began; compared
        /// against the stage's interruptDamage on every tick.
        /// </summary>
        private float damageTaken;
        /// <summary>
        /// Set once an interrupt has run, so the next tick ends the ability and a second cancel
        /// does nothing.
        /// </summary>
        private bool cancelled;
        private bool yawLocked;
        private float lockedYaw;
        private long lastParticleMs;
        /// <summary>
        /// Corpses chosen when the channel starts. Only these are raised on completion, even if
        /// other corpses appear nearby during the channel.
        /// </summary>
        private readonly List<Entity> pendingCorpses = new List<Entity>();
        private readonly BossBehaviorUtils.LoopSound soundLoop = new BossBehaviorUtils.LoopSound();

        public EntityBehaviorBossResurrect(Entity entity) : base(entity) { }

        public override string PropertyName() => "bossresurrect";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<Stage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((Stage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((Stage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((Stage)stage).maxTargetRange;
        protected override bool RequiresTarget() => false;
        /// <summary>
        /// Blocks a new trigger while a channel is running.
        /// </summary>
        protected override bool ShouldCheckAbility() => !IsAbilityActive;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            if (stageObj is not Stage stage || Sapi == null || entity == null) return;

            var corpses = FindCorpses(stage);
            // With no valid corpse the ability is switched off before MarkCooldownStart, so no
            // cooldown is spent and a later check can try again.
            if (corpses.Count == 0)
            {
                SetAbilityActive(false);
                return;
            }

            MarkCooldownStart();
            activeStage = stage;
            activeStageIndex = stageIndex;
            pendingCorpses.Clear();
            pendingCorpses.AddRange(corpses);
            damageTaken = 0f;
            cancelled = false;

            channelStartMs = Sapi.World.ElapsedMilliseconds;
            // Windup and channel together set the total duration, with a floor of 100 ms. For
            // example, windupMs 0 and channelMs 3000 end the channel 3000 ms after it starts,
            // while 0 and 0 end it after 100 ms.
            channelEndMs = channelStartMs + Math.Max(100, stage.windupMs + stage.channelMs);
            // Reset to zero so the first tick normally spawns particles at once, instead of
            // waiting one interval.
            lastParticleMs = 0;

            entity.StopAiAndFreeze();
            entity.ApplyRotationLock(ref yawLocked, ref lockedYaw);
            TryPlayAnimation(stage.animation);
            TryPlaySound(stage.sound, stage.soundRange, stage.soundStartMs, stage.soundVolume);

            if (!string.IsNullOrWhiteSpace(stage.loopSound))
            {
                // A volume of zero or less falls back to 0.4.
                var loopVolume = stage.loopSoundVolume > 0f ? stage.loopSoundVolume : 0.4f;
                soundLoop.Start(Sapi, entity, stage.loopSound, stage.loopSoundRange, stage.loopSoundIntervalMs, loopVolume);
            }

            RegisterHudForAllPlayers(stage);
        }

        protected override bool OnAbilityTick(float dt)
        {
            // Returning false ends the ability, so a cancelled channel stops on the tick after
            // CancelResurrect.
            if (Sapi == null || entity == null || activeStage == null || cancelled) return false;

            var now = Sapi.World.ElapsedMilliseconds;
            // Reapplied every tick to keep the boss facing the yaw captured at activation.
            entity.ApplyRotationLock(ref yawLocked, ref lockedYaw);

            if (now - lastParticleMs >= activeStage.channelParticleIntervalMs)
            {
                lastParticleMs = now;
                SpawnChannelParticles(activeStage);
            }

            // The interrupt check comes before the completion check, so if the threshold is
            // reached on the same tick the time runs out, the channel is cancelled and no corpse
            // is raised.
            if (damageTaken >= activeStage.interruptDamage)
            {
                CancelResurrect();
                return false;
            }

            if (now >= channelEndMs)
            {
                CompleteResurrect(activeStage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears everything ActivateAbility set up, including the HUD entries and the yaw lock,
        /// whether the channel completed, was cancelled or was stopped by the base class.
        /// </summary>
        protected override void StopAbility()
        {
            soundLoop.Stop();
            if (activeStage != null)
            {
                TryStopAnimation(activeStage.animation);
            }
            yawLocked = false;
            activeStage = null;
            activeStageIndex = -1;
            pendingCorpses.Clear();
            damageTaken = 0f;
            cancelled = false;
            RemoveHudForAllPlayers();
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            // The base class handles the damage first; this method only counts the amount and does
            // not change it.
            base.OnEntityReceiveDamage(damageSource, ref damage);

            if (!IsAbilityActive || activeStage == null) return;
            if (Sapi == null || entity == null) return;

            // The causing entity takes priority over the direct source, so damage from a
            // player-fired projectile still counts as player damage. Damage from non-players never
            // interrupts.
            var source = damageSource?.GetCauseEntity() ?? damageSource?.SourceEntity;
            if (source is not EntityPlayer) return;

            if (damage > 0f)
            {
                damageTaken += damage;
            }
        }

        private List<Entity> FindCorpses(Stage stage)
        {
            var results = new List<Entity>();
            if (Sapi == null || entity == null || stage == null) return results;

            var pos = entity.Pos.XYZ;
            var dim = entity.Pos.Dimension;
            // The world query uses the dimension-encoded Y coordinate. In dimension 0 the Y value
            // is unchanged, and higher dimensions are offset by multiples of
            // BlockPos.DimensionBoundary.
            var searchPos = new Vec3d(pos.X, pos.Y + dim * BlockPos.DimensionBoundary, pos.Z);

            // The same radius is used horizontally and vertically, and only dead EntityAgent
            // instances are returned.
            var entities = Sapi.World.GetEntitiesAround(
                searchPos,
                stage.radius,
                stage.radius,
                e => e is EntityAgent && !e.Alive
            );

            if (entities == null) return results;

            var candidates = new List<Entity>();
            foreach (var candidate in entities)
            {
                if (candidate == null || candidate.EntityId == entity.EntityId) continue;
                // Re-checked here, because the offset search box alone does not rule out entities
                // from another dimension.
                if (candidate.Alive || candidate.Pos.Dimension != dim) continue;

                if (candidate is EntityPlayer && !stage.allowPlayers) continue;

                // Codes are lowercased to match the lowercased entries in the stage's include and
                // exclude sets.
                var code = candidate.Code?.ToString()?.ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(code)) continue;

                // An empty include set allows every code; a non-empty one acts as a whitelist. The
                // exclude set is applied afterwards and wins over the include set.
                if (stage.includeEntityCodes.Count > 0 && !stage.includeEntityCodes.Contains(code))
                {
                    continue;
                }

                if (stage.excludeEntityCodes.Contains(code)) continue;

                if (stage.excludeBosses)
                {
                    var attrs = candidate.Properties?.Attributes;
                    // Any candidate whose type attributes define bossColorTheme counts as a boss
                    // and is skipped.
                    if (attrs?["bossColorTheme"].Exists ?? false)
                    {
                        continue;
                    }
                }

                candidates.Add(candidate);
            }

            // A maxTargets of zero or less yields no corpses, which makes ActivateAbility abandon
            // the trigger.
            var limit = Math.Min(stage.maxTargets, candidates.Count);
            if (limit <= 0) return results;

            // Random candidates are removed until the count fits. For example, 5 candidates with
            // maxTargets 2 lose 3 picked at random, leaving a random pair.
            while (candidates.Count > limit)
            {
                var index = Sapi.World.Rand.Next(candidates.Count);
                candidates.RemoveAt(index);
            }

            return candidates;
        }

        /// <summary>
        /// Stops the channel effects before raising the corpses. The resurrect sound plays even if
        /// none of the corpses could be raised.
        /// </summary>
        private void CompleteResurrect(Stage stage)
        {
            if (Sapi == null || entity == null) return;

            soundLoop.Stop();
            TryStopAnimation(stage.animation);

            foreach (var corpse in pendingCorpses)
            {
                if (corpse == null) continue;
                ResurrectCorpse(corpse, stage);
            }

            TryPlaySound(stage.resurrectSound, stage.resurrectSoundRange, 0, stage.soundVolume);
            RemoveHudForAllPlayers();
        }

        private void ResurrectCorpse(Entity corpse, Stage stage)
        {
            if (Sapi == null || entity == null || corpse == null) return;
            // Skips a corpse that became alive during the channel, so it is not duplicated.
            if (corpse.Alive) return;

            // resurrectAs, when set, replaces every corpse's own type. Otherwise each corpse comes
            // back as its own code.
            var resurrectCode = !string.IsNullOrWhiteSpace(stage.resurrectAs)
                ? stage.resurrectAs
                : corpse.Code?.ToString();
            if (string.IsNullOrWhiteSpace(resurrectCode)) return;

            var assetLoc = new AssetLocation(resurrectCode);
            var entityType = Sapi.World.GetEntityType(assetLoc);
            // Falls back from the game domain to survival. For example, game:wolf-male, if
            // unknown, is looked up again as survival:wolf-male.
            if (entityType == null && string.Equals(assetLoc.Domain, "game", StringComparison.OrdinalIgnoreCase))
            {
                entityType = Sapi.World.GetEntityType(new AssetLocation("survival", assetLoc.Path));
            }
            if (entityType == null) return;

            var newEntity = Sapi.World.ClassRegistry.CreateEntity(entityType);
            if (newEntity == null) return;

            // The summoner id and code are only written when they have a value, so a raised
            // creature can carry neither, one or both.
            if (entity.EntityId != 0)
            {
                newEntity.SetAndMarkDirty(SummonedByEntityIdKey, entity.EntityId);
            }

            if (entity.Code != null)
            {
                newEntity.SetAndMarkDirty(SummonedByEntityCodeKey, entity.Code.ToString());
            }

            var pos = corpse.Pos.XYZ;
            var dimension = corpse.Pos.Dimension;
            // Same dimension encoding as in FindCorpses, so the new entity appears in the corpse's
            // dimension at the corpse's spot and facing.
            var spawnPos = new Vec3d(pos.X, pos.Y + dimension * BlockPos.DimensionBoundary, pos.Z);

            newEntity.Pos.SetPosWithDimension(spawnPos);
            newEntity.Pos.SetFrom(newEntity.Pos);
            newEntity.Pos.Yaw = corpse.Pos.Yaw;

            // The new entity is spawned before the corpse is despawned, and the corpse is removed
            // with the Expire reason.
            Sapi.World.SpawnEntity(newEntity);
            Sapi.World.DespawnEntity(corpse, new EntityDespawnData { Reason = EnumDespawnReason.Expire });

            SpawnResurrectParticles(newEntity.Pos.XYZ, stage);
        }

        private void CancelResurrect()
        {
            if (cancelled) return;
            cancelled = true;

            soundLoop.Stop();
            // Safe to call with a null stage. The cancel sound and particles below are skipped in
            // that case.
            TryStopAnimation(activeStage?.animation);

            if (activeStage != null)
            {
                TryPlaySound(activeStage.cancelSound, activeStage.cancelSoundRange, 0, activeStage.soundVolume);
                SpawnCancelParticles(activeStage);
            }

            RemoveHudForAllPlayers();
        }

        private void SpawnChannelParticles(Stage stage)
        {
            if (Sapi == null || entity == null) return;
            SpawnEffect(stage.channelParticleEffect, entity.Pos.XYZ, stage.channelParticleRadius, stage.channelParticleCount, stage.channelParticleIntensity);
        }

        private void SpawnResurrectParticles(Vec3d pos, Stage stage)
        {
            if (Sapi == null) return;
            SpawnEffect(stage.resurrectParticleEffect, pos, stage.resurrectParticleRadius, stage.resurrectParticleCount, stage.resurrectParticleIntensity);
        }

        private void SpawnCancelParticles(Stage stage)
        {
            if (Sapi == null || entity == null) return;
            // Cancel particles use a fixed radius of 1.5, a count of 8 and an intensity of 1
            // rather than stage settings.
            SpawnEffect(stage.cancelParticleEffect, entity.Pos.XYZ, 1.5f, 8, 1f);
        }

        /// <summary>
        /// Maps a configurable effect name to a particle helper. The match ignores case, so the
        /// default themedAuraRing reaches the themedauraring case. An unknown or blank name spawns
        /// nothing.
        /// </summary>
        private void SpawnEffect(string effect, Vec3d pos, float radius, int count, float intensity)
        {
            if (Sapi == null || entity == null || string.IsNullOrWhiteSpace(effect)) return;

            var themed = QuestParticleUtils.GetThemedColor(entity);
            switch (effect.ToLowerInvariant())
            {
                case "themedauraring":
                    QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, pos, radius, count, 0.3f * intensity);
                    break;
                case "entityaura":
                    ParticleUtils.SpawnEntityAura(Sapi, entity, themed, count, radius * 0.4f, radius);
                    break;
                case "impact":
                    ParticleUtils.SpawnImpact(Sapi, pos, themed, count, radius * 0.3f);
                    break;
                case "spiral":
                    ParticleUtils.SpawnSpiral(Sapi, pos, radius, radius * 2f, themed, count, 0.2f);
                    break;
                case "pillar":
                    ParticleUtils.SpawnPillar(Sapi, pos, radius, radius * 0.5f, themed, count);
                    break;
                case "falling":
                    ParticleUtils.SpawnFalling(Sapi, pos, radius, radius * 2f, themed, count, 0.2f);
                    break;
                case "embers":
                    ParticleUtils.SpawnEmbers(Sapi, pos, radius, count, 0.15f);
                    break;
                case "themedshockwave":
                    QuestParticleUtils.SpawnThemedShockwave(Sapi, entity, pos, radius, count, 0.4f);
                    break;
                case "themedexplosion":
                    // The explosion effects take intensity cast to an int, which truncates it. For
                    // example, 1.9 becomes 1 and 0.5 becomes 0.
                    QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, pos, radius, (int)intensity);
                    break;
                case "shadowexplosion":
                    ParticleUtils.SpawnShadowExplosion(Sapi, pos, radius, (int)intensity, 0);
                    break;
                case "poisonexplosion":
                    ParticleUtils.SpawnPoisonExplosion(Sapi, pos, radius, (int)intensity);
                    break;
                case "fireexplosion":
                    ParticleUtils.SpawnFireExplosion(Sapi, pos, radius, (int)intensity);
                    break;
                case "rising":
                    ParticleUtils.SpawnRising(Sapi, pos, radius, radius * 2f, themed, count, 0.3f, 0.08f);
                    break;
                case "voidriftcollapse":
                    QuestParticleUtils.SpawnVoidRiftCollapse(Sapi, pos, radius, (int)intensity);
                    break;
            }
        }

        /// <summary>
        /// Shows the channel as a status effect to nearby players in the boss's dimension. Range is
        /// the stage's maxTargetRange, or 40 when that is zero or less.
        /// </summary>
        private void RegisterHudForAllPlayers(Stage stage)
        {
            if (Sapi == null) return;

            var displayName = ResolveDisplayName(stage);
            // The description key is derived from the name key by adding a -desc suffix.
            var descKey = !string.IsNullOrWhiteSpace(stage.debuffNameKey)
                ? stage.debuffNameKey + "-desc"
                : "brinevan:bossdebuff-resurrect-desc";
            var icon = !string.IsNullOrWhiteSpace(stage.hudIcon) ? stage.hudIcon : "☠";
            var hex = !string.IsNullOrWhiteSpace(stage.hudColor) ? stage.hudColor : GetThemeColorHex();
            // The HUD duration matches the channel length in seconds, with a floor of 0.1. For
            // example, windupMs 500 and channelMs 3000 give 3.5.
            var duration = Math.Max(0.1f, (stage.windupMs + stage.channelMs) / 1000f);

            var targets = GetPlayersAround(stage.maxTargetRange > 0 ? stage.maxTargetRange : 40f);
            foreach (var player in targets)
            {
                if (player?.Player == null) continue;
                StatusEffectHelper.Register(Sapi, player.Player.PlayerUID, PropertyName(), displayName, icon, hex, duration, 0, false, descKey);
            }
        }

        /// <summary>
        /// Removes the entries from every online player, not just nearby ones, so players who
        /// walked out of range during the channel are cleared too.
        /// </summary>
        private void RemoveHudForAllPlayers()
        {
            if (Sapi == null) return;
            foreach (var player in QuestOnlinePlayers.All)
            {
                if (player == null) continue;
                StatusEffectHelper.RemoveByAbility(Sapi, player.PlayerUID, PropertyName());
            }
        }

        private EntityPlayer[] GetPlayersAround(float range)
        {
            if (Sapi == null || entity == null) return Array.Empty<EntityPlayer>();
            var list = new List<EntityPlayer>();
            // Players are filtered by dimension here, since this query only takes a position and
            // ranges.
            var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, range, range);
            foreach (var player in players)
            {
                if (player?.Entity != null && player.Entity.Pos.Dimension == entity.Pos.Dimension) list.Add(player.Entity);
            }
            return list.ToArray();
        }

        /// <summary>
        /// The stage's debuffNameKey is used directly as the name. Otherwise the HUD prefix plus
        /// -resurrect is used, and the fixed text Raise Dead applies when there is no prefix.
        /// </summary>
        private string ResolveDisplayName(Stage stage)
        {
            if (!string.IsNullOrWhiteSpace(stage.debuffNameKey)) return stage.debuffNameKey;
            if (!string.IsNullOrWhiteSpace(StatusEffectHud.LocalizationPrefix))
            {
                return StatusEffectHud.LocalizationPrefix + "-resurrect";
            }
            return "Raise Dead";
        }

        /// <summary>
        /// Takes the low 24 bits of the themed color as red, green and blue, and ignores the top
        /// byte. For example, 0x00FF8040 becomes #FF8040.
        /// </summary>
        private string GetThemeColorHex()
        {
            var color = QuestParticleUtils.GetThemedColor(entity);
            var r = (color >> 16) & 0xFF;
            var g = (color >> 8) & 0xFF;
            var b = color & 0xFF;
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        private class Stage : BossAbilityStage
        {
            /// <summary>
            /// Both sets compare without case, and parsed entries are lowercased as well.
            /// </summary>
            public HashSet<string> includeEntityCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> excludeEntityCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public float radius;
            public int maxTargets;
            public int channelMs;
            public int windupMs;
            /// <summary>
            /// Total player damage during one channel that interrupts it.
            /// </summary>
            public float interruptDamage;
            public string resurrectAs;
            public bool excludeBosses;
            public bool allowPlayers;

            public string animation;
            public string loopSound;
            public float loopSoundRange;
            public int loopSoundIntervalMs;
            public float loopSoundVolume;
            public string resurrectSound;
            public float resurrectSoundRange;
            public string cancelSound;
            public float cancelSoundRange;

            public string channelParticleEffect;
            public float channelParticleRadius;
            public int channelParticleCount;
            public float channelParticleIntensity;
            public int channelParticleIntervalMs;

            public string resurrectParticleEffect;
            public float resurrectParticleRadius;
            public int resurrectParticleCount;
            public float resurrectParticleIntensity;

            public string cancelParticleEffect;

            /// <summary>
            /// Reads each setting with its default, such as an 8-block radius, 2 targets, a 3000 ms
            /// channel and 25 interrupt damage. sound and soundRange are inherited fields filled
            /// here.
            /// </summary>
            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                radius = json["radius"].AsFloat(8f);
                maxTargets = json["maxTargets"].AsInt(2);
                channelMs = json["channelMs"].AsInt(3000);
                windupMs = json["windupMs"].AsInt(0);
                // The interruptDamageLevel and interruptDamage entries are both passed to
                // BossDamageTuning.Float along with the default of 25.
                interruptDamage = BossDamageTuning.Float(
                    json["interruptDamageLevel"],
                    json["interruptDamage"],
                    25f);
                resurrectAs = json["resurrectAs"].AsString(null);
                // Bosses are excluded by default and player corpses are not allowed by default.
                excludeBosses = json["excludeBosses"].AsBool(true);
                allowPlayers = json["allowPlayers"].AsBool(false);
                animation = json["animation"].AsString(null);
                loopSound = json["loopSound"].AsString(null);
                loopSoundRange = json["loopSoundRange"].AsFloat(20f);
                loopSoundIntervalMs = json["loopSoundIntervalMs"].AsInt(900);
                loopSoundVolume = json["loopSoundVolume"].AsFloat(0.4f);
                sound = json["sound"].AsString(null);
                soundRange = json["soundRange"].AsFloat(24f);
                resurrectSound = json["resurrectSound"].AsString(null);
                resurrectSoundRange = json["resurrectSoundRange"].AsFloat(24f);
                cancelSound = json["cancelSound"].AsString(null);
                cancelSoundRange = json["cancelSoundRange"].AsFloat(24f);

                channelParticleEffect = json["channelParticleEffect"].AsString("themedAuraRing");
                channelParticleRadius = json["channelParticleRadius"].AsFloat(1.5f);
                channelParticleCount = json["channelParticleCount"].AsInt(12);
                channelParticleIntensity = json["channelParticleIntensity"].AsFloat(1f);
                channelParticleIntervalMs = json["channelParticleIntervalMs"].AsInt(250);

                resurrectParticleEffect = json["resurrectParticleEffect"].AsString("shadowExplosion");
                resurrectParticleRadius = json["resurrectParticleRadius"].AsFloat(1.2f);
                resurrectParticleCount = json["resurrectParticleCount"].AsInt(16);
                resurrectParticleIntensity = json["resurrectParticleIntensity"].AsFloat(1f);

                cancelParticleEffect = json["cancelParticleEffect"].AsString("embers");

                // Null, missing or blank entries are skipped; the rest are lowercased into the
                // sets that FindCorpses checks.
                var includeArray = json["includeEntityCodes"]?.AsArray();
                if (includeArray != null)
                {
                    foreach (var node in includeArray)
                    {
                        if (node == null || !node.Exists) continue;
                        var code = node.AsString(null);
                        if (!string.IsNullOrWhiteSpace(code)) includeEntityCodes.Add(code.ToLowerInvariant());
                    }
                }

                var excludeArray = json["excludeEntityCodes"]?.AsArray();
                if (excludeArray != null)
                {
                    foreach (var node in excludeArray)
                    {
                        if (node == null || !node.Exists) continue;
                        var code = node.AsString(null);
                        if (!string.IsNullOrWhiteSpace(code)) excludeEntityCodes.Add(code.ToLowerInvariant());
                    }
                }
            }
        }
    }
}
