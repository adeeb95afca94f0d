/*
 * Plain data holders for a bounty post and an achievement notice, with public fields only and no
 * behavior.
 */
using Vintagestory.API.Common;

namespace VsQuest
{
    public class DiscordBountyPostInfo
    {
        public string AuthorName;
        public string Title;
        public string Description;
        public string KindText;
        public string TargetText;
        public string RewardText;
        /// <summary>
        /// Held as a double, so fractional day counts fit.
        /// </summary>
        public double ExpireDays;
    }

    /// <summary>
    /// 実績解除通知用のデータ構造
    /// </summary>
    public class DiscordAchievementInfo
    {
        public string PlayerName;
        public string Title;
        public string Description;
        public string RarityName;
        public int ColorRgb;
    }
}
