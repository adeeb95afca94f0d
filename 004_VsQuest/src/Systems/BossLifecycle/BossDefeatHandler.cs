/*
 * Handles the server-side end of a boss fight once its entity dies. HandleDeath ignores entities
 * whose health is still above zero and treats non-final stages as the start of a rebirth. For a
 * final stage it records the death, stamps a respawn time on the entity and sends a damage summary
 * packet to nearby players. It then plays the death effect, schedules the corpse despawn and
 * raises OnBossDefeated. Kill achievements are queued to run later. Kill credit, the summary and
 * the achievements all read per-player damage and attacker lists from the boss's
 * WatchedAttributes, which other combat code fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Data;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Services;

namespace VsQuest.Systems.BossLifecycle
{
    /// <summary>
    /// Holds no per-fight state of its own: everything about a fight is read from the dying
    /// entity's WatchedAttributes, so one instance can serve every boss key.
    /// </summary>
    public class BossDefeatHandler
    {
        /// <summary>
        /// Most methods return early when this is null, so a handler built without a server API
        /// does nothing.
        /// </summary>
        private readonly ICoreServerAPI sapi;
        /// <summary>
        /// Optional; every use is null-conditional, so without it deaths are still announced but
        /// not recorded and no combat state machine is told.
        /// </summary>
        private readonly BossSpawnLifecycle spawnLifecycle;

        /// <summary>
        /// Block radius used by FireAuraFarmingAchievements; it is compared against a straight-line
        /// distance to the boss position.
        /// </summary>
        private const double AuraFarmRange = 48.0;

        // Real minutes per in-game hour at the current calendar speed; falls back to 2 when the speed is unknown.
        private double RealMinutesPerGameHour()
        {
            var cal = sapi?.World?.Calendar;
            // Example: SpeedOfTime 60 and CalendarSpeedMul 0.5 give a speed of 30, so one game
            // hour lasts 60 / 30 = 2 real minutes.
            double speed = cal != null ? (double)(cal.SpeedOfTime * cal.CalendarSpeedMul) : 0f;
            return speed > 0.0001 ? (60.0 / speed) : 2.0;
        }

        /// <summary>
        /// Arguments are the boss key, the dead entity, the killing damage source and the absolute
        /// calendar hour at which the boss may respawn.
        /// </summary>
        public event Action<string, Entity, DamageSource, double> OnBossDefeated;

        public BossDefeatHandler(ICoreServerAPI sapi, BossSpawnLifecycle spawnLifecycle)
        {
            this.sapi = sapi;
            this.spawnLifecycle = spawnLifecycle;
        }

        /// <summary>
        /// Handle a boss death: records the kill, stores the respawn time, sends the
        /// BossDefeatedPacket, fires <see cref="OnBossDefeated"/> and schedules the kill achievements.
        /// </summary>
        public bool HandleDeath(
            Entity entity,
            DamageSource damageSource,
            string bossKey,
            double respawnHours,
            string sourceTag = "ambient",
            string achievementEventType = null,
            string achievementExtra = null,
            // Death impact effect at the corpse plus an optional sound.
            bool deathEffectEnabled = true,
            float deathEffectRadius = 3f,
            // Delay before despawning the entity so the death animation + effect can play out.
            int deathDespawnDelayMs = 2000,
            string deathEffectSound = null,
            string deathEffectType = "themed")
        {
            if (sapi == null || entity == null) return false;
            if (sapi.World == null || sapi.World.Calendar == null) return false;
            if (string.IsNullOrWhiteSpace(bossKey)) return false;

            var healthBehavior = entity.GetBehavior<EntityBehaviorHealth>();
            // An entity with no health behavior passes this check; one with health left is not
            // dead, so nothing is recorded and false is returned.
            if (healthBehavior != null && healthBehavior.Health > 0f) return false;

            // Intermediate stage entities don't count as a defeat; they start the rebirth of the next stage.
            if (!entity.IsFinalBossStage())
            {
                // Returns false so callers do not treat a stage change as a defeat; no packet,
                // effect or achievement is produced.
                spawnLifecycle?.GetStateMachine(bossKey)?.OnRebirthStart();
                return false;
            }
            
            double now = sapi.World.Calendar.TotalHours;
            // Absolute calendar hours, e.g. now = 1000 and respawnHours = 72 give respawnAt =
            // 1072.
            double respawnAt = now + respawnHours;

            spawnLifecycle?.RecordDeath(bossKey);

            // Boss combat state: death ends the fight.
            BossCombatStateMachine stateMachine = spawnLifecycle?.GetStateMachine(bossKey);
            stateMachine?.OnDeath();

            // Save respawn time on entity (legacy compatibility)
            if (entity.WatchedAttributes != null)
            {
                // SetAndMarkDirty is used so the new value is flagged for syncing to clients, not
                // only stored on the server.
                entity.SetAndMarkDirty("brinevan:bossrespawnAtTotalHours", respawnAt);
            }

            // Sent before the corpse despawn is scheduled, while the damage tree and attacker list
            // on the entity can still be read.
            SendBossDefeatedPacket(entity, damageSource, bossKey, sourceTag);

            // Ending effect + corpse despawn.
            if (deathEffectEnabled)
            {
                SpawnDeathEffect(entity, deathEffectRadius, deathEffectSound, deathEffectType);
                // The corpse is only despawned here when the effect is enabled; with
                // deathEffectEnabled false the entity is left for other code to remove.
                ScheduleCorpseDespawn(entity, deathDespawnDelayMs);
            }

            // Notify consuming systems.
            OnBossDefeated?.Invoke(bossKey, entity, damageSource, respawnAt);

            // Kill achievements, routed through the deferred queue.
            var capturedEntity = entity;
            // Locals are copied for the deferred closure so it sees the values from this call.
            var capturedBossKey = bossKey;
            var capturedNowHours = now;
            var capturedAchType = achievementEventType;
            var capturedAchExtra = achievementExtra;
            var capturedDamageSource = damageSource;
            // The job key includes the entity id, so each boss entity gets its own achievement
            // job; a delay argument of 50 is passed to the scheduler.
            QuestDeferred.Schedule($"boss-achievements-{capturedEntity?.EntityId}", () =>
            {
                try { FireBossKillAchievements(capturedEntity, capturedBossKey, capturedNowHours, capturedAchType, capturedAchExtra, capturedDamageSource); }
                catch (Exception e)
                {
                    // A failure inside the deferred job is only logged; the defeat has already
                    // been reported and this method has already returned.
                    QuestLog.Warning("bosses/boss-deaths", "[BossDefeatHandler] Deferred FireBossKillAchievements failed: {0}", e);
                }
            }, 50);
            // True only when a final-stage boss with no health left has been handled in full.
            return true;
        }

      /// <summary>
      /// A player is credited when their damage share reaches the minimum share either against the
      /// boss's max health or against the total damage of all attackers. Example: damage 600, 300
      /// and 100 against 2000 max health gives three damaging attackers, so minShare = 0.5 - 2 ×
      /// 0.05 = 0.4. Max-health shares are 0.3, 0.15 and 0.05; total-damage shares are 0.6, 0.3 and
      /// 0.1. Only the first player is credited.
      /// </summary>
      public List<string> GetCreditedUids(Entity entity)
        {
            var credited = new List<string>();
            if (sapi == null || entity == null) return credited;

            var healthBehavior = entity.GetBehavior<EntityBehaviorHealth>();
            // A missing behavior or non-positive max health yields an empty list instead of
            // dividing by zero below.
            if (healthBehavior == null || healthBehavior.MaxHealth <= 0f) return credited;

            var wa = entity.WatchedAttributes;
            var damageTree = wa?.GetTreeAttribute("brinevan:bosscombat:damageByPlayer");
            string[] attackers = wa?.GetStringArray("brinevan:bosscombat:attackers") ?? Array.Empty<string>();

            // Without both the damage tree and the attacker list nobody is credited here;
            // FireBossKillAchievements still adds the killer.
            if (damageTree == null || attackers.Length == 0) return credited;

            double maxHealth = (double)healthBehavior.MaxHealth;

            double totalDamageSum = 0.0;
            foreach (var am in attackers)
            {
                double ad = damageTree.GetDouble(am, 0.0);
                if (ad > 0) totalDamageSum += ad;
            }

            // Only attackers with positive damage count toward the group size that lowers the
            // threshold.
            int attackersWithDamage = 0;
            foreach (var au in attackers)
            {
                if (damageTree.GetDouble(au, 0.0) > 0) attackersWithDamage++;
            }

            double minShare = GetBossKillCreditMinShare(attackersWithDamage);

            foreach (var uid in attackers)
            {
                double dmg = damageTree.GetDouble(uid, 0.0);
                // Listed attackers with zero or negative damage are never credited.
                if (dmg <= 0.0) continue;

                bool meetsMaxHealthThreshold = (dmg / maxHealth) >= minShare;
                // The totalDamageSum > 0 guard keeps a zero total from producing a division
                // result.
                bool meetsTotalDamageThreshold = totalDamageSum > 0.0 && (dmg / totalDamageSum) >= minShare;

                if (meetsMaxHealthThreshold || meetsTotalDamageThreshold)
                    credited.Add(uid);
            }

            return credited;
        }

        /// <summary>
        /// Minimum share of boss HP (or total attacker damage) a player must have done to be credited a kill.
        /// The threshold drops by 0.05 for each additional attacker, from the ceiling down to the floor.
        /// Reads [BossCombat] BossKillCreditMinShare* with built-in defaults.
        /// </summary>
        private double GetBossKillCreditMinShare(int attackersWithDamage)
        {
            // Built-in values used only when no BossCombat config section is found; a present
            // section replaces both.
            double ceil = 0.50;
            double floor = 0.08;
            var qs = QuestSystemCache.Get(sapi);
            var config = qs?.CoreConfig;
            var bc = config?.BossCombat;
            if (bc != null)
            {
                ceil = bc.BossKillCreditMinShareCeil;
                floor = bc.BossKillCreditMinShareFloor;
            }
            // Example with the defaults: 5 attackers give 0.5 - 4 × 0.05 = 0.30; 10 attackers give
            // 0.05, which is raised to the 0.08 floor. One or zero attackers use the ceiling.
            return attackersWithDamage <= 1 ? ceil : Math.Max(floor, ceil - (attackersWithDamage - 1) * 0.05);
        }

        /// <summary>
        /// Builds a BossDefeatedPacket with the localized name, tier, fight duration and damage
        /// shares, then sends it over the "brinevan:combat" channel to playing clients near the
        /// boss.
        /// </summary>
        private void SendBossDefeatedPacket(Entity bossEntity, DamageSource damageSource, string bossKey, string sourceTag)
        {
            if (sapi == null || bossEntity == null) return;

            int tier = bossEntity.GetTierAttributeInt("spawnTier");
            // A missing or non-positive tier is shown as tier 1.
            if (tier <= 0) tier = 1;

            // Name language key stamped onto the entity.
            string nameLangKey = bossEntity.WatchedAttributes?.GetString("brinevan:bossNameLangKey");

            // Without a stamped key, fall back to the creature's own lang entry.
            if (string.IsNullOrWhiteSpace(nameLangKey))
            {
                string code = bossEntity.Code?.ToShortString();
                if (!string.IsNullOrWhiteSpace(code))
                {
                    // Example: a short code "wolf" gives the key "item-creature-wolf".
                    nameLangKey = $"item-creature-{code}";
                }
            }

            string baseName;
            if (string.IsNullOrWhiteSpace(nameLangKey))
            {
                baseName = MobLocalizationUtils.GetMobDisplayName(bossEntity) ?? bossEntity.GetName() ?? bossEntity.Code?.ToShortString() ?? "Boss";
            }
            else
            {
                // Tries the nested lookup first, then the game's Lang table, and keeps the raw key
                // if both give null.
                baseName = LocalizationUtils.GetFromNested(nameLangKey)
                        ?? Lang.Get(nameLangKey)
                        ?? nameLangKey;
            }

            // If the name fell back to the raw lang key, prefer the mob display name.
            if (!string.IsNullOrWhiteSpace(nameLangKey) && string.Equals(baseName, nameLangKey, StringComparison.Ordinal))
            {
                // A lookup that came back equal to the key found no translation, so the mob's
                // display name or entity name is used instead.
                baseName = MobLocalizationUtils.GetMobDisplayName(bossEntity)
                        ?? bossEntity.GetName()
                        ?? bossEntity.Code?.ToShortString()
                        ?? "Boss";
            }

            // Tiers 1 to 3 get a roman numeral; any higher tier gets no suffix.
            string tierSuffix = tier switch { 1 => " I", 2 => " II", 3 => " III", _ => "" };
            string bossName = baseName + tierSuffix;

            var bossPos = bossEntity.Pos?.XYZ;
            int bossDim = bossEntity.Pos?.Dimension ?? 0;

            var wa = bossEntity.WatchedAttributes;
            var damageTree = wa?.GetTreeAttribute("brinevan:bosscombat:damageByPlayer");
            string[] attackers = wa?.GetStringArray("brinevan:bosscombat:attackers") ?? Array.Empty<string>();

            var players = new List<PlayerDamageEntry>();
            double totalDamage = 0.0;

            // Two passes: the first sums positive damage, the second builds entries whose Percent
            // is a share of that sum, e.g. 750 of 1000 gives 75.
            if (damageTree != null && attackers.Length > 0)
            {
                foreach (var uid in attackers)
                {
                    double d = damageTree.GetDouble(uid, 0.0);
                    if (d > 0) totalDamage += d;
                }

                foreach (var uid in attackers)
                {
                    double d = damageTree.GetDouble(uid, 0.0);
                    if (d <= 0.0) continue;

                    var p = QuestOnlinePlayers.GetByUid(uid);
                    // Offline attackers are listed by the first eight characters of their uid, or
                    // the whole uid if it is shorter.
                    string name = p?.PlayerName ?? uid.Substring(0, Math.Min(8, uid.Length));
                    float pct = totalDamage > 0.0 ? (float)(d / totalDamage * 100.0) : 0f;

                    players.Add(new PlayerDamageEntry
                    {
                        PlayerName = name,
                        DamageDealt = (float)d,
                        DamageTaken = 0f,
                        Deaths = 0,
                        Percent = pct
                    });
                }
            }

            // With no recorded damage, the player behind the killing blow is listed alone with
            // fixed 100 values so the summary is not empty.
            if (players.Count == 0)
            {
                string killerName = null;
                var attacker = damageSource?.SourceEntity ?? damageSource?.CauseEntity;
                if (attacker is EntityPlayer posEntity) killerName = posEntity.Player?.PlayerName;

                if (!string.IsNullOrWhiteSpace(killerName))
                {
                    players.Add(new PlayerDamageEntry
                    {
                        PlayerName = killerName,
                        DamageDealt = 100f,
                        DamageTaken = 0f,
                        Deaths = 0,
                        Percent = 100f
                    });
                }
            }

            // Sorts descending, so the top damage dealer comes first.
            players.Sort((a, b) => b.DamageDealt.CompareTo(a.DamageDealt));

            // Fight duration in real minutes, from first damage (or spawn time) to now.
            double fightDurationMinutes = 0.0;
            // Prefers the hour of first boss damage; when that is unset the latest recorded spawn
            // time is used.
            double fightStart = wa?.GetDouble("brinevan:bosshunt:firstBossDamageTotalHours", 0.0)
                ?? 0.0;
            if (fightStart <= 0.0)
                fightStart = GetBossSpawnTimeHours(bossEntity);
            if (fightStart > 0.0 && sapi.World?.Calendar != null)
            {
                // Example: start 100.0, now 100.5 and 2 real minutes per game hour give 1 minute.
                // Negative results from clock changes are clamped to 0.
                fightDurationMinutes = (sapi.World.Calendar.TotalHours - fightStart) * RealMinutesPerGameHour();
                if (fightDurationMinutes < 0.0) fightDurationMinutes = 0.0;
            }

            var packet = new BossDefeatedPacket
            {
                BossName = bossName,
                BossNameLangKey = nameLangKey,     // client lang lookup so overlay can localize properly
                BossTrialKey = bossKey,
                Tier = tier,
                FightDurationMinutes = (float)fightDurationMinutes,
                Players = players,
                Source = sourceTag
            };
            
            // The area query is narrowed below to a sphere of this radius in the boss's dimension,
            // so only players within 160 blocks who are fully connected receive the packet.
            float range = 160f;
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(sapi, bossPos, range, range))
            {
                if (player == null || player.ConnectionState != EnumClientState.Playing) continue;
                if (player.Entity?.Pos == null) continue;
                if (player.Entity.Pos.Dimension != bossDim) continue;

                double dx = player.Entity.Pos.X - bossPos.X;
                double dy = player.Entity.Pos.Y - bossPos.Y;
                double dz = player.Entity.Pos.Z - bossPos.Z;
                if (dx * dx + dy * dy + dz * dz > range * range) continue;
                
                // If the channel is not registered the null-conditional call sends nothing.
                sapi.Network.GetChannel("brinevan:combat")?.SendPacket(packet, player);
            }
        }

        /// <summary>
        /// Takes the latest of four spawn-time keys that different spawn paths may write; returns 0
        /// when none is set. Example: values 10.0, 0, 12.5 and 0 give 12.5.
        /// </summary>
        private static double GetBossSpawnTimeHours(Entity entity)
        {
            var wa = entity?.WatchedAttributes;
            if (wa == null) return 0.0;
            double t = wa.GetDouble("brinevan:bossspawnedattotalhours", 0.0);
            double v = wa.GetDouble("brinevan:boss:spawnedAtTotalHours", 0.0);
            if (v > t) t = v;
            v = wa.GetDouble("brinevan:bosshunt:spawnedAtTotalHours", 0.0);
            if (v > t) t = v;
            v = wa.GetDouble("brinevan:ambient:spawnTimeHours", 0.0);
            if (v > t) t = v;
            return t;
        }

        /// <summary>
        /// Runs from the deferred job. It fires one tracker event per credited online player with
        /// tags, group size and fight duration, clears those players' per-fight hit flags, then
        /// rewards nearby bystanders.
        /// </summary>
        private void FireBossKillAchievements(Entity entity, string bossKey, double nowHours, string achievementEventType = null, string achievementExtra = null, DamageSource damageSource = null)
        {
            var creditedUids = GetCreditedUids(entity);

            // Killer fallback: the player who landed the killing blow is always credited.
            string killerUid = (damageSource?.GetCauseEntity() as EntityPlayer)?.PlayerUID;
            // The killer is appended unless already credited, compared case-insensitively, so a
            // killing blow always earns credit even below the share threshold.
            if (!string.IsNullOrWhiteSpace(killerUid))
            {
                bool already = false;
                foreach (var u in creditedUids)
                {
                    if (string.Equals(u, killerUid, StringComparison.OrdinalIgnoreCase)) { already = true; break; }
                }
                if (!already) creditedUids.Add(killerUid);
            }

            // With nobody credited no events fire, including the bystander ones.
            if (creditedUids.Count == 0) return;

            var achSystem = sapi.ModLoader.GetModSystem<VsQuest.Achievements.AchievementSystem>();
            if (achSystem == null) return;

            // A blank event type falls back to "bosskill".
            string eventType = string.IsNullOrWhiteSpace(achievementEventType) ? "bosskill" : achievementEventType;

            // Fight duration for the fire event, in real minutes.
            double achFightDurationMinutes = 0.0;
            // Measures up to nowHours, the time captured at death, so the scheduling delay does
            // not lengthen the recorded duration.
            double achFightStart = entity.WatchedAttributes?.GetDouble("brinevan:bosshunt:firstBossDamageTotalHours", 0.0)
                ?? 0.0;
            if (achFightStart <= 0.0)
                achFightStart = GetBossSpawnTimeHours(entity);
            if (achFightStart > 0.0)
            {
                achFightDurationMinutes = (nowHours - achFightStart) * RealMinutesPerGameHour();
                if (achFightDurationMinutes < 0.0) achFightDurationMinutes = 0.0;
            }

            // Tags attached to every fire event; the participant loop adds per-player hit tags.
            var contextualTags = new List<string>();
            // Clone-stage bosses add the "clone" tag to every participant's event.
            if (entity.WatchedAttributes?.GetInt("brinevan:bossclonestage", 0) > 0) contextualTags.Add("clone");

            // Unique attackers across the combat and bosshunt attacker lists, used for the group size.
            var uniqueAttackers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddAttackers("brinevan:bosscombat:attackers");
            AddAttackers("brinevan:bosshunt:attackers");

            // Example: combat attackers [a, b], bosshunt attackers [b, c] and credited [a] give a
            // group size of 3.
            int achGroupSize = Math.Max(uniqueAttackers.Count, creditedUids.Count);

            // Hit tags only count when stamped at or after this boss's spawn time.
            double bossSpawnedAtH = GetBossSpawnTimeHours(entity);

            foreach (var uid in creditedUids)
            {
                var p = QuestOnlinePlayers.GetByUid(uid);
                // Credited players who are offline get no event, and their hit flags are not
                // cleared.
                if (p == null) continue;

                // Compose this fight's participant tags.
                var tagsForPlayer = new List<string>(contextualTags);
                var pwa = p.Entity?.WatchedAttributes;
                if (pwa != null)
                {
                    bool explosionHit = HasBossHitTag(pwa, "brinevan:ossuary:explosion-hit", "brinevan:ossuary:explosion-hit-at", bossSpawnedAtH);
                    bool biteHit      = HasBossHitTag(pwa, "brinevan:ossuary:bite-hit",      "brinevan:ossuary:bite-hit-at",      bossSpawnedAtH);
                    bool illusionHit  = HasBossHitTag(pwa, "brinevan:ossuary:illusion-hit",  "brinevan:ossuary:illusion-hit-at",  bossSpawnedAtH);
                    if (explosionHit) tagsForPlayer.Add("explosion-hit");
                    if (biteHit)      tagsForPlayer.Add("bite-hit");
                    if (illusionHit)  tagsForPlayer.Add("illusion-hit");

                    // Clear per-fight player-side state so the next spawn cycle doesn't inherit
                    // stale hit flags.
                    pwa.SetBool("brinevan:ossuary:explosion-hit", false);
                    pwa.SetBool("brinevan:ossuary:bite-hit",      false);
                    pwa.SetBool("brinevan:ossuary:illusion-hit",  false);
                    pwa.SetDouble("brinevan:ossuary:explosion-hit-at", 0.0);
                    pwa.SetDouble("brinevan:ossuary:bite-hit-at",      0.0);
                    pwa.SetDouble("brinevan:ossuary:illusion-hit-at",  0.0);
                }

                // Each player gets a separate tag list, built from a copy of contextualTags, so
                // per-player hit tags do not leak between events.
                achSystem.FireEvent(p, new VsQuest.Achievements.TrackerEvent
                {
                    Type = eventType,
                    Code = bossKey,
                    Extra = achievementExtra,
                    GroupSize = achGroupSize,
                    FightDurationMinutes = achFightDurationMinutes,
                    Tags = tagsForPlayer
                });
            }

            // Bystanders near the boss who dealt no damage get the "bossaura" event.
            FireAuraFarmingAchievements(entity, bossKey, achSystem, creditedUids);

            // Local function that fills uniqueAttackers from one attribute key, skipping blank
            // uids.
            void AddAttackers(string key)
            {
                string[] keyAttackers = entity.WatchedAttributes?.GetStringArray(key) ?? Array.Empty<string>();
                foreach (var attackerUid in keyAttackers)
                {
                    if (!string.IsNullOrWhiteSpace(attackerUid)) uniqueAttackers.Add(attackerUid);
                }
            }

            // True when the flag is set and either the spawn time is unknown or the hit time is at
            // or after it. Example: spawn at 50.0 and hit stamped at 49.0 give false.
            static bool HasBossHitTag(SyncedTreeAttribute playerWa, string tagKey, string atKey, double spawnedAtH)
            {
                return playerWa.GetBool(tagKey, false)
                    && (spawnedAtH <= 0.0 || playerWa.GetDouble(atKey, 0.0) >= spawnedAtH);
            }
        }

      
        /// <summary>
        /// Fires "bossaura" for online bystanders who are near the boss but neither credited nor
        /// shown as dealing damage; GroupSize is the credited count.
        /// </summary>
        private void FireAuraFarmingAchievements(Entity entity, string bossKey,
            VsQuest.Achievements.AchievementSystem achSystem, List<string> creditedUids)
        {
            // No credited players means no bystander events at all.
            if (creditedUids.Count == 0 || entity?.Pos == null) return;

            var bossPos = entity.Pos;
            var wa = entity.WatchedAttributes;
            var damageTree = wa?.GetTreeAttribute("brinevan:bosscombat:damageByPlayer");

            // Every online, living player outside the credited set, in the boss's dimension, with no
            // damage dealt and within AuraFarmRange of the boss.
            foreach (var iter in sapi.World.AllOnlinePlayers)
            {
                var player = iter as IServerPlayer;
                if (player?.Entity == null || !player.Entity.Alive) continue;
                if (player.ConnectionState != EnumClientState.Playing) continue;
                // Credited players are excluded with a case-insensitive comparison, matching how
                // credit is merged.
                if (creditedUids.Contains(player.PlayerUID, StringComparer.OrdinalIgnoreCase)) continue;
                if (player.Entity.Pos.Dimension != bossPos.Dimension) continue;
                // Any positive recorded damage disqualifies a player, even when it was too small
                // to earn credit.
                if ((damageTree != null ? damageTree.GetDouble(player.PlayerUID, 0.0) : 0.0) > 0.0) continue;
                if (player.Entity.Pos.DistanceTo(bossPos.XYZ) > AuraFarmRange) continue;

                achSystem.FireEvent(player, new VsQuest.Achievements.TrackerEvent
                {
                    Type = "bossaura",
                    Code = bossKey,
                    GroupSize = creditedUids.Count
                });
            }
        }

        /// <summary>
        /// Spawn the death effect at the corpse and play the optional death sound.
        /// </summary>
        private void SpawnDeathEffect(Entity entity, float radius, string sound, string effectType)
        {
            if (sapi == null || entity == null) return;
            var pos = entity.Pos?.XYZ;
            if (pos == null) return;

            try
            {
                // Failures are logged and do not stop the sound below or the rest of HandleDeath.
                QuestParticleUtils.SpawnDeathEffect(sapi, entity, pos, radius, 2, effectType);
            }
            catch (Exception e)
            {
                QuestLog.Warning("bosses/boss-deaths", "[BossDefeatHandler] SpawnDeathEffect failed for entity='{0}': {1}", entity?.EntityId, e);
            }

            if (!string.IsNullOrWhiteSpace(sound))
            {
                // Local radius sound - keep it modest so the world isn't ear-piercing for other players
                // who weren't the ones that killed the boss.
                try
                {
                    // Plays 1 block above the corpse with randomized pitch, a range of 32 blocks
                    // and volume 0.5.
                    sapi.World.PlaySoundAt(
                        new AssetLocation(sound),
                        pos.X, pos.Y + 1.0, pos.Z,
                        null, true, 32f, 0.5f);
                }
                catch (Exception e)
                {
                    QuestLog.Warning("bosses/boss-deaths", "[BossDefeatHandler] PlaySoundAt failed for sound='{0}': {1}", sound, e);
                }
            }
        }

        /// <summary>
        /// Despawn the dead boss corpse after a brief delay so the death animation and effect
        /// play out before the entity is removed from the world.
        /// </summary>
        private void ScheduleCorpseDespawn(Entity entity, int delayMs)
        {
            if (sapi == null || entity == null) return;
            // A zero or negative delay removes the corpse at once instead of going through the
            // scheduler.
            if (delayMs <= 0)
            {
                DespawnCorpse(entity);
                return;
            }

            try
            {
                // The job key is per entity id.
                QuestDeferred.Schedule($"boss-corpse-despawn-{entity.EntityId}", () => DespawnCorpse(entity), delayMs: delayMs);
            }
            catch (Exception e)
            {
                QuestLog.Warning("bosses/boss-deaths", "[BossDefeatHandler] Failed to schedule corpse despawn: {0}", e);
            }
        }

        private void DespawnCorpse(Entity entity)
        {
            if (sapi == null || entity == null) return;
            // A boss that is alive again is left alone.
            if (entity.Alive) return;
            try
            {
                // Despawned with the Expire reason.
                sapi.World.DespawnEntity(entity, new EntityDespawnData
                {
                    Reason = EnumDespawnReason.Expire
                });
            }
            catch (Exception e)
            {
                QuestLog.Warning("bosses/boss-deaths", "[BossDefeatHandler] Failed to despawn corpse: {0}", e);
            }
        }
    }
}
