/*
 * Wraps the server API to push the two combat packet types to a single player. A null API is
 * rejected at construction.
 */
using System;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Combat
{
    /// <summary>
    /// Server-side sender for combat packets on the "brinevan:combat" channel.
    /// </summary>
    public class CombatPacketService
    {
        private readonly ICoreServerAPI _sapi;

        public CombatPacketService(ICoreServerAPI sapi)
        {
            _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
        }

        public void SendDeathRecap(IServerPlayer player, DeathRecapPacket packet)
        {
            // A null player makes ConnectionState null, which is not Playing, so absent players
            // and players not yet playing are skipped silently.
            if (player?.ConnectionState != Vintagestory.API.Server.EnumClientState.Playing) return;
            _sapi.Network.GetChannel("brinevan:combat").SendPacket(packet, player);
        }

        public void SendBossDefeated(IServerPlayer player, BossDefeatedPacket packet)
        {
            if (player?.ConnectionState != Vintagestory.API.Server.EnumClientState.Playing) return;
            _sapi.Network.GetChannel("brinevan:combat").SendPacket(packet, player);
        }
    }
}
