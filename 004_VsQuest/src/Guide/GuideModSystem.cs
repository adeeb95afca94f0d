/*
 * Wires the guide feature into the mod lifecycle and carries its network traffic. GuideModSystem
 * registers the anchor block entity early, loads guide points and opens the channel on both sides,
 * and loads anchors, commands and quest actions on the server. GuideNetwork runs one channel: the
 * client asks for points, the server answers with a per-player list marked available or locked
 * with quest progress, and the client opens a GuidePointsGui from that answer. Teleport requests
 * run the teleport quest action on the server, and teleport effect packets reaching the client are
 * re-raised as the OnTeleportFx event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Guide
{
    public class GuideModSystem : ModSystem
    {
        public override void StartPre(ICoreAPI api)
        {
            // Registered in StartPre, ahead of every Start method below.
            api.RegisterBlockEntityClass("VsQuest.Guide.BlockEntityGuideAnchor", typeof(BlockEntityGuideAnchor));
        }

        public override void Start(ICoreAPI api)
        {
            // Points are loaded before the channel opens, because the server handlers read
            // GuidePointManager.
            GuidePointManager.Load(api);
            GuideNetwork.Init(api);
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            GuideAnchorManager.Load(sapi);
            GuideCommands.Register(sapi);
            GuideActionRegistrar.RegisterGuideActions(sapi);
        }
    }

    public static class GuideNetwork
    {
        public const string ChannelName = "cyterexguide";

        /// <summary>
        /// Only one of the two channel fields is set on any side, depending on where Init ran.
        /// </summary>
        private static IClientNetworkChannel clientChannel;
        private static IServerNetworkChannel serverChannel;
        /// <summary>
        /// Holds the latest dialog so that a new response replaces it instead of opening a second
        /// window.
        /// </summary>
        private static GuidePointsGui openDialog;

        /// <summary>
        /// Fired on the client when the server broadcasts a teleport fog packet.
        /// GuideFogSystem subscribes to this to drive the ambient overlay.
        /// </summary>
        public static event Action<GuideTeleportFxPacket> OnTeleportFx;

        public static void Init(ICoreAPI api)
        {
            if (api.Side == EnumAppSide.Server && api is ICoreServerAPI sapi)
            {
                serverChannel = sapi.Network.RegisterChannel(ChannelName)
                    .RegisterMessageType<GuidePointsRequestPacket>()
                    .RegisterMessageType<GuidePointsResponsePacket>()
                    .RegisterMessageType<GuideTeleportRequestPacket>()
                    .RegisterMessageType<GuideTeleportFxPacket>()
                    .SetMessageHandler<GuidePointsRequestPacket>(
                        (player, _) => OnPointsRequest(player, sapi))
                    .SetMessageHandler<GuideTeleportRequestPacket>(
                        (player, msg) => OnTeleportRequest(player, sapi, msg));
            }
            else if (api.Side == EnumAppSide.Client && api is ICoreClientAPI capi)
            {
                // Registers the same four message types in the same order as the server branch, so
                // any added type belongs in both lists at the same place.
                clientChannel = capi.Network.RegisterChannel(ChannelName)
                    .RegisterMessageType<GuidePointsRequestPacket>()
                    .RegisterMessageType<GuidePointsResponsePacket>()
                    .RegisterMessageType<GuideTeleportRequestPacket>()
                    .RegisterMessageType<GuideTeleportFxPacket>()
                    .SetMessageHandler<GuidePointsResponsePacket>(msg => OnPointsResponse(capi, msg))
                    .SetMessageHandler<GuideTeleportFxPacket>(msg => OnTeleportFx?.Invoke(msg));
            }
        }

        public static void RequestPoints(ICoreClientAPI capi)
        {
            // Returns silently if Init has not run on the client.
            if (clientChannel is null) return;
            clientChannel.SendPacket(new GuidePointsRequestPacket());
        }

        public static void RequestTeleport(ICoreClientAPI capi, string pointId)
        {
            // Blank point ids are never sent.
            if (clientChannel is null || string.IsNullOrWhiteSpace(pointId)) return;
            clientChannel.SendPacket(new GuideTeleportRequestPacket { PointId = pointId });
        }

        public static void SendGuidePoints(IServerPlayer player, ICoreServerAPI sapi)
        {
            if (player?.Entity is null) return;

            // Quest ids the player has completed, read from watched attributes; a missing or null
            // array becomes empty.
            var completed = player.Entity.WatchedAttributes.GetStringArray("brinevan:playercompleted", Array.Empty<string>())
                            ?? Array.Empty<string>();

            var response = new GuidePointsResponsePacket();
            foreach (var point in GuidePointManager.AllPoints)
            {
                var hasPos = GuidePointManager.TryGetPosition(point, out var pos);
                string reason = "guidepoints-locked";
                // reason starts as the generic locked key, and IsAvailable may replace it through
                // its out parameter. When there is no position, IsAvailable is never called
                // because of the short-circuit, and the reason becomes the no-position key.
                var ok = hasPos && GuidePointManager.IsAvailable(point, player, sapi, out reason);
                if (!hasPos)
                {
                    ok = false;
                    reason = "guidepoints-no-position";
                }

                var requiredIds = point.RequiredCompletedQuests ?? new List<string>();
                var requiredSubs = point.RequiredCompletedQuestContains ?? new List<string>();
                // Ids match exactly, ignoring case, while substrings match anywhere in a completed
                // id. For example, required ids ["a","b"] with completed ["A"] give matched ["a"].
                // Blank substrings never match.
                var matchedIds = requiredIds.Where(req => completed.Any(q => string.Equals(q, req, StringComparison.OrdinalIgnoreCase))).ToList();
                var matchedSubs = requiredSubs.Where(sub => completed.Any(q => !string.IsNullOrWhiteSpace(sub) && q.Contains(sub, StringComparison.OrdinalIgnoreCase))).ToList();

                response.Points.Add(new GuidePointClientData
                {
                    Id = point.Id,
                    Name = point.Name,
                    Description = point.Description,
                    Cost = point.Cost,
                    Currency = GuidePointManager.GetCurrency(point),
                    ItemCost = point.ItemCost,
                    ItemCostCount = point.ItemCostCount,
                    Available = ok,
                    ReasonKey = reason ?? "guidepoints-locked",
                    RequiredCompletedQuests = requiredIds,
                    CompletedRequiredQuests = matchedIds,
                    RequiredCompletedQuestContains = requiredSubs,
                    SatisfiedContains = matchedSubs,
                    X = hasPos ? (int)pos.X : point.X,
                    Y = hasPos ? (int)pos.Y : point.Y,
                    Z = hasPos ? (int)pos.Z : point.Z,
                    Dimension = point.Dimension,
                });
            }

            // The channel is looked up by name when sending, and nothing is sent if it is not
            // registered.
            var serverChannel = sapi.Network.GetChannel(ChannelName);
            if (serverChannel is null) return;
            serverChannel.SendPacket(response, player);
        }

        private static void OnPointsRequest(IServerPlayer player, ICoreServerAPI sapi)
        {
            SendGuidePoints(player, sapi);
        }

        private static void OnTeleportRequest(IServerPlayer player, ICoreServerAPI sapi, GuideTeleportRequestPacket msg)
        {
            try
            {
                var action = new TeleportToGuidePointAction();
                // The teleport runs through the quest action, with no quest message and the point
                // id as its only argument. Any exception is logged on the server and nothing is
                // sent back to the client.
                action.Execute(sapi, null, player, new[] { msg.PointId });
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[GuideNetwork] Teleport failed for {0}: {1}", player?.PlayerName, ex);
            }
        }

        private static void OnPointsResponse(ICoreClientAPI capi, GuidePointsResponsePacket msg)
        {
            if (msg is null) return;
            // The dialog is built inside a main-thread task; the string names that task.
            capi.Event.EnqueueMainThreadTask(() =>
            {
                try
                {
                    // The previous dialog is closed before the new one opens, so openDialog always
                    // refers to the newest window.
                    openDialog?.TryClose();
                    var dialog = new GuidePointsGui(capi, msg.Points ?? new List<GuidePointClientData>());
                    openDialog = dialog;
                    dialog.TryOpen();
                }
                catch (Exception ex)
                {
                    capi.Logger.Error("[GuideNetwork] Failed to open guide GUI: {0}", ex);
                }
            }, "cyterex-guide-open-gui");
        }
    }

    public class GuideOpenGuiAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            // Needs the server API and a live player entity; otherwise nothing is sent.
            if (sapi is null || player?.Entity is null) return;
            GuideNetwork.SendGuidePoints(player, sapi);
        }
    }

    // -----------------------------------------------------------------------
    // Packets
    // -----------------------------------------------------------------------

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GuidePointClientData
    {
        /// <summary>
        /// Strings start empty and lists start as new instances, so a newly constructed object has
        /// no null members.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int Cost { get; set; }
        public string Currency { get; set; } = "";
        public string ItemCost { get; set; } = "";
        public int ItemCostCount { get; set; }
        public bool Available { get; set; }
        public string ReasonKey { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Dimension { get; set; }

        // Quest requirements so the client can display locked/unlock progress.
        public List<string> RequiredCompletedQuests { get; set; } = new();
        /// <summary>
        /// The subset of RequiredCompletedQuests the player has finished, matched by exact id.
        /// </summary>
        public List<string> CompletedRequiredQuests { get; set; } = new();
        public List<string> RequiredCompletedQuestContains { get; set; } = new();
        /// <summary>
        /// The subset of RequiredCompletedQuestContains found inside at least one completed quest
        /// id.
        /// </summary>
        public List<string> SatisfiedContains { get; set; } = new();
    }

    /// <summary>
    /// Carries no data; its arrival alone makes the server send the point list.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GuidePointsRequestPacket
    {
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GuidePointsResponsePacket
    {
        /// <summary>
        /// One entry per point in GuidePointManager.AllPoints, in that order.
        /// </summary>
        public List<GuidePointClientData> Points { get; set; } = new();
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GuideTeleportRequestPacket
    {
        /// <summary>
        /// Handled on the server by OnTeleportRequest, which passes it unchanged to
        /// TeleportToGuidePointAction.
        /// </summary>
        public string PointId { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GuideTeleportFxPacket
    {
        /// <summary>true = departure from origin, false = arrival at destination</summary>
        public bool IsStart { get; set; }
        /// <summary>Fog color as packed int</summary>
        public int Color { get; set; }
        /// <summary>Fog density</summary>
        public float FogDensity { get; set; }
        /// <summary>Duration in milliseconds</summary>
        public int DurationMs { get; set; }
    }
}
