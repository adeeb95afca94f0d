using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Damage debugging: the players who turned it on (admin radial menu) are told, in chat, of
    /// each hit they deal.
    /// </summary>
    public static class DebugDamageCommandHandler
    {
        public static readonly HashSet<string> EnabledPlayers = new HashSet<string>(StringComparer.Ordinal);

        public static void SendDamageMessage(ICoreServerAPI sapi, IServerPlayer player, Entity target, float damage, DamageSource damageSource)
        {
            if (player == null || target == null || !EnabledPlayers.Contains(player.PlayerUID)) return;
            string text = Lang.Get("brinevan:debugdamage-hit", target.GetName() ?? target.Code?.ToShortString(), damage.ToString("0.##"), damageSource?.Type.ToString() ?? "-");
            player.SendMessage(GlobalConstants.GeneralChatGroup, text, EnumChatType.Notification);
        }
    }
}
