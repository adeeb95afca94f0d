using zenvonix.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace zenvonix.Modules.KarmaPlayerModels
{
    // karma-playermodels — grants PlayerModelLib models to a player as threshold-based
    // karma milestones are crossed.
    //
    // Karma is read from the "karmaPoints" watched attribute of the player entity
    // whenever a player joins or starts playing, and model unlocks are reconciled against it.
    //
    // PlayerModelLib grants models via a chat command, NOT a direct API:
    //   /player <playerName> enablePlayerModel <modelname>
    // We execute that command's callback synchronously through the ICoreServerAPI's
    // ChatCommands registry as a Console-type caller with admin+root privilege.
    //
    // A player whose karma is already above a milestone's tier is granted all lower
    // models in one pass rather than only ever re-checking the next rung.
    public class KarmaPlayerModelsModule : IModule
    {
        public string Name => "KarmaPlayerModels";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (api is not ICoreServerAPI sapi) return;

            sapi.Event.PlayerJoin += player =>
            {
                try { KarmaPlayerModelsService.EnsureUnlockedForPlayer(sapi, player); }
                catch (Exception ex) { sapi.Logger.Warning("[KarmaPlayerModels] EnsureUnlockedForPlayer failed on join for '{0}': {1}", player?.PlayerName, ex.Message); }
            };
            sapi.Event.PlayerNowPlaying += player =>
            {
                try { KarmaPlayerModelsService.EnsureUnlockedForPlayer(sapi, player); }
                catch (Exception ex) { sapi.Logger.Warning("[KarmaPlayerModels] EnsureUnlockedForPlayer failed for '{0}': {1}", player?.PlayerName, ex.Message); }
            };
            sapi.Event.GameWorldSave += () =>
            {
                try { KarmaPlayerModelsService.Save(sapi); }
                catch (Exception ex) { sapi.Logger.Warning("[KarmaPlayerModels] Save failed: {0}", ex.Message); }
            };
            sapi.Event.SaveGameLoaded += () =>
            {
                try { KarmaPlayerModelsService.Load(sapi); }
                catch (Exception ex) { sapi.Logger.Warning("[KarmaPlayerModels] Load failed: {0}", ex.Message); }
            };
        }

        public void Dispose(Harmony harmony) { }
    }

    public static class KarmaPlayerModelsService
    {
        // playerUid -> highest karma milestone tier already granted (0 = none yet).
        // Tracks what THIS mod has granted, so the grant command is not re-run on every check.
        private static readonly Dictionary<string, int> UnlockedTierByPlayerUid = new();
        private static bool loaded;

        private static bool? playerModelLibAvailable;
        private static bool noPmlWarned;
        private static bool noPlayerCommandWarned;

        public static void Load(ICoreServerAPI sapi)
        {
            // A missing key yields null and leaves the map empty, which counts every player as
            // tier 0.
            var data = sapi.WorldManager.SaveGame.GetData<Dictionary<string, int>>("cyterex.karmaPlayermodelTier", null);
            UnlockedTierByPlayerUid.Clear();
            if (data != null)
            {
                foreach (var kv in data) UnlockedTierByPlayerUid[kv.Key] = kv.Value;
            }
            loaded = true;

            ArcanumLib.PlayerTransfer.PlayerDataTransfer.Register(
                "karma-playermodels",
                ctx =>
                {
                    // A source uid with no recorded tier leaves both entries untouched, so merging
                    // only ever moves a tier that exists.
                    if (!UnlockedTierByPlayerUid.TryGetValue(ctx.FromUid, out int fromTier)) return;
                    UnlockedTierByPlayerUid.Remove(ctx.FromUid);
                    // The target keeps the higher of the two tiers, so a merge never lowers what
                    // it already had: source 3 into target 2 gives 3, source 1 into target 4 keeps
                    // 4.
                    UnlockedTierByPlayerUid[ctx.ToUid] = Math.Max(fromTier, UnlockedTierByPlayerUid.TryGetValue(ctx.ToUid, out int t) ? t : 0);
                    // Saved at once so the moved tier survives even if no world save follows the
                    // transfer.
                    Save(sapi);
                    ctx.Note("karma-playermodels", $"tier {UnlockedTierByPlayerUid[ctx.ToUid]}");
                });
        }

        public static void Save(ICoreServerAPI sapi)
        {
            sapi.WorldManager.SaveGame.StoreData("cyterex.karmaPlayermodelTier", UnlockedTierByPlayerUid);
        }

        public static void EnsureUnlockedForPlayer(ICoreServerAPI sapi, IServerPlayer player)
        {
            if (!IsPlayerModelLibAvailable(sapi)) return;
            // Load normally runs on SaveGameLoaded; this covers a player event arriving before it,
            // since an empty map would re-grant every tier.
            if (!loaded) Load(sapi);
            if (player?.Entity?.WatchedAttributes == null) return;

            int karmaPoints = player.Entity.WatchedAttributes.GetInt("karmaPoints", 0);
            int targetTier = GetTargetTier(karmaPoints);

            // Players with no entry start at tier 0, so a first check walks every tier up to their
            // karma.
            if (!UnlockedTierByPlayerUid.TryGetValue(player.PlayerUID, out int current)) current = 0;
            if (targetTier <= current) return;

            int newTier = current;
            // Tiers are granted in order and the loop stops at the first failed grant, so the
            // stored tier never skips a rung; a failure at tier 3 of 4 stores 2 and retries 3 on
            // the next check.
            for (int tier = current + 1; tier <= targetTier; tier++)
            {
                if (!UnlockTier(sapi, player, tier)) break;
                newTier = tier;
            }

            // The map is changed only in memory here; it reaches disk on the next world save or
            // transfer.
            if (newTier != current)
            {
                UnlockedTierByPlayerUid[player.PlayerUID] = newTier;
            }
        }

        private static bool IsPlayerModelLibAvailable(ICoreServerAPI sapi)
        {
            // The mod check is cached on first call, so enabling the library later needs a restart
            // before unlocks resume.
            playerModelLibAvailable ??= sapi.ModLoader.IsModEnabled("playermodellib");
            // Warns once per process so every join does not repeat the message.
            if (playerModelLibAvailable != true && !noPmlWarned)
            {
                noPmlWarned = true;
                sapi.Logger.Warning("[KarmaPlayerModels] PlayerModelLib is not loaded — karma model unlocks are skipped until it is installed.");
            }
            return playerModelLibAvailable == true;
        }

        /// <summary>
        /// Tier 0 = no milestone reached. Tiers 1-4 each unlock their custom models;
        /// every tier below the target is also unlocked on crossing it (see EnsureUnlockedForPlayer).
        /// </summary>
        private static int GetTargetTier(int karmaPoints)
        {
            // Thresholds are checked highest first and are inclusive: 1000 or more gives 4, 799
            // gives 2, 399 gives 0.
            if (karmaPoints >= 1000) return 4;
            if (karmaPoints >= 800) return 3;
            if (karmaPoints >= 600) return 2;
            if (karmaPoints >= 400) return 1;
            return 0;
        }

        private static bool UnlockTier(ICoreServerAPI sapi, IServerPlayer player, int tier)
        {
            // Tier 3 needs both grants; the second is skipped if the first fails, and the tier
            // then counts as failed.
            return tier switch
            {
                1 => ExecuteEnablePlayerModel(sapi, player, "racialequality:human"),
                2 => ExecuteEnablePlayerModel(sapi, player, "racialequality:dwarf"),
                3 => ExecuteEnablePlayerModel(sapi, player, "racialequality:ork")
                  && ExecuteEnablePlayerModel(sapi, player, "racialequality:goblin"),
                4 => ExecuteEnablePlayerModel(sapi, player, "racialequality:elf"),
                _ => true,
            };
        }

        private static bool ExecuteEnablePlayerModel(ICoreServerAPI sapi, IServerPlayer player, string modelCode)
        {
            try
            {
                var playerCommand = sapi.ChatCommands["player"];
                if (playerCommand == null)
                {
                    if (!noPlayerCommandWarned)
                    {
                        noPlayerCommandWarned = true;
                        sapi.Logger.Warning("[KarmaPlayerModels] The 'player' chat command is not registered — cannot grant model '{0}'. Is PlayerModelLib loaded?", modelCode);
                    }
                    return false;
                }

                // The command runs as the console with root privilege so the grant does not depend
                // on the player's own rights.
                var args = new TextCommandCallingArgs
                {
                    Caller = new Caller
                    {
                        Type = EnumCallerType.Console,
                        CallerRole = "admin",
                        CallerPrivileges = new[] { "grantrevoke", "chat", "root" },
                        FromChatGroupId = GlobalConstants.ConsoleGroup
                    },
                    RawArgs = new CmdArgs($"{player.PlayerName} enablePlayerModel {modelCode}")
                };
                // Success means the command reported a Success status; any other result counts as
                // a failed grant.
                TextCommandResult result = null;
                playerCommand.Execute(args, r => result = r);
                if (result?.Status != EnumCommandStatus.Success)
                {
                    sapi.Logger.Warning("[KarmaPlayerModels] Failed to grant model '{0}' to '{1}': {2}", modelCode, player?.PlayerName, result?.StatusMessage);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                sapi.Logger.Warning("[KarmaPlayerModels] Failed to grant model '{0}' to '{1}': {2}", modelCode, player?.PlayerName, ex.Message);
                return false;
            }
        }
    }
}
