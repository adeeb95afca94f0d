/*
 * Public API for other mods: it registers content, modules and hooks, publishes and subscribes
 * named events with typed payloads, and reads a player's playtime, login streak and quests.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using ArcanumLib.Events;
using VsQuest;
using VsQuest.Systems.Interfaces;

namespace VsQuest.Api
{
    public interface IVsQuestApi
    {
        void RegisterQuest(Quest quest);
        void RegisterAction(string actionId, IQuestAction action);
        void RegisterObjective(string objectiveId, ActionObjectiveBase objective);
        /// <summary>
        /// Each tracker factory turns an Objective into an IObjectiveTracker for the named tracker
        /// type.
        /// </summary>
        void RegisterObjectiveTracker(string trackerType, ObjectiveTrackerFactoryFunc factory);
        void RegisterModule(IQuestModule module);
        /// <summary>
        /// Modules are removed by their ModuleId string, while hooks are removed by passing the
        /// same instance.
        /// </summary>
        void UnregisterModule(string moduleId);

        void SubscribeEvent<TPayload>(string eventName, Action<TPayload> handler) where TPayload : IEvent;
        void PublishEvent<TPayload>(string eventName, TPayload payload) where TPayload : IEvent;
        void UnsubscribeEvent<TPayload>(string eventName, Action<TPayload> handler) where TPayload : IEvent;

        float GetPlaytimeHours(string playerUid);
        int GetLoginStreak(string playerUid);
        List<ActiveQuest> GetPlayerQuests(string playerUid);
        Quest GetQuest(string questId);

        void RegisterHook(IQuestHook hook);
        void UnregisterHook(IQuestHook hook);
    }
}
