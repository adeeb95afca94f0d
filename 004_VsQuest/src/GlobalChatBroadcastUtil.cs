using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Server-wide announcements: each online player gets the chat line made for their language
    /// (none when the text is null or their chat-notify settings exclude the scope), and the
    /// Discord text goes to the Discord sink a bridge mod may set (nothing is sent while none is set).
    /// </summary>
    public static class GlobalChatBroadcastUtil
    {
        /// <summary>Posts a message to Discord; null while no bridge is installed.</summary>
        public static Action<string, DiscordBroadcastKind> DiscordSink { get; set; }

        /// <summary>Posts a rich achievement embed on the priority channel; null while no bridge is installed.</summary>
        public static Func<DiscordAchievementInfo, bool> AchievementSink { get; set; }

        /// <summary>Posts a bounty board entry; null while no bridge is installed.</summary>
        public static Action<DiscordBountyPostInfo> BountySink { get; set; }

        public static void BroadcastGeneralChatWithDiscord(ICoreServerAPI sapi, Func<IServerPlayer, string> textForPlayer,
            string discordText, EnumChatType chatType, DiscordBroadcastKind kind, ChatNotifyScope scope)
        {
            if (sapi?.World == null) return;
            foreach (var sp in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>())
            {
                if (scope != null && !ChatNotifyPrefs.ShouldReceive(sp, scope)) continue;
                string text = textForPlayer?.Invoke(sp);
                if (string.IsNullOrWhiteSpace(text)) continue;
                sp.SendMessage(GlobalConstants.GeneralChatGroup, text, chatType);
            }
            BroadcastToDiscord(discordText, kind);
        }

        public static void BroadcastToDiscord(string text, DiscordBroadcastKind kind)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            DiscordSink?.Invoke(text, kind);
        }

        /// <summary>True when the embed went out on the priority channel (the plain message is then left out).</summary>
        public static bool BroadcastAchievement(DiscordAchievementInfo info)
            => info != null && AchievementSink != null && AchievementSink(info);

        public static void BroadcastBountyPost(DiscordBountyPostInfo info)
        {
            if (info != null) BountySink?.Invoke(info);
        }
    }
}
