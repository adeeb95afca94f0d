/*
 * Reloads quest assets, then encounter definitions, then re-registers bounty runtime quests, and
 * reports the resulting counts as the command result. The quest reload runs first and yields both
 * the quest count and the active quest ids that no longer exist in the new assets. The encounter
 * and bounty systems are optional: if either is absent, its step is skipped. A bounty failure only
 * logs a warning, while any other exception turns the command into an error carrying the exception
 * message.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Systems.EncounterEngine;
using VsQuest.Systems.ProceduralBounty;

namespace VsQuest
{
    public class QuestReloadAssetsCommandHandler
    {
        private readonly ICoreServerAPI sapi;
        private readonly QuestSystem questSystem;

        public QuestReloadAssetsCommandHandler(ICoreServerAPI sapi, QuestSystem questSystem)
        {
            this.sapi = sapi;
            this.questSystem = questSystem;
        }

        public TextCommandResult Handle(TextCommandCallingArgs args)
        {
            // Checked before the try, so a missing quest system returns a plain error rather than
            // a logged failure.
            if (questSystem == null) return TextCommandResult.Error("QuestSystem not available.");
            try
            {
                var (questCount, orphanedQuestIds) = questSystem.ReloadQuestAssets(sapi);

                // Stays 0 when no encounter runner system is loaded.
                int encounterCount = 0;
                var encounterRunner = sapi?.ModLoader?.GetModSystem<EncounterRunnerSystem>();
                if (encounterRunner != null)
                {
                    encounterRunner.ReloadEncounterDefinitions();
                    encounterCount = encounterRunner.LoadedDefinitions?.Count ?? 0;
                }

                // Nested so a bounty failure cannot discard the quest and encounter reloads that
                // already succeeded.
                try
                {
                    var bountyForQuests = sapi?.ModLoader?.GetModSystem<BountySystem>();
                    bountyForQuests?.Lifecycle?.ReRegisterRuntimeQuests();
                }
                catch (Exception exBounty)
                {
                    QuestLog.Warning("quests/quest-events", "[brinevan] bounty quest re-register failed: {0}", exBounty);
                }

                string message = $"Reloaded {questCount} quest(s), {encounterCount} encounter definition(s).";
                // With orphans "a" and "b", the message ends with "WARNING: 2 active quest id(s)
                // no longer exist in assets: a, b".
                if (orphanedQuestIds != null && orphanedQuestIds.Count > 0)
                {
                    message += $" WARNING: {orphanedQuestIds.Count} active quest id(s) no longer exist in assets: {string.Join(", ", orphanedQuestIds)}";
                }

                QuestLog.Info("quests/quest-events", "[brinevan] /avq reloadquests: {0}", message);
                return TextCommandResult.Success(message);
            }
            catch (Exception ex)
            {
                QuestLog.Error("quests/quest-events", "[brinevan] /avq reloadquests failed: {0}", ex);
                return TextCommandResult.Error("Reload failed: " + ex.Message);
            }
        }
    }
}
