using ArcanumLib.Gui;
using Cairo;
using VsQuest.Achievements;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace VsQuest.Gui.Theme
{
    /// <summary>
    /// Three states a reputation reward tile can be in. Drives both the tint applied to the icon and the overlay
    /// (lock / checkmark).
    /// </summary>
    public enum ReputationRewardCardStatus
    {
        /// <summary>
        /// Same member order as ReputationNodeStatus, so Locked, Available and Claimed are 0, 1 and
        /// 2 in both enums.
        /// </summary>
        Locked,
        Available,
        Claimed
    }
}
