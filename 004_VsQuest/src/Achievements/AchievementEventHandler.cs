/*
 * Turns server-side game activity into achievement tracker events. World hooks, two polling
 * timers, a reputation event and an encounter-completed bus message each build a TrackerEvent and
 * pass it to the owning AchievementSystem through FireEvent. The public On* methods let other code
 * report activities the same way. Register must run before anything is tracked, and Dispose
 * removes the subscriptions Register made. Both timers walk the currently online players on each
 * tick: the travel timer keeps per-player samples in lastPos, and the playtime timer looks up the
 * quest system lazily.
 */
using VsQuest.Services;
using System;
using System.Collections.Generic;
using ArcanumLib;
using ArcanumLib.Events;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Systems.EncounterEngine;
namespace VsQuest.Achievements
{
    public class AchievementEventHandler : IDisposable
    {
        private readonly AchievementSystem system;
        private readonly ICoreServerAPI sapi;
        /// <summary>
        /// Last sampled position per player UID. It is overwritten on every travel tick, so each
        /// distance is measured from the previous 5-second sample.
        /// </summary>
        private readonly Dictionary<string, Vec3d> lastPos = new Dictionary<string, Vec3d>();
        /// <summary>
        /// Set by the first Dispose call so that later calls return at once and nothing is
        /// unsubscribed twice.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Filled by TryGetPlaytimeHours on first use and reused after that. While the cache
        /// returns nothing it stays null and is looked up again on the next tick.
        /// </summary>
        private QuestSystem questSystem;
        /// <summary>
        /// Null when the reputation mod system is not loaded, which is why Register and Dispose
        /// both check it before touching its event.
        /// </summary>
        private ReputationSystem reputationSystem;
        /// <summary>
        /// A zero id means no listener is held. Dispose only unregisters non-zero ids and resets
        /// them to zero afterwards.
        /// </summary>
        private long travelTickListenerId;
        private long playtimeTickListenerId;
        private EventBusSubscription encounterCompletedSub;
        public AchievementEventHandler(AchievementSystem system, ICoreServerAPI sapi)
        {
            this.system = system;
            this.sapi = sapi;
        }

