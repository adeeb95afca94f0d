/*
 * Exposes quest registration, event-bus subscriptions, player lookups and lifecycle hooks to other
 * code, mostly by forwarding calls to QuestSystem, its RegistryService, ObjectiveTrackerRegistry
 * and QuestEvents. It keeps two pieces of state of its own. The first is a list of IQuestHook
 * instances, which the internal Run methods call in registration order. The second is a map from
 * (event name, handler) to a subscription token, so a handler can later be unsubscribed. Before
 * hooks can veto an accept or completion by returning false; after hooks cannot. A hook that
 * throws is logged and skipped, and the remaining hooks still run.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Events;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest;
using VsQuest.Api;
using VsQuest.Services;
using VsQuest.Systems.Actions;
using VsQuest.Systems.Core;

namespace VsQuest.Api
{
    public class VsQuestApi : IVsQuestApi
    {
        private readonly QuestSystem _questSystem;
        private readonly ICoreAPI _api;

        /// <summary>
        /// Hooks run in the order they were registered, and RegisterHook prevents duplicates.
        /// </summary>
        private readonly List<IQuestHook> _hooks = new List<IQuestHook>();

        // Tracks ArcanumLib subscriptions made through this API instance so callers
        // can Unsubscribe by handler.
        private readonly Dictionary<(string eventName, Delegate handler), EventBusSubscription> _eventSubs
            = new Dictionary<(string, Delegate), EventBusSubscription>();

        internal VsQuestApi(QuestSystem questSystem, ICoreAPI api)
        {
            _questSystem = questSystem;
            _api = api;
        }

        public void RegisterQuest(Quest quest)
        {
            // Null quests and blank ids are dropped without logging. Every quest registered
            // through this path is tagged with the source "api".
            if (quest == null || string.IsNullOrWhiteSpace(quest.id)) return;
            _questSystem.RegistryService.RegisterQuest(quest, "api");
        }

        public void RegisterAction(string actionId, IQuestAction action)
        {
            _questSystem.RegistryService.RegisterAction(actionId, action);
        }

        public void RegisterObjective(string objectiveId, ActionObjectiveBase objective)
        {
            _questSystem.RegistryService.RegisterObjective(objectiveId, objective);
        }

        public void RegisterObjectiveTracker(string trackerType, ObjectiveTrackerFactoryFunc factory)
        {
            // Tracker factories go to ObjectiveTrackerRegistry through a static call, not through
            // QuestSystem.
            ObjectiveTrackerRegistry.Register(trackerType, factory);
        }

        public void RegisterModule(VsQuest.Systems.Interfaces.IQuestModule module)
        {
            _questSystem.RegisterModule(module);
        }

        public void UnregisterModule(string moduleId)
        {
            _questSystem.UnregisterModule(moduleId);
        }

        public void SubscribeEvent<TPayload>(string eventName, Action<TPayload> handler) where TPayload : IEvent
        {
            if (string.IsNullOrEmpty(eventName) || handler == null) return;
            EventBusSubscription sub = Services.QuestEvents.Subscribe(eventName, handler);
            // The key is the event name plus the handler. If the same handler subscribes twice to
            // one event, the newer token replaces the stored one. UnsubscribeEvent can then
            // dispose only the token that is still held.
            _eventSubs[(eventName, handler)] = sub;
        }

        public void PublishEvent<TPayload>(string eventName, TPayload payload) where TPayload : IEvent
        {
            Services.QuestEvents.Publish(eventName, payload);
        }

        public void UnsubscribeEvent<TPayload>(string eventName, Action<TPayload> handler) where TPayload : IEvent
        {
            if (string.IsNullOrEmpty(eventName) || handler == null) return;
            // The handler is cast to Delegate so the tuple matches the dictionary's key type.
            // Delegate equality compares method and target, so any equal delegate finds the entry.
            var key = (eventName, (Delegate)handler);
            if (_eventSubs.TryGetValue(key, out EventBusSubscription sub))
            {
                // The token is disposed before the key is removed, so a later SubscribeEvent with
                // the same handler starts from a clean slot.
                sub.Dispose();
                _eventSubs.Remove(key);
            }
        }

        public float GetPlaytimeHours(string playerUid)
        {
            return _questSystem.GetPlaytimeHours(playerUid);
        }

        public int GetLoginStreak(string playerUid)
        {
            return _questSystem.GetLoginStreak(playerUid);
        }

        public List<ActiveQuest> GetPlayerQuests(string playerUid)
        {
            return _questSystem.GetPlayerQuests(playerUid);
        }

        public Quest GetQuest(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId)) return null;
            // Unknown ids return null, the same as blank ids; no exception is thrown.
            if (_questSystem.QuestRegistry.TryGetValue(questId, out Quest quest)) return quest;
            return null;
        }

        public void RegisterHook(IQuestHook hook)
        {
            if (hook == null) return;
            // Contains uses the hook's equality check, so a hook already in the list is not added
            // again and runs only once per lifecycle point.
            if (!_hooks.Contains(hook)) _hooks.Add(hook);
        }

        public void UnregisterHook(IQuestHook hook)
        {
            _hooks.Remove(hook);
        }

        internal bool RunBeforeAccept(IServerPlayer player, Quest quest)
        {
            // This returns false at the first hook that returns false, and the hooks after it are
            // not called. Only if every hook allows the accept does it return true.
            return RunHooks("BeforeQuestAccept", hook => hook.BeforeQuestAccept(player, quest));
        }

        internal void RunAfterAccept(IServerPlayer player, Quest quest)
        {
            // The wrapper always returns true, so every after hook runs and the overall result is
            // discarded.
            RunHooks("AfterQuestAccept", hook => { hook.AfterQuestAccept(player, quest); return true; });
        }

        internal bool RunBeforeComplete(IServerPlayer player, Quest quest)
        {
            return RunHooks("BeforeQuestComplete", hook => hook.BeforeQuestComplete(player, quest));
        }

        internal void RunAfterComplete(IServerPlayer player, Quest quest)
        {
            RunHooks("AfterQuestComplete", hook => { hook.AfterQuestComplete(player, quest); return true; });
        }

        private bool RunHooks(string hookName, Func<IQuestHook, bool> invoker)
        {
            for (int i = 0; i < _hooks.Count; i++)
            {
                try
                {
                    if (!invoker(_hooks[i])) return false;
                }
                catch (Exception ex)
                {
                    // An exception counts neither as a veto nor as approval. The loop moves on to
                    // the next hook, so a Before hook that throws lets the action go ahead unless
                    // another hook vetoes it.
                    QuestLog.Warning("system/errors", "[VsQuestApi] {0} hook threw: {1}", hookName, ex);
                }
            }

            return true;
        }
    }
}
