using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using ArcanumLib.Assets;
using ArcanumLib.Common;
using Newtonsoft.Json;
using VsQuest.Services;

namespace VsQuest
{
    /// <summary>
    /// World Events Pipeline — a challenge-action-consequence chain system.
    /// Events are not isolated incidents: previous events generate new challenges, and
    /// players do long-term actions to respond. The world state changes permanently.
    ///
    /// Design Principles:
    ///   Challenge = Player action = Consequence → New challenge
    ///   Each event is part of a larger narrative chain.
    ///   Preventive quests can break cascades before they trigger.
    ///   World changes are permanent and visible to all players.
    ///
    /// Extensions:
    ///   - cascades: event chain links (A triggers B after delay)
    ///   - consequences: permanent world changes on event end
    ///   - conditions: flexible trigger conditions (time, player count, event history, etc.)
    ///   - preventableByQuests: quests that can prevent an event from occurring/completing
    ///   - worldState: persistent state that survives server restarts
    /// </summary>
    public class WorldEventSystem : ModSystem
    {
        /// <summary>
        /// Key under which the whole WorldEventState is stored in the save game. Changing it makes
        /// existing worlds load an empty state.
        /// </summary>
        private const string SaveKey = "brinevan:worldevents:state";
        private ICoreServerAPI sapi;
        private WorldEventCoreConfig coreConfig;
        private bool debug;
        /// <summary>
        /// Everything that must survive a restart lives here: active event, cooldowns, pending
        /// cascades, consequences, flags and the timeline. OnCmdReset replaces this object
        /// outright, so do not hold references to it elsewhere.
        /// </summary>
        private WorldEventState state;
        /// <summary>
        /// Set after every change to state. OnWorldSave writes only when this is true, so a
        /// mutation that does not set it is not persisted until some other change happens.
        /// </summary>
        private bool stateDirty;
        private long tickListenerId;
        private ArcanumLib.Common.EventScope _events;
        private long effectTickId;
        /// <summary>
        /// Not part of the saved state. After a restart this and currentPhaseIndex start fresh,
        /// even if the saved ActiveEvent has phases.
        /// </summary>
        private double currentPhaseStartHours;
        /// <summary>
        /// Counts cascade events fired in a row. Every non-cascade start path (random, scheduled,
        /// triggered, forced, emergency success or failure) resets it to 0 before StartEvent. Only
        /// ProcessPendingCascades increments it. It is not saved.
        /// </summary>
        private int currentCascadeDepth = 0;
        private readonly List<WorldEventDefinition> eventDefinitions = new List<WorldEventDefinition>();
        /// <summary>
        /// -1 means "no phase". CurrentPhase, TickPhases and the phase effect and modifier lookups
        /// all treat negative values as no phase.
        /// </summary>
        private int currentPhaseIndex = -1;

        /// <summary>
        /// Queues cascade links from an ended event. Called when an event ends.
        /// Filters by requiresUnprevented if the event was prevented.
        /// </summary>
        private void QueueCascades(WorldEventDefinition endedEvent, bool wasPrevented)
        {
            // Runs at the end of EndActiveEvent. A disabled config queues nothing and issues no
            // emergency quests.
            if (!coreConfig.CascadesEnabled) return;
            if (endedEvent.cascades == null || endedEvent.cascades.Length == 0) return;

            // Fire times are absolute game hours, so a cascade keeps its timing across restarts
            // when the world is saved.
            double nowHours = sapi.World.Calendar.TotalHours;

            foreach (var link in endedEvent.cascades)
            {
                // Null entries in the JSON array are tolerated and skipped.
                if (link == null) continue;

                // Skip if requires unprevented and event was prevented
                if (link.requiresUnprevented && wasPrevented) continue;

                // Each link becomes its own pending entry, even if an entry with the same target
                // is already queued. Prevention logic marks every matching entry.
                var pending = new PendingCascade
                {
                    sourceEventId = endedEvent.eventId,
                    targetEventId = link.targetEventId,
                    fireAtHours = nowHours + link.delayHours,
                    chance = link.chance,
                    minPlayersOnline = link.minPlayersOnline,
                    prevented = false
                };
                // The pending entry is queued before the emergency quest is issued.
                // ResolveEmergencyQuest finds it by target id, so this order matters when
                // resolution happens immediately.
                state.PendingCascades.Add(pending);
                stateDirty = true;

                // Issue emergency quest for this cascade if defined
                if (link.emergencyQuest != null && !string.IsNullOrEmpty(link.emergencyQuest.questId))
                {
                    // A zero or negative deadline falls back to the cascade delay. For example,
                    // delayHours 6 with no deadline gives the quest 6 game hours, ending when the
                    // cascade becomes due.
                    double deadlineHours = link.emergencyQuest.deadlineHours > 0
                        ? link.emergencyQuest.deadlineHours
                        : link.delayHours; // Default: same as cascade delay

                    // IssueEmergencyQuest returns early without a tracker if the quest system or
                    // the quest id is missing. The cascade stays queued either way.
                    IssueEmergencyQuest(
                        link.emergencyQuest.questId,
                        link.targetEventId,
                        deadlineHours,
                        link.emergencyQuest.requiredCompletions,
                        link.emergencyQuest.failureEventId,
                        link.emergencyQuest.successEventId);
                }

                // Logs the delay only; the absolute fire time is fireAtHours on the pending entry.
                if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:Cascade] Queued cascade: {0} -> {1} (fires in {2:F1}h, emergencyQuest: {3})",
                    endedEvent.eventId, link.targetEventId, link.delayHours, link.emergencyQuest?.questId ?? "none");
            }