        /// <summary>
        /// Nothing guards against calling this twice. A second call would add each handler and
        /// timer again, so every event would be fired twice.
        /// </summary>
        public void Register()
        {
            sapi.Event.PlayerJoin += OnJoin;
            sapi.Event.OnEntityDeath += OnEntityDeath;
            sapi.Event.DidPlaceBlock += OnBlockPlace;
            sapi.Event.DidBreakBlock += OnBlockBreak;
            sapi.Event.PlayerDeath += OnDeath;
            // Travel-distance listener - polls every 5 s
            travelTickListenerId = sapi.Event.RegisterGameTickListener(OnTravelTick, 5000);
            // Playtime listener - polls every 60 s
            playtimeTickListenerId = sapi.Event.RegisterGameTickListener(OnPlaytimeTick, 60000);
            // Reputation changes
            reputationSystem = sapi.ModLoader.GetModSystem<ReputationSystem>();
            if (reputationSystem != null)
                reputationSystem.NpcReputationChanged += OnReputationChanged;
            // The returned handle is kept because disposing it is how this handler is detached
            // from the encounter.completed topic.
            encounterCompletedSub = QuestEvents.Subscribe<EncounterCompletedEvent>(
                "encounter.completed", OnEncounterCompleted);
        }
        public void Dispose()
        {
            if (disposed) return; disposed = true;
            sapi.Event.PlayerJoin -= OnJoin;
            sapi.Event.OnEntityDeath -= OnEntityDeath;
            sapi.Event.DidPlaceBlock -= OnBlockPlace;
            sapi.Event.DidBreakBlock -= OnBlockBreak;
            sapi.Event.PlayerDeath -= OnDeath;
            if (reputationSystem != null)
                reputationSystem.NpcReputationChanged -= OnReputationChanged;
            encounterCompletedSub.Dispose();
            encounterCompletedSub = null;
            if (travelTickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(travelTickListenerId);
                travelTickListenerId = 0;
            }

            if (playtimeTickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(playtimeTickListenerId);
                playtimeTickListenerId = 0;
            }
        }
        /// <summary>
        /// The value RecordStreak returns becomes the event Quantity, so login thresholds compare
        /// against that streak rather than a raw count of joins. After the event, collection
        /// milestones and requires-based unlocks are rechecked and points are recalculated. Only
        /// then are the full sync and the DB side-table sync sent.
        /// </summary>
        private void OnJoin(IServerPlayer player)
        {
            var loginStreak = system.RecordStreak(player, "login");
            system.FireEvent(player, new TrackerEvent { Type = "login", Quantity = loginStreak });
            system.CheckAllCollectionMilestones(player);
            system.CheckAllRequiresAchievements(player); // Retro-activate any missed requires-unlocks
            system.RecalculatePoints(player);
            system.SendFullSync(player);
            // Sync DB side-tables for client-side rendering.
            system.SyncDbState(player);
        }
        /// <summary>
        /// Only deaths caused by an online player count. If the victim is also an online player,
        /// the killer gets pvpkill, the victim gets pvpdeath and the method returns, so no kill
        /// event fires. Any other entity, or a player victim who is not found online, falls through
        /// to a kill event carrying the entity code, which may be null.
        /// </summary>
        private void OnEntityDeath(Entity entity, DamageSource src)
        {
            var attacker = src?.GetCauseEntity() as EntityPlayer;
            if (attacker == null) return;
            var player = QuestOnlinePlayers.GetByUid(attacker.PlayerUID);
            if (player == null) return;
            if (entity is EntityPlayer victim)
            {
                var victimPlayer = QuestOnlinePlayers.GetByUid(victim.PlayerUID);
                if (victimPlayer != null)
                {
                    system.FireEvent(player, new TrackerEvent { Type = "pvpkill", Code = victimPlayer.PlayerUID });
                    system.FireEvent(victimPlayer, new TrackerEvent { Type = "pvpdeath", Code = player.PlayerUID });
                    return;
                }
            }

            system.FireEvent(player, new TrackerEvent { Type = "kill", Code = entity.Code?.ToString() });
        }
        /// <summary>
        /// The placed block is looked up again from the id in the selection. The event is dropped
        /// only when the world returns no block for that id.
        /// </summary>
        private void OnBlockPlace(IServerPlayer player, int oldId, BlockSelection sel, ItemStack stack)
        {
            if (player == null || sel == null) return;
            var block = sapi.World.GetBlock(sel.Block?.Id ?? 0);
            if (block == null) return;
            system.FireEvent(player, new TrackerEvent { Type = "blockplace", Code = block.Code?.ToString() });
        }
        private void OnBlockBreak(IServerPlayer player, int oldId, BlockSelection sel)
        {
            if (player == null) return;
            // oldId is the block that stood at the position before it was broken, so the event
            // names what was removed.
            var block = sapi.World.GetBlock(oldId);
            if (block == null) return;
            var code = block.Code?.ToString();
            system.FireEvent(player, new TrackerEvent { Type = "blockbreak", Code = code });
        }
        /// <summary>
        /// A null damage source, a non-player cause and the player's own entity as cause all count
        /// as a death here.
        /// </summary>
        private void OnDeath(IServerPlayer player, DamageSource src)
        {
            if (player == null) return;
            var attacker = src?.GetCauseEntity() as EntityPlayer;
            if (attacker != null && attacker.PlayerUID != player.PlayerUID) return; // deaths by another player are not counted here
            system.FireEvent(player, new TrackerEvent { Type = "death" });
        }
        /// <summary>
        /// The first tick after a player appears only stores a position. Later ticks report the
        /// straight-line distance since the last sample, but only when it is above 5. For example,
        /// a move of 4 in one interval is discarded rather than carried over, because the stored
        /// position is replaced either way.
        /// </summary>
        private void OnTravelTick(float dt)
        {
            foreach (var p in QuestOnlinePlayers.All)
            {
                if (p?.Entity?.Pos == null) continue;
                var pos = p.Entity.Pos.XYZ;
                if (lastPos.TryGetValue(p.PlayerUID, out var prev))
                {
                    var d = pos.DistanceTo(prev);
                    if (d > 5) system.FireEvent(p, new TrackerEvent { Type = "travel", Distance = d });
                }
                lastPos[p.PlayerUID] = pos.Clone();
            }
        }
        /// <summary>
        /// Fires once a minute for every online player, even when the hour count has not changed.
        /// Hours are floored, so 2.9 is reported as 2, and a failed lookup reports 0.
        /// </summary>
        private void OnPlaytimeTick(float dt)
        {
            foreach (var p in QuestOnlinePlayers.All)
            {
                if (p == null) continue;
                var hours = TryGetPlaytimeHours(p.PlayerUID);
                system.FireEvent(p, new TrackerEvent { Type = "playtime", Quantity = (int)Math.Floor(hours) });
            }
        }

        /// <summary>
        /// Any exception during the lookup is logged as a warning and becomes 0. That is the same
        /// value returned when no quest system is available, so a failure here does not stop the
        /// playtime loop.
        /// </summary>
        private float TryGetPlaytimeHours(string playerUid)
        {
            try
            {
                if (questSystem == null) questSystem = QuestSystemCache.Get(sapi);
                if (questSystem != null)
                    return questSystem.GetPlaytimeHours(playerUid);
            }
            catch (Exception ex) { QuestLog.Warning("quests/quest-events", "[AchievementEventHandler] non-critical operation failed: {0}", ex); }
            return 0f;
        }

        // ---- Public entry points --------------------------------------

        public void OnQuestComplete(IServerPlayer player, string questId)
            => system.FireEvent(player, new TrackerEvent { Type = "quest", QuestId = questId, Code = questId });

        public void OnCollect(IServerPlayer player, string code, int qty = 1, string extra = null)
            => system.FireEvent(player, new TrackerEvent { Type = "collect", Code = code, Quantity = qty, Extra = extra });

        public void OnCraft(IServerPlayer player, string code, int qty = 1)
            => system.FireEvent(player, new TrackerEvent { Type = "craft", Code = code, Quantity = qty });

