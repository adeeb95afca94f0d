/*
 * Server side of the encounter HUD feed. The base sync class builds a snapshot per player through
 * the supplied delegate with a rate limit, and this class provides the network channel and the
 * send step. The channel is looked up first and registered only if absent, so several syncs can
 * share one channel name.
 */
using System;
using ArcanumLib.Gui.Hud;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest.Systems.EncounterEngine;

public class EncounterHudSnapshotSync : HudSnapshotSync<EncounterHudSnapshot>
{
    public EncounterHudSnapshotSync(ICoreServerAPI sapi, string channelName, Func<IServerPlayer, EncounterHudSnapshot> buildSnapshot, int rateLimitMs = 500)
        : base(sapi, CreateChannel(sapi, channelName), buildSnapshot, rateLimitMs)
    {
    }

    private static IServerNetworkChannel CreateChannel(ICoreServerAPI sapi, string channelName)
    {
        var existing = sapi.Network.GetChannel(channelName);
        if (existing != null) return existing;

        // Registers the snapshot and both animation packet types on one channel; the client must
        // register the same types on this channel for them to decode.
        sapi.Network.RegisterChannel(channelName)
            .RegisterMessageType<EncounterHudSnapshot>()
            .RegisterMessageType<AmbientSpawnAnimationPacket>()
            .RegisterMessageType<EncounterDropAnimationPacket>();

        return sapi.Network.GetChannel(channelName);
    }

    protected override void SendPacket(string playerUid, EncounterHudSnapshot snapshot)
    {
        try
        {
            var sp = QuestOnlinePlayers.GetByUid(playerUid);
            // Sends only to players found online in the Playing state, and skips everyone else
            // silently.
            if (sp?.ConnectionState == EnumClientState.Playing)
                channel.SendPacket(snapshot, sp);
        }
        catch (Exception ex)
        {
            // A failed send is logged at debug level and not rethrown.
            QuestLog.Debug("encounter/combat", "[EncounterHudSnapshotSync] SendPacket failed for '{0}': {1}", playerUid, ex);
        }
    }
}
