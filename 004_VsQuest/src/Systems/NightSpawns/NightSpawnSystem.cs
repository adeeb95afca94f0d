/*
 * Spawns configured creatures around online players during set hours of the in-game day,
 * optionally only while a seasonal event is active. Rules are read from asset files once the world
 * is ready, and each rule's entity code is resolved into a weighted pool of entity types. A
 * one-second tick counts each rule's timer up to its interval; when the interval passes, the rule
 * checks its hours, rolls or keeps its surge for the current night, and then tries each eligible
 * player in turn. Per-player and global cooldowns, a nightly total and a nearby-creature cap are
 * tracked in dictionaries shared by the tick and its helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Assets;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using VsQuest.Systems.SeasonalEvents;

namespace VsQuest.Systems.NightSpawns
{
    public class NightSpawnSystem : ModSystem
    {
        ICoreServerAPI sapi;
        /// <summary>
        /// Each entry holds the rule, its resolved weighted pool and the seconds accumulated since
        /// it last ran; the tuples are values, so the tick must write them back into the list for
        /// the timer to persist.
        /// </summary>
        readonly List<(NightSpawnRule rule, List<(EntityProperties proto, double w)> pool, double timer)> rules = new();

        // Surge state per rule: the night it was rolled for and whether it is on.
        // Surges are rolled once per night and kept while the same night keeps the
        // event active; the start announce goes out only when a new roll hits.
        readonly Dictionary<string, (long night, bool active)> surgeState = new();

        /// <summary>
        /// Spawning and its bookkeeping happen only on the server.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Loading waits for the WorldReady phase because resolving pools scans the world's
            // registered entity types.
            api.Event.ServerRunPhase(EnumServerRunPhase.WorldReady, Load);
            api.Event.RegisterGameTickListener(Tick, 1000);
        }

        void Load()
        {
            // Clearing first means any earlier rules are dropped, and every loaded rule starts
            // with a timer of zero.
            rules.Clear();
            foreach (var f in ModAssetLoader.LoadAll<NightSpawnFile>(sapi, "config/nightspawns"))
            foreach (var rule in f.Value.rules ?? new List<NightSpawnRule>())
            {
                var pool = ResolvePool(rule.entityCode);
                if (pool.Count == 0)
                {
                    sapi.Logger.Warning("[NightSpawns] Rule '{0}' in {1}: no entity matches '{2}'", rule.id, f.Location, rule.entityCode);
                    // A rule with an empty pool is not kept, so it never ticks.
                    continue;
                }
                rules.Add((rule, pool, 0));
                sapi.Logger.Notification("[NightSpawns] Rule '{0}': {1} variant(s)", rule.id, pool.Count);
            }
        }

        // The code may be a wildcard matching many variants, so the registry is
        // scanned once per rule on load.
        List<(EntityProperties proto, double w)> ResolvePool(string code)
        {
            var pool = new List<(EntityProperties, double)>();
            // A blank code yields an empty pool, which makes the rule be skipped at load.
            if (string.IsNullOrWhiteSpace(code)) return pool;
            var pattern = new AssetLocation(code);
            foreach (var e in sapi.World.EntityTypes)
            {
                if (e?.Code == null || !WildcardUtil.Match(pattern, e.Code)) continue;
                // The entity's spawnWeight attribute is the weight, defaulting to 1; types with
                // weight zero or less are left out of the pool.
                double w = e.Attributes?["spawnWeight"].AsDouble(1) ?? 1;
                if (w > 0) pool.Add((e, w));
            }
            return pool;
        }

        // Own movement tracking: a player counts as idle while staying within 3 blocks.
        readonly Dictionary<string, (Vec3d pos, long ms)> lastMove = new();
        /// <summary>
        /// Returns how long the player has stayed within 3 blocks of the last recorded spot; moving
        /// farther than that (squared distance above 9) resets the spot and returns 0.
        /// </summary>
        long IdleMs(IServerPlayer player)
        {
            long now = sapi.World.ElapsedMilliseconds;
            Vec3d cur = player.Entity.Pos.XYZ;
            if (!lastMove.TryGetValue(player.PlayerUID, out var rec) || rec.pos.SquareDistanceTo(cur) > 9f)
            {
                lastMove[player.PlayerUID] = (cur, now);
                return 0;
            }
            return now - rec.ms;
        }

        void Tick(float dt)
        {
            if (rules.Count == 0) return;
            foreach (var plr in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>())
                if (plr.Entity != null) IdleMs(plr);
            float hour = sapi.World.Calendar.HourOfDay;
            for (int i = 0; i < rules.Count; i++)
            {
                var (rule, pool, timer) = rules[i];
                timer += dt;
                if (timer < rule.intervalSeconds) { rules[i] = (rule, pool, timer); continue; }
                // Once the interval is reached the timer restarts at zero, whatever happens to the
                // checks below.
                rules[i] = (rule, pool, 0);

                bool nightActive = string.IsNullOrWhiteSpace(rule.eventId) || SeasonalEventCalendar.IsActive(rule.eventId);
                bool inHours = InHours(hour, rule.fromHour, rule.toHour);
                // The surge is updated before the hour check so that a surge still running when
                // the hours or event end gets switched off and its end announced.
                bool surged = UpdateSurge(rule, nightActive && inHours, hour);
                if (!nightActive || !inHours) continue;

                // Surge multiplies the chance (capped at 1) and the per-player cap.
                float mult = surged ? rule.surge.multiplier : 1f;
                double chance = Math.Min(1, rule.chance * mult);
                // Example: chance 0.5 and maxPerPlayer 4 with a multiplier of 1.5 give a chance of
                // 0.75 and a cap of ceil(6) = 6; a multiplier of 3 would give a chance of 1.5,
                // which is clamped to 1.
                int cap = (int)Math.Ceiling(rule.maxPerPlayer * mult);

                long nightKey = NightKey(rule, hour);
                foreach (var player in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>())
                {
                    // The global limits apply to the whole rule, so once they block, no later
                    // player is tried in this run.
                    if (!GlobalAllows(rule, nightKey)) break;
                    if (player.ConnectionState != EnumClientState.Playing || player.Entity == null) continue;
                    // Players who have not moved for a while are treated as AFK and skipped.
                    if (rule.afkSeconds > 0 && IdleMs(player) > rule.afkSeconds * 1000f) continue;
                    if (sapi.World.Rand.NextDouble() >= chance) continue;

                    string key = rule.id + "|" + player.PlayerUID;
                    long nowMs = sapi.World.ElapsedMilliseconds;
                    if (rule.playerCooldownSeconds > 0
                        && lastSpawnMs.TryGetValue(key, out long lastMs)
                        && nowMs - lastMs < rule.playerCooldownSeconds * 1000)
                        continue;
                    // bei surge-Cap effektiv N*mult statt N (Obergrenze)
                    int near = CountNear(player.Entity, pool, rule, rule.capRadius > 0 ? rule.capRadius : rule.maxDistance + 16);
                    if (near >= cap) continue;

                    // Cooldowns and counts are recorded only when a spawn actually succeeded; a
                    // failed placement leaves the player eligible on the next run.
                    if (TrySpawn(rule, pool, player.Entity))
                    {
                        lastSpawnMs[key] = nowMs;
                        CountGlobal(rule, nightKey, nowMs);
                    }
                }
            }
        }

        // Once per night per rule the die is thrown. When the night ends, an active
        // surge is switched off and its end is announced.
        bool UpdateSurge(NightSpawnRule rule, bool nightActive, float hour)
        {
            // Rules without a surge or without a usable id never surge, since the state is keyed
            // by id.
            if (rule.surge == null || string.IsNullOrWhiteSpace(rule.id)) return false;
            surgeState.TryGetValue(rule.id, out var st);
            if (!nightActive)
            {
                if (st.active) { surgeState[rule.id] = (st.night, false); Announce(rule.surge.endLangKey, null); }
                return false;
            }
            long night = NightKey(rule, hour);
            // Within the same night the earlier roll is kept, so the chance is rolled at most once
            // per night and the start is announced at most once.
            if (st.night == night) return st.active;
            bool hit = sapi.World.Rand.NextDouble() < rule.surge.chancePerNight;
            surgeState[rule.id] = (night, hit);
            if (hit) Announce(rule.surge.startLangKey, rule.surge.discordLangKey);
            return hit;
        }

        /// <summary>
        /// With no langKey nothing is sent. If a Discord text key is given, its text is looked up
        /// in the fixed language code "ru" and the message is broadcast together with it; otherwise
        /// each online player gets the message in their own language in general chat.
        /// </summary>
        void Announce(string langKey, string discordLangKey)
        {
            if (string.IsNullOrWhiteSpace(langKey)) return;
            string discordText = string.IsNullOrWhiteSpace(discordLangKey) ? null : Lang.GetL("ru", discordLangKey);
            if (discordText != null)
            {
                GlobalChatBroadcastUtil.BroadcastGeneralChatWithDiscord(sapi, p => Lang.GetL(p.LanguageCode, langKey), discordText, EnumChatType.Notification, DiscordBroadcastKind.SeasonalEvent, null);
            }
            else
            {
                foreach (var player in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>())
                    sapi.SendMessage(player, GlobalConstants.GeneralChatGroup, Lang.GetL(player.LanguageCode, langKey), EnumChatType.Notification);
            }
        }

        // Night key. For rules crossing midnight (fromHour>toHour) the early hours
        // belong to the previous evening.
        long NightKey(NightSpawnRule rule, float hour)
        {
            // Example: with fromHour 20 and toHour 6, hour 21 on day 9.9 and hour 3 on day 10.1
            // both give night 9, so the whole night shares one key.
            long night = (long)Math.Floor(sapi.World.Calendar.TotalDays);
            if (rule.fromHour > rule.toHour && hour < rule.toHour) night--;
            return night;
        }

        // Global limits (cooldown + maxPerNight), counted across all players.
        bool GlobalAllows(NightSpawnRule rule, long nightKey)
        {
            // A rule without an id falls back to its entity code as the key for its global limits.
            string key = rule.id ?? rule.entityCode;
            if (rule.globalCooldownSeconds > 0
                && lastGlobalSpawnMs.TryGetValue(key, out long lastMs)
                && sapi.World.ElapsedMilliseconds - lastMs < rule.globalCooldownSeconds * 1000)
                return false;
            if (rule.maxPerNight > 0
                && nightCount.TryGetValue(key, out var cnt)
                && cnt.night == nightKey
                && cnt.count >= rule.maxPerNight)
                return false;
            return true;
        }

        readonly Dictionary<string, long> lastGlobalSpawnMs = new();
        readonly Dictionary<string, (long night, int count)> nightCount = new();
        readonly Dictionary<string, long> lastSpawnMs = new();

        void CountGlobal(NightSpawnRule rule, long nightKey, long nowMs)
        {
            string key = rule.id ?? rule.entityCode;
            lastGlobalSpawnMs[key] = nowMs;
            nightCount.TryGetValue(key, out var cnt);
            // The nightly count starts again at 1 when the stored night differs from the current
            // one.
            nightCount[key] = (nightKey, cnt.night == nightKey ? cnt.count + 1 : 1);
        }

        /// <summary>
        /// Hours wrap around midnight when from is greater than to: with from 20 and to 6, hour 3
        /// and hour 21 are inside while hour 12 is not. When from equals to, no hour is inside.
        /// </summary>
        public static bool InHours(float hour, float from, float to)
            => from <= to ? hour >= from && hour < to : hour >= from || hour < to;

        int CountNear(Entity center, List<(EntityProperties proto, double w)> pool, NightSpawnRule rule, int range)
        {
            // Counted are living entities whose code is in the pool, plus any that match an
            // alsoCount wildcard, within range both horizontally and vertically.
            var codes = new HashSet<AssetLocation>(pool.Select(p => p.proto.Code));
            var extra = (rule.alsoCount ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => new AssetLocation(c)).ToList();
            var found = sapi.World.GetEntitiesAround(center.Pos.XYZ, range, range,
                e => e.Alive && (codes.Contains(e.Code) || extra.Any(x => WildcardUtil.Match(x, e.Code))));
            return found.Length;
        }

        bool TrySpawn(NightSpawnRule rule, List<(EntityProperties proto, double w)> pool, Entity near)
        {
            var rand = sapi.World.Rand;
            // Up to six random positions are tried; if none fits, nothing spawns and false is
            // returned.
            for (int a = 0; a < 6; a++)
            {
                double ang = rand.NextDouble() * Math.PI * 2;
                // The distance lies between minDistance and minDistance plus the span to
                // maxDistance, with the span raised to at least 1 so that equal bounds still vary.
                double dist = rule.minDistance + rand.NextDouble() * Math.Max(1, rule.maxDistance - rule.minDistance);
                int x = (int)(near.Pos.X + Math.Cos(ang) * dist), z = (int)(near.Pos.Z + Math.Sin(ang) * dist);
                var ba = sapi.World.BlockAccessor;
                // Positions in chunks that are not loaded are skipped.
                if (ba.GetChunkAtBlockPos(new BlockPos(x, 0, z)) == null) continue;
                int sky = ba.GetRainMapHeightAt(x, z);
                // The height is counted from one block above the rain map height, the topmost
                // rain-blocking block, plus a random offset between minHeight and maxHeight.
                double y = sky + 1 + rule.minHeight + rand.NextDouble() * Math.Max(0, rule.maxHeight - rule.minHeight);
                var pos = new BlockPos(x, (int)y, z);
                var floor = ba.GetBlock(new BlockPos(x, sky, z));
                // The block under the column top must not be a liquid, and both the spawn block
                // and the one above it must have a Replaceable value of at least 6000.
                if (!(!floor.IsLiquid() && ba.GetBlock(pos).Replaceable >= 6000) || ba.GetBlock(pos.UpCopy()).Replaceable < 6000) continue;

                // No spawns inside encounter areas.
                if (EncounterRegionGuard.IsNearAnyRegion(new Vec3d(x + 0.5, y, z + 0.5), 0, rule.regionMargin)) continue;

                var proto = PickWeighted(pool, rand);
                var ent = sapi.World.ClassRegistry.CreateEntity(proto);
                ent.Pos.SetPos(x + 0.5, y, z + 0.5);
                ent.Pos.Yaw = (float)(rand.NextDouble() * Math.PI * 2);
                if (rule.lifetimeHours > 0)
                    ent.WatchedAttributes.SetDouble("brinevan:despawnAtHours", sapi.World.Calendar.TotalHours + rule.lifetimeHours);
                sapi.World.SpawnEntity(ent);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: weights 1 and 3 give a total of 4; a roll of 2.5 becomes 1.5 after the first
        /// entry and -1.5 after the second, so the second is chosen. The last entry is a fallback
        /// in case rounding leaves the roll just above zero.
        /// </summary>
        static EntityProperties PickWeighted(List<(EntityProperties proto, double w)> pool, Random rand)
        {
            double total = pool.Sum(p => p.w), roll = rand.NextDouble() * total;
            foreach (var (p, w) in pool) if ((roll -= w) <= 0) return p;
            return pool[pool.Count - 1].proto;
        }
    }
}
