/*
 * Completes claimed "complete_encounter" bounty contracts when a player finishes an encounter. The
 * constructor subscribes to "encounter.recorded" events. Each event's key is split into an
 * encounter id and an optional difficulty, using the encounter runner's definitions. Every
 * matching contract claimed by that online player is then handed to the lifecycle service to
 * complete, and Dispose ends the subscription.
 */
using System;
using VsQuest;
using VsQuest.Events;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Systems.EncounterEngine;
using ArcanumLib.Events;

namespace VsQuest.Systems.ProceduralBounty
{
    public class BountyEncounterTracker : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly BountyLifecycleService lifecycle;
        /// <summary>
        /// Resolved on first use rather than in the constructor.
        /// </summary>
        private EncounterRunnerSystem encounterSystem;
        private EventBusSubscription _subscription = null;

        public BountyEncounterTracker(ICoreServerAPI sapi, BountyLifecycleService lifecycle, QuestSystem questSystem)
        {
            this.sapi = sapi;
            this.lifecycle = lifecycle;
            _subscription = QuestEvents.Subscribe<EncounterRecordedEvent>("encounter.recorded", OnEncounterRecorded);
        }

        public void Dispose()
        {
            // Releases the event handler, so a disposed tracker stops completing contracts.
            _subscription.Dispose();
            _subscription = null;
        }

        private void OnEncounterRecorded(EncounterRecordedEvent ev)
        {
            if (ev == null || string.IsNullOrWhiteSpace(ev.PlayerUid) || string.IsNullOrWhiteSpace(ev.EncounterKey)) return;

            // Only online players are handled, so an event for a player who has gone offline does
            // nothing.
            var player = QuestOnlinePlayers.GetByUid(ev.PlayerUid);
            if (player == null) return;

            if (!TryParseEncounterKey(ev.EncounterKey, out var encounterId, out var difficultyId)) return;

            // A contract with no difficulty accepts any difficulty of its encounter. One with
            // "hard" matches the key "crypt:hard" but not "crypt:easy". Both the id and the
            // difficulty are compared ignoring case.
            var contracts = lifecycle?.State?.Contracts.FindAll(c =>
                c.State == "claimed" && c.ClaimedByUid == ev.PlayerUid &&
                c.Kind == "complete_encounter" &&
                string.Equals(c.TargetCode, encounterId, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(c.TargetDifficulty) || string.Equals(c.TargetDifficulty, difficultyId, StringComparison.OrdinalIgnoreCase)));

            if (contracts == null) return;
            // FindAll returns a new list, so completing a contract cannot disturb this loop. Each
            // completion has its own try, so one failure does not stop the rest.
            foreach (var contract in contracts)
            {
                try
                {
                    lifecycle.CompleteContract(player, contract, true);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("quests/quest-events", "[BountyEncounterTracker] Failed to complete encounter contract {0} for {1}: {2}",
                        contract.Id, ev.PlayerUid, ex);
                }
            }
        }

        private bool TryParseEncounterKey(string encounterKey, out string encounterId, out string difficultyId)
        {
            encounterId = null;
            difficultyId = null;
            if (string.IsNullOrWhiteSpace(encounterKey)) return false;

            var runner = GetEncounterSystem();
            if (runner == null) return false;

            // Try to resolve the longest known encounter key prefix first.
            var parts = encounterKey.Split(':');
            // A key with no colon returns here unless it names a known encounter, which the
            // fallback below resolves.
            if (parts.Length < 2 && runner.GetDefinition(encounterKey) == null) return false;

            // Tries the longest prefix first. For "a:b:hard" it tries encounter "a:b" with
            // difficulty "hard", then encounter "a" with difficulty "b", stopping at the first
            // known definition whose difficulty is accepted.
            for (int i = parts.Length - 1; i >= 1; i--)
            {
                string candidateEncounter = string.Join(":", parts, 0, i);
                string candidateDifficulty = parts[i];
                var def = runner.GetDefinition(candidateEncounter);
                if (def == null) continue;

                // An empty last segment, as in "boss:", resolves to encounter "boss" with an empty
                // difficulty.
                if (string.IsNullOrWhiteSpace(candidateDifficulty) || IsValidDifficulty(def, candidateDifficulty))
                {
                    encounterId = candidateEncounter;
                    difficultyId = candidateDifficulty;
                    return true;
                }
            }

            // Fallback: treat the full key as an encounter id without difficulty.
            if (runner.GetDefinition(encounterKey) != null)
            {
                encounterId = encounterKey;
                difficultyId = string.Empty;
                return true;
            }

            return false;
        }

        private bool IsValidDifficulty(EncounterDefinition def, string difficultyId)
        {
            // A null definition or a blank difficulty counts as valid.
            if (def == null || string.IsNullOrWhiteSpace(difficultyId)) return true;
            if (def.difficulties != null && def.difficulties.ContainsKey(difficultyId)) return true;
            if (def.tierNameKeys != null && def.tierNameKeys.ContainsKey(difficultyId)) return true;
            // A numeric difficulty is accepted only when the definition lists neither difficulties
            // nor tier name keys. For example, "2" passes for such a definition but fails for one
            // that lists "easy" and "hard".
            if (int.TryParse(difficultyId, out _) && (def.difficulties == null || def.difficulties.Count == 0) && (def.tierNameKeys == null || def.tierNameKeys.Count == 0)) return true;
            return false;
        }

        private EncounterRunnerSystem GetEncounterSystem()
        {
            // If the lookup returns null, nothing is cached and the next call tries again.
            if (encounterSystem != null) return encounterSystem;
            encounterSystem = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            return encounterSystem;
        }
    }
}
