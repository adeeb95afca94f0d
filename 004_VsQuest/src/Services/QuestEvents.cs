/*
 * Routes quest events through the EventBusService registered with ArcanumServices. If none is
 * registered, a private instance is created on first use. Every member resolves the bus again on
 * each call, so publishers and subscribers meet only when both ran while the same instance was
 * current. Subscriptions made here always use normal priority.
 */
using System;
using System.Collections.Concurrent;
using ArcanumLib.Core;
using ArcanumLib.Events;

namespace VsQuest.Services;

public static class QuestEvents
{
    /// <summary>
    /// Created on first use and then reused. It is reached only while no registered service is
    /// found.
    /// </summary>
    private static EventBusService? _fallback;

    private static EventBusService Bus =>
        ArcanumServices.Get<EventBusService>()
        ?? (_fallback ??= new EventBusService());

    public static int Publish<T>(string tag, T payload) where T : IEvent
        => Bus.Publish<T>(tag, payload);

    public static int Publish<T>(T payload) where T : IEvent
        => Bus.Publish<T>(payload);

    public static int Publish(string tag, object payload)
        => Bus.Publish(tag, payload);

    public static EventBusSubscription Subscribe<T>(string tag, Action<T> handler) where T : IEvent
        => Bus.Subscribe<T>(tag, handler, EventBusPriority.Normal);

    public static EventBusSubscription Subscribe<T>(Action<T> handler) where T : IEvent
        => Bus.Subscribe<T>(handler, EventBusPriority.Normal);

    public static EventBusSubscription Subscribe(string tag, Action<object> handler)
        => Bus.Subscribe(tag, handler, EventBusPriority.Normal);

    public static void Clear<T>() where T : IEvent => Bus.Clear<T>();

    /// <summary>
    /// Clears only the bus that is current at the time of the call.
    /// </summary>
    public static void ClearAll() => Bus.ClearAll();

    public static int SubscriberCount<T>() where T : IEvent => Bus.SubscriberCount<T>();

    public static int SubscriberCount<T>(string tag) where T : IEvent => Bus.SubscriberCount<T>(tag);
}
