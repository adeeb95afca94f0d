/*
 * Sends a DiscordPresenceData packet on each tick to every player who is in game, over the
 * `cyterex-discord-presence` channel. Initialize returns early when the section is missing or
 * disabled. Otherwise it looks up the VsQuest title, quest, encounter and achievement systems,
 * then registers the channel and the tick listener; Dispose unregisters the listener and drops the
 * system references. BuildData fills only the sections whose `Show*` flag is set and whose system
 * was found. Encounter data comes from the player's own runner when one exists. Otherwise
 * TryFillAmbientData picks a nearby ambient encounter, ranking a live boss above a spawn animation
 * above an anchor.
 */
using System;
using Cairo;
using HarmonyLib;
using VsQuest;
using VsQuest.Systems.Titles;
using VsQuest.Systems.EncounterEngine;
using VsQuest.Achievements;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using ArcanumLib.Common;
using ArcanumLib.Core;
using zenvonix.Core;

namespace zenvonix.Modules.DiscordRichPresence
{
    /// <summary>Server module: registers channel, on tick sends to each player their Discord RP data.
    /// Reads from VsQuest: title, playtime, encounters, achievements.</summary>
    public class DiscordRichPresenceServer : IModule
    {
        private ICoreServerAPI? sapi;
        private long tickListenerId;
        /// <summary>
        /// The reference is taken once in Initialize; BuildData reads its flags from this object on
        /// each tick.
        /// </summary>
        private DiscordRichPresenceConfig? config;
        private IServerNetworkChannel? channel;
        /// <summary>
        /// Any of these four may be null when the mod system is not loaded; each use in BuildData
        /// checks for that.
        /// </summary>
        private TitleSystem? titleSystem;
        private QuestSystem? questSystem;
        private EncounterRunnerSystem? encounterSystem;
        private AchievementSystem? achievementSystem;

        public string Name => "DiscordRichPresenceServer";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (api is not ICoreServerAPI serverApi) return;

            sapi = serverApi;
            config = ZenvoNix.Config.DiscordRichPresence;

            // When disabled, no channel or listener is set up, so OnTick never runs and BuildData
            // can rely on `config` being non-null.
            if (config == null || !config.Enabled)
            {
                sapi.Logger.Notification("[DiscordRichPresenceServer] Disabled in config.");
                return;
            }

            titleSystem = sapi.ModLoader.GetModSystem<TitleSystem>(true);
            questSystem = sapi.ModLoader.GetModSystem<QuestSystem>(true);
            encounterSystem = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            achievementSystem = sapi.ModLoader.GetModSystem<AchievementSystem>(true);

            channel = sapi.Network.RegisterChannel("cyterex-discord-presence")
                .RegisterMessageType<DiscordPresenceData>();

            // Updates are sent at the same `UpdateIntervalMs` setting that the client module uses
            // for its own refresh.
            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, config.UpdateIntervalMs);

