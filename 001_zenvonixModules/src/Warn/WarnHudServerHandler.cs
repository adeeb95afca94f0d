/*
 * Relays server warnings to the client HUD. Initialize registers the cyterexwarnhud channel for
 * WarnHudPacket, then a tick listener calls TrySubscribe every second until reflection finds the
 * IWarnClientNotifications service and hooks its WarningIssued event. Each event's payload is read
 * field by field through reflection, turned into a localized packet in BuildPacket, and sent only
 * to the target player if that player is online. Events arriving before the channel exists are
 * dropped. Dispose unhooks the handler and removes the listener.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using CyterexServerMods.Core;

namespace zenvonix.Modules.Warn
{
    public class WarnHudServerHandler : IDisposable
    {
        private readonly ICoreServerAPI _sapi;
        private IServerNetworkChannel _serverChannel;
        private const string LangPrefix = "zenvonix:";

        // Reflection references to the IWarnClientNotifications instance and its event
        private object _notifications;
        private EventInfo _warningIssuedEvent;
        private Delegate _warningIssuedHandler;

        /// <summary>
        /// Polling listener id. It is removed on a successful subscribe and again in Dispose.
        /// </summary>
        private long _tickListenerId;

        public WarnHudServerHandler(ICoreServerAPI sapi)
        {
            _sapi = sapi;
        }

        public void Initialize()
        {
            _serverChannel = _sapi.Network.RegisterChannel("cyterexwarnhud")
                .RegisterMessageType<WarnHudPacket>();

            // Deferred retry loop: wait for CyterexServerMods.Warn to finish initializing
            _tickListenerId = _sapi.Event.RegisterGameTickListener(_ => TrySubscribe(), 1000);
        }

        private void TrySubscribe()
        {
            // Once a notifications instance is found, later ticks do nothing.
            if (_notifications != null) return;

            try
            {
                // Types are looked up by name at runtime. Until both resolve, the method returns
                // and the next tick tries again.
                Type modServicesType = AccessTools.TypeByName("CyterexServerMods.Core.ModServices");
                Type interfaceType = AccessTools.TypeByName("CyterexServerMods.Modules.Warn.IWarnClientNotifications");
                if (modServicesType == null || interfaceType == null) return;

                // Prefers a Get(Type) overload and otherwise takes any method named Get, such as a
                // generic Get<T>().
                MethodInfo getGenericMethod = AccessTools.Method(modServicesType, "Get", new Type[] { typeof(Type) })
                    ?? AccessTools.Method(modServicesType, "Get");
                if (getGenericMethod == null) return;

                MethodInfo getMethod = getGenericMethod.IsGenericMethodDefinition
                    ? getGenericMethod.MakeGenericMethod(interfaceType)
                    : getGenericMethod;

                // A generic Get is closed over the interface type and called with no arguments. A
                // non-generic Get receives the interface type as its argument. Both are invoked as
                // static methods.
                _notifications = getMethod.Invoke(null, getGenericMethod.GetParameters().Length == 0 ? null : new object[] { interfaceType });
                if (_notifications == null) return;

                _warningIssuedEvent = AccessTools.Event(_notifications.GetType(), "WarningIssued");
                if (_warningIssuedEvent == null) return;

                MethodInfo handlerMethod = typeof(WarnHudServerHandler).GetMethod("OnWarningIssued", BindingFlags.NonPublic | BindingFlags.Instance);
                if (handlerMethod == null) return;

                // The delegate is bound to this instance, so OnWarningIssued's single object
                // parameter must fit the event's handler type. Any exception in these steps is
                // caught and logged at debug level below.
                _warningIssuedHandler = Delegate.CreateDelegate(_warningIssuedEvent.EventHandlerType, this, handlerMethod);
                _warningIssuedEvent.AddEventHandler(_notifications, _warningIssuedHandler);

                _sapi.Event.UnregisterGameTickListener(_tickListenerId);
                _sapi.Logger.Notification("[WarnHud] Subscribed to warning notifications");
            }
            catch (Exception ex)
            {
                _sapi.Logger.Debug("[WarnHud] Waiting for CyterexServerMods Warn service: {0}", ex.Message);
            }
        }

        private void OnWarningIssued(object data)
        {
            if (_serverChannel == null || data == null) return;

            // The target is matched by UID against players currently online. A missing field or an
            // offline player drops the warning.
            string targetUid = (string)AccessTools.Field(data.GetType(), "TargetPlayerUid")?.GetValue(data);
            var player = _sapi.World.AllOnlinePlayers.FirstOrDefault(p => p.PlayerUID == targetUid) as IServerPlayer;
            if (player == null) return;

            WarnHudPacket packet = BuildPacket(data);
            _serverChannel.SendPacket(packet, player);
        }

        private WarnHudPacket BuildPacket(object data)
        {
            var type = data.GetType();
            // Each field missing from the payload type defaults to 0 or "" through the
            // null-coalescing operator before the cast.
            int durationMinutes = (int)(AccessTools.Field(type, "DurationMinutes")?.GetValue(data) ?? 0);
            string actionName = (string)(AccessTools.Field(type, "Action")?.GetValue(data) ?? "");
            int heat = (int)(AccessTools.Field(type, "EffectiveHeat")?.GetValue(data) ?? 0);
            string reason = (string)(AccessTools.Field(type, "Reason")?.GetValue(data) ?? "");

            // No duration text is produced for zero or negative minutes.
            string duration = durationMinutes > 0
                ? FormatDuration(TimeSpan.FromMinutes(durationMinutes))
                : "";

            string action;
            // Action names are matched case-insensitively. Mute and ban get the formatted duration
            // as a lang argument, and any other name gets the generic notify text.
            switch (actionName.ToLowerInvariant())
            {
                case "mute":
                    action = Lang.Get(LangPrefix + "warn-hud-mute", duration);
                    break;
                case "ban":
                    action = Lang.Get(LangPrefix + "warn-hud-ban", duration);
                    break;
                default:
                    action = Lang.Get(LangPrefix + "warn-hud-notify");
                    break;
            }

            string title = Lang.Get(LangPrefix + "warn-hud-title");
            string message = Lang.Get(LangPrefix + "warn-hud-message", heat);

            // Accent by heat: 7 or more gives #FF4444, 3 to 6 gives #FF9F43, below 3 gives
            // #FF6B6B. For example, heat 5 gives #FF9F43.
            return new WarnHudPacket
            {
                Title = title,
                Message = message,
                Reason = reason,
                EffectiveHeat = heat,
                Action = action,
                Duration = duration,
                DisplaySeconds = 8f,
                AccentColorHex = heat >= 7 ? "#FF4444" : (heat >= 3 ? "#FF9F43" : "#FF6B6B")
            };
        }

        /// <summary>
        /// Picks the largest unit present. 1500 min gives the days template with (1, 1, 0), 90 min
        /// gives hours (1, 30), and 45 min gives minutes (45).
        /// </summary>
        private static string FormatDuration(TimeSpan span)
        {
            if (span.TotalDays >= 1)
                return Lang.Get(LangPrefix + "warn-hud-duration-days", (int)span.TotalDays, span.Hours, span.Minutes);
            if (span.TotalHours >= 1)
                return Lang.Get(LangPrefix + "warn-hud-duration-hours", span.Hours, span.Minutes);
            return Lang.Get(LangPrefix + "warn-hud-duration-minutes", span.Minutes);
        }

        public void Dispose()
        {
            // The handler is removed only if subscription fully completed, and any failure during
            // removal is ignored. The tick listener is removed regardless.
            if (_notifications != null && _warningIssuedEvent != null && _warningIssuedHandler != null)
            {
                try
                {
                    _warningIssuedEvent.RemoveEventHandler(_notifications, _warningIssuedHandler);
                }
                catch { }
            }
            _sapi.Event.UnregisterGameTickListener(_tickListenerId);
        }
    }
}
