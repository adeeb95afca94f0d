/*
 * Server-side boss behavior that, once per tick interval, finds players near the living boss,
 * gives them a persistent HUD debuff and scales down their potion stat modifier by a configurable
 * fraction that a tier attribute can override. Per-player maps keep the value read before scaling
 * and the value written, so re-applying every tick does not compound and restoring only writes
 * back over a value this behavior left. A static owner map, shared by every instance, lets only
 * one boss suppress a given player at a time. Suppression outlives leaving the radius until an
 * expiry time, and boss death, despawn or a dead tick restores everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using VsQuest;

namespace VsQuest
{
    /// <summary>
    /// Reduces potion efficiency for nearby players during boss combat.
    /// Suppressed players gain a temporary debuff with HUD icon.
    /// </summary>
    public class EntityBehaviorBossPotionSuppression : EntityBehaviorBossBase
    {
        /// <summary>
        /// Starts at zero, so the first scan runs once world elapsed time reaches the tick
        /// interval.
        /// </summary>
        private long lastTickMs;

        private const string DebuffCode = "bosspotionsuppression";
        private const string DebuffName = "Suppression Aura";

        // Config (base values; tier may override effective suppression percent)
        private float suppressionRadius = 24f;
        private float suppressionPercent = 0.5f;
        /// <summary>
        /// Recomputed on every tick, before the throttle, from the tier attribute or else the
        /// configured base percent.
        /// </summary>
        private float effectiveSuppressionPercent = 0.5f;
        private const string SuppressionPercentAttrSuffix = "potionSuppressionPercent";
        private int tickIntervalMs = 2000;
        private int suppressionDurationMs = 30000; // Debuff stays 30s after leaving radius
        /// <summary>
        /// Each stat category is searched for these codes in order, and at most one matching code
        /// per category gets scaled on a pass.
        /// </summary>
        private string[] potionStatModCodes = new string[] { "potionmod" };
        private string debuffNameKey = "";
        private string hudIcon = "⚗";
        private string hudColor = "#8B4513";

        // Track original stats per player (uid → categoryCode → original value)
        private readonly Dictionary<string, Dictionary<string, float>> originalStats = new Dictionary<string, Dictionary<string, float>>();
        // Track nerfed stats per player (uid → categoryCode → nerfed value)
        private readonly Dictionary<string, Dictionary<string, float>> nerfedStats = new Dictionary<string, Dictionary<string, float>>();
        // Track when each player last received the debuff
        private readonly Dictionary<string, long> suppressionExpiry = new Dictionary<string, long>();
        // Shared across bosses: uid → entity id of the boss currently suppressing that player
        private static readonly Dictionary<string, long> suppressionOwners = new Dictionary<string, long>();

        public EntityBehaviorBossPotionSuppression(Entity entity) : base(entity) { }

        public override string PropertyName() => DebuffCode;

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            suppressionRadius = attributes["suppressionRadius"].AsFloat(24f);
            suppressionPercent = attributes["suppressionPercent"].AsFloat(0.5f);
            tickIntervalMs = attributes["tickIntervalMs"].AsInt(2000);
            suppressionDurationMs = attributes["suppressionDurationMs"].AsInt(30000);
            // A top-level attribute wins, then the same key inside a nested "attributes" object,
            // then the built-in default; hudIcon and hudColor resolve the same way.
            debuffNameKey = attributes["debuffNameKey"].AsString(attributes["attributes"]["debuffNameKey"].AsString(""));
            hudIcon = attributes["hudIcon"].AsString(attributes["attributes"]["hudIcon"].AsString("⚗"));
            hudColor = attributes["hudColor"].AsString(attributes["attributes"]["hudColor"].AsString("#8B4513"));

            // The default code list is kept unless the attribute is a non-empty array.
            var potionAttr = attributes["potionStatModCodes"];
            if (potionAttr != null && potionAttr.IsArray())
            {
                var codes = potionAttr.AsArray<string>();
                if (codes != null && codes.Length > 0)
                    potionStatModCodes = codes;
            }
        }

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            // Stats and status effects are changed only on the server, so client instances do
            // nothing.
            if (Sapi == null || entity == null) return;
            if (entity.Api == null || !entity.Api.IsServer()) return;

            // A dead boss restores all tracked players on each tick; after the first call the maps
            // are empty, so later calls do little.
            if (!entity.Alive)
            {
                RestoreAll();
                return;
            }

            // Read tier override for suppression percent
            float tierOverride = entity.GetTierAttributeFloat(SuppressionPercentAttrSuffix, -1f);
            // A negative result means no tier override, while an override of 0 turns suppression
            // off.
            if (tierOverride >= 0f) effectiveSuppressionPercent = tierOverride;
            else effectiveSuppressionPercent = suppressionPercent;

            long now = Sapi.World.ElapsedMilliseconds;
            // With a 2000 ms interval and the last scan at 10000, a tick at 11500 returns here and
            // one at 12000 scans.
            if (now - lastTickMs < tickIntervalMs) return;
            lastTickMs = now;

            try
            {
                // The same radius is passed as both horizontal and vertical range.
                var entities = Sapi.World.GetEntitiesAround(entity.Pos.XYZ, suppressionRadius, suppressionRadius,
                    e => e is EntityPlayer);

                foreach (var e in entities)
                {
                    if (!(e is EntityPlayer player)) continue;
                    string uid = player.PlayerUID;
                    if (string.IsNullOrWhiteSpace(uid)) continue;

                    // Refreshed on every scan that finds the player, so with 30000 ms a player
                    // last seen at 40000 is restored on the first scan at or after 70000.
                    suppressionExpiry[uid] = now + suppressionDurationMs;
                    StatusEffectHelper.RegisterPersistent(
                        Sapi,
                        uid,
                        DebuffCode,
                        StatusEffectHelper.ResolveDebuffKey(debuffNameKey, "potion-suppression", "Potion Suppression"),
                        hudIcon,
                        hudColor,
                        true);

                    // The owner check inside may skip the stat change, but the expiry and HUD
                    // debuff above are still set.
                    SuppressPlayer(player);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[EntityBehaviorBossPotionSuppression] Tick error: {0}", ex);
            }

            // Runs even if the scan threw; the keys are copied to a list because entries are
            // removed while looping.
            var expired = suppressionExpiry.Where(kvp => now >= kvp.Value).Select(kvp => kvp.Key).ToList();
            foreach (var uid in expired)
            {
                RestorePlayer(uid);
                suppressionExpiry.Remove(uid);
            }
        }

        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            // Stats are restored before the base handler so the boss still holds its tracking
            // maps.
            RestoreAll();
            base.OnEntityDeath(damageSourceForDeath);
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            RestoreAll();
            base.OnEntityDespawn(despawn);
        }

        private void SuppressPlayer(EntityPlayer player)
        {
            string uid = player.PlayerUID;
            // Only one boss suppresses a given player at a time, so two auras never treat each
            // other's written value as a fresh baseline.
            if (suppressionOwners.TryGetValue(uid, out long ownerId) && ownerId != entity.EntityId) return;
            // Ownership lasts until RestorePlayer on this boss releases it.
            suppressionOwners[uid] = entity.EntityId;
            if (!originalStats.ContainsKey(uid))
            {
                originalStats[uid] = new Dictionary<string, float>();
                nerfedStats[uid] = new Dictionary<string, float>();
            }

            var origStored = originalStats[uid];
            var nerfStored = nerfedStats[uid];
            var foundCategories = new HashSet<string>();

            foreach (var cat in player.Stats)
            {
                string categoryCode = cat.Key;
                var floatStats = cat.Value;

                foreach (var potionModCode in potionStatModCodes)
                {
                    if (!floatStats.ValuesByKey.TryGetValue(potionModCode, out var entityStat))
                        continue;

                    float currentVal = entityStat.Value;
                    foundCategories.Add(categoryCode);

                    // If the stat still equals the value last written (within 0.001) it is already
                    // suppressed, so the code moves on to the next listed code rather than
                    // compounding. With 1.0 at 50%, 0.5 is written and the next scan reads 0.5 and
                    // skips it; if something changed it to 1.2, that becomes the new baseline and
                    // 0.6 is written.
                    if (nerfStored.TryGetValue(categoryCode, out float lastNerfedVal))
                    {
                        if (Math.Abs(currentVal - lastNerfedVal) < 0.001f)
                            continue;
                    }

                    origStored[categoryCode] = currentVal;
                    // Percent 1 gives 0, percent 0 leaves the value as it was.
                    float nerfedVal = currentVal * (1f - effectiveSuppressionPercent);
                    player.Stats.Set(categoryCode, potionModCode, nerfedVal);
                    nerfStored[categoryCode] = nerfedVal;
                    break;
                }
            }

            // Categories where no listed code was found on this pass are forgotten, so a later
            // restore leaves them alone.
            var staleCategories = nerfStored.Keys.Where(k => !foundCategories.Contains(k)).ToList();
            foreach (var stale in staleCategories)
            {
                nerfStored.Remove(stale);
                origStored.Remove(stale);
            }
        }

        private void RestorePlayer(string uid)
        {
            // Ownership is released only when this boss holds it, so another boss's claim
            // survives.
            if (suppressionOwners.TryGetValue(uid, out long ownerId) && ownerId == entity.EntityId)
                suppressionOwners.Remove(uid);
            if (!nerfedStats.TryGetValue(uid, out var nerfStored)) return;
            if (!originalStats.TryGetValue(uid, out var origStored)) return;

            var player = Sapi?.World?.PlayerByUid(uid);
            // When the player or their entity cannot be found, the records and debuff are dropped
            // without writing any stats.
            if (player?.Entity == null)
            {
                nerfedStats.Remove(uid);
                originalStats.Remove(uid);
                StatusEffectHelper.Remove(Sapi, uid, DebuffCode);
                return;
            }

            var stats = player.Entity.Stats;
            foreach (var kvp in nerfStored)
            {
                string category = kvp.Key;
                float nerfedVal = kvp.Value;

                try
                {
                    foreach (var catKvp in stats)
                    {
                        if (catKvp.Key != category) continue;
                        foreach (var modCode in potionStatModCodes)
                        {
                            if (!catKvp.Value.ValuesByKey.TryGetValue(modCode, out var entityStat)) continue;

                            // The original is written back only if the stat still holds the
                            // suppressed value; a value changed by something else since then is
                            // left as it is.
                            if (Math.Abs(entityStat.Value - nerfedVal) < 0.001f)
                            {
                                if (origStored.TryGetValue(category, out float origVal))
                                {
                                    stats.Set(category, modCode, origVal);
                                }
                            }
                            // Only the first listed code found in the category is considered,
                            // matching the one-code-per-category rule used when suppressing.
                            break;
                        }
                        break;
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("bosses/boss-combat", "[PotionSuppression] Stat removal failed for player {0}: {1}", uid, ex);
                }
            }

            nerfedStats.Remove(uid);
            originalStats.Remove(uid);
            StatusEffectHelper.Remove(Sapi, uid, DebuffCode);
        }

        private void RestoreAll()
        {
            // Keys are copied because RestorePlayer removes entries from the map being looped
            // over.
            foreach (var uid in new List<string>(nerfedStats.Keys))
                RestorePlayer(uid);
            nerfedStats.Clear();
            originalStats.Clear();
            // Expiry times are cleared here because RestorePlayer does not remove them.
            suppressionExpiry.Clear();
        }
    }
}