            sapi.Logger.Notification("[DiscordRichPresenceServer] Initialized.");
        }

        public void Dispose(Harmony harmony)
        {
            // Zero marks no listener; the references are cleared so a disposed module keeps no mod
            // systems alive.
            if (sapi != null && tickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }
            titleSystem = null;
            questSystem = null;
            encounterSystem = null;
            achievementSystem = null;
        }

        private void OnTick(float dt)
        {
            // Nothing is sent before Initialize has registered the channel.
            if (sapi == null || channel == null) return;

            try
            {
                // A null entry yields a null state, which is not `Playing`, so it is skipped
                // together with players still connecting.
                foreach (IServerPlayer player in ArcanumServices.Get<OnlinePlayerCache>().All)
                {
                    if (player?.ConnectionState != EnumClientState.Playing) continue;

                    var data = BuildData(player);
                    // Send failures are caught per player so one bad send does not stop the rest.
                    // An exception from BuildData reaches the outer catch and ends the loop for
                    // that tick.
                    try
                    {
                        channel.SendPacket(data, player);
                    }
                    catch (Exception ex)
                    {
                        sapi.Logger.Error("[DiscordRichPresenceServer] Failed to send to {0}: {1}", player.PlayerUID, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[DiscordRichPresenceServer] Tick error: {0}", ex);
            }
        }

        private DiscordPresenceData BuildData(IPlayer player)
        {
            var data = new DiscordPresenceData();
            // Titles and achievements need an IServerPlayer; if the cast fails, those sections are
            // left at their defaults.
            var sPlayer = player as IServerPlayer;

            if (config.ShowTitle && titleSystem != null && sPlayer != null)
            {
                var titleId = titleSystem.GetEquippedTitleId(sPlayer);
                // An equipped title with no text is sent as an empty string.
                data.PlayerTitle = titleSystem.GetTitleText(titleId) ?? "";
            }

            if (config.ShowPlaytime && questSystem != null)
            {
                data.PlaytimeHours = questSystem.GetApi().GetPlaytimeHours(player.PlayerUID);
            }

            if (config.ShowEncounter && encounterSystem != null)
            {
                // Uses the runner the player is assigned to; with no id or no runner, the ambient
                // search below fills the data instead.
                var encounterId = encounterSystem.GetPlayerEncounterId(player.PlayerUID);
                if (!string.IsNullOrWhiteSpace(encounterId))
                {
                    var runner = encounterSystem.GetRunner(encounterId);
                    if (runner != null)
                    {
                        var state = runner.State;
                        var def = runner.Definition;
                        data.EncounterId = runner.EncounterId;
                        // The encounter name falls back to the runner's id when the definition or
                        // its `nameKey` is null.
                        data.EncounterName = def?.nameKey ?? runner.EncounterId;
                        data.EncounterStatus = (int)runner.Status;
                        // A definition with `HasMode` marks the encounter as ambient.
                        data.IsAmbient = def?.HasMode == true;
                        data.EncounterImageKey = DiscordRichPresenceImageKey.FromDefinition(def) ?? "";
                        if (state != null)
                        {
                            data.IsBossWave = state.bossSpawned;
                            if (data.IsBossWave)
                            {
                                // A boss name is looked up only once the boss has spawned. When
                                // GetBossName finds no living boss entity, the name is sent as an
                                // empty string.
                                data.BossName = GetBossName(runner) ?? "";
                            }
                            // The index is sent plus one, so index 0 appears as wave 1 of
                            // `totalWaves`.
                            data.Wave = state.currentWaveIndex + 1;
                            data.TotalWaves = state.totalWaves;

                            // The difficulty id is turned into its definition's `nameKey` when the
                            // lookup succeeds. Otherwise the raw id, or an empty string, is sent.
                            if (def?.difficulties != null && !string.IsNullOrWhiteSpace(state.difficultyId)
                                && def.difficulties.TryGetValue(state.difficultyId, out var diff))
                            {
                                data.Difficulty = diff.nameKey ?? state.difficultyId;
                            }
                            else
                            {
                                data.Difficulty = state.difficultyId ?? "";
                            }
                        }
                    }
                }

                // This also runs when a runner was found but its id is blank. The ambient search
                // happens only while `ShowEncounter` is set.
                if (string.IsNullOrWhiteSpace(data.EncounterId))
                {
                    TryFillAmbientData(player, data);
                }
            }

            if (config.ShowOnline)
            {
                // This is the server's full online count, including the player the data is for.
                data.ServerOnline = sapi.World.AllOnlinePlayers.Length;
            }

            if (config.ShowAchievements && achievementSystem != null && sPlayer != null)
            {
                // Count unlocked achievements for the total count.
                int count = 0;
                // Every registry entry is checked for this player, so the cost grows with the
                // number of achievements for each player on each tick.
                foreach (var kv in achievementSystem.AchievementRegistry)
                {
                    if (achievementSystem.IsUnlocked(sPlayer, kv.Key)) count++;
                }
                data.AchievementsCount = count;
            }

            return data;
        }

        private string? GetBossName(EncounterRunner runner)
        {
            var state = runner.State;
            // A boss id of 0 counts as no boss.
            if (state == null || !state.bossSpawned || state.bossEntityId == 0) return null;
            if (sapi == null) return null;

            // The boss must be a loaded, living entity; otherwise no name is returned.
            if (!sapi.World.LoadedEntities.TryGetValue(state.bossEntityId, out var entity) || entity == null || !entity.Alive)
                return null;

            return EncounterHudSnapshotBuilder.GetBossNameForHud(entity);
        }

        /// <summary>Ambient encounter: player has no runner, but may be near anchor/formula mob.
        /// Returns info about active ambient encounter if player is within ActivationRange.</summary>
        private void TryFillAmbientData(IPlayer player, DiscordPresenceData data)
        {
            var sPlayer = player as IServerPlayer;
            if (encounterSystem == null || sPlayer == null || sPlayer.Entity?.Pos == null) return;

            var playerPos = sPlayer.Entity.Pos.XYZ;
            int dim = sPlayer.Entity.Pos.Dimension;

            // The `best*` values hold the current pick. `bestState` is its priority tier, and
            // `bestDistSq` decides only between candidates of the same tier.
            AmbientEncounterOrchestrator? bestOrch = null;
            EncounterDefinition? bestDef = null;
            Entity? bestBossEntity = null;
            int bestState = 0; // 0=None, 1=Spawned(anchor) 2=Animation 3=Boss
            double bestDistSq = double.MaxValue;

            foreach (var def in encounterSystem.GetDefinitions())
            {
                if (def == null || !def.HasMode) continue;
                var orch = encounterSystem.GetAmbientOrchestrator(def.encounterId);
                if (orch == null) continue;

                var modeConfig = orch.ModeConfig;
                // The range defaults to 160 when the mode config is missing or not positive.
                // Distances are compared squared, so 160 becomes 25600.
                float range = modeConfig != null && modeConfig.activationRange > 0 ? modeConfig.activationRange : 160f;

                // 3) Active boss
                foreach (var (_, bossEntity) in orch.GetAliveTrackedBosses())
                {
                    // Bosses that are dead, have no position, or are in another dimension than the
                    // player are ignored.
                    if (bossEntity == null || !bossEntity.Alive || bossEntity.Pos == null) continue;
                    if (bossEntity.Pos.Dimension != dim) continue;
                    double distSq = playerPos.SquareDistanceTo(bossEntity.Pos.XYZ);
                    // A boss in range replaces the current pick when the pick is of a lower tier,
                    // or is also a boss but farther away.
                    if (distSq <= range * range && (bestState < 3 || (bestState == 3 && distSq < bestDistSq)))
                    {
                        bestState = 3;
                        bestDistSq = distSq;
                        bestOrch = orch;
                        bestDef = def;
                        bestBossEntity = bossEntity;
                    }
                }
                // Once any boss is chosen, later definitions are still searched for closer bosses,
                // but their lower tiers are skipped.
                if (bestState >= 3) continue;

                // 2) Spawn animation is playing near anchor
                if (orch.IsSpawnAnimationPlaying)
                {
                    // Gives the squared distance to the nearest anchor within range, if any; it is
                    // only consulted while a spawn animation plays.
                    if (TryGetAmbientAnchorDistance(sPlayer, orch, range, out var animDistSq))
                    {
                        if (bestState < 2 || (bestState == 2 && animDistSq < bestDistSq))
                        {
                            bestState = 2;
                            bestDistSq = animDistSq;
                            bestOrch = orch;
                            bestDef = def;
                            bestBossEntity = null;
                        }
                    }
                }
                // A spawn-animation pick likewise blocks tier 1 for this and every later
                // definition.
                if (bestState >= 2) continue;

                // 1) Fully spawned, awaiting kill near anchor
                if (TryGetAmbientAnchorDistance(sPlayer, orch, range, out var anchorDistSq))
                {
                    if (bestState < 1 || (bestState == 1 && anchorDistSq < bestDistSq))
                    {
                        bestState = 1;
                        bestDistSq = anchorDistSq;
                        bestOrch = orch;
                        bestDef = def;
                        bestBossEntity = null;
                    }
                }
            }

            // If nothing qualified, the encounter fields keep their defaults and the client
            // receives no encounter.
            if (bestOrch != null && bestDef != null)
            {
                data.EncounterId = bestOrch.EncounterId;
                data.EncounterName = bestDef.nameKey ?? bestOrch.EncounterId;
                data.IsAmbient = true;
                data.EncounterImageKey = DiscordRichPresenceImageKey.FromDefinition(bestDef) ?? "";

                // Tier 3 is sent as Active with the boss name, tier 2 as Starting and tier 1 as
                // Idle.
                switch (bestState)
                {
                    case 3: // Active boss
                        data.EncounterStatus = (int)EncounterStatus.Active;
                        data.IsBossWave = true;
                        data.BossName = bestBossEntity != null ? EncounterHudSnapshotBuilder.GetBossNameForHud(bestBossEntity) ?? "" : "";
                        break;
                    case 2: // Spawn animation
                        data.EncounterStatus = (int)EncounterStatus.Starting;
                        data.IsBossWave = false;
                        data.BossName = "";
                        break;
                    case 1: // Fully spawned, awaiting kill
                        data.EncounterStatus = (int)EncounterStatus.Idle;
                        data.IsBossWave = false;
                        data.BossName = "";
                        break;
                }
            }
        }

        /// <summary>Check if player is within range of any persisted anchor point.</summary>
        private bool TryGetAmbientAnchorDistance(IServerPlayer player, AmbientEncounterOrchestrator orch, float range, out double bestDistSq)
        {
            // Starts at the maximum so that the first anchor in range becomes the nearest; stays
            // at the maximum when the method returns false.
            bestDistSq = double.MaxValue;
            var playerPos = player.Entity?.Pos;
            if (playerPos == null) return false;

            // Anchors are read by the orchestrator's encounter id; a null list means none are in
            // range.
            var anchors = orch.AnchorStore.GetOrderedPoints(orch.EncounterId);
            if (anchors == null) return false;

            bool found = false;
            float rangeSq = range * range;

            foreach (var anchor in anchors)
            {
                if (anchor == null) continue;
                if (anchor.Dimension != playerPos.Dimension) continue;
                // X and Z are shifted to the block centre and Y by the anchor's offset. Anchor
                // (10, 64, -3) with `YOffset` 1 gives (10.5, 65, -2.5).
                var anchorCenter = new Vec3d(anchor.X + 0.5, anchor.Y + anchor.YOffset, anchor.Z + 0.5);
                double distSq = playerPos.XYZ.SquareDistanceTo(anchorCenter);
                // An anchor counts when its squared distance is within the squared range and below
                // the nearest one found so far.
                if (distSq <= rangeSq && distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    found = true;
                }
            }

            return found;
        }
    }
}
