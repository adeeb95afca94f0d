/*
 * Runs a consistency check over the quest pack as it is currently loaded and reports the result to
 * the command caller. It fills validator options from the quest system's action, action-objective
 * and objective-tracker registries. It gathers the registered quests and any encounter definitions
 * held by the encounter runner, then passes them to QuestPackValidator.ValidateLoaded. Each issue
 * goes to the server log, and the command returns a one-line summary. The command fails when there
 * is at least one error, while warnings alone still count as success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Newtonsoft.Json.Linq;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    /// <summary>
    /// /avq validatepack — runs the QuestPackValidator against the live loaded pack
    /// (quest registry + encounter loader) and reports errors and warnings.
    /// </summary>
    public class QuestPackValidateCommandHandler
    {
        private readonly ICoreServerAPI sapi;
        private readonly QuestSystem questSystem;

        public QuestPackValidateCommandHandler(ICoreServerAPI sapi, QuestSystem questSystem)
        {
            this.sapi = sapi;
            this.questSystem = questSystem;
        }

        public TextCommandResult Handle(TextCommandCallingArgs args)
        {
            if (questSystem == null) return TextCommandResult.Error("QuestSystem not available.");

            // The sets compare ids case-insensitively, so an id that differs only in letter case
            // still counts as known. A null registry yields an empty set instead of failing.
            // Localization checks are switched off for this run.
            var opts = new QuestPackValidatorOptions
            {
                ActionIds = new HashSet<string>(questSystem.ActionRegistry?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase),
                ActionObjectiveIds = new HashSet<string>(questSystem.ActionObjectiveRegistry?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase),
                CustomObjectiveTypes = new HashSet<string>(ObjectiveTrackerRegistry.GetRegisteredTypes(), StringComparer.OrdinalIgnoreCase),
                CheckLocalization = false,
            };

            var quests = questSystem.QuestRegistry?.Values ?? Enumerable.Empty<Quest>();

            // Encounters are optional: if the runner system or its definitions are absent,
            // encounterDefs stays empty and only quests are validated.
            var encounterRunner = sapi?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
            var encounterDefs = Enumerable.Empty<JObject>();
            if (encounterRunner?.LoadedDefinitions != null)
            {
                // Null definitions are dropped and the rest are serialized to JObject form for the
                // validator. The query is deferred, so this serialization happens when
                // ValidateLoaded enumerates it.
                encounterDefs = encounterRunner.LoadedDefinitions.Values
                    .Where(d => d != null)
                    .Select(d => JObject.FromObject(d));
            }

            var issues = QuestPackValidator.ValidateLoaded(quests, encounterDefs, opts);
            int errors = issues.Count(i => i.Severity == QuestPackSeverity.Error);
            int warnings = issues.Count(i => i.Severity == QuestPackSeverity.Warning);

            foreach (var i in issues)
            {
                // Every severity other than Error is logged as a warning, but only Error and
                // Warning issues are counted.
                if (i.Severity == QuestPackSeverity.Error) QuestLog.Error("quests/quest-events", "[validatepack] {0}", i);
                else QuestLog.Warning("quests/quest-events", "[validatepack] {0}", i);
            }

            // The quest and encounter totals are read from the registries, not from the validated
            // sequences, for example "2 error(s), 1 warning(s) (40 quests, 5 encounters). Details
            // in server log."
            string msg = $"Pack validation: {errors} error(s), {warnings} warning(s) " +
                         $"({questSystem.QuestRegistry?.Count ?? 0} quests, {encounterRunner?.LoadedDefinitions?.Count ?? 0} encounters). " +
                         (issues.Count > 0 ? "Details in server log." : "All clean.");

            return errors > 0 ? TextCommandResult.Error(msg) : TextCommandResult.Success(msg);
        }
    }
}
