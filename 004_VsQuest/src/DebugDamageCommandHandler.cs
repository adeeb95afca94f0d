using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Damage debugging: the players (by UID) who get a chat line for every hit they deal, and
    /// the line itself. The admin radial menu toggles a player in and out; the receive-damage
    /// patch reports the hits.
    /// </summary>
    public static class DebugDamageCommandHandler
    {
        public static readonly HashSet<string> EnabledPlayers = new HashSet<string>();

        public static void SendDamageMessage(ICoreServerAPI sapi, IServerPlayer player, Entity target, float damage, DamageSource source)
        {
            if (sapi == null || player == null || !EnabledPlayers.Contains(player.PlayerUID)) return;
            string name = target?.GetName() ?? target?.Code?.ToString() ?? "?";
            sapi.SendMessage(player, GlobalConstants.GeneralChatGroup,
                $"[DebugDamage] {name}: {damage:0.##} ({source?.Type})", EnumChatType.Notification);
        }
    }
}
