/*
 * Routes each bounty contract action (registering, accepting, turning in, abandoning and checking
 * completion) either through the quest system or, when none was supplied, through a fallback
 * tracker created in the constructor. Each contract action chooses its path by whether questSystem
 * is null, and because that field is readonly, one instance keeps to a single path for its
 * lifetime. On the quest-system path, a contract is first registered as a per-player quest built
 * from its kind. Later calls look up the player's active quest by the contract's runtime quest id.
 * Change notifications fire only after SetLifecycle has been called; before that, the
 * null-conditional calls skip them.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>
    /// Bridges bounty contracts onto real quests when QuestFramework's QuestSystem is active,
    /// otherwise falls back to the mod-agnostic BountyFallbackTracker.
    /// </summary>
    public class BountyQuestBridge
    {
        private readonly ICoreServerAPI sapi;
        private readonly QuestSystem questSystem;
        private readonly BountyConfig config;
        /// <summary>
        /// Null until SetLifecycle runs, so any earlier NotifyChanged calls are silently skipped.
        /// </summary>
        private BountyLifecycleService lifecycle;
        /// <summary>
        /// Non-null only when questSystem was null at construction, which keeps the two tracking
        /// paths exclusive.
        /// </summary>
        private BountyFallbackTracker fallback;

        public BountyQuestBridge(ICoreServerAPI sapi, QuestSystem questSystem, BountyConfig config)
        {
            this.sapi = sapi;
            this.questSystem = questSystem;
            this.config = config;

            if (questSystem == null)
            {
                QuestLog.Warning("system/errors", "[Bounty] QuestSystem not available — bounty contracts will fall back to manual tracking.");
                // The tracker receives this bridge before the constructor finishes; its lifecycle
                // arrives later through SetLifecycle.
                fallback = new BountyFallbackTracker(sapi, this);
            }
        }

        /// <summary>Wires the lifecycle service. If fallback mode is active, pushes the lifecycle
        /// into the fallback tracker as well.</summary>
        public void SetLifecycle(BountyLifecycleService lifecycle)
        {
            this.lifecycle = lifecycle;
            // Passes the same lifecycle to the fallback tracker so both paths notify the same
            // service.
            fallback?.SetLifecycle(lifecycle);
        }

        public void Dispose()
        {
            fallback?.Dispose();
        }

        /// <summary>
        /// Ensures the backing quest for this contract is present in QuestRegistry so
        /// accept/progress/complete go through QuestFramework.
        /// Idempotent.
        /// </summary>
        public void EnsureRuntimeQuest(BountyContract contract)
        {
            if (contract == null) return;

            if (questSystem != null)
            {
                // The registry is keyed by runtime quest id, so repeat calls for a contract return
                // here, and BuildQuest plus its localization registration run once per id.
                if (questSystem.QuestRegistry.ContainsKey(contract.GetRuntimeQuestId())) return;
                var runtimeQuest = BuildQuest(contract);
                questSystem.RegistryService.RegisterQuest(runtimeQuest, "bounty");
            }
            else
            {
                fallback?.EnsureRuntimeQuest(contract);
            }
        }

        /// <summary>Server-side accept delegation. QuestFramework owns the actual quest state.</summary>
        public void AcceptFor(IServerPlayer player, BountyContract contract)
        {
            if (player == null || contract == null) return;

            if (questSystem != null)
            {
                // Registering first guarantees that the quest id exists in the registry when the
                // accept request names it.
                EnsureRuntimeQuest(contract);

                // If QuestPacketHandler is null, nothing is accepted, yet NotifyChanged below
                // still runs.
                questSystem.QuestPacketHandler?.AcceptQuestTrusted(player, new QuestAcceptedMessage
                {
                    questId = contract.GetRuntimeQuestId(),
                    questGiverId = 0L,
                }, sapi);
            }
            else
            {
                fallback?.AcceptFor(player, contract);
            }

            lifecycle?.NotifyChanged();
        }

        /// <summary>Request completion via QuestFramework. Server authoritative path uses the QuestCompleted packet.</summary>
        public bool TurnIn(IServerPlayer player, BountyContract contract, bool force = false)
        {
            if (player == null || contract == null) return false;

            if (questSystem != null)
            {
                EnsureRuntimeQuest(contract);
                // On this path the force argument is not used; completion goes straight through
                // the quest system.
                bool completed = questSystem.ForceCompleteQuestInternal(player, new QuestCompletedMessage
                {
                    questId = contract.GetRuntimeQuestId(),
                    questGiverId = 0L,
                }, sapi);
                // Notifies only on success, so a failed turn-in leaves lifecycle state untouched.
                if (completed) lifecycle?.NotifyChanged();
                return completed;
            }

            // Returns false when there is no fallback tracker.
            return fallback?.TurnIn(player, contract, force) ?? false;
        }

        public void Abandon(IServerPlayer player, BountyContract contract)
        {
            if (player == null) return;
            // Shares the uid-based path so both entry points abandon identically.
            AbandonByUid(player.PlayerUID, contract);
        }

        /// <summary>
        /// UID-based abandonment, usable without an IServerPlayer handle.
        /// </summary>
        public void AbandonByUid(string playerUid, BountyContract contract)
        {
            if (string.IsNullOrEmpty(playerUid) || contract == null) return;

            if (questSystem != null)
            {
                var active = questSystem.GetPlayerQuests(playerUid);
                // Takes the first active quest whose id matches; a missing list or quest means
                // there is nothing to abandon.
                var aq = active?.Find(q => q.questId == contract.GetRuntimeQuestId());
                if (aq == null) return;

                // The removal persists only through the save that follows, and the client is then
                // sent the updated active-quest list.
                active.Remove(aq);
                questSystem.SavePlayerQuests(playerUid, active);

                QuestActiveQuestUpdateUtil.SendUpdate(sapi.World.PlayerByUid(playerUid), sapi);
            }
            else
            {
                // The fallback tracker needs an IServerPlayer handle, so a uid that does not
                // resolve to one makes abandonment a no-op.
                var player = sapi.World.PlayerByUid(playerUid) as IServerPlayer;
                if (player != null) fallback?.Abandon(player, contract);
            }
        }

        public bool IsCompletable(IServerPlayer player, BountyContract contract)
        {
            if (player == null || contract == null) return false;

            if (questSystem != null)
            {
                EnsureRuntimeQuest(contract);
                var aq = questSystem.GetPlayerQuests(player.PlayerUID)?.Find(q => q.questId == contract.GetRuntimeQuestId());
                if (aq == null) return false;
                // Initializes the active quest for this player before asking whether its
                // objectives are met.
                aq.EnsureInitialized(player);
                return aq.IsCompletable(player);
            }

            return fallback?.IsCompletable(player, contract) ?? false;
        }

        // ---------------------------------------------------------------
        // Quest stub construction.
        //
        // Kill, gather and block-break objectives live in their standard buckets;
        // player kills and encounters live in Quest.customObjectives.
        // ---------------------------------------------------------------

        private Quest BuildQuest(BountyContract contract)
        {
            // Builds a per-player quest with no cooldown, a single charge and no completion
            // notice.
            var q = new Quest
            {
                id = contract.GetRuntimeQuestId(),
                perPlayer = true,
                cooldown = 0,
                maxCharges = 1,
                notifyOnComplete = false,
            };
            // Every objective shares this name key, e.g. runtime id "b1" gives "b1-target".
            var killDesc = contract.GetRuntimeQuestId() + "-target";
            var completeSound = config?.Pools?.CompleteSound;

            switch (contract.Kind)
            {
                case "kill_entity":
                {
                    // Match by the explicit tag if one is set, otherwise by the entity code.
                    q.killObjectives.Add(new Objective
                    {
                        validCodes = string.IsNullOrWhiteSpace(contract.TargetTag)
                            ? new List<string> { contract.TargetCode }
                            : null,
                        validTags = string.IsNullOrWhiteSpace(contract.TargetTag)
                            ? null
                            : new List<string> { contract.TargetTag },
                        demand = contract.Demand,
                        completeSound = completeSound,
                        nameKey = killDesc,
                    });
                    break;
                }
                case "gather_item":
                {
                    // The gather objective is the only one that sets removeAfterFinished, and
                    // unlike the kill objective it carries no completeSound.
                    q.gatherObjectives.Add(new Objective
                    {
                        validCodes = new List<string> { contract.TargetCode },
                        demand = contract.Demand,
                        removeAfterFinished = true,
                        nameKey = killDesc,
                    });
                    break;
                }
                case "break_block":
                {
                    // Include the bare code and, when there is one, the ore family pattern.
                    var validCodes = new List<string> { contract.TargetCode };
                    // The list holds one or two entries: TargetCode always, plus the family
                    // pattern only when it is non-blank.
                    var family = BountyTargetValidator.GetOreFamilyPattern(contract.TargetCode);
                    if (!string.IsNullOrWhiteSpace(family)) validCodes.Add(family);
                    q.blockBreakObjectives.Add(new Objective
                    {
                        validCodes = validCodes,
                        demand = contract.Demand,
                        nameKey = killDesc,
                    });
                    break;
                }
                case "kill_player":
                {
                    // A player kill targets the player uid with a fixed demand of 1, ignoring
                    // contract.Demand.
                    q.customObjectives.Add(new CustomObjective
                    {
                        type = "bountykillplayer",
                        validCodes = new List<string> { contract.TargetPlayerUid },
                        demand = 1,
                        nameKey = killDesc,
                    });
                    break;
                }
                case "complete_encounter":
                {
                    // Clamps demand to at least 1. A Demand of 0 or -3 becomes 1, while 5 stays 5.
                    q.customObjectives.Add(new CustomObjective
                    {
                        type = "bountycompleteencounter",
                        validCodes = new List<string> { contract.TargetCode },
                        demand = Math.Max(1, contract.Demand),
                        nameKey = killDesc,
                    });
                    break;
                }
                default:
                    // An unrecognised kind yields a quest with no objectives, which
                    // EnsureRuntimeQuest still registers.
                    break;
            }

            // Runs for every kind, including unrecognised ones, each time a quest is built.
            BountyQuestLocalization.RegisterContract(contract);

            return q;
        }
    }
}