        public void OnExplore(IServerPlayer player, string code)
            => system.FireEvent(player, new TrackerEvent { Type = "explore", Code = code });

        public void OnTrade(IServerPlayer player, string code, int qty = 1)
            => system.FireEvent(player, new TrackerEvent { Type = "trade", Code = code, Quantity = qty });

        public void OnHarvest(IServerPlayer player, string code, int qty = 1)
            => system.FireEvent(player, new TrackerEvent { Type = "harvest", Code = code, Quantity = qty });

        public void OnTame(IServerPlayer player, string code)
            => system.FireEvent(player, new TrackerEvent { Type = "tame", Code = code });

        /// <summary>
        /// The group id is sent as the event Code, so rerolls can be matched per group.
        /// </summary>
        public void OnReroll(IServerPlayer player, string groupId)
            => system.FireEvent(player, new TrackerEvent { Type = "reroll", Code = groupId });

        public void OnRepair(IServerPlayer player, string npcId)
            => system.FireEvent(player, new TrackerEvent { Type = "repair", Code = npcId });

        /// <summary>
        /// Builds the same pvpkill event that OnEntityDeath raises for kills between online
        /// players, with the victim UID as Code.
        /// </summary>
        public void OnPvPKill(IServerPlayer killer, string victimUid)
            => system.FireEvent(killer, new TrackerEvent { Type = "pvpkill", Code = victimUid });

        public void OnPvPDeath(IServerPlayer victim, string killerUid)
            => system.FireEvent(victim, new TrackerEvent { Type = "pvpdeath", Code = killerUid });

        /// <summary>Fired when a player consumes an item.</summary>
        public void OnEat(IServerPlayer player, string code, int qty = 1)
            => system.FireEvent(player, new TrackerEvent { Type = "eat", Code = code, Quantity = qty });

        /// <summary>Fired when a player consumes a drink.</summary>
        public void OnDrink(IServerPlayer player, string code, int qty = 1)
            => system.FireEvent(player, new TrackerEvent { Type = "drink", Code = code, Quantity = qty });

        /// <summary>Fired when a player sleeps.</summary>
        public void OnSleep(IServerPlayer player, string code = null)
            => system.FireEvent(player, new TrackerEvent { Type = "sleep", Code = code });

        /// <summary>Fired when a player mounts an entity.</summary>
        public void OnMount(IServerPlayer player, string code)
            => system.FireEvent(player, new TrackerEvent { Type = "mount", Code = code });

        /// <summary>Fired when a player interacts with an object.</summary>
        public void OnInteract(IServerPlayer player, string code)
            => system.FireEvent(player, new TrackerEvent { Type = "interact", Code = code });

        /// <summary>Fired when a player changes their armor skin.</summary>
        public void OnTransmog(IServerPlayer player, string code = null)
            => system.FireEvent(player, new TrackerEvent { Type = "transmog", Code = code ?? "*" });

        /// <summary>Fired when a participant finishes a duel.</summary>
        public void OnDuelParticipation(IServerPlayer player)
            => system.FireEvent(player, new TrackerEvent { Type = "duel" });

        #region Encounter Integration

        /// <summary>
        /// Only server-side players are tracked. The value passed with the reputation change
        /// becomes Quantity, and the NPC id becomes Code.
        /// </summary>
        private void OnReputationChanged(IPlayer player, string npcId, int value)
        {
            var sPlayer = player as IServerPlayer;
            if (sPlayer == null) return;
            system.FireEvent(sPlayer, new TrackerEvent { Type = "reputation", Code = npcId, Quantity = value });
        }

        /// <summary>
        /// Fires one encounter event for each online participant. GroupSize counts every listed
        /// UID, including blank ones and players who are offline, so a party of four with one
        /// offline member still reports 4. The deathless tag is added only when the encounter
        /// recorded zero deaths. Duration is converted to fractional minutes, so 150 seconds
        /// becomes 2.5.
        /// </summary>
        private void OnEncounterCompleted(EncounterCompletedEvent ev)
        {
            if (ev?.ParticipantUids == null || ev.ParticipantUids.Count == 0) return;
            var groupSize = ev.ParticipantUids.Count;
            foreach (var uid in ev.ParticipantUids)
            {
                if (string.IsNullOrWhiteSpace(uid)) continue;
                // Each participant is handled in its own try block, so an exception for one player
                // is logged and the loop carries on with the rest.
                try
                {
                    var player = QuestOnlinePlayers.GetByUid(uid);
                    if (player == null) continue;
                    var tags = new List<string>();
                    if (ev.TotalDeaths == 0) tags.Add("deathless");
                    system.FireEvent(player, new TrackerEvent
                    {
                        Type = "encounter",
                        Code = ev.EncounterId,
                        Extra = ev.DifficultyId,
                        Quantity = 1,
                        GroupSize = groupSize,
                        FightDurationMinutes = ev.DurationSeconds / 60.0,
                        Tags = tags,
                    });
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("quests/quest-events", "[AchievementEventHandler] Failed to fire encounter completion for '{0}': {1}", uid, ex);
                }
            }
        }
        #endregion
    }
}