            // Announce looming threats via chat so players are aware of pending cascades
            AnnouncePendingThreat(endedEvent);
        }

        /// <summary>
        /// Processes pending cascades each tick. Fires any whose time has come,
        /// subject to conditions, chance, and player count.
        /// </summary>
        private void ProcessPendingCascades(double nowHours)
        {
            // Cascades wait in the queue while another event runs. Their due time can pass, and
            // they fire on the first idle tick after that.
            if (!coreConfig.CascadesEnabled) return;
            if (state.PendingCascades.Count == 0) return;
            // OnTick reaches this only when no event is active, so this check guards direct
            // callers.
            if (state.ActiveEvent != null) return; // Don't cascade while an event is active

            // Removals are collected and applied after the loop, because the list cannot be
            // changed while it is being enumerated.
            var toRemove = new List<PendingCascade>();

            foreach (var pending in state.PendingCascades)
            {
                // Prevented entries are dropped here, on the next idle tick, not at the moment of
                // prevention. Until then they still count in the state but are excluded from
                // GetStats and the threats list.
                if (pending.prevented)
                {
                    toRemove.Add(pending);
                    continue;
                }

                // Entries not yet due are neither removed nor rolled, so their chance is rolled
                // once, on the first due tick that passes the player check.
                if (nowHours < pending.fireAtHours) continue;

                // Check minimum players
                if (pending.minPlayersOnline > 0 && QuestOnlinePlayers.Count < pending.minPlayersOnline)
                {
                    // Failing the player count keeps the entry forever. Unlike the condition check
                    // below, there is no 24-hour expiry here.
                    continue; // Keep pending, check again next tick
                }

                // Check chance
                if (pending.chance < 1.0f && sapi.World.Rand.NextDouble() > pending.chance)
                {
                    // chance >= 1 skips the roll entirely. For example, chance 0.25 passes when
                    // NextDouble() is 0.25 or less, and the entry is discarded on a miss, not
                    // retried.
                    toRemove.Add(pending); // Failed chance — discard this cascade
                    if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:Cascade] Cascade {0} failed chance roll.", pending.targetEventId);
                    continue;
                }

                // Check max depth
                if (currentCascadeDepth >= coreConfig.MaxCascadeDepth)
                {
                    // currentCascadeDepth never drops while cascades keep firing. Once
                    // MaxCascadeDepth is reached, every due cascade is discarded until some other
                    // event start resets the depth to 0.
                    toRemove.Add(pending); // Too deep — discard
                    if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents:Cascade] Max cascade depth reached, skipping {0}.", pending.targetEventId);
                    continue;
                }

                // Find target event definition
                var targetDef = eventDefinitions.FirstOrDefault(e => e.eventId == pending.targetEventId);
                // An unknown target id is removed so it does not stay in the queue and get checked
                // every tick.
                if (targetDef == null)
                {
                    toRemove.Add(pending);
                    if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents:Cascade] Unknown cascade target: {0}", pending.targetEventId);
                    continue;
                }

                // Check conditions on target event
                if (!AreConditionsMet(targetDef))
                {
                    // If conditions aren't met, keep pending but expire after 24h game time
                    if (nowHours - pending.fireAtHours > 24.0)
                    {
                        toRemove.Add(pending);
                        if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:Cascade] Cascade {0} expired (conditions never met).", pending.targetEventId);
                    }
                    continue;
                }

                // Fire the cascaded event!
                currentCascadeDepth++;
                toRemove.Add(pending);
                StartCascadeEvent(targetDef, pending.sourceEventId, nowHours);
                // Stopping after one start also matters because the target is now the active
                // event. The next tick takes the active-event branch, and the rest of the queue
                // waits for it to end.
                break; // Only fire one cascade per tick to avoid overwhelming
            }

            // Remove processed cascades
            if (toRemove.Count > 0)
            {
                // Remove uses reference equality on PendingCascade instances taken from the same
                // list, so each collected entry removes exactly itself.
                foreach (var pc in toRemove) state.PendingCascades.Remove(pc);
                stateDirty = true;
            }
        }

        /// <summary>
        /// Starts an event that was triggered by a cascade.
        /// </summary>
        private void StartCascadeEvent(WorldEventDefinition def, string sourceEventId, double nowHours)
        {
            // This path sets state directly instead of calling StartEvent. It does not mark
            // schedules, run onStart quest hooks or publish the started hook.
            state.ActiveEvent = def;
            state.ActiveEventStartHours = nowHours;
            stateDirty = true;

            // Initialize phases if this event has them
            StartPhases(nowHours);

            // Safe to call when a listener is already registered; StartEffectTick returns early in
            // that case.
            StartEffectTick();

            // Cascade events get a special announcement
            string name = sapi.World.Config.GetString(def.nameKey, def.eventId);
            string color = GetSeverityColor(def.severity);
            string prefix = GetSeverityLabel(def.severity);

            foreach (var player in QuestOnlinePlayers.All)
            {
                if (player is IServerPlayer sp)
                {
                    // Sent to every online player, even when the event defines a zone, unlike the
                    // StartEvent announcement.
                    sp.SendMessage(GlobalConstants.GeneralChatGroup,
                        $"<font color=\"{color}\"><strong>[{prefix}]</strong></font> " +
                        $"<font color=\"#FFA07A\">{name} has erupted as a consequence of previous events!</font>",
                        EnumChatType.Notification);
                }
            }

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:Cascade] Fired cascade event: {0} (source: {1}, depth: {2})",
                def.eventId, sourceEventId, currentCascadeDepth);
        }

        /// <summary>
        /// Announces a looming cascade threat so players know preventive quests exist.
        /// Called when a parent event ends and cascades are queued.
        /// </summary>
        private void AnnouncePendingThreat(WorldEventDefinition sourceEvent)
        {
            // Only links whose target is preventable are announced. Delay is shown as configured,
            // not as time remaining.
            if (sourceEvent.cascades == null) return;

            foreach (var link in sourceEvent.cascades)
            {
                if (link == null) continue;

                var targetDef = eventDefinitions.FirstOrDefault(e => e.eventId == link.targetEventId);
                // Links pointing at unknown events are silently skipped here;
                // ProcessPendingCascades removes them later.
                if (targetDef == null) continue;

                // Only announce if the target event can be prevented by quests
                if (targetDef.preventableByQuests == null || targetDef.preventableByQuests.Length == 0) continue;

                // One chat line per announced link, so two preventable links produce two warnings
                // to each player.
                string targetName = sapi.World.Config.GetString(targetDef.nameKey, targetDef.eventId);
                double delay = link.delayHours;

                foreach (var player in QuestOnlinePlayers.All)
                {
                    if (player is IServerPlayer sp)
                    {
                        sp.SendMessage(GlobalConstants.GeneralChatGroup,
                            $"<font color=\"#FFD700\"><strong>[Warning]</strong></font> " +
                            $"<font color=\"#FFEC8B\">{targetName} threatens to emerge in {delay:F1} hours. " +
                            $"Complete preventive tasks to avert disaster!</font>",
                            EnumChatType.Notification);
                    }
                }
            }
        }

        /// <summary>
        /// Called when a preventive quest is completed by a player.
        /// Checks if the threshold is met to prevent cascade events.
        /// </summary>
        public void OnPreventiveQuestCompleted(string questId, string playerId)
        {
            // Track completion
            if (!state.PreventionProgress.ContainsKey(questId))
                state.PreventionProgress[questId] = 0;
            // Every call counts, including repeat completions by the same player. The counter is
            // global per quest id and is reset when it prevents an event end or by the reset command.
            state.PreventionProgress[questId]++;
            stateDirty = true;

            int currentCount = state.PreventionProgress[questId];
            // One shared threshold from config applies to every preventive quest; per-cascade
            // requiredCompletions only affect emergency trackers.
            int threshold = coreConfig.PreventionThreshold;

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:Prevention] Quest {0} completed by {1}. Progress: {2}/{3}",
                questId, playerId, currentCount, threshold);

            // Check if any preventive quest threshold is met
            if (currentCount >= threshold)
            {
                // Find all events this quest can prevent
                foreach (var pending in state.PendingCascades.ToList())
                {
                    if (pending.prevented) continue;

                    var targetDef = eventDefinitions.FirstOrDefault(e => e.eventId == pending.targetEventId);
                    // Pending entries whose target definition is missing or has no preventable
                    // list cannot be prevented this way.
                    if (targetDef?.preventableByQuests == null) continue;

                    if (targetDef.preventableByQuests.Contains(questId))
                    {
                        // Prevent this cascade!
                        pending.prevented = true;
                        stateDirty = true;

                        string name = sapi.World.Config.GetString(targetDef.nameKey, targetDef.eventId);

                        // Announce the prevention
                        foreach (var player in QuestOnlinePlayers.All)
                        {
                            if (player is IServerPlayer sp)
                            {
                                sp.SendMessage(GlobalConstants.GeneralChatGroup,
                                    $"<font color=\"#00FF7F\"><strong>[Crisis Averted]</strong></font> " +
                                    $"<font color=\"#98FB98\">The community has prevented {name} from occurring!</font>",
                                    EnumChatType.Notification);
                            }
                        }

                        // Record in timeline as prevented
                        state.Timeline.Add(new WorldEventRecord
                        {
                            eventId = pending.targetEventId,
                            startHours = sapi.World.Calendar.TotalHours,
                            endHours = sapi.World.Calendar.TotalHours,
                            wasPrevented = true,
                            preventedByQuestId = questId,
                            cascadeSourceEventId = pending.sourceEventId
                        });

                        if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:Prevention] Cascade {0} PREVENTED by quest {1}!",
                            pending.targetEventId, questId);
                    }
                }
            }
            else
            {
                // Progress message
                foreach (var player in QuestOnlinePlayers.All)
                {
                    // The progress message goes to everyone on each completion below the
                    // threshold, regardless of which player finished the quest.
                    if (player is IServerPlayer sp)
                    {
                        sp.SendMessage(GlobalConstants.GeneralChatGroup,
                            $"<font color=\"#FFD700\">[Prevention]</font> " +
                            $"Progress: {currentCount}/{threshold} — keep completing preventive tasks!",
                            EnumChatType.Notification);
                    }
                }
            }
        }


        /// <summary>
        /// Color for event severity label in chat messages.
        /// </summary>
        private string GetSeverityColor(string severity)
        {
            // Matching is case-insensitive. Null or unknown severities get the same colour as
            // "minor".
            return severity?.ToLowerInvariant() switch
            {
                "minor" => "#FF6B35",
                "moderate" => "#FF4500",
                "major" => "#DC143C",
                "catastrophic" => "#8B0000",
                _ => "#FF6B35"
            };
        }

        /// <summary>
        /// Label for event severity in chat messages.
        /// </summary>
        private string GetSeverityLabel(string severity)
        {
            // Unknown or null severities fall back to the generic label, the same as "minor".
            return severity?.ToLowerInvariant() switch
            {
                "minor" => "World Event",
                "moderate" => "Escalation",
                "major" => "Crisis",
                "catastrophic" => "CATASTROPHE",
                _ => "World Event"
            };
        }

        /// <summary>
        /// Registers admin chat commands for the world events pipeline.
        /// </summary>
        private void RegisterCommands()
        {
            // The root command needs only chat privilege. force, stop, reset and flags each add
            // controlserver on their subcommand, and the rest are open to any chatting player.
            sapi.ChatCommands
                .Create("worldevent")
                .WithDescription("World Events Pipeline commands")
                .RequiresPrivilege(Privilege.chat)
                .BeginSubCommand("timeline")
                    .WithDescription("View the world event timeline")
                    .HandleWith(OnCmdTimeline)
                .EndSubCommand()
                .BeginSubCommand("status")
                    .WithDescription("View current world event status")
                    .HandleWith(OnCmdStatus)
                .EndSubCommand()
                .BeginSubCommand("consequences")
                    .WithDescription("View active world consequences")
                    .HandleWith(OnCmdConsequences)
                .EndSubCommand()
                .BeginSubCommand("threats")
                    .WithDescription("View pending cascade threats")
                    .HandleWith(OnCmdThreats)
                .EndSubCommand()
                .BeginSubCommand("force")
                    .WithDescription("Force-start a world event (admin)")
                    .RequiresPrivilege(Privilege.controlserver)
                    .WithArgs(sapi.ChatCommands.Parsers.Word("eventId"))
                    .HandleWith(OnCmdForceEvent)
                .EndSubCommand()
                .BeginSubCommand("stop")
                    .WithDescription("Force-stop the active event (admin)")
                    .RequiresPrivilege(Privilege.controlserver)
                    .HandleWith(OnCmdStopEvent)
                .EndSubCommand()
                .BeginSubCommand("reset")
                    .WithDescription("Reset all world event state (admin)")
                    .RequiresPrivilege(Privilege.controlserver)
                    .HandleWith(OnCmdReset)
                .EndSubCommand()
                .BeginSubCommand("flags")
                    .WithDescription("List all world flags (admin)")
                    .RequiresPrivilege(Privilege.controlserver)
                    .HandleWith(OnCmdFlags)
                .EndSubCommand()
                .BeginSubCommand("trigger")
                    .WithDescription("Trigger a world event (if triggerable)")
                    .WithArgs(sapi.ChatCommands.Parsers.Word("eventId"))
                    .HandleWith(OnCmdTriggerEvent)
                .EndSubCommand()
                .BeginSubCommand("schedule")
                    .WithDescription("List scheduled events and their next fire time")
                    .HandleWith(OnCmdSchedule)
                .EndSubCommand()
                .BeginSubCommand("quests")
                    .WithDescription("Show quests available due to world events")
                    .HandleWith(OnCmdEventQuests)
                .EndSubCommand();
        }

        private TextCommandResult OnCmdTimeline(TextCommandCallingArgs args)
        {
            // Shows the last 10 timeline records plus overall totals.
            string summary = FormatTimelineSummary(10);
            return TextCommandResult.Success(summary);
        }

        private TextCommandResult OnCmdStatus(TextCommandCallingArgs args)
        {
            if (state.ActiveEvent != null)
            {
                string name = sapi.World.Config.GetString(state.ActiveEvent.nameKey, state.ActiveEvent.eventId);
                // Elapsed game hours are converted to minutes to compare with durationMinutes. For
                // example, 0.1 h elapsed on a 15-minute event leaves 9.0 minutes.
                double elapsed = (sapi.World.Calendar.TotalHours - state.ActiveEventStartHours) * 60.0;
                // For phased events durationMinutes is not what ends the event, so this figure can
                // go negative.
                double remaining = state.ActiveEvent.durationMinutes - elapsed;
                return TextCommandResult.Success(
                    $"<font color=\"#FF6B35\"><strong>Active Event:</strong></font> {name}\n" +
                    $"  Severity: {state.ActiveEvent.severity}\n" +
                    $"  Remaining: {remaining:F1} minutes\n" +
                    $"  Effects: {string.Join(", ", state.ActiveEvent.effects ?? new string[0])}"
                );
            }
            else
            {
                // Pending cascades here exclude prevented entries; total events counts every
                // timeline record, including prevented and emergency-quest records.
                var stats = GetStats();
                return TextCommandResult.Success(
                    $"<font color=\"#B0C4DE\">No active event.</font>\n" +
                    $"  Pending cascades: {stats.PendingCascades}\n" +
                    $"  Active consequences: {stats.ActiveConsequences}\n" +
                    $"  Total events occurred: {stats.TotalEventsOccurred}"
                );
            }
        }

        private TextCommandResult OnCmdConsequences(TextCommandCallingArgs args)
        {
            if (state.ActiveConsequences.Count == 0)
                return TextCommandResult.Success("No active world consequences.");

            var lines = new List<string>();
            lines.Add($"<font color=\"#CD5C5C\"><strong>— Active World Consequences ({state.ActiveConsequences.Count}) —</strong></font>");

            foreach (var kvp in state.ActiveConsequences)
            {
                // reversible decides whether ReverseConsequence will accept this entry; the label
                // mirrors that flag.
                string reversible = kvp.Value.reversible ? " <font color=\"#90EE90\">[reversible]</font>" : " <font color=\"#FF6347\">[permanent]</font>";
                // Without a descriptionKey the raw target string is shown.
                string desc = kvp.Value.descriptionKey != null
                    ? sapi.World.Config.GetString(kvp.Value.descriptionKey, kvp.Value.target)
                    : kvp.Value.target;
                lines.Add($"  • {kvp.Value.type}: {desc}{reversible}");
            }

            return TextCommandResult.Success(string.Join("\n", lines));
        }

        private TextCommandResult OnCmdThreats(TextCommandCallingArgs args)
        {
            // Prevented entries still in the list are hidden from players.
            var pending = state.PendingCascades.Where(p => !p.prevented).ToList();
            if (pending.Count == 0)
                return TextCommandResult.Success("<font color=\"#90EE90\">No pending threats.</font>");

            var lines = new List<string>();
            lines.Add($"<font color=\"#FFD700\"><strong>— Pending Threats ({pending.Count}) —</strong></font>");

            double nowHours = sapi.World.Calendar.TotalHours;

            foreach (var p in pending)
            {
                var def = eventDefinitions.FirstOrDefault(e => e.eventId == p.targetEventId);
                string name = def != null ? sapi.World.Config.GetString(def.nameKey, def.eventId) : p.targetEventId;
                // A negative remaining time means the cascade is due but held back by an active
                // event, the player count or conditions.
                double remaining = p.fireAtHours - nowHours;
                string timeStr = remaining > 0 ? $"in {remaining:F1}h" : "IMMINENT";
                // The null-conditional chain yields null for a missing definition or list, and the
                // comparison with 0 is then false.
                string preventable = def?.preventableByQuests?.Length > 0 ? " [preventable]" : "";
                lines.Add($"  :warning: {name} — {timeStr}{preventable}");
            }

            return TextCommandResult.Success(string.Join("\n", lines));
        }

        private TextCommandResult OnCmdForceEvent(TextCommandCallingArgs args)
        {
            // The first parser is the eventId word declared in RegisterCommands.
            string eventId = (string)args.Parsers[0].GetValue();
            var def = eventDefinitions.FirstOrDefault(e => e.eventId == eventId);
            if (def == null)
            {
                string available = string.Join(", ", eventDefinitions.Select(e => e.eventId));
                return TextCommandResult.Error($"Unknown event: {eventId}. Available: {available}");
            }

            // Ending the current event runs the full end path (consequences, cascades, hooks)
            // before the forced one starts.
            if (state.ActiveEvent != null) EndActiveEvent();
            // Forced starts begin a new chain, so cascades queued by the event just ended start
            // counting from zero.
            currentCascadeDepth = 0;
            // StartEvent does not check cooldowns, conditions or the schedule, so any definition,
            // including cascade-only ones, can be forced.
            StartEvent(def, sapi.World.Calendar.TotalHours);
            return TextCommandResult.Success("Force-started event: " + eventId);
        }

        private TextCommandResult OnCmdStopEvent(TextCommandCallingArgs args)
        {
            if (state.ActiveEvent == null)
                return TextCommandResult.Error("No active event to stop.");

            string eventId = state.ActiveEvent.eventId;
            // A forced stop counts as a normal end: cooldown, consequences and cascade queueing
            // all run.
            EndActiveEvent();
            return TextCommandResult.Success("Force-stopped event: " + eventId);
        }

        private TextCommandResult OnCmdReset(TextCommandCallingArgs args)
        {
            if (state.ActiveEvent != null)
            {
                // The effect listener is stopped first because the old state object is about to be
                // discarded.
                StopEffectTick();
                state.ActiveEvent = null;
            }

            // Phase counters and in-memory emergency trackers are not part of state and are left
            // as they are.
            state = new WorldEventState();
            currentCascadeDepth = 0;
            stateDirty = true;

            return TextCommandResult.Success("World event state has been reset.");
        }

        private TextCommandResult OnCmdFlags(TextCommandCallingArgs args)
        {
            if (state.WorldFlags.Count == 0)
                return TextCommandResult.Success("No world flags set.");

            var lines = new List<string>();
            lines.Add($"<font color=\"#B0C4DE\"><strong>— World Flags ({state.WorldFlags.Count}) —</strong></font>");

            // Sorted by key so the output is stable between calls.
            foreach (var kvp in state.WorldFlags.OrderBy(k => k.Key))
            {
                lines.Add("  " + kvp.Key + " = " + kvp.Value);
            }

            return TextCommandResult.Success(string.Join("\n", lines));
        }

        // ── New World Events Commands ──────────────────────────────────────────────

        /// <summary>
        /// Triggers a world event if it has a trigger definition.
        /// Permission: any player (uses trigger conditions for gating).
        /// </summary>
        private TextCommandResult OnCmdTriggerEvent(TextCommandCallingArgs args)
        {
            // The first parser is the eventId word declared in RegisterCommands.
            string eventId = (string)args.Parsers[0].GetValue();
            var player = args.Caller.Player as IServerPlayer;
            // Console or other non-player callers are rejected because the trigger announcement
            // needs a player uid.
            if (player == null)
                return TextCommandResult.Error("Only players can trigger events.");

            var def = eventDefinitions.FirstOrDefault(e => e.eventId == eventId);
            if (def?.trigger == null)
                return TextCommandResult.Error($"Event '{eventId}' is not triggerable by players.");

            // CanTriggerNow and TryTriggerEvent run the same checks. The second result is reported
            // if anything changed in between.
            if (!CanTriggerNow(eventId))
                return TextCommandResult.Error($"Cannot trigger '{eventId}' right now (cooldown, conditions, or player count).");

            if (TryTriggerEvent(eventId, player.PlayerUID))
                return TextCommandResult.Success($"Triggered event: {eventId}");

            return TextCommandResult.Error($"Failed to trigger event: {eventId}");
        }

        /// <summary>
        /// Lists all scheduled events and their next fire time.
        /// </summary>
        private TextCommandResult OnCmdSchedule(TextCommandCallingArgs args)
        {
            // Null definitions are filtered out here, unlike most other lookups over
            // eventDefinitions.
            var scheduled = eventDefinitions.Where(e => e?.schedule != null).ToList();
            if (scheduled.Count == 0)
                return TextCommandResult.Success("No scheduled events defined.");

            var lines = new List<string>();
            lines.Add($"<font color=\"#FFD700\"><strong>— Scheduled Events ({scheduled.Count}) —</strong></font>");

            foreach (var def in scheduled)
            {
                string name = sapi.World.Config.GetString(def.nameKey, def.eventId);
                string scheduleType = def.schedule.type;
                // An unrecognised schedule type is shown verbatim. IsScheduleDue treats the same
                // type as never due.
                string scheduleDesc = scheduleType.ToLowerInvariant() switch
                {
                    "recurring" => $"every {def.schedule.intervalDays} days",
                    "fixed_date" => $"day {def.schedule.dayOfYear} of year",
                    "lunar_phase" => $"lunar phase: {def.schedule.lunarPhase}",
                    "seasonal" => $"season: {def.schedule.season}",
                    _ => scheduleType
                };

                string cooldownInfo = "";
                // The cooldown only exists once the event has ended at least once, because
                // EndActiveEvent writes it.
                if (state.EventCooldowns.TryGetValue(def.eventId, out double lastFired))
                {
                    double nowHours = sapi.World.Calendar.TotalHours;
                    // Same rule as IsScheduleDue: schedule.cooldownHours wins when positive,
                    // otherwise cooldownMinutes is converted. For example, 120 minutes gives 2
                    // hours.
                    float cooldownHrs = def.schedule.cooldownHours > 0 ? def.schedule.cooldownHours : def.cooldownMinutes / 60f;
                    double remaining = cooldownHrs - (nowHours - lastFired);
                    if (remaining > 0)
                        cooldownInfo = $" <font color=\"#FF6347\">(cooldown: {remaining:F1}h)</font>";
                }

                lines.Add($"  • {name} — {scheduleDesc}{cooldownInfo}");
            }

            return TextCommandResult.Success(string.Join("\n", lines));
        }

        /// <summary>
        /// Shows quests available due to world events.
        /// </summary>
        private TextCommandResult OnCmdEventQuests(TextCommandCallingArgs args)
        {
            // These flags are written by OnEventStartQuestHooks and OnEventEndQuestHooks when the
            // hook is not broadcast.
            var eventQuests = state.WorldFlags
                .Where(kvp => kvp.Key.StartsWith("event_quest_available:"))
                .ToList();

            if (eventQuests.Count == 0)
                return TextCommandResult.Success("No event-gated quests currently available.");

            var lines = new List<string>();
            lines.Add($"<font color=\"#FFD700\"><strong>— Event Quests Available ({eventQuests.Count}) —</strong></font>");

            foreach (var kvp in eventQuests)
            {
                // Key format: event_quest_available:{eventId}:{hookType}
                var parts = kvp.Key.Split(':');
                string eventId = parts.Length > 1 ? parts[1] : "?";
                string hookType = parts.Length > 2 ? parts[2] : "?";
                lines.Add($"  • [{hookType}] Quest: {kvp.Value} (event: {eventId})");
            }

            return TextCommandResult.Success(string.Join("\n", lines));
        }

        /// <summary>
        /// Checks if all conditions are met for an event definition.
        /// </summary>
        private bool AreConditionsMet(WorldEventDefinition def)
        {
            // Absent or empty conditions never block an event.
            if (def.conditions == null || def.conditions.Length == 0)
                return true; // No conditions = always eligible

            foreach (var condition in def.conditions)
            {
                // All non-null conditions must pass (logical AND); the first failure stops
                // evaluation.
                if (condition == null) continue;
                if (!EvaluateCondition(condition))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Evaluates a single event condition against current server state.
        /// </summary>
        private bool EvaluateCondition(EventCondition condition)
        {
            // Every failure mode here is fail-open: unknown types, unparsable values and
            // exceptions all count as met.
            try
            {
                switch (condition.type?.ToLowerInvariant())
                {
                    // Both type names read the same WorldFlags dictionary.
                    case "world_state":
                    case "world_flag":
                        return EvaluateWorldStateCondition(condition);

                    case "time_of_day":
                        return EvaluateTimeOfDayCondition(condition);

                    case "season":
                        return EvaluateSeasonCondition(condition);

                    case "player_count":
                        return EvaluatePlayerCountCondition(condition);

                    case "event_history":
                        return EvaluateEventHistoryCondition(condition);

                    case "consequence_active":
                        return EvaluateConsequenceActiveCondition(condition);

                    case "tag_active":
                        return EvaluateTagActiveCondition(condition);

                    // Reads the in-memory depth, which only cascade starts raise, so this is
                    // mainly useful on cascade targets.
                    case "cascade_depth":
                        return EvaluateCascadeDepthCondition(condition);

                    default:
                        // Unknown condition type — pass by default
                        return true;
                }
            }
            catch (Exception ex)
            {
                if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents:Conditions] Failed to evaluate condition {0}:{1} — {2}",
                    condition.type, condition.key, ex);
                return true; // On error, don't block the event
            }
        }

        private bool EvaluateWorldStateCondition(EventCondition condition)
        {
            // A missing flag compares as null. With "eq" that only matches a null expected value,
            // and "neq" matches anything else.
            string actual = state.WorldFlags.TryGetValue(condition.key, out var val) ? val : null;
            return CompareValues(actual, condition.op, condition.value);
        }

        private bool EvaluateTimeOfDayCondition(EventCondition condition)
        {
            // HourOfDay is a float, so "eq" against a whole hour only passes within the 0.001
            // tolerance of CompareNumeric. Use gt, lt, gte or lte for ranges.
            float currentHour = sapi.World.Calendar.HourOfDay;

            // The value is parsed with the invariant culture, so a decimal point works on every
            // server locale.
            if (!float.TryParse(condition.value, NumberStyles.Float, CultureInfo.InvariantCulture, out float expectedHour))
                return true; // Can't parse? Pass.

            return CompareNumeric(currentHour, condition.op, expectedHour);
        }

        private bool EvaluateSeasonCondition(EventCondition condition)
        {
            // The season is sampled at the default spawn position. Players elsewhere may be in a
            // different season if the calendar varies by latitude.
            string currentSeason = sapi.World.Calendar.GetSeason(sapi.World.DefaultSpawnPosition.AsBlockPos)
                .ToString().ToLowerInvariant();
            return CompareValues(currentSeason, condition.op, condition.value?.ToLowerInvariant());
        }

        private bool EvaluatePlayerCountCondition(EventCondition condition)
        {
            // Counts the engine's online players, whereas other player checks in this class use
            // QuestOnlinePlayers.Count.
            int onlineCount = sapi.World.AllOnlinePlayers.Length;

            // int.TryParse here uses the current culture, unlike the float parse above.
            if (!int.TryParse(condition.value, out int expectedCount))
                return true;

            return CompareNumeric(onlineCount, condition.op, expectedCount);
        }

        private bool EvaluateEventHistoryCondition(EventCondition condition)
        {
            // Check if a specific event has occurred in the timeline
            int eventCount = state.Timeline.Count(r =>
                r.eventId == condition.key && !r.wasPrevented);

            // With "true" or "false" the condition asks whether the event has ever occurred, for
            // example key "ashstorm", value "true", op "eq".
            if (condition.value == "true")
                return CompareValues(eventCount > 0 ? "true" : "false", condition.op, "true");
            else if (condition.value == "false")
                return CompareValues(eventCount > 0 ? "true" : "false", condition.op, "false");

            // If value is a number, check count
            if (int.TryParse(condition.value, out int expectedCount))
                return CompareNumeric(eventCount, condition.op, expectedCount);

            // Any other value text passes.
            return true;
        }

        private bool EvaluateConsequenceActiveCondition(EventCondition condition)
        {
            // Check if a specific consequence type+target is currently active
            string consequenceKey = state.ActiveConsequences.Keys
                .Any(k => k.Contains(condition.key)) ? "true" : "false";
            return CompareValues(consequenceKey, condition.op, condition.value);
        }

        private bool EvaluateTagActiveCondition(EventCondition condition)
        {
            // Tags are stored as worldFlags with tag_ prefix for persistence
            string tagKey = $"tag_active:{condition.key}";
            string tagValue = state.WorldFlags.ContainsKey(tagKey) ? "true" : "false";
            // A missing value defaults to "true", so a bare condition with only a key means "this
            // tag is active".
            return CompareValues(tagValue, condition.op, condition.value ?? "true");
        }

        private bool EvaluateCascadeDepthCondition(EventCondition condition)
        {
            // A missing or unparsable depth passes.
            if (!int.TryParse(condition.value, out int expectedDepth))
                return true;

            return CompareNumeric(currentCascadeDepth, condition.op, expectedDepth);
        }

        /// <summary>
        /// Compares two string values using the specified operator.
        /// </summary>
        internal bool CompareValues(string actual, string op, string expected)
        {
            // Unknown or missing operators behave like "eq"; all string comparisons ignore case.
            switch (op?.ToLowerInvariant())
            {
                case "eq": return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case "neq": return !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                // A null expected value becomes "", which every non-null string contains.
                case "contains": return actual != null && actual.Contains(expected ?? "", StringComparison.OrdinalIgnoreCase);
                // A null actual value counts as not containing anything.
                case "not_contains": return actual == null || !actual.Contains(expected ?? "", StringComparison.OrdinalIgnoreCase);
                default: return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Compares two numeric values using the specified operator.
        /// </summary>
        internal bool CompareNumeric(float actual, string op, float expected)
        {
            // Unknown or missing operators behave like "eq". Equality allows a 0.001 difference so
            // float rounding does not fail exact matches.
            switch (op?.ToLowerInvariant())
            {
                case "eq": return Math.Abs(actual - expected) < 0.001f;
                case "neq": return Math.Abs(actual - expected) >= 0.001f;
                case "gt": return actual > expected;
                case "lt": return actual < expected;
                case "gte": return actual >= expected;
                case "lte": return actual <= expected;
                default: return Math.Abs(actual - expected) < 0.001f;
            }
        }

        /// <summary>
        /// Applies consequences for an ended event. These are permanent world changes.
        /// </summary>
        private void ApplyConsequences(WorldEventDefinition def)
        {
            // Disabled consequences also skip the announcement, but RecordEventInTimeline still
            // lists the definition's consequences on the record.
            if (!coreConfig.ConsequencesEnabled) return;
            if (def.consequences == null || def.consequences.Length == 0) return;

            // Collects only the ids that actually ran this time; the announcement count uses it.
            var appliedIds = new List<string>();

            foreach (var consequence in def.consequences)
            {
                if (consequence == null) continue;

                // The id combines event, type and target, so two events producing the same change
                // are tracked separately, while the same event ending again is skipped.
                string consequenceId = $"{def.eventId}:{consequence.type}:{consequence.target}";

                // Don't re-apply if already exists
                if (state.ActiveConsequences.ContainsKey(consequenceId))
                    continue;

                try
                {
                    // Execution happens before the consequence is recorded. If it throws, nothing
                    // is recorded and the next end of the event will try again.
                    ExecuteConsequence(consequence);
                    // The definition's consequence object itself is stored and serialized with the
                    // state.
                    state.ActiveConsequences[consequenceId] = consequence;
                    appliedIds.Add(consequenceId);

                    // Set a world flag for this consequence so quests can reference it
                    SetConsequenceWorldFlags(def, consequence);

                    if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:Consequence] Applied: {0} -> {1}",
                        consequence.type, consequence.target);
                }
                catch (Exception ex)
                {
                    // Logged regardless of the debug setting so failed world changes are visible.
                    QuestLog.Warning("encounter/combat", "[WorldEvents:Consequence] Failed to apply {0}: {1}",
                        consequenceId, ex);
                }
            }

            if (appliedIds.Count > 0)
            {
                stateDirty = true;
                AnnounceConsequences(def, appliedIds);
            }
        }

        /// <summary>
        /// Executes a single world consequence.
        /// </summary>
        private void ExecuteConsequence(WorldConsequence consequence)
        {
            // Matching is case-insensitive. An unknown type neither throws nor writes flags, yet
            // ApplyConsequences still records and announces it.
            switch (consequence.type?.ToLowerInvariant())
            {
                case "destroy_poi":
                    ExecuteDestroyPoi(consequence);
                    break;

                case "kill_npc":
                    ExecuteKillNpc(consequence);
                    break;

                case "corrupt_zone":
                    ExecuteCorruptZone(consequence);
                    break;

                case "unlock_area":
                    ExecuteUnlockArea(consequence);
                    break;

                case "spawn_structure":
                    ExecuteSpawnStructure(consequence);
                    break;

                case "set_flag":
                    ExecuteSetFlag(consequence);
                    break;

                case "disable_merchant":
                    ExecuteDisableMerchant(consequence);
                    break;

                case "spawn_permanent_mobs":
                    ExecuteSpawnPermanentMobs(consequence);
                    break;

                default:
                    if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents:Consequence] Unknown consequence type: {0}", consequence.type);
                    break;
            }
        }

        /// <summary>
        /// Most consequence types only write world flags for other systems to read; the keys below
        /// are the contract with those readers.
        /// </summary>
        private void ExecuteDestroyPoi(WorldConsequence consequence)
        {
            // Mark POI as destroyed — actual block replacement is handled by the POI system
            // which reads this world flag
            state.WorldFlags[$"poi_destroyed:{consequence.target}"] = "true";

            // If replacement POI specified, plant it
            if (consequence.parameters != null && consequence.parameters.TryGetValue("replacement", out string replacement))
            {
                state.WorldFlags[$"poi_replacement:{consequence.target}"] = replacement;
            }
        }

        private void ExecuteKillNpc(WorldConsequence consequence)
        {
            // Mark NPC as dead — NPC spawn system should respect this
            state.WorldFlags[$"npc_dead:{consequence.target}"] = "true";

            // Actually kill the entity if it exists
            var npcs = sapi.World.LoadedEntities.Values
                .Where(e => e.Code?.Path == consequence.target ||
                            e.GetBehavior<Vintagestory.GameContent.EntityBehaviorNameTag>()?.DisplayName == consequence.target)
                .ToList();

            foreach (var npc in npcs)
            {
                npc.Die(EnumDespawnReason.Death);
            }
        }

        private void ExecuteCorruptZone(WorldConsequence consequence)
        {
            // Optional parameters are copied as raw strings; nothing here validates them as
            // numbers.
            state.WorldFlags[$"zone_corrupted:{consequence.target}"] = "true";

            // Parse coordinate and radius from target
            if (consequence.parameters != null)
            {
                if (consequence.parameters.TryGetValue("radius", out string radius))
                    state.WorldFlags[$"zone_corruption_radius:{consequence.target}"] = radius;
                if (consequence.parameters.TryGetValue("level", out string level))
                    state.WorldFlags[$"zone_corruption_level:{consequence.target}"] = level;
            }
        }

        private void ExecuteUnlockArea(WorldConsequence consequence)
        {
            state.WorldFlags[$"area_unlocked:{consequence.target}"] = "true";
        }

        private void ExecuteSpawnStructure(WorldConsequence consequence)
        {
            state.WorldFlags[$"structure_spawned:{consequence.target}"] = "true";
            if (consequence.parameters != null)
            {
                // Each coordinate is stored as its own flag, and any of them may be missing.
                if (consequence.parameters.TryGetValue("x", out string x))
                    state.WorldFlags[$"structure_pos_x:{consequence.target}"] = x;
                if (consequence.parameters.TryGetValue("y", out string y))
                    state.WorldFlags[$"structure_pos_y:{consequence.target}"] = y;
                if (consequence.parameters.TryGetValue("z", out string z))
                    state.WorldFlags[$"structure_pos_z:{consequence.target}"] = z;
            }
        }

        private void ExecuteSetFlag(WorldConsequence consequence)
        {
            // Unlike the other types, the target itself is used as the flag key with no prefix.
            // The value defaults to "true".
            if (consequence.parameters != null && consequence.parameters.TryGetValue("value", out string flagVal))
            {
                state.WorldFlags[consequence.target] = flagVal;
            }
            else
            {
                state.WorldFlags[consequence.target] = "true";
            }
        }

        private void ExecuteDisableMerchant(WorldConsequence consequence)
        {
            state.WorldFlags[$"merchant_disabled:{consequence.target}"] = "true";
        }

        private void ExecuteSpawnPermanentMobs(WorldConsequence consequence)
        {
            state.WorldFlags[$"permanent_mobs:{consequence.target}"] = "true";
            if (consequence.parameters != null)
            {
                // Entity code and count are stored as given; this method spawns nothing.
                if (consequence.parameters.TryGetValue("entity", out string entity))
                    state.WorldFlags[$"permanent_mobs_entity:{consequence.target}"] = entity;
                if (consequence.parameters.TryGetValue("count", out string count))
                    state.WorldFlags[$"permanent_mobs_count:{consequence.target}"] = count;
            }
        }

        /// <summary>
        /// Reverses a reversible consequence (e.g., when a restoration quest is completed).
        /// </summary>
        public bool ReverseConsequence(string consequenceId, string restorationQuestId)
        {
            // Accepts only ids currently in ActiveConsequences, in the eventId:type:target form
            // built in ApplyConsequences.
            if (!state.ActiveConsequences.TryGetValue(consequenceId, out var consequence))
                return false;

            if (!consequence.reversible)
            {
                if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents:Consequence] Attempted to reverse non-reversible consequence: {0}", consequenceId);
                return false;
            }

            // Remove the world flag
            var flagsToRemove = state.WorldFlags.Keys
                .Where(k => k == consequence.target || k.EndsWith(":" + consequence.target))
                .ToList();
            foreach (var key in flagsToRemove)
                state.WorldFlags.Remove(key);

            // Remove the consequence
            state.ActiveConsequences.Remove(consequenceId);
            stateDirty = true;

            // Announce restoration
            string desc = sapi.World.Config.GetString(consequence.descriptionKey, consequence.target);
            foreach (var player in QuestOnlinePlayers.All)
            {
                if (player is IServerPlayer sp)
                {
                    sp.SendMessage(GlobalConstants.GeneralChatGroup,
                        $"<font color=\"#00CED1\"><strong>[Restoration]</strong></font> " +
                        $"<font color=\"#AFEEEE\">{desc} has been restored!</font>",
                        EnumChatType.Notification);
                }
            }

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:Consequence] Reversed: {0} (via quest {1})",
                consequenceId, restorationQuestId);
            return true;
        }

        /// <summary>
        /// Sets world flags associated with a consequence for quest system queries.
        /// </summary>
        private void SetConsequenceWorldFlags(WorldEventDefinition def, WorldConsequence consequence)
        {
            // General consequence flag
            state.WorldFlags[$"event_consequence_active:{def.eventId}"] = "true";

            // Tags from the event definition
            if (def.tags != null)
            {
                // Each event tag becomes a persistent flag, which is what the tag_active condition
                // checks.
                foreach (var tag in def.tags)
                    state.WorldFlags[$"tag_active:{tag}"] = "true";
            }
        }

        /// <summary>
        /// Announces world consequences that have been applied.
        /// </summary>
        private void AnnounceConsequences(WorldEventDefinition def, List<string> appliedIds)
        {
            // Only the number of changes is announced, not what they were.
            string name = sapi.World.Config.GetString(def.nameKey, def.eventId);

            foreach (var player in QuestOnlinePlayers.All)
            {
                if (player is IServerPlayer sp)
                {
                    sp.SendMessage(GlobalConstants.GeneralChatGroup,
                        $"<font color=\"#8B0000\"><strong>[World Changed]</strong></font> " +
                        $"<font color=\"#CD5C5C\">The aftermath of {name} has permanently altered " +
                        $"the world. ({appliedIds.Count} changes)</font>",
                        EnumChatType.Notification);
                }
            }
        }

        /// <summary>
        /// Returns true if a world flag is set.
        /// </summary>
        public bool HasWorldFlag(string flag)
        {
            // Presence check only: a flag stored as "false" still counts as set.
            return state.WorldFlags.ContainsKey(flag);
        }

        /// <summary>
        /// Gets a world flag value, or returns the default.
        /// </summary>
        public string GetWorldFlag(string flag, string defaultValue = null)
        {
            return state.WorldFlags.TryGetValue(flag, out var val) ? val : defaultValue;
        }

        /// <summary>
        /// Checks if a consequence is currently active.
        /// </summary>
        public bool IsConsequenceActive(string consequenceId)
        {
            return state.ActiveConsequences.ContainsKey(consequenceId);
        }

        /// <summary>
        /// Gets all active consequences matching a type.
        /// </summary>
        public IEnumerable<KeyValuePair<string, WorldConsequence>> GetActiveConsequencesByType(string type)
        {
            // Type comparison is case-sensitive here, unlike ExecuteConsequence.
            return state.ActiveConsequences.Where(kvp => kvp.Value.type == type);
        }

        /// <summary>
        /// Runs after systems with lower execute order, so QuestSystemCache can be expected to be
        /// populated when LoadConfig and InitEmergencyQuests query it.
        /// </summary>
        public override double ExecuteOrder() => 0.6;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Config first, then state, then defaults: RegisterEvents only adds the built-in
            // events when LoadConfig found no definitions.
            LoadConfig();
            LoadState();
            RegisterEvents();
            RegisterCommands();
            InitEmergencyQuests();

            // The main tick runs every 30 seconds of real time. Durations are measured in game
            // hours, so the check granularity depends on game speed.
            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 30000);

            // The event scope pairs each subscription with its unsubscription so Dispose can
            // detach both handlers.
            _events = ((ICoreAPI)sapi).CreateEventScope()
                .Add(() => sapi.Event.GameWorldSave += OnWorldSave, () => sapi.Event.GameWorldSave -= OnWorldSave)
                .Add(() => sapi.Event.PlayerJoin += OnPlayerJoinEvent, () => sapi.Event.PlayerJoin -= OnPlayerJoinEvent);

            QuestLog.Important("encounter/combat", "[WorldEvents] Module started. {0} event definitions loaded. Cascades: {1}, Consequences: {2}",
                eventDefinitions.Count, coreConfig.CascadesEnabled ? "ON" : "OFF", coreConfig.ConsequencesEnabled ? "ON" : "OFF");
        }

        public override void Dispose()
        {
            if (sapi != null)
            {
                // Zero is used as the "not registered" marker for every listener id in this class.
                if (tickListenerId != 0L)
                {
                    sapi.Event.UnregisterGameTickListener(tickListenerId);
                    tickListenerId = 0L;
                }
                if (emergencyQuestTickListenerId != 0L)
                {
                    sapi.Event.UnregisterGameTickListener(emergencyQuestTickListenerId);
                    emergencyQuestTickListenerId = 0L;
                }
                // Stops the 5-second effect listener if an event was still running at shutdown.
                StopEffectTick();
            }
            _events?.Dispose();
            base.Dispose();
        }

        private void OnPlayerJoinEvent(IServerPlayer player)
        {
            OnPlayerJoin(player);
        }

        // ─── Config ────────────────────────────────────────────────────────

        private void LoadConfig()
        {
            // Load core config from QuestSystem's CoreConfig if available
            try
            {
                // Both config and the debug flag come from the shared quest system config, and
                // defaults apply when it is missing.
                var questSystem = QuestSystemCache.Get(sapi);
                coreConfig = questSystem?.CoreConfig?.WorldEvents ?? new WorldEventCoreConfig();
                debug = questSystem?.CoreConfig?.Debug ?? false;
            }
            catch
            {
                // debug keeps its default false on this path.
                coreConfig = new WorldEventCoreConfig();
            }

            // Load event definitions from config/worldevents/*.json
            // Pack merging: multiple JSON files (and mod packs) can define events in the same directory.
            try
            {
                // Loads every JSON asset under config/worldevents across mods. Each entry carries
                // the mod it came from.
                var events = ModAssetLoader.LoadAll<WorldEventDefinition>(sapi, "config/worldevents", null);
                foreach (var ev in events)
                {
                    if (ev.Value == null) continue;

                    var def = ev.Value;
                    // Recorded for GetEventsByPack and hook payloads.
                    def.packId = ev.SourceModId;

                    // Pack merging: if an event with the same eventId already exists,
                    // override it with the latest one (allows mods to override base events)
                    int existingIndex = eventDefinitions.FindIndex(e => e.eventId == def.eventId);
                    if (existingIndex >= 0)
                    {
                        eventDefinitions[existingIndex] = def;
                    }
                    else
                    {
                        eventDefinitions.Add(def);
                    }
                }
            }
            catch (Exception ex)
            {
                // A load failure keeps whatever definitions were added before the exception; with
                // none, RegisterEvents adds the built-ins.
                QuestLog.Warning("encounter/combat", "[WorldEvents] Failed to load event definitions: {0}", ex);
            }
        }

        // ─── Event Definitions ─────────────────────────────────────────────

        private void RegisterEvents()
        {
            // If no events loaded from config, create some defaults
            if (eventDefinitions.Count == 0)
            {
                // Built-in fallbacks use effect strings in the formats parsed by ProcessEffect.
                eventDefinitions.Add(new WorldEventDefinition
                {
                    eventId = "ashstorm",
                    nameKey = "worldevent-ashstorm",
                    descKey = "worldevent-ashstorm-desc",
                    durationMinutes = 15f,
                    cooldownMinutes = 120f,
                    weight = 1.0f,
                    effects = new[] { "weather:ash" }
                });
                eventDefinitions.Add(new WorldEventDefinition
                {
                    eventId = "bloodmoon",
                    nameKey = "worldevent-bloodmoon",
                    descKey = "worldevent-bloodmoon-desc",
                    durationMinutes = 20f,
                    cooldownMinutes = 180f,
                    weight = 0.7f,
                    effects = new[] { "mobdamage:1.5", "mobaggro:2.0", "nightonly:true" }
                });
                eventDefinitions.Add(new WorldEventDefinition
                {
                    eventId = "voidrift",
                    nameKey = "worldevent-voidrift",
                    descKey = "worldevent-voidrift-desc",
                    durationMinutes = 10f,
                    cooldownMinutes = 90f,
                    weight = 1.2f,
                    effects = new[] { "spawnmobs:game:shiver-corrupt:2:5", "intoxication:0.3" }
                });
                eventDefinitions.Add(new WorldEventDefinition
                {
                    eventId = "meteorshower",
                    nameKey = "worldevent-meteorshower",
                    descKey = "worldevent-meteorshower-desc",
                    durationMinutes = 8f,
                    cooldownMinutes = 150f,
                    weight = 0.5f,
                    effects = new[] { "lightning:random:5:15", "particles:fire" }
                });
            }
        }

        // ─── Tick Logic ─────────────────────────────────────────────────────

        private void OnTick(float dt)
        {
            // coreConfig is always assigned in LoadConfig, and sapi in StartServerSide.
            if (sapi == null || !coreConfig.Enabled) return;
            // With nobody online, nothing advances: active events do not end, and cascades and
            // schedules wait. Game time may still pass, so due items fire together when someone
            // joins.
            if (QuestOnlinePlayers.Count == 0) return; // No players — no events

            double nowHours = sapi.World.Calendar.TotalHours;

            // Update active event
            if (state.ActiveEvent != null)
            {
                // If event uses phases, tick the phase state machine instead of simple duration
                if (HasActivePhases)
                {
                    // Phased events end only when their phases run out. The event-level
                    // durationMinutes is ignored for them.
                    TickPhases(nowHours);

                    // Event may have ended via phases
                    if (state.ActiveEvent == null) return;

                    // Reached only when the event is still running after TickPhases, so the
                    // per-tick effect hook below is not called for phased events.
                    if (state.ActiveEvent != null)
                        return; // Phase tick already handled the event lifecycle
                }
                else
                {
                    // Standard duration-based event
                    double elapsed = (nowHours - state.ActiveEventStartHours) * 60.0;
                    // Elapsed game hours converted to minutes. For example, 0.25 h gives 15
                    // minutes, which ends a 15-minute event.
                    if (elapsed >= state.ActiveEvent.durationMinutes)
                    {
                        EndActiveEvent();
                    }
                    else
                    {
                        // Tick event effects (server-side only)
                        TickActiveEvent(dt);
                    }
                }
            }
            else
            {
                // Check for pending cascades first (they have priority over random events)
                ProcessPendingCascades(nowHours);

                // Another event may have started from a cascade
                if (state.ActiveEvent != null) return;

                // Check scheduled events (they have priority over random events)
                if (CheckScheduledEvents(nowHours))
                    return;

                // Check if enough time has passed since last event
                double timeSinceLast = nowHours - state.LastEventEndHours;
                // The global gap after any event end, in game hours. For example, 30 minutes gives
                // 0.5 h. LastEventEndHours starts at 0, so a fresh world is not held back.
                double minCooldown = coreConfig.MinCooldownBetweenEventsMinutes / 60.0;
                if (timeSinceLast < minCooldown) return;

                // Roll for new event
                float chance = coreConfig.EventChancePerCheck;
                // One roll per 30-second tick. For example, a chance of 0.05 means roughly one
                // start every 20 ticks once the gap has passed.
                if (sapi.World.Rand.NextDouble() > chance) return;

                TryStartRandomEvent(nowHours);
            }
        }

        private void TryStartRandomEvent(double nowHours)
        {
            // Only events with no schedule, trigger or cascadeOnly flag can be picked at random.
            var eligible = eventDefinitions.Where(e => IsEventEligible(e, nowHours)).ToList();
            if (eligible.Count == 0) return;

            // Selection is weighted by each definition's weight. For example, weights 1.0 and 0.5
            // give about a 2:1 pick ratio.
            var chosen = ArcanumLib.Randomization.WeightedRandom.Pick(eligible, e => e.weight, sapi.World.Rand);
            // Guards against Pick returning nothing, for example when all weights are zero.
            if (chosen == null) return;
            // Reset cascade depth for new chains
            currentCascadeDepth = 0;
            StartEvent(chosen, nowHours);
        }

        private bool IsEventEligible(WorldEventDefinition def, double nowHours)
        {
            if (def == null) return false;

            // Cascade-only events should never fire randomly
            if (def.cascadeOnly) return false;

            // Scheduled events are handled by CheckScheduledEvents, not random selection
            if (def.schedule != null) return false;

            // Trigger events are handled by player triggers, not random selection
            if (def.trigger != null) return false;

            // Check cooldown for this event type
            if (state.EventCooldowns.TryGetValue(def.eventId, out double lastFired))
            {
                double cdHours = (nowHours - lastFired);
                double cooldownMinutes = def.cooldownMinutes;
                // cooldownMinutes is converted to hours. For example, 120 minutes means the same
                // event cannot repeat within 2 game hours of its last end.
                if (cdHours < cooldownMinutes / 60.0)
                    return false;
            }

            // Check conditions
            if (!AreConditionsMet(def))
                return false;

            return true;
        }

        private void StartEvent(WorldEventDefinition def, double nowHours)
        {
            // The start time is used by duration checks, the status command, timeline records and
            // hook payloads.
            state.ActiveEvent = def;
            state.ActiveEventStartHours = nowHours;
            stateDirty = true;

            // Start effect tick if not already running
            StartEffectTick();

            // Mark schedule as fired if this was a scheduled event
            if (def.schedule != null)
                MarkScheduleFired(def);

            // Initialize phases if this event has them
            StartPhases(nowHours);

            // Quest hooks: issue onStart quests to all players
            OnEventStartQuestHooks(def);

            // Publish world event hook so pack mods can react
            PublishEventHook("worldevent.started", def);

            // Announce to all players
            string name = sapi.World.Config.GetString(def.nameKey, def.eventId);
            // With a zone, only players resolved as inside it see the start. GetPlayersInZone
            // fails open to everyone when the anchor cannot be found.
            var broadcastPlayers = def.zone != null ? GetPlayersInZone() : QuestOnlinePlayers.All.ToArray();
            foreach (var player in broadcastPlayers)
            {
                if (player is IServerPlayer sp)
                {
                    sp.SendMessage(GlobalConstants.GeneralChatGroup,
                        $"<font color=\"#FF6B35\"><strong>[World Event]</strong></font> " +
                        $"<font color=\"#FFA07A\">{name} has begun!</font>",
                        EnumChatType.Notification);
                }
            }

            // packId is null for the built-in fallback events, so they log as "builtin".
            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents] Started event: {0} (pack: {1}, phases: {2}, scheduled: {3})",
                def.eventId, def.packId ?? "builtin", HasActivePhases, def.schedule != null);
        }

        private void TickActiveEvent(float dt)
        {
            // Called only for non-phased events; effects are driven by OnEffectTick.
            if (state.ActiveEvent == null) return;
            // Actual gameplay effects (mob spawns, weather, etc.) are handled by the effect system below
        }

        /// <summary>
        /// Created once and reused for every strike in ProcessLightning.
        /// </summary>
        private static readonly AssetLocation lightningSoundAsset = new AssetLocation("sounds/weather/lightning-verynear");

        private void EndActiveEvent()
        {
            // Makes repeated calls harmless, for example from the stop command after phases
            // already ended the event.
            if (state.ActiveEvent == null) return;
            var def = state.ActiveEvent;

            // Stop effect tick
            StopEffectTick();

            // Reset phases
            ResetPhases();

            // Record cooldown
            double nowHours = sapi.World.Calendar.TotalHours;
            // Cooldowns are measured from the end of an event, not its start.
            state.EventCooldowns[def.eventId] = nowHours;
            state.LastEventEndHours = nowHours;

            // Check if event was prevented by quests
            bool wasPrevented = false;
            string preventedByQuestId = null;
            // The first preventable quest whose global counter reached the threshold marks the
            // event as prevented. That counter is then reset, so later ends need new progress.
            if (def.preventableByQuests != null)
            {
                foreach (var questId in def.preventableByQuests)
                {
                    if (state.PreventionProgress.TryGetValue(questId, out var count) &&
                        count >= coreConfig.PreventionThreshold)
                    {
                        wasPrevented = true;
                        preventedByQuestId = questId;
                        state.PreventionProgress[questId] = 0;
                        break;
                    }
                }
            }

            // Record in timeline
            RecordEventInTimeline(def, wasPrevented, preventedByQuestId);

            // Apply consequences if not prevented
            if (wasPrevented)
            {
                // Prevented events skip consequences and onEnd and onFail quests, but still queue
                // cascades below, minus links that need an unprevented end.
                OnEventPreventQuestHooks(def);

                // Publish hook: event prevented
                PublishEventHook("worldevent.prevented", def, wasPrevented: true, preventedByQuestId: preventedByQuestId);
            }
            else
            {
                // Consequences apply before the end quests go out, so quests issued here can
                // already see the new world flags.
                ApplyConsequences(def);

                // Quest hooks: issue onEnd quest
                OnEventEndQuestHooks(def);

                // Quest hooks: issue onFail quest (community failed to prevent)
                OnEventFailQuestHooks(def);

                // Publish hook: event ended (consequences applied)
                PublishEventHook("worldevent.ended", def);
            }

            // Queue cascade events
            QueueCascades(def, wasPrevented);

            // Announce end
            string name = sapi.World.Config.GetString(def.nameKey, def.eventId);
            // Resolved before ActiveEvent is cleared, so the zone of the ending event is still
            // used.
            var endPlayers = def.zone != null ? GetPlayersInZone() : QuestOnlinePlayers.All.ToArray();
            foreach (var player in endPlayers)
            {
                if (player is IServerPlayer sp)
                {
                    if (wasPrevented)
                    {
                        sp.SendMessage(GlobalConstants.GeneralChatGroup,
                            $"<font color=\"#00FF7F\"><strong>[World Event]</strong></font> " +
                            $"<font color=\"#98FB98\">{name} has been contained by the community!</font>",
                            EnumChatType.Notification);
                    }
                    else
                    {
                        sp.SendMessage(GlobalConstants.GeneralChatGroup,
                            $"<font color=\"#90EE90\"><strong>[World Event]</strong></font> " +
                            $"<font color=\"#98FB98\">{name} has ended.</font>",
                            EnumChatType.Notification);
                    }
                }
            }

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents] Ended event: {0} (prevented: {1})", def.eventId, wasPrevented);

            // Cleared last. Methods called above that read the active event, such as zone lookup
            // and hook payloads, still see the ending event.
            state.ActiveEvent = null;
            stateDirty = true;
        }

        // ─── Persistence ────────────────────────────────────────────────────

        private void LoadState()
        {
            try
            {
                // Stored as protobuf bytes via SerializerUtil; WorldEventState must stay
                // compatible with saved data.
                var data = sapi.WorldManager.SaveGame.GetData(SaveKey);
                if (data != null)
                {
                    state = SerializerUtil.Deserialize<WorldEventState>(data);
                }
            }
            catch (Exception ex)
            {
                // A corrupt or incompatible save is logged and replaced by an empty state instead
                // of stopping the server.
                QuestLog.Warning("encounter/combat", "[WorldEvents] Failed to load state: {0}", ex);
            }
            // Covers both a first run with no saved data and a failed load.
            if (state == null) state = new WorldEventState();
        }

        private void OnWorldSave()
        {
            // Skips the write when nothing changed since the last save.
            if (!stateDirty) return;
            try
            {
                sapi.WorldManager.SaveGame.StoreData(SaveKey, SerializerUtil.Serialize(state));
                // The dirty flag is cleared only after a successful store, so a failed save is
                // retried at the next world save.
                stateDirty = false;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[WorldEvents] Failed to save state: {0}", ex);
            }
        }

        // ─── Effect Tick (server-side event effects) ────────────────────

        private void StartEffectTick()
        {
            // Idempotent: at most one effect listener is registered at a time.
            if (effectTickId != 0L) return;
            // Effects fire every 5 seconds of real time, independent of the 30-second main tick.
            effectTickId = sapi.Event.RegisterGameTickListener(OnEffectTick, 5000);
        }

        private void StopEffectTick()
        {
            if (effectTickId != 0L)
            {
                sapi.Event.UnregisterGameTickListener(effectTickId);
                effectTickId = 0L;
            }
        }

        private void OnEffectTick(float dt)
        {
            // The listener stops itself when the event is gone, so ending paths that do not call
            // StopEffectTick still end the effects.
            if (state.ActiveEvent == null)
            {
                StopEffectTick();
                return;
            }

            var effects = GetActiveEffects();
            // Events with no effects stop the listener after its first run.
            if (effects == null || effects.Length == 0)
            {
                StopEffectTick();
                return;
            }

            foreach (var effect in effects)
            {
                if (string.IsNullOrWhiteSpace(effect)) continue;
                ProcessEffect(effect, dt);
            }
        }

        private void ProcessEffect(string effect, float dt)
        {
            // Effect format: type:params (e.g., "spawnmobs:game:shiver-corrupt:2:5", "lightning:random:5:15", "intoxication:0.3")
            var parts = effect.Split(':');
            // Split always returns at least one element, so parts[0] exists.
            if (parts.Length == 0) return;

            // Only the first segment is lowercased; later segments such as entity codes are passed
            // on as written.
            string type = parts[0].ToLowerInvariant();
            switch (type)
            {
                case "spawnmobs":
                    ProcessSpawnMobs(parts);
                    break;
                case "intoxication":
                    ProcessIntoxication(parts);
                    break;
                case "lightning":
                    ProcessLightning(parts);
                    break;
                // mobdamage and mobaggro are accepted but do nothing here; they act through other
                // systems or not at all.
                case "mobdamage":
                    break;
                case "mobaggro":
                    break;
            }
        }

        private void ProcessSpawnMobs(string[] parts)
        {
            // Format: spawnmobs:<entityCode>:<min>:<max>
            if (parts.Length < 4) return;

            // The last two parts are the counts and everything between is the entity code, so a
            // domain-qualified code like "game:shiver-corrupt" is rejoined.
            string entityCode = string.Join(":", parts, 1, parts.Length - 3);
            // Unparsable counts fall back to 1, and max falls back to min.
            if (!int.TryParse(parts[parts.Length - 2], out int min)) min = 1;
            if (!int.TryParse(parts[parts.Length - 1], out int max)) max = min;

            // Only spawn occasionally (throttle to avoid entity flood)
            if (sapi.World.Rand.NextDouble() > 0.3) return;

            var players = QuestOnlinePlayers.All;
            if (players.Count == 0) return;
            // One random online player is the spawn centre for the whole batch.
            var target = players[sapi.World.Rand.Next(players.Count)];
            var targetPlayer = target?.Entity;
            if (targetPlayer == null || !targetPlayer.Alive) return;

            // Inclusive range. For example, min 2 and max 5 gives 2, 3, 4 or 5 entities.
            int count = min + sapi.World.Rand.Next(max - min + 1);

            // An unknown entity code is only reported when debug is on.
            var entityProps = sapi.World.GetEntityType(new AssetLocation(entityCode));
            if (entityProps == null)
            {
                if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents] Unknown entity code: {0}", entityCode);
                return;
            }

            // Passed by ref and reused, so the helper can fill the same vector each time.
            Vec3d spawnPos = null;
            for (int i = 0; i < count; i++)
            {
                // Each entity gets its own random ground position 8 to 24 blocks from the target;
                // positions that cannot be found are skipped, so fewer may spawn.
                if (!ArcanumLib.Geometry.PositionUtils.TryGetRandomGroundPositionAround(
                    targetPlayer, 8, 24, sapi.World.BlockAccessor, sapi.World.Rand, ref spawnPos))
                    continue;

                try
                {
                    var entity = sapi.World.ClassRegistry.CreateEntity(entityProps);
                    entity.Pos.SetPos(spawnPos);
                    // Copies the target's dimension so mobs spawn in the same dimension as the
                    // player.
                    entity.Pos.Dimension = targetPlayer.Pos.Dimension;
                    sapi.World.SpawnEntity(entity);
                }
                catch (Exception ex)
                {
                    if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents] Failed to spawn entity: {0}", ex);
                }
            }
        }

        private void ProcessIntoxication(string[] parts)
        {
            // Format: intoxication:<amount>
            if (parts.Length < 2) return;
            // The amount is parsed with the invariant culture, so "0.3" works on any locale.
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount)) return;

            foreach (var player in QuestOnlinePlayers.All)
            {
                var entity = player?.Entity;
                if (entity == null || !entity.Alive) continue;

                // The amount is applied at 1% per tick and capped at 1. For example, 0.3 adds
                // 0.003 every 5 seconds, reaching the cap after about 333 ticks from 0.
                entity.WatchedAttributes.SetFloat("intoxication",
                    System.Math.Min(1.0f, entity.WatchedAttributes.GetFloat("intoxication", 0f) + amount * 0.01f));
            }
        }

        private void ProcessLightning(string[] parts)
        {
            // Format: lightning:<mode>:<min>:<max>
            // mode: "random" — strikes near random players
            if (parts.Length < 4) return;

            // parts[1] (mode) is not read; every strike targets a random online player.
            if (!int.TryParse(parts[2], out int min)) min = 1;
            if (!int.TryParse(parts[3], out int max)) max = min;

            // Only strike occasionally
            if (sapi.World.Rand.NextDouble() > 0.2) return;

            var players = QuestOnlinePlayers.All;
            if (players.Count == 0) return;

            // Inclusive strike count, for example 5 to 15 with the built-in meteorshower.
            int count = min + sapi.World.Rand.Next(max - min + 1);

            Vec3d strikePos = null;
            for (int i = 0; i < count; i++)
            {
                // Each strike picks its own player, so one player may be hit several times in a
                // batch.
                var target = players[sapi.World.Rand.Next(players.Count)];
                var targetPlayer = target?.Entity;
                if (targetPlayer == null || !targetPlayer.Alive) continue;

                // Strike points land 5 to 35 blocks from the chosen player.
                if (!ArcanumLib.Geometry.PositionUtils.TryGetRandomGroundPositionAround(
                    targetPlayer, 5, 35, sapi.World.BlockAccessor, sapi.World.Rand, ref strikePos))
                    continue;

                // Visual effect — sound + particle pillar + shockwave
                sapi.World.PlaySoundAt(lightningSoundAsset, strikePos.X, strikePos.Y, strikePos.Z, null, true, 56f, 0.35f);
                ArcanumLib.Particles.ParticleUtils.SpawnPillar(sapi, strikePos, 10f, 0.4f, ArcanumLib.Particles.ParticleUtils.Colors.Lightning, 30);
                ArcanumLib.Particles.ParticleUtils.SpawnShockwave(sapi, strikePos, 2f, ArcanumLib.Particles.ParticleUtils.Colors.LightningBlue, 12, 0.4f);

                // Damage players within 2 blocks of the strike position
                var nearby = BossBehaviorUtils.GetOnlinePlayersAround(sapi, strikePos, 2f, 999f);
                foreach (var np in nearby)
                {
                    if (np == null) continue;
                    var entity = np.Entity;
                    if (entity == null || !entity.Alive) continue;
                    // Players in another dimension at the same coordinates are not hit.
                    if (entity.Pos.Dimension != targetPlayer.Pos.Dimension) continue;

                    double dx = entity.Pos.X - strikePos.X;
                    double dz = entity.Pos.Z - strikePos.Z;
                    // Horizontal distance only: squared distance under 4 means within 2 blocks, at
                    // any height.
                    if (dx * dx + dz * dz < 4f)
                    {
                        // Deals a flat 6 electricity damage with no source entity.
                        entity.ReceiveDamage(ArcanumLib.Common.DamageHelper.CreateWeather(
                            null, EnumDamageType.Electricity, 0f, true), 6f);
                    }
                }
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        // EMERGENCY QUESTS — Community-wide quests issued by world events
        // ═══════════════════════════════════════════════════════════════════

        private QuestSystem questSystem;
        /// <summary>
        /// Registered in InitEmergencyQuests and unregistered in Dispose.
        /// </summary>
        private long emergencyQuestTickListenerId;
        /// <summary>
        /// Keyed by quest id, so issuing the same quest again replaces the previous tracker.
        /// Trackers live only in memory and are lost on restart; setting stateDirty for them does
        /// not save them.
        /// </summary>
        private readonly Dictionary<string, EmergencyQuestTracker> activeEmergencyQuests = new Dictionary<string, EmergencyQuestTracker>();

        /// <summary>
        /// Initializes the emergency quest subsystem. Called from StartServerSide.
        /// </summary>
        private void InitEmergencyQuests()
        {
            // Resolve QuestSystem instance for issuing quests to players
            try
            {
                // Captured once at startup. If the quest system is missing, emergency and hook
                // quests are never issued.
                questSystem = QuestSystemCache.Get(sapi);
            }
            catch
            {
                questSystem = null;
            }

            // Register deadline check tick (every 10 seconds)
            emergencyQuestTickListenerId = sapi.Event.RegisterGameTickListener(OnEmergencyQuestTick, 10000);
        }

        /// <summary>
        /// Issues an emergency quest to all online players. Called when a cascade with
        /// emergencyQuest config fires during event-end.
        /// </summary>
        public void IssueEmergencyQuest(string questId, string cascadeTargetEventId,
            double deadlineHours, int requiredCompletions = -1,
            string failureEventId = null, string successEventId = null)
        {
            if (questSystem == null)
            {
                QuestLog.Warning("encounter/combat", "[WorldEvents:EmergencyQuest] QuestSystem not available, cannot issue emergency quest.");
                return;
            }

            // Verify quest exists in registry
            if (!questSystem.QuestRegistry.ContainsKey(questId))
            {
                QuestLog.Warning("encounter/combat", "[WorldEvents:EmergencyQuest] Quest '{0}' not found in registry.", questId);
                return;
            }

            double nowHours = sapi.World.Calendar.TotalHours;

            // Use provided required completions, or default to prevention threshold
            int required = requiredCompletions > 0 ? requiredCompletions : coreConfig.PreventionThreshold;

            var tracker = new EmergencyQuestTracker
            {
                QuestId = questId,
                CascadeTargetEventId = cascadeTargetEventId,
                IssuedAtHours = nowHours,
                DeadlineHours = nowHours + deadlineHours,
                RequiredCompletions = required,
                Completions = 0,
                Failures = 0,
                FailureEventId = failureEventId,
                SuccessEventId = successEventId,
                AssignedPlayerUIDs = new List<string>(),
                CompletedPlayerUIDs = new List<string>(),
                IsResolved = false
            };

            // Assign quest to all online players with alive entities
            var players = QuestOnlinePlayers.All;
            // Looked up once for the whole batch; 0 is used when no hub entity is loaded.
            var hubEntityId = FindHubEntityId();
            int assignedCount = 0;

            // Only players that are online and alive get the quest. Others can receive it on their
            // next join through OnPlayerJoin.
            foreach (var (serverPlayer, playerEntity) in players.GetAliveServerEntities())
            {
                // Skip if player already has this quest
                var existingQuests = questSystem.GetPlayerQuests(serverPlayer.PlayerUID);
                // Players who already hold the quest are skipped and not added to
                // AssignedPlayerUIDs, so OnPlayerJoin will retry them and skip them again at the
                // same check.
                if (existingQuests != null && existingQuests.Any(q => q.questId == questId))
                    continue;

                try
                {
                    var acceptMsg = new QuestAcceptedMessage
                    {
                        questGiverId = hubEntityId,
                        questId = questId
                    };

                    // The trusted path accepts on the player's behalf without a dialogue, then the
                    // player's quest list is saved straight away.
                    questSystem.QuestPacketHandler.AcceptQuestTrusted(serverPlayer, acceptMsg, sapi);
                    questSystem.SavePlayerQuests(serverPlayer.PlayerUID, questSystem.GetPlayerQuests(serverPlayer.PlayerUID));
                    // Added only after the accept and save succeed; a failure leaves the player
                    // eligible for assignment on join.
                    tracker.AssignedPlayerUIDs.Add(serverPlayer.PlayerUID);
                    assignedCount++;
                }
                catch (Exception ex)
                {
                    if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents:EmergencyQuest] Failed to assign quest to {0}: {1}",
                        serverPlayer.PlayerName, ex);
                }
            }

            // Register tracker
            activeEmergencyQuests[questId] = tracker;

            // Announce to all players
            string questName = GetQuestDisplayName(questId);
            // Game hours converted to minutes for display. For example, 0.5 h shows as 30 minutes.
            double deadlineMinutes = deadlineHours * 60.0;
            // Quests tied to a cascade target get the more urgent colour.
            string sevColor = cascadeTargetEventId != null ? "#FF4500" : "#FFD700";

            // Announced to every online player, including those skipped above.
            foreach (var player in players)
            {
                if (player is IServerPlayer sp)
                {
                    sp.SendMessage(GlobalConstants.GeneralChatGroup,
                        $"<font color=\"{sevColor}\"><strong>[EMERGENCY QUEST]</strong></font> " +
                        $"<font color=\"#FFA07A\">{questName}</font> has been issued to all players!\n" +
                        $"  <font color=\"#FFEC8B\">Deadline: {deadlineMinutes:F0} minutes | Required: {required} completions</font>",
                        EnumChatType.Notification);
                }
            }

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:EmergencyQuest] Issued '{0}' to {1} players. Deadline: {2:F1}h, Required: {3}",
                questId, assignedCount, deadlineHours, required);
        }

        /// <summary>
        /// Called when a quest is completed. Checks if it's tracked as an emergency quest
        /// and updates progress toward the required completion threshold.
        /// </summary>
        public void OnQuestCompleted(string questId, string playerUID)
        {
            // Only quests issued through IssueEmergencyQuest are tracked; others return at once
            // and are not fed to the preventive counter from here.
            if (!activeEmergencyQuests.TryGetValue(questId, out var tracker)) return;
            if (tracker.IsResolved) return;

            // Track unique completions per player
            if (tracker.CompletedPlayerUIDs.Contains(playerUID)) return;
            tracker.CompletedPlayerUIDs.Add(playerUID);
            tracker.Completions++;
            stateDirty = true;

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:EmergencyQuest] Quest '{0}' completed by {1}. Progress: {2}/{3}",
                questId, playerUID, tracker.Completions, tracker.RequiredCompletions);

            if (tracker.Completions >= tracker.RequiredCompletions)
            {
                // Resolving marks matching cascades prevented and may start the success event.
                ResolveEmergencyQuest(tracker, success: true);
            }
            else
            {
                // Send progress update
                int remaining = tracker.RequiredCompletions - tracker.Completions;
                foreach (var player in QuestOnlinePlayers.All)
                {
                    if (player is IServerPlayer sp)
                    {
                        sp.SendMessage(GlobalConstants.GeneralChatGroup,
                            $"<font color=\"#FFD700\">[Emergency Quest]</font> " +
                            $"Progress: {tracker.Completions}/{tracker.RequiredCompletions} — {remaining} more needed!",
                            EnumChatType.Notification);
                    }
                }
            }

            // Also feed into preventive quest system
            OnPreventiveQuestCompleted(questId, playerUID);
        }

        /// <summary>
        /// Called when a quest fails or is abandoned.
        /// </summary>
        public void OnQuestFailed(string questId, string playerUID)
        {
            if (!activeEmergencyQuests.TryGetValue(questId, out var tracker)) return;
            if (tracker.IsResolved) return;

            // Failures are counted for status only; they never resolve the tracker early.
            tracker.Failures++;
            stateDirty = true;

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:EmergencyQuest] Quest '{0}' failed by {1}. Failures: {2}",
                questId, playerUID, tracker.Failures);
        }

        /// <summary>
        /// Deadline check tick — called every 10 seconds.
        /// Resolves tracked quests that have expired (either success or failure based on completions).
        /// </summary>
        private void OnEmergencyQuestTick(float dt)
        {
            if (activeEmergencyQuests.Count == 0) return;

            double nowHours = sapi.World.Calendar.TotalHours;
            var toRemove = new List<string>();

            foreach (var kvp in activeEmergencyQuests)
            {
                var tracker = kvp.Value;
                // Resolved trackers stay in the dictionary, so status lookups still return them as
                // inactive.
                if (tracker.IsResolved)
                {
                    continue;
                }

                // Reaching the deadline resolves the tracker. It is a success if enough
                // completions arrived in the meantime.
                if (nowHours >= tracker.DeadlineHours)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            // Resolved in a second loop because ResolveEmergencyQuest may start events and change
            // state while the dictionary is being walked.
            foreach (var questId in toRemove)
            {
                var tracker = activeEmergencyQuests[questId];
                bool success = tracker.Completions >= tracker.RequiredCompletions;
                ResolveEmergencyQuest(tracker, success);
            }
        }

        /// <summary>
        /// Resolves an emergency quest as success or failure.
        /// On success: may revert/prevent cascade and trigger successEvent.
        /// On failure: cascade proceeds, failureEvent triggered.
        /// </summary>
        private void ResolveEmergencyQuest(EmergencyQuestTracker tracker, bool success)
        {
            // Guards against double resolution from the completion path and the deadline tick.
            if (tracker.IsResolved) return;
            // Set before announcements and event starts, so re-entrant calls return immediately.
            tracker.IsResolved = true;

            string questName = GetQuestDisplayName(tracker.QuestId);

            if (success)
            {
                // Success: announce to all
                foreach (var player in QuestOnlinePlayers.All)
                {
                    if (player is IServerPlayer sp)
                    {
                        sp.SendMessage(GlobalConstants.GeneralChatGroup,
                            $"<font color=\"#00FF7F\"><strong>[QUEST COMPLETE]</strong></font> " +
                            $"<font color=\"#98FB98\">{questName} — The community succeeded! ({tracker.Completions}/{tracker.RequiredCompletions})</font>",
                            EnumChatType.Notification);
                    }
                }

                // Trigger success event if defined
                if (!string.IsNullOrEmpty(tracker.SuccessEventId))
                {
                    var successDef = eventDefinitions.FirstOrDefault(e => e.eventId == tracker.SuccessEventId);
                    if (successDef != null)
                    {
                        // An active event is ended through its normal end path first. Depth
                        // resets because this starts a new chain.
                        if (state.ActiveEvent != null) EndActiveEvent();
                        currentCascadeDepth = 0;
                        StartEvent(successDef, sapi.World.Calendar.TotalHours);
                    }
                }

                // Prevent the cascade event
                if (!string.IsNullOrEmpty(tracker.CascadeTargetEventId))
                {
                    // Marks every pending cascade to the target, including ones queued by other
                    // sources. ProcessPendingCascades removes them on the next idle tick.
                    foreach (var pending in state.PendingCascades)
                    {
                        if (pending.targetEventId == tracker.CascadeTargetEventId && !pending.prevented)
                        {
                            pending.prevented = true;
                            stateDirty = true;
                        }
                    }
                }

                if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:EmergencyQuest] '{0}' SUCCEEDED. Cascade '{1}' prevented.",
                    tracker.QuestId, tracker.CascadeTargetEventId);
            }
            else
            {
                // Failure: announce to all
                foreach (var player in QuestOnlinePlayers.All)
                {
                    if (player is IServerPlayer sp)
                    {
                        sp.SendMessage(GlobalConstants.GeneralChatGroup,
                            $"<font color=\"#FF4500\"><strong>[QUEST FAILED]</strong></font> " +
                            $"<font color=\"#FF6347\">{questName} — The community failed. ({tracker.Completions}/{tracker.RequiredCompletions}) Consequences are coming...</font>",
                            EnumChatType.Notification);
                    }
                }

                // Trigger failure event if defined
                if (!string.IsNullOrEmpty(tracker.FailureEventId))
                {
                    var failureDef = eventDefinitions.FirstOrDefault(e => e.eventId == tracker.FailureEventId);
                    if (failureDef != null)
                    {
                        // The failure event is started as a new chain after ending any active
                        // event. Pending cascades are left as they are and may still fire
                        // later.
                        if (state.ActiveEvent != null) EndActiveEvent();
                        currentCascadeDepth = 0;
                        StartEvent(failureDef, sapi.World.Calendar.TotalHours);
                    }
                }

                if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:EmergencyQuest] '{0}' FAILED. Cascade '{1}' will proceed.",
                    tracker.QuestId, tracker.CascadeTargetEventId);
            }

            // Record in timeline
            state.Timeline.Add(new WorldEventRecord
            {
                eventId = $"emergency_quest:{tracker.QuestId}",
                startHours = tracker.IssuedAtHours,
                endHours = sapi.World.Calendar.TotalHours,
                wasPrevented = success,
                preventedByQuestId = success ? tracker.QuestId : null,
                consequencesApplied = success
                    ? new List<string> { "cascade_prevented" }
                    : new List<string> { "cascade_proceeds", tracker.FailureEventId ?? "natural_cascade" }
            });
            stateDirty = true;
        }

        /// <summary>
        /// Called when a new player joins. Assigns all active emergency quests.
        /// </summary>
        public void OnPlayerJoin(IServerPlayer player)
        {
            // Each unresolved, unexpired tracker is offered to the joining player once.
            foreach (var kvp in activeEmergencyQuests)
            {
                var tracker = kvp.Value;
                if (tracker.IsResolved) continue;
                // Players who got the quest earlier, even ones who later dropped it, are not
                // re-assigned.
                if (tracker.AssignedPlayerUIDs.Contains(player.PlayerUID)) continue;

                // Check deadline hasn't passed
                double nowHours = sapi.World.Calendar.TotalHours;
                // Expired but not yet resolved trackers are skipped; the deadline tick resolves
                // them.
                if (nowHours >= tracker.DeadlineHours) continue;

                try
                {
                    // A missing quest system leaves existingQuests null, so the null-conditional
                    // calls below do nothing; the player is still marked assigned.
                    var existingQuests = questSystem?.GetPlayerQuests(player.PlayerUID);
                    if (existingQuests != null && existingQuests.Any(q => q.questId == tracker.QuestId))
                        continue;

                    var acceptMsg = new QuestAcceptedMessage
                    {
                        questGiverId = FindHubEntityId(),
                        questId = tracker.QuestId
                    };

                    questSystem?.QuestPacketHandler.AcceptQuestTrusted(player, acceptMsg, sapi);
                    questSystem?.SavePlayerQuests(player.PlayerUID, questSystem.GetPlayerQuests(player.PlayerUID));
                    tracker.AssignedPlayerUIDs.Add(player.PlayerUID);

                    // Remaining game hours converted to minutes. For example, 0.25 h left shows 15
                    // minutes.
                    double remainingMinutes = (tracker.DeadlineHours - nowHours) * 60;
                    player.SendMessage(GlobalConstants.GeneralChatGroup,
                        $"<font color=\"#FF4500\"><strong>[EMERGENCY QUEST]</strong></font> " +
                        $"<font color=\"#FFA07A\">{GetQuestDisplayName(tracker.QuestId)}</font> is active! " +
                        $"<font color=\"#FFEC8B\">{remainingMinutes:F0} minutes remaining. Progress: {tracker.Completions}/{tracker.RequiredCompletions}</font>",
                        EnumChatType.Notification);
                }
                catch (Exception ex)
                {
                    if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents:EmergencyQuest] Failed to assign to joining player {0}: {1}",
                        player.PlayerName, ex);
                }
            }
        }

        /// <summary>
        /// Gets status info for an emergency quest.
        /// </summary>
        public EmergencyQuestStatus GetEmergencyQuestStatus(string questId)
        {
            // Returns null for unknown ids; resolved trackers still return a status with IsActive
            // false.
            if (!activeEmergencyQuests.TryGetValue(questId, out var tracker)) return null;

            double nowHours = sapi.World.Calendar.TotalHours;
            return new EmergencyQuestStatus
            {
                QuestId = tracker.QuestId,
                IsActive = !tracker.IsResolved,
                Completions = tracker.Completions,
                RequiredCompletions = tracker.RequiredCompletions,
                MinutesRemaining = Math.Max(0, (tracker.DeadlineHours - nowHours) * 60),
                AssignedCount = tracker.AssignedPlayerUIDs.Count,
                FailureCount = tracker.Failures
            };
        }

        /// <summary>
        /// Gets all active emergency quest statuses.
        /// </summary>
        public IEnumerable<EmergencyQuestStatus> GetAllActiveEmergencyQuests()
        {
            double nowHours = sapi.World.Calendar.TotalHours;
            // Lazy: the time is captured now, but the collection is read when the result is
            // enumerated.
            return activeEmergencyQuests.Values
                .Where(t => !t.IsResolved)
                .Select(t => new EmergencyQuestStatus
                {
                    QuestId = t.QuestId,
                    IsActive = true,
                    Completions = t.Completions,
                    RequiredCompletions = t.RequiredCompletions,
                    MinutesRemaining = Math.Max(0, (t.DeadlineHours - nowHours) * 60),
                    AssignedCount = t.AssignedPlayerUIDs.Count,
                    FailureCount = t.Failures
                });
        }

        /// <summary>
        /// Gets the hub entity ID used as quest giver. Falls back to 0 if not found.
        /// </summary>
        private long FindHubEntityId()
        {
            try
            {
                // Scans all loaded entities for a code path of "hub" (ignoring case) and takes the
                // first match.
                var hub = sapi.World.LoadedEntities?.Values?
                    .FirstOrDefault(e => e?.Code?.Path?.Equals("hub", StringComparison.OrdinalIgnoreCase) == true);
                // 0 is passed as the quest giver when no hub is loaded.
                return hub?.EntityId ?? 0L;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Gets a display name for a quest, falling back to the quest ID.
        /// </summary>
        private string GetQuestDisplayName(string questId)
        {
            // Try quest name key pattern
            string nameKey = $"brinevan:quest-{questId}";
            // A null fallback distinguishes "no translation" from an empty string so the quest id
            // can be used instead.
            string name = sapi.World.Config.GetString(nameKey, null);
            return name ?? questId;
        }

        // ═══════════════════════════════════════════════════════════════
        // WORLD EVENTS v2 — HOOKS, MODIFIERS, PHASE SUPPORT
        // ═══════════════════════════════════════════════════════════════

        // ─── Active Event Queries ──────────────────────────────────────

        /// <summary>
        /// Returns true if the specified event ID is currently active.
        /// </summary>
        public bool IsEventActive(string eventId)
        {
            // Event id comparison here ignores case, unlike most lookups in this class.
            return state.ActiveEvent != null &&
                   string.Equals(state.ActiveEvent.eventId, eventId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if the specified tag is present in the active event's tags array.
        /// </summary>
        public bool IsTagActive(string tag)
        {
            if (state.ActiveEvent?.tags == null) return false;
            // Checks the active event's own tags, not the persistent tag_active flags written by
            // consequences.
            return Array.Exists(state.ActiveEvent.tags, t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the current active event definition, or null if no event is active.
        /// </summary>
        public WorldEventDefinition GetActiveEvent()
        {
            return state.ActiveEvent;
        }

        /// <summary>
        /// Returns the current phase ID if the active event has phases, or null if no event or no phases.
        /// </summary>
        public string GetActivePhaseId()
        {
            // Null when no event is active, the event has no phases, or the index is out of range.
            return CurrentPhase?.id;
        }

        // ─── Event Definition Lookup ───────────────────────────────────

        /// <summary>
        /// Returns all loaded event definitions.
        /// </summary>
        public IReadOnlyList<WorldEventDefinition> GetEventDefinitions()
        {
            // A read-only wrapper over the live list; later pack overrides are visible through it.
            return eventDefinitions.AsReadOnly();
        }

        /// <summary>
        /// Returns event definitions grouped by pack ID. Pass null or empty for builtin events.
        /// </summary>
        public IEnumerable<WorldEventDefinition> GetEventsByPack(string packId)
        {
            if (string.IsNullOrEmpty(packId))
            {
                // Definitions with no source mod, such as the built-in fallbacks, count as the
                // empty pack.
                return eventDefinitions.Where(e => string.IsNullOrEmpty(e.packId));
            }
            return eventDefinitions.Where(e =>
                string.Equals(e.packId, packId, StringComparison.OrdinalIgnoreCase));
        }

        // ─── Modifiers ────────────────────────────────────────────────

        /// <summary>
        /// Returns the resolved modifiers for the currently active event (merging event-level
        /// and phase-level modifiers). Returns empty array if no event is active.
        /// </summary>
        public EventModifier[] GetActiveEventModifiers()
        {
            // Event-level modifiers come first, then phase modifiers.
            if (state.ActiveEvent == null) return Array.Empty<EventModifier>();
            return GetActiveModifiers();
        }

        /// <summary>
        /// Returns the float value of a modifier by type, or the default value if not found.
        /// Convenience method for scripts that need a specific modifier value.
        /// </summary>
        public float GetModifierValue(string modifierType, float defaultValue = 1f)
        {
            var modifiers = GetActiveEventModifiers();
            if (modifiers == null || modifiers.Length == 0) return defaultValue;

            var matching = modifiers.Where(m => m != null &&
                string.Equals(m.type, modifierType, StringComparison.OrdinalIgnoreCase));
            // Types with no modifier return defaultValue, which is 1 for multiplicative uses.
            if (!matching.Any()) return defaultValue;

            // Combine multiple modifiers of the same type using their operators
            float result = defaultValue;
            // Any "set" overrides every multiply and add; among several "set" entries the last
            // wins. For example, default 1 with multiply 2 and add 0.5 gives 2.5, but adding set 3
            // anywhere gives 3.
            bool first = false;
            float lastValue = 0f;

            foreach (var m in matching)
            {
                // Unknown or null operators are ignored.
                switch (m.op?.ToLowerInvariant())
                {
                    case "multiply":
                        result *= m.value;
                        break;
                    case "add":
                        result += m.value;
                        break;
                    case "set":
                        first = true;
                        lastValue = m.value;
                        break;
                }
            }

            return first ? lastValue : result;
        }

        /// <summary>
        /// Returns the string value of a modifier by type, or null if not found.
        /// Used for string-valued modifiers like biome overrides or message keys.
        /// </summary>
        public string GetModifierStringValue(string modifierType)
        {
            var modifiers = GetActiveEventModifiers();
            if (modifiers == null || modifiers.Length == 0) return null;

            string result = null;
            foreach (var m in modifiers)
            {
                if (m == null) continue;
                if (!string.Equals(m.type, modifierType, StringComparison.OrdinalIgnoreCase)) continue;
                // Later matching modifiers override earlier ones, so phase values beat event
                // values. A non-empty stringValue wins; otherwise only "set" contributes its
                // number as text.
                if (!string.IsNullOrEmpty(m.stringValue))
                    result = m.stringValue;
                else if (m.op?.ToLowerInvariant() == "set")
                    result = m.value.ToString();
            }

            return result;
        }

        /// <summary>
        /// Returns true if any active modifier covers the given type.
        /// </summary>
        public bool IsModifierActive(string modifierType)
        {
            var modifiers = GetActiveEventModifiers();
            return modifiers != null && modifiers.Any(m =>
                m != null && string.Equals(m.type, modifierType, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a formatted list of active modifiers for chat display.
        /// </summary>
        public string FormatActiveModifiers()
        {
            var modifiers = GetActiveEventModifiers();
            if (modifiers == null || modifiers.Length == 0) return "No active modifiers.";

            var lines = new List<string>();
            foreach (var m in modifiers)
            {
                if (m == null) continue;
                // stringValue is shown in place of the number when present.
                string valueDisplay = !string.IsNullOrEmpty(m.stringValue) ? m.stringValue : m.value.ToString();
                lines.Add($"  {m.type} ({m.op}): {valueDisplay}");
            }
            return string.Join("\n", lines);
        }

        // ─── Phase Support ────────────────────────────────────────────

        private bool HasActivePhases => state.ActiveEvent?.phases != null && state.ActiveEvent.phases.Length > 0;

        /// <summary>
        /// Returns the current phase definition, or null if no event or no phases are active.
        /// </summary>
        public EventPhase CurrentPhase
        {
            get
            {
                // The bounds check is needed because the index is kept separately from the event
                // and is not saved.
                if (!HasActivePhases || currentPhaseIndex < 0 || currentPhaseIndex >= state.ActiveEvent.phases.Length)
                    return null;
                return state.ActiveEvent.phases[currentPhaseIndex];
            }
        }

        /// <summary>
        /// Starts the first phase of a phased event. Called internally by StartEvent when
        /// the event definition contains phases.
        /// </summary>
        private void StartPhases(double nowHours)
        {
            if (!HasActivePhases) return;

            // Phase timing restarts from the event start; phases run in array order.
            currentPhaseIndex = 0;
            currentPhaseStartHours = nowHours;

            var phase = state.ActiveEvent.phases[0];
            EnterPhase(phase, nowHours);
        }

        /// <summary>
        /// Ticks the current phase timer. If the phase duration has elapsed, advances to the next phase.
        /// </summary>
        private void TickPhases(double nowHours)
        {
            if (!HasActivePhases) return;
            // A negative index, for example after a restart, resumes from the first phase, timed
            // from the event start; phases already over are passed without entering them again.
            if (currentPhaseIndex < 0)
            {
                currentPhaseIndex = 0;
                currentPhaseStartHours = state.ActiveEventStartHours;
                while (currentPhaseIndex < state.ActiveEvent.phases.Length - 1 && state.ActiveEvent.phases[currentPhaseIndex] is { } over
                       && (nowHours - currentPhaseStartHours) * 60.0 >= over.durationMinutes)
                {
                    currentPhaseStartHours += over.durationMinutes / 60.0;
                    currentPhaseIndex++;
                }
            }

            var phase = state.ActiveEvent.phases[currentPhaseIndex];
            // A null phase entry stops the timer for good; the event stays on that index.
            if (phase == null) return;

            // Minutes spent in this phase. For example, 0.2 h gives 12 minutes, which completes a
            // 10-minute phase.
            double elapsedInPhase = (nowHours - currentPhaseStartHours) * 60.0;
            if (elapsedInPhase >= phase.durationMinutes)
            {
                // Advances at most one phase per tick, even if several short phases have already
                // elapsed.
                AdvancePhase(nowHours);
            }
        }

        /// <summary>
        /// Advances to the next phase. If no more phases, ends the event.
        /// </summary>
        private void AdvancePhase(double nowHours)
        {
            currentPhaseIndex++;

            // Running past the last phase ends the whole event through the normal end path.
            if (currentPhaseIndex >= state.ActiveEvent.phases.Length)
            {
                EndActiveEvent();
            }
            else
            {
                var nextPhase = state.ActiveEvent.phases[currentPhaseIndex];
                // The next phase is timed from this tick, not from when the previous one was due.
                currentPhaseStartHours = nowHours;
                EnterPhase(nextPhase, nowHours);
            }
        }

        /// <summary>
        /// Enters a phase: announces it, issues onStart quest if present.
        /// </summary>
        private void EnterPhase(EventPhase phase, double nowHours)
        {
            // Null phase entries are entered silently; the tick then stops advancing on them.
            if (phase == null) return;

            // Announce the phase
            AnnouncePhase(phase);

            // Issue phase's onStart quest
            if (!string.IsNullOrEmpty(phase.onStartQuest))
            {
                // Issued to all alive online players through the same path as broadcast quest
                // hooks.
                IssueQuestToAllPlayers(phase.onStartQuest);
            }

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:Phases] Entered phase '{0}' of event '{1}' (duration: {2} min)",
                phase.id, state.ActiveEvent.eventId, phase.durationMinutes);
        }

        /// <summary>
        /// Announces a phase change to all players with optional style-based coloring.
        /// </summary>
        private void AnnouncePhase(EventPhase phase)
        {
            // Resolve announcement text from the world config
            string announcement = null;
            // The key is used as a text lookup in world config; a null fallback lets the phase id
            // be shown instead.
            if (!string.IsNullOrEmpty(phase.announceKey))
            {
                announcement = sapi.World.Config.GetString(phase.announceKey, null);
            }
            if (string.IsNullOrEmpty(announcement))
            {
                // Fallback: use phase ID as display text
                announcement = $"Phase: {phase.id}";
            }

            // Color coding by announce style
            string color = phase.announceStyle?.ToLowerInvariant() switch
            {
                "warning" => "#FFD700",   // gold
                "danger" => "#FF4500",    // orange-red
                "relief" => "#90EE90",    // light green
                "none" => null,           // no announcement
                _ => "#FFD700"            // default gold
            };

            // The "none" style suppresses only the chat line; the phase quest is still issued.
            if (color == null) return; // "none" style = no broadcast

            // Phase announcements go to all players, even for zoned events.
            foreach (var player in QuestOnlinePlayers.All)
            {
                if (player is IServerPlayer sp)
                {
                    sp.SendMessage(GlobalConstants.GeneralChatGroup,
                        $"<font color=\"{color}\"><strong>[Event Phase]</strong></font> " +
                        $"<font color=\"#FFA07A\">{announcement}</font>",
                        EnumChatType.Notification);
                }
            }
        }

        /// <summary>
        /// Checks if a quest completion matches the current phase's onStartQuest and advances if so.
        /// Called from the quest completion handler when a quest is completed.
        /// </summary>
        public void OnQuestCompletedPhaseCheck(string questId)
        {
            // Lets a quest completion end the current phase early when it matches the phase's
            // onStartQuest.
            if (!HasActivePhases || currentPhaseIndex < 0) return;

            var phase = state.ActiveEvent.phases[currentPhaseIndex];
            if (state.ActiveEvent.phases != null &&
                !string.IsNullOrEmpty(phase?.onStartQuest) &&
                phase.onStartQuest == questId)
            {
                if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:Phases] Quest '{0}' completed, advancing phase.", questId);
                // Advances by exactly one phase and may end the event if this was the last one.
                AdvancePhase(sapi.World.Calendar.TotalHours);
            }
        }

        // ─── Phase-Aware Effects ──────────────────────────────────────

        /// <summary>
        /// Returns the effects string array for the current phase if phases exist,
        /// otherwise returns the event-level effects.
        /// </summary>
        private string[] GetActiveEffects()
        {
            // Phase effects take priority over event effects
            if (HasActivePhases && currentPhaseIndex >= 0 && currentPhaseIndex < state.ActiveEvent.phases.Length)
            {
                var phase = state.ActiveEvent.phases[currentPhaseIndex];
                // Phase effects replace event effects, not add to them; an empty phase list falls
                // back to the event's list.
                if (phase?.effects != null && phase.effects.Length > 0)
                    return phase.effects;
            }
            // Never returns null, so OnEffectTick only has to check for an empty result.
            return state.ActiveEvent?.effects ?? Array.Empty<string>();
        }

        /// <summary>
        /// Returns the combined modifiers from the event level + current phase level.
        /// Phase modifiers are appended after event-level modifiers.
        /// </summary>
        private EventModifier[] GetActiveModifiers()
        {
            var result = new List<EventModifier>();

            // Event-level modifiers
            if (state.ActiveEvent?.modifiers != null)
                result.AddRange(state.ActiveEvent.modifiers);

            // Phase-level modifiers (appended after event level)
            if (HasActivePhases && currentPhaseIndex >= 0 && currentPhaseIndex < state.ActiveEvent.phases.Length)
            {
                var phase = state.ActiveEvent.phases[currentPhaseIndex];
                if (phase?.modifiers != null)
                    result.AddRange(phase.modifiers);
            }

            // A new array every call, so callers cannot change the definitions through it.
            return result.ToArray();
        }

        /// <summary>
        /// Resets phase state. Called when an event ends.
        /// </summary>
        private void ResetPhases()
        {
            // -1 matches the "no phase" value checked everywhere else.
            currentPhaseIndex = -1;
            currentPhaseStartHours = 0;
        }

        // ─── Quest-Gated Events (OnStart/OnEnd Quest Issuance) ─────────

        /// <summary>
        /// Issues the event's onStartQuest to all online players. Called from StartEvent.
        /// </summary>
        private void OnEventStartQuestHooks(WorldEventDefinition def)
        {
            if (def?.questHooks == null) return;
            if (string.IsNullOrEmpty(def.questHooks.onStartQuest)) return;

            // Broadcast hooks hand the quest out directly; otherwise a persistent flag lets quest
            // givers offer it.
            if (def.questHooks.broadcastOnStart)
            {
                IssueQuestToAllPlayers(def.questHooks.onStartQuest);
            }
            else
            {
                // Store for personal quest availability — players in dialogue with this quest giver
                // will see the quest available due to this event
                state.WorldFlags[$"event_quest_available:{def.eventId}:onStart"] = def.questHooks.onStartQuest;
                stateDirty = true;
            }

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:QuestHooks] onStartQuest '{0}' for event '{1}'", def.questHooks.onStartQuest, def.eventId);
        }

        /// <summary>
        /// Issues the event's onEndQuest to all online players. Called from EndActiveEvent.
        /// </summary>
        private void OnEventEndQuestHooks(WorldEventDefinition def)
        {
            if (def?.questHooks == null) return;
            if (string.IsNullOrEmpty(def.questHooks.onEndQuest)) return;

            if (def.questHooks.broadcastOnEnd)
            {
                IssueQuestToAllPlayers(def.questHooks.onEndQuest);
            }
            else
            {
                // The key shape must match GetEventGatedQuest and the parsing in OnCmdEventQuests.
                state.WorldFlags[$"event_quest_available:{def.eventId}:onEnd"] = def.questHooks.onEndQuest;
                stateDirty = true;
            }

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:QuestHooks] onEndQuest '{0}' for event '{1}'", def.questHooks.onEndQuest, def.eventId);
        }

        /// <summary>
        /// Issues the event's onPreventQuest. Called when event is prevented by quests.
        /// </summary>
        private void OnEventPreventQuestHooks(WorldEventDefinition def)
        {
            if (def?.questHooks == null) return;
            if (string.IsNullOrEmpty(def.questHooks.onPreventQuest)) return;

            // Prevention rewards are always broadcast (the community accomplished something)
            IssueQuestToAllPlayers(def.questHooks.onPreventQuest);

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:QuestHooks] onPreventQuest '{0}' for event '{1}'", def.questHooks.onPreventQuest, def.eventId);
        }

        /// <summary>
        /// Issues the event's onFailQuest to all players. Called when event ends without being prevented.
        /// </summary>
        private void OnEventFailQuestHooks(WorldEventDefinition def)
        {
            if (def?.questHooks == null) return;
            if (string.IsNullOrEmpty(def.questHooks.onFailQuest)) return;

            // Fail event quests are broadcast (community receives damage, context)
            IssueQuestToAllPlayers(def.questHooks.onFailQuest);

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:QuestHooks] onFailQuest '{0}' for event '{1}'", def.questHooks.onFailQuest, def.eventId);
        }

        /// <summary>
        /// Issues a quest by ID to all online players who don't already have it.
        /// </summary>
        private void IssueQuestToAllPlayers(string questId)
        {
            // Silently does nothing when the quest system was unavailable at startup.
            if (questSystem == null) return;

            if (!questSystem.QuestRegistry.ContainsKey(questId))
            {
                if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents:QuestHooks] Quest '{0}' not found in registry.", questId);
                return;
            }

            // Looked up once per call; 0 is used when no hub is loaded.
            var hubEntityId = FindHubEntityId();
            int issued = 0;

            // Only alive players get the quest; dead or offline players are not tracked for later.
            foreach (var (player, playerEntity) in QuestOnlinePlayers.All.GetAliveServerEntities())
            {
                // Skip if player already has this quest
                var existingQuests = questSystem.GetPlayerQuests(player.PlayerUID);
                if (existingQuests != null && existingQuests.Any(q => q.questId == questId))
                    continue;

                try
                {
                    var acceptMsg = new QuestAcceptedMessage
                    {
                        questGiverId = hubEntityId,
                        questId = questId
                    };

                    // Accepted and saved per player, so one failure does not undo earlier
                    // assignments.
                    questSystem.QuestPacketHandler.AcceptQuestTrusted(player, acceptMsg, sapi);
                    questSystem.SavePlayerQuests(player.PlayerUID, questSystem.GetPlayerQuests(player.PlayerUID));
                    issued++;
                }
                catch (Exception ex)
                {
                    if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents:QuestHooks] Failed to assign quest '{0}' to {1}: {2}",
                        questId, player.PlayerName, ex);
                }
            }

            if (debug) QuestLog.Important("encounter/combat", "[WorldEvents:QuestHooks] Quest '{0}' issued to {1} players.", questId, issued);
        }

        /// <summary>
        /// Gets the quest ID for a player's event-gated quest availability.
        /// Returns null if no quest is available.
        /// </summary>
        public string GetEventGatedQuest(string eventId, string hookType)
        {
            // hookType is "onStart" or "onEnd" as written by the quest hook methods.
            string key = $"event_quest_available:{eventId}:{hookType}";
            return state.WorldFlags.TryGetValue(key, out var questId) ? questId : null;
        }

        /// <summary>
        /// Clears event-gated quest availability after a player starts/completes the quest.
        /// </summary>
        public void ClearEventGatedQuest(string eventId, string hookType)
        {
            string key = $"event_quest_available:{eventId}:{hookType}";
            // Availability is world-wide, so clearing it removes the quest offer for every player.
            if (state.WorldFlags.ContainsKey(key))
            {
                state.WorldFlags.Remove(key);
                stateDirty = true;
            }
        }

        // ─── Event Scheduling ──────────────────────────────────────────

        /// <summary>
        /// Checks all scheduled events for eligibility based on world time.
        /// Starts the first due event and returns true, or returns false if none started.
        /// </summary>
        private bool CheckScheduledEvents(double nowHours)
        {
            // Returns false, so OnTick goes on to the random roll; that path only runs without an
            // active event anyway.
            if (state.ActiveEvent != null) return false; // No event while one is active

            // Definition order decides which of several due schedules starts; only the first one
            // found starts per tick.
            foreach (var def in eventDefinitions)
            {
                if (def?.schedule == null) continue;
                if (def.cascadeOnly) continue; // Cascade events don't schedule independently

                // The due check includes the cooldown and the per-type "already fired" flags.
                if (!IsScheduleDue(def, nowHours)) continue;

                if (!AreConditionsMet(def)) continue;

                // Found one — start it
                currentCascadeDepth = 0;
                StartEvent(def, nowHours);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if an event's schedule is due based on the current world time.
        /// </summary>
        private bool IsScheduleDue(WorldEventDefinition def, double nowHours)
        {
            var schedule = def.schedule;
            if (schedule == null || string.IsNullOrEmpty(schedule.type)) return false;

            // Check cooldown first
            float cooldownHours = schedule.cooldownHours > 0
                ? schedule.cooldownHours
                : def.cooldownMinutes / 60f;

            // Cooldown is measured from the last end of the event, the same value EndActiveEvent
            // writes.
            if (state.EventCooldowns.TryGetValue(def.eventId, out double lastFired))
            {
                if (nowHours - lastFired < cooldownHours)
                    return false;
            }

            // Type names are matched case-insensitively; unknown types are never due.
            return schedule.type.ToLowerInvariant() switch
            {
                "recurring" => IsRecurringDue(def, schedule, nowHours),
                "fixed_date" => IsFixedDateDue(def, schedule, nowHours),
                "lunar_phase" => IsLunarPhaseDue(def, schedule, nowHours),
                "seasonal" => IsSeasonalDue(def, schedule, nowHours),
                _ => false
            };
        }

        private bool IsRecurringDue(WorldEventDefinition def, EventSchedule schedule, double nowHours)
        {
            // A zero or negative interval disables the schedule instead of firing every tick.
            if (schedule.intervalDays <= 0) return false;

            // Optional hour filter
            if (schedule.atHour.HasValue)
            {
                float currentHour = (float)sapi.World.Calendar.HourOfDay;
                // The hour window is plus or minus 0.5 h around atHour. For example, atHour 20
                // allows 19.5 to 20.5; a 30-second tick can still miss a window at high game
                // speeds.
                if (Math.Abs(currentHour - schedule.atHour.Value) > 0.5f)
                    return false;
            }

            // Compute when event was last due — use cooldown as the reference fire time
            // If cooldown recorded, compute our adjusted last-due time from it
            // Otherwise, use a time-based estimate to avoid sub-day intervals firing every tick
            double intervalHours = schedule.intervalDays * 24.0;
            double startOffset = schedule.startOffsetDays * 24.0;

            double lastDue;
            if (state.EventCooldowns.TryGetValue(def.eventId, out double cdLastFired))
            {
                // After the first firing, the next one is due one interval after the last end.
                lastDue = cdLastFired;
            }
            else
            {
                // First run: align lastDue to the interval grid plus start offset
                // This prevents sub-day intervals from firing every tick indefinitely
                double totalHours = sapi.World.Calendar.TotalDays * 24.0;
                // Snaps to the start of the current interval block, adds the offset and steps back
                // one interval. For example, 48 h interval, total 100 h, offset 0 gives lastDue 48
                // and nextDue 96, so the first check already passes.
                lastDue = totalHours - totalHours % intervalHours + startOffset - intervalHours;
            }

            // The next due fire time is lastDue + interval
            double nextDue = lastDue + intervalHours;
            return nowHours >= nextDue;
        }

        private bool IsFixedDateDue(WorldEventDefinition def, EventSchedule schedule, double nowHours)
        {
            // dayOfYear is 1-based and must be within the calendar year.
            if (schedule.dayOfYear <= 0 || schedule.dayOfYear > sapi.World.Calendar.DaysPerYear)
                return false;

            // Check if current day matches
            int currentDay = (int)(sapi.World.Calendar.TotalDays % sapi.World.Calendar.DaysPerYear) + 1;

            // Optional hour filter
            if (schedule.atHour.HasValue)
            {
                float currentHour = (float)sapi.World.Calendar.HourOfDay;
                if (Math.Abs(currentHour - schedule.atHour.Value) > 0.5f)
                    return false;
            }

            // Check if we've already fired this year
            int fireDay = (int)(sapi.World.Calendar.TotalDays / sapi.World.Calendar.DaysPerYear);
            string fireKey = $"schedule_fired:{def.eventId}:{fireDay}";
            if (state.WorldFlags.ContainsKey(fireKey)) return false;

            return currentDay == schedule.dayOfYear;
        }

        private bool IsLunarPhaseDue(WorldEventDefinition def, EventSchedule schedule, double nowHours)
        {
            if (string.IsNullOrEmpty(schedule.lunarPhase)) return false;

            // The moon phase enum is compared by its integer value against the indices in
            // LunarPhaseNameToIndex.
            int currentPhase = (int)sapi.World.Calendar.MoonPhase;
            int expectedPhase = LunarPhaseNameToIndex(schedule.lunarPhase);

            if (expectedPhase < 0) return false;
            if (currentPhase != expectedPhase) return false;

            // Optional hour filter
            if (schedule.atHour.HasValue)
            {
                float currentHour = (float)sapi.World.Calendar.HourOfDay;
                if (Math.Abs(currentHour - schedule.atHour.Value) > 0.5f)
                    return false;
            }

            // Check if fired during this lunar cycle
            double currentDays = sapi.World.Calendar.TotalDays;
            // The cycle key is the floor of TotalDays divided by this constant. MarkScheduleFired
            // must use the same divisor or the fired flag will never match.
            string fireKey = $"schedule_fired:{def.eventId}:lunar:{Math.Floor(currentDays / 7.38)}";
            if (state.WorldFlags.ContainsKey(fireKey)) return false;

            return true;
        }

        private bool IsSeasonalDue(WorldEventDefinition def, EventSchedule schedule, double nowHours)
        {
            if (string.IsNullOrEmpty(schedule.season)) return false;

            string currentSeason = sapi.World.Calendar
                .GetSeason(sapi.World.DefaultSpawnPosition.AsBlockPos)
                .ToString().ToLowerInvariant();

            string expectedSeason = schedule.season.ToLowerInvariant();

            // Handle season_start/season_end as transition triggers
            if (expectedSeason == "season_start" || expectedSeason == "season_end")
            {
                // season_start and season_end need seasonName to know which season's edge to
                // watch.
                string seasonName = schedule.seasonName?.ToLowerInvariant();
                if (string.IsNullOrEmpty(seasonName)) return false;

                // Don't fire if already fired this year-season combo
                int currentYear = (int)(sapi.World.Calendar.TotalDays / sapi.World.Calendar.DaysPerYear);
                // Key shape must match the one written in MarkScheduleFired for season_start and
                // season_end.
                string seasonFireKey = $"{expectedSeason}:{seasonName}:{currentYear}";
                if (state.WorldFlags.ContainsKey($"schedule_fired:{def.eventId}:{seasonFireKey}"))
                    return false;

                // Check if we're at the right seasonal position
                if (currentSeason != seasonName) return false;

                // Days into the current quarter-year. This assumes four equal seasons aligned with
                // the calendar year; the actual season name comes from the calendar.
                float seasonProgress = (float)(sapi.World.Calendar.TotalDays % (sapi.World.Calendar.DaysPerYear / 4.0));
                // We're in a season_start window if within first ~2 days of the season
                if (expectedSeason == "season_start" && seasonProgress <= 2.0f)
                {
                    return true;
                }
                // We're in a season_end window if within 2 days of season end
                else if (expectedSeason == "season_end" && seasonProgress >= (sapi.World.Calendar.DaysPerYear / 4.0 - 2.0))
                {
                    return true;
                }

                return false;
            }

            // Standard season check
            int fireDay = (int)(sapi.World.Calendar.TotalDays / sapi.World.Calendar.DaysPerYear);
            // One firing per season per year. MarkScheduleFired writes this key using the season
            // current at start time.
            string fireKey = $"{currentSeason}:{fireDay}";
            if (state.WorldFlags.ContainsKey($"schedule_fired:{def.eventId}:{fireKey}")) return false;

            // Optional hour filter
            if (schedule.atHour.HasValue)
            {
                float currentHour = (float)sapi.World.Calendar.HourOfDay;
                if (Math.Abs(currentHour - schedule.atHour.Value) > 0.5f)
                    return false;
            }

            // Compared against the calendar's season name in lower case, so the config must use
            // those names.
            return currentSeason == expectedSeason;
        }

        private int LunarPhaseNameToIndex(string phaseName)
        {
            // Indices must match the integer values of the engine's moon phase enum; unknown names
            // give -1, which IsLunarPhaseDue rejects.
            return phaseName?.ToLowerInvariant() switch
            {
                "new" => 0,
                "waxing_crescent" => 1,
                "first_quarter" => 2,
                "waxing_gibbous" => 3,
                "full" => 4,
                "waning_gibbous" => 5,
                "last_quarter" => 6,
                "waning_crescent" => 7,
                _ => -1
            };
        }

        /// <summary>
        /// Marks an event's schedule as fired, storing a flag to prevent re-firing.
        /// </summary>
        private void MarkScheduleFired(WorldEventDefinition def)
        {
            // Recurring schedules write no flag; they rely on the cooldown entry written at event
            // end.
            if (def?.schedule == null) return;

            var schedule = def.schedule;
            double currentDays = sapi.World.Calendar.TotalDays;
            int yearNumber = (int)(sapi.World.Calendar.TotalDays / sapi.World.Calendar.DaysPerYear);

            switch (schedule.type?.ToLowerInvariant())
            {
                case "fixed_date":
                    state.WorldFlags[$"schedule_fired:{def.eventId}:{yearNumber}"] = "true";
                    break;
                case "lunar_phase":
                    // Same divisor as IsLunarPhaseDue so the check finds this key.
                    state.WorldFlags[$"schedule_fired:{def.eventId}:lunar:{Math.Floor(currentDays / 7.38)}"] = "true";
                    break;
                case "seasonal":
                    string season = sapi.World.Calendar.GetSeason(sapi.World.DefaultSpawnPosition.AsBlockPos)
                        .ToString().ToLowerInvariant();
                    string seasonVal = schedule.season?.ToLowerInvariant() ?? "";
                    if (seasonVal == "season_start" || seasonVal == "season_end")
                    {
                        // Falls back to the current season when seasonName is missing, although
                        // IsSeasonalDue never fires without it.
                        string seasonName = schedule.seasonName?.ToLowerInvariant() ?? season;
                        state.WorldFlags[$"schedule_fired:{def.eventId}:{seasonVal}:{seasonName}:{yearNumber}"] = "true";
                    }
                    else
                    {
                        state.WorldFlags[$"schedule_fired:{def.eventId}:{season}:{yearNumber}"] = "true";
                    }
                    break;
            }

            // Fired flags are never cleaned up; one is added per firing window.
            stateDirty = true;
        }

        // ─── Timeline ──────────────────────────────────────────────────

        /// <summary>
        /// Records a world event in the timeline.
        /// </summary>
        private void RecordEventInTimeline(WorldEventDefinition def, bool wasPrevented, string preventedByQuestId = null)
        {
            // Called from EndActiveEvent while ActiveEventStartHours still belongs to the ending
            // event.
            var record = new WorldEventRecord
            {
                eventId = def.eventId,
                startHours = state.ActiveEventStartHours,
                endHours = sapi.World.Calendar.TotalHours,
                wasPrevented = wasPrevented,
                preventedByQuestId = preventedByQuestId,
                consequencesApplied = new List<string>()
            };

            // Track which consequences were applied (for cascade tracking)
            if (!wasPrevented && def.consequences != null)
            {
                foreach (var c in def.consequences)
                {
                    if (c != null) record.consequencesApplied.Add($"{c.type}:{c.target}");
                }
            }

            state.Timeline.Add(record);

            // Trim old timeline records
            while (state.Timeline.Count > coreConfig.MaxTimelineRecords)
            {
                // RemoveAt(0) shifts the list each time; the trim runs at most a few times per
                // call.
                state.Timeline.RemoveAt(0);
            }

            stateDirty = true;
        }

        /// <summary>
        /// Returns the full timeline (read-only).
        /// </summary>
        public IReadOnlyList<WorldEventRecord> GetTimeline()
        {
            return state.Timeline.AsReadOnly();
        }

        /// <summary>
        /// Returns timeline entries for a specific event type.
        /// </summary>
        public IEnumerable<WorldEventRecord> GetTimelineForEvent(string eventId)
        {
            return state.Timeline.Where(r => r.eventId == eventId);
        }

        /// <summary>
        /// Returns recent timeline entries (last N).
        /// </summary>
        public IEnumerable<WorldEventRecord> GetRecentEvents(int count)
        {
            // Returns at most count records; a count larger than the timeline returns all of them.
            return state.Timeline.Skip(Math.Max(0, state.Timeline.Count - count));
        }

        /// <summary>
        /// Returns timeline entries within a game-time range.
        /// </summary>
        public IEnumerable<WorldEventRecord> GetEventsInRange(double startHours, double endHours)
        {
            // Only records that both start and end inside the range are returned.
            return state.Timeline.Where(r => r.startHours >= startHours && r.endHours <= endHours);
        }

        /// <summary>
        /// Builds a cascade chain representation: event sequences connected by source->target.
        /// Returns list of chains, each chain is a list of timeline records.
        /// </summary>
        public List<List<WorldEventRecord>> GetCascadeChains()
        {
            var chains = new List<List<WorldEventRecord>>();
            // Tracked by index, so the same record is never placed in two chains.
            var processed = new HashSet<int>(); // indices of processed records

            for (int i = 0; i < state.Timeline.Count; i++)
            {
                if (processed.Contains(i)) continue;

                var record = state.Timeline[i];
                // Records with a cascade source are reached only through BuildChain from their
                // root.
                if (!string.IsNullOrEmpty(record.cascadeSourceEventId)) continue; // Cascade target, not a chain root

                // This is a chain root — build chain downward
                var chain = new List<WorldEventRecord> { record };
                processed.Add(i);

                // Find all events triggered by this one
                BuildChain(chain, record.eventId, processed);

                // Lone events are not reported as chains.
                if (chain.Count > 1) // Only include actual chains
                    chains.Add(chain);
            }

            return chains;
        }

        private void BuildChain(List<WorldEventRecord> chain, string sourceEventId, HashSet<int> processed)
        {
            // Find events whose cascadeSourceEventId matches our target
            for (int i = 0; i < state.Timeline.Count; i++)
            {
                if (processed.Contains(i)) continue;
                var candidate = state.Timeline[i];
                if (candidate.cascadeSourceEventId == sourceEventId)
                {
                    chain.Add(candidate);
                    processed.Add(i);
                    // Recursively extend chain
                    BuildChain(chain, candidate.eventId, processed);
                }
            }
        }

        /// <summary>
        /// Gets summary stats about the world event history.
        /// </summary>
        public WorldEventStats GetStats()
        {
            return new WorldEventStats
            {
                TotalEventsOccurred = state.Timeline.Count,
                TotalPrevented = state.Timeline.Count(r => r.wasPrevented),
                TotalUnprevented = state.Timeline.Count(r => !r.wasPrevented),
                ActiveConsequences = state.ActiveConsequences.Count,
                PendingCascades = state.PendingCascades.Count(p => !p.prevented),
                MostFrequentEvent = state.Timeline
                    .GroupBy(r => r.eventId)
                    .OrderByDescending(g => g.Count())
                    .FirstOrDefault()?.Key,
                LongestCascadeChain = GetCascadeChains()
                    .Select(c => c.Count)
                    .DefaultIfEmpty(0)
                    .Max()
            };
        }

        /// <summary>
        /// Formats the timeline as a human-readable string for chat display.
        /// </summary>
        public string FormatTimelineSummary(int lastN = 10)
        {
            // Oldest first among the last N records.
            var recent = GetRecentEvents(lastN).ToList();
            if (recent.Count == 0) return "No world events have occurred yet.";

            var lines = new List<string>();
            lines.Add($"<font color=\"#FFD700\"><strong>— World Event Timeline (last {recent.Count}) —</strong></font>");

            foreach (var record in recent)
            {
                var def = eventDefinitions.FirstOrDefault(e => e.eventId == record.eventId);
                // Records without a definition, such as emergency quest entries, show their raw
                // id.
                string name = def != null ? sapi.World.Config.GetString(def.nameKey, def.eventId) : record.eventId;
                string status = record.wasPrevented ? "<font color=\"#00FF7F\">[PREVENTED]</font>" : "<font color=\"#FF6347\">[OCCURRED]</font>";
                string cascadeTag = !string.IsNullOrEmpty(record.cascadeSourceEventId) ? " ← cascade" : "";

                lines.Add($"  {status} {name}{cascadeTag}");

                // consequencesApplied is always set by the two recording paths here, but records
                // from other paths may have it null.
                if (record.consequencesApplied.Count > 0)
                {
                    lines.Add($"    - Consequences: {record.consequencesApplied.Count} world changes");
                }
            }

            // Summary
            var stats = GetStats();
            lines.Add($"\n<font color=\"#B0C4DE\">Total: {stats.TotalEventsOccurred} events | {stats.TotalPrevented} prevented | {stats.ActiveConsequences} active consequences</font>");

            return string.Join("\n", lines);
        }

        // ─── Triggered Events ─────────────────────────────────────────

        /// <summary>
        /// Triggers a world event by ID if its TriggerDefinition conditions are met.
        /// Returns true if the event was successfully triggered.
        /// </summary>
        public bool TryTriggerEvent(string eventId, string triggeringPlayerUid, string triggerContext = null)
        {
            // Cannot trigger if another event is active
            if (state.ActiveEvent != null)
            {
                if (debug) QuestLog.Important("encounter/challenges", "[WorldEvents:Trigger] Cannot trigger '{0}' — another event is active.", eventId);
                return false;
            }

            var def = eventDefinitions.FirstOrDefault(e => e.eventId == eventId);
            if (def?.trigger == null)
            {
                if (debug) QuestLog.Important("encounter/challenges", "[WorldEvents:Trigger] Event '{0}' has no trigger definition.", eventId);
                return false;
            }

            // Check cooldown
            float cooldownHours = def.trigger.cooldownHours > 0
                ? def.trigger.cooldownHours
                : def.cooldownMinutes / 60f;

            if (state.EventCooldowns.TryGetValue(def.eventId, out double lastFired))
            {
                double currentHours = sapi.World.Calendar.TotalHours;
                if (currentHours - lastFired < cooldownHours)
                {
                    if (debug) QuestLog.Important("encounter/challenges", "[WorldEvents:Trigger] Event '{0}' on trigger cooldown.", eventId);
                    return false;
                }
            }

            // Check min players
            if (def.trigger.minPlayers > 0)
            {
                // Uses the quest system's online count, the same one ProcessPendingCascades uses.
                int onlineCount = QuestOnlinePlayers.Count;
                if (onlineCount < def.trigger.minPlayers)
                {
                    if (debug) QuestLog.Important("encounter/challenges", "[WorldEvents:Trigger] Event '{0}' requires {1} players, only {2} online.",
                        eventId, def.trigger.minPlayers, onlineCount);
                    return false;
                }
            }

            // Check conditions
            if (!AreConditionsMet(def))
            {
                if (debug) QuestLog.Important("encounter/challenges", "[WorldEvents:Trigger] Conditions not met for event '{0}'.", eventId);
                return false;
            }

            // All checks passed — start the event
            double nowHours = sapi.World.Calendar.TotalHours;
            // Player triggers start a new cascade chain.
            currentCascadeDepth = 0;
            // StartEvent already announces the start and publishes "worldevent.started"; the
            // trigger adds its own line and hook below.
            StartEvent(def, nowHours);

            // Announce (unless silent)
            if (def.trigger.announceTrigger)
            {
                // Falls back to the uid when the triggering player has gone offline.
                var triggeringPlayer = QuestOnlinePlayers.GetByUid(triggeringPlayerUid);
                string playerName = triggeringPlayer?.PlayerName ?? triggeringPlayerUid;
                string name = sapi.World.Config.GetString(def.nameKey, def.eventId);

                foreach (var player in QuestOnlinePlayers.All)
                {
                    if (player is IServerPlayer sp)
                    {
                        sp.SendMessage(GlobalConstants.GeneralChatGroup,
                            $"<font color=\"#FF6B35\"><strong>[World Event]</strong></font> " +
                            $"<font color=\"#FFA07A\">{name} has been triggered by {playerName}!</font>",
                            EnumChatType.Notification);
                    }
                }
            }

            // Publish hook
            PublishEventHook("worldevent.player.triggered", def);

            if (debug) QuestLog.Important("encounter/challenges", "[WorldEvents:Trigger] Event '{0}' triggered by player '{1}'.",
                eventId, triggeringPlayerUid);
            return true;
        }

        /// <summary>
        /// Returns all event definitions that have a trigger definition.
        /// </summary>
        public IEnumerable<WorldEventDefinition> GetTriggerableEvents()
        {
            return eventDefinitions.Where(e => e?.trigger != null);
        }

        /// <summary>
        /// Returns true if the specified event can be triggered right now (cooldown, conditions, etc.).
        /// </summary>
        public bool CanTriggerNow(string eventId)
        {
            // Same checks in the same order as TryTriggerEvent, without logging or side effects.
            var def = eventDefinitions.FirstOrDefault(e => e.eventId == eventId);
            if (def?.trigger == null) return false;
            if (state.ActiveEvent != null) return false;

            float cooldownHours = def.trigger.cooldownHours > 0
                ? def.trigger.cooldownHours
                : def.cooldownMinutes / 60f;

            if (state.EventCooldowns.TryGetValue(def.eventId, out double lastFired))
            {
                double nowHours = sapi.World.Calendar.TotalHours;
                if (nowHours - lastFired < cooldownHours) return false;
            }

            if (def.trigger.minPlayers > 0)
            {
                if (QuestOnlinePlayers.Count < def.trigger.minPlayers) return false;
            }

            return AreConditionsMet(def);
        }

        // ─── Event Zones (spatial scoping) ─────────────────────────────────

        private Vintagestory.API.MathTools.Vec3d ResolveZoneAnchor(EventZone zone)
        {
            // A zone without a target has no anchor, and callers then treat everyone as in the
            // zone.
            if (zone == null || string.IsNullOrEmpty(zone.target)) return null;

            switch (zone.anchorType?.ToLowerInvariant())
            {
                case "coords":
                    return ParseCoords(zone.target);

                case "block":
                    return FindBlockPosition(zone.target);

                case "poi":
                    // POI lookup — stored in worldFlags as "poi_coords:{name}" => "x,y,z"
                    string poiKey = $"poi_coords:{zone.target}";
                    if (state.WorldFlags.TryGetValue(poiKey, out string poiCoords))
                    {
                        return ParseCoords(poiCoords);
                    }
                    // Fallback: search the spawn neighborhood for the POI's block code
                    return FindBlockPosition(zone.target);

                default:
                    // Default to coords
                    return ParseCoords(zone.target);
            }
        }

        private Vintagestory.API.MathTools.Vec3d ParseCoords(string coordsStr)
        {
            if (string.IsNullOrEmpty(coordsStr)) return null;
            var parts = coordsStr.Split(',');
            // At least x and y are required. Only x and z are used for zone distance, so a
            // two-part string places z at 0.
            if (parts.Length < 2) return null;
            // double.TryParse uses the current culture, so a locale with a decimal comma can
            // misread values such as "10.5".
            if (!double.TryParse(parts[0], out double x)) return null;
            if (!double.TryParse(parts[1], out double y)) return null;
            double z = parts.Length >= 3 && double.TryParse(parts[2], out double zz) ? zz : 0;
            return new Vintagestory.API.MathTools.Vec3d(x, y, z);
        }

        private Vintagestory.API.MathTools.Vec3d FindBlockPosition(string blockCode)
        {
            if (string.IsNullOrEmpty(blockCode)) return null;
            try
            {
                var block = sapi.World.BlockAccessor.GetBlock(new AssetLocation(blockCode));
                // An unknown block code resolves to id 0 and is treated as not found.
                int blockId = block?.Id ?? 0;
                if (blockId == 0) return null;

                // Search around the default spawn position for a matching block (within 64 blocks)
                var spawn = sapi.World.DefaultSpawnPosition;
                // A coarse 9 by 9 grid, every 16 blocks within 64 of spawn, checking only y = 0.
                // Blocks elsewhere are not found.
                for (int dx = -64; dx <= 64; dx += 16)
                {
                    for (int dz = -64; dz <= 64; dz += 16)
                    {
                        var pos = new Vintagestory.API.MathTools.BlockPos((int)spawn.X + dx, 0, (int)spawn.Z + dz, 0);
                        var chunkBlock = sapi.World.BlockAccessor.GetBlock(pos);
                        if (chunkBlock?.Id == blockId)
                        {
                            // Found a matching block — return the surface position above it
                            int surfaceY = sapi.World.BlockAccessor.GetTerrainMapheightAt(pos);
                            return new Vintagestory.API.MathTools.Vec3d(pos.X + 0.5, surfaceY + 1, pos.Z + 0.5);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, for example from a malformed asset location, are logged and treated
                // as not found.
                QuestLog.Swallow(ex, "quests/quest-events", "[WorldEventSystem]", null);
            }
            return null;
        }

        /// <summary>
        /// Checks if a player is within the active event's zone radius.
        /// If no zone is defined, all players are considered in-zone (global event).
        /// </summary>
        public bool IsPlayerInZone(string playerUID)
        {
            // Zone checks always refer to the active event; there is no per-event variant.
            if (state.ActiveEvent?.zone == null) return true; // No zone = global event, everyone is in

            var zone = state.ActiveEvent.zone;
            // Resolved on every call; block anchors repeat the grid search each time.
            var anchor = ResolveZoneAnchor(zone);
            // An anchor that cannot be resolved counts everyone as in the zone.
            if (anchor == null) return true; // Could not resolve anchor = fail-open (all in zone)

            var player = QuestOnlinePlayers.GetByUid(playerUID);
            // Offline players or players without an entity are out of the zone.
            if (player?.Entity == null) return false;

            double dx = player.Entity.Pos.X - anchor.X;
            double dz = player.Entity.Pos.Z - anchor.Z;
            // Horizontal distance only; height does not matter. For example, radius 50 includes a
            // player at dx 30, dz 40 (distance 50).
            double distSq = dx * dx + dz * dz;
            double radiusSq = zone.radius * zone.radius;

            return distSq <= radiusSq;
        }

        /// <summary>
        /// Gets all online players within the active event's zone.
        /// If no zone is defined, returns all online players.
        /// </summary>
        public IServerPlayer[] GetPlayersInZone()
        {
            if (state.ActiveEvent?.zone == null)
            {
                // QuestOnlinePlayers.All may hold non-IServerPlayer entries here, unlike the
                // filtered branch below.
                return QuestOnlinePlayers.All.ToArray();
            }

            // Non-server players are dropped before the zone test.
            return QuestOnlinePlayers.All.OfType<IServerPlayer>()
                .Where(p => IsPlayerInZone(p.PlayerUID))
                .ToArray();
        }

        /// <summary>
        /// Gets the event zone anchor position for the active event, or null if no zone.
        /// </summary>
        public Vintagestory.API.MathTools.Vec3d GetActiveZoneAnchor()
        {
            if (state.ActiveEvent?.zone == null) return null;
            return ResolveZoneAnchor(state.ActiveEvent.zone);
        }

        /// <summary>
        /// Gets the event zone radius for the active event, or -1 if no zone.
        /// </summary>
        public float GetActiveZoneRadius()
        {
            // -1 marks "no zone"; a zone with radius 0 only includes players at the exact anchor
            // column.
            return state.ActiveEvent?.zone?.radius ?? -1f;
        }

        // ─── Hook Publishing ──────────────────────────────────────────

        /// <summary>
        /// Payload published via hooks when world events start, end, or are triggered.
        /// </summary>
        public class WorldEventHookPayload : ArcanumLib.Events.IEvent
        {
            /// <summary>
            /// Field names are the public contract for hook listeners.
            /// </summary>
            public string eventId;          // Event definition ID (e.g., "dragon_raid")
            public string packId;           // Which pack defined this event (null for builtin)
            public string severity;         // "minor", "moderate", "major", "catastrophic"
            public string phaseId;          // Current phase ID (null if no phases)
            public bool wasPrevented;       // Was this event prevented by community quests?
            public string preventedByQuestId; // Which quest prevented it
            public double startHours;       // When the event started (game hours)
            public double endHours;         // When the event ended (game hours)
            public string[] tags;            // Active tags for filtering
        }

        /// <summary>
        /// Hook name constants.
        /// </summary>
        public static class WorldEventHookNames
        {
            public const string EventStarted = "worldevent.started";
            public const string EventEnded = "worldevent.ended";
            public const string EventPrevented = "worldevent.prevented";
            public const string EventFailed = "worldevent.failed";
            public const string PhaseChanged = "worldevent.phase.changed";
            public const string ScheduledEventFired = "worldevent.scheduled.fired";
            public const string PlayerTriggered = "worldevent.player.triggered";
        }

        /// <summary>
        /// Publishes a world event hook. Called from StartEvent, EndActiveEvent,
        /// and trigger event paths so pack mods can react to world event lifecycle.
        /// </summary>
        private void PublishEventHook(string hookName, WorldEventDefinition def, bool wasPrevented = false, string preventedByQuestId = null, string phaseId = null)
        {
            try
            {
                // startHours is read from state, so during EndActiveEvent it is the ending event's
                // start; for a prevented hook it is the same.
                var payload = new WorldEventHookPayload
                {
                    eventId = def?.eventId,
                    packId = def?.packId,
                    severity = def?.severity,
                    phaseId = phaseId,
                    wasPrevented = wasPrevented,
                    preventedByQuestId = preventedByQuestId,
                    startHours = state.ActiveEventStartHours,
                    endHours = sapi.World.Calendar.TotalHours,
                    tags = def?.tags
                };
                // Publishing errors from listeners are caught so a broken listener cannot abort
                // starting or ending an event.
                QuestEvents.Publish(hookName, payload);
            }
            catch (Exception ex)
            {
                if (debug) QuestLog.Warning("encounter/combat", "[WorldEvents:Hooks] Failed to publish hook '{0}': {1}", hookName, ex);
            }
        }
    }
}
