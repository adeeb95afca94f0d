/*
 * Keeps per-player quest dialogue variables in step with quest events: the constructor subscribes
 * four handlers to the quest event bus, and each one looks up the online player by UID and drops
 * the event if the event or player is missing. Accepting and completing flip the active and
 * completed flags, removal clears the quest's state, and joining resyncs all active and completed
 * quests at once. Dispose must be called to unsubscribe the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Events;
using VsQuest.Events;
using VsQuest.Services;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class QuestDialogueVariables : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly QuestSystem questSystem;
        private readonly List<EventBusSubscription> _subscriptions = new();

        public QuestDialogueVariables(ICoreServerAPI sapi, QuestSystem questSystem)
        {
            this.sapi = sapi;
            this.questSystem = questSystem;
            _subscriptions.Add(QuestEvents.Subscribe<QuestEvent>("quest.accepted", OnQuestAccepted));
            _subscriptions.Add(QuestEvents.Subscribe<QuestEvent>("quest.completed", OnQuestCompleted));
            _subscriptions.Add(QuestEvents.Subscribe<QuestEvent>("quest.removed", OnQuestRemoved));
            _subscriptions.Add(QuestEvents.Subscribe<PlayerEvent>("player.join", OnPlayerJoin));
        }

        public void Dispose()
        {
            // Disposing each subscription detaches its handler; clearing the list makes a second
            // Dispose call do nothing.
            foreach (var subscription in _subscriptions)
                subscription.Dispose();
            _subscriptions.Clear();
        }

        private void OnQuestAccepted(QuestEvent e)
        {
            if (e == null) return;
            var player = QuestOnlinePlayers.GetByUid(e.PlayerUid);
            if (player == null) return;
            // Accepting sets the quest active and clears its completed flag, so a re-accepted
            // quest no longer reads as completed.
            QuestDialogueVariableHelper.SetQuestActive(sapi, player, e.QuestId, true);
            QuestDialogueVariableHelper.SetQuestCompleted(sapi, player, e.QuestId, false);
        }

        private void OnQuestCompleted(QuestEvent e)
        {
            if (e == null) return;
            var player = QuestOnlinePlayers.GetByUid(e.PlayerUid);
            if (player == null) return;
            QuestDialogueVariableHelper.SetQuestActive(sapi, player, e.QuestId, false);
            QuestDialogueVariableHelper.SetQuestCompleted(sapi, player, e.QuestId, true);
        }

        private void OnQuestRemoved(QuestEvent e)
        {
            if (e == null) return;
            var player = QuestOnlinePlayers.GetByUid(e.PlayerUid);
            if (player == null) return;
            QuestDialogueVariableHelper.RemoveQuestState(sapi, player, e.QuestId);
        }

        private void OnPlayerJoin(PlayerEvent e)
        {
            if (e == null) return;
            var player = QuestOnlinePlayers.GetByUid(e.PlayerUid);
            if (player == null) return;
            // Null-conditional calls let a missing quest system pass nulls through to the sync;
            // null or blank quest IDs are filtered out of the active list.
            var active = questSystem?.GetPlayerQuests(player.PlayerUID);
            var completed = questSystem?.GetNormalizedCompletedQuestIds(player);
            QuestDialogueVariableHelper.SyncAllForPlayer(sapi, player, active?.Select(q => q?.questId).Where(id => !string.IsNullOrWhiteSpace(id)), completed);
        }
    }
}
