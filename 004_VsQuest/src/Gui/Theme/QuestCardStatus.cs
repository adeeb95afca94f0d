using ArcanumLib.Gui;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace VsQuest.Gui.Theme
{
    /// <summary>
    /// Status tag that drives the primary CTA button label and the right-side status badge.
    /// Wired up by the screen renderer based on the player's current ActiveQuest state.
    /// </summary>
    public enum QuestCardStatus
    {
        /// <summary>
        /// Available is declared first, so it is 0 and is the default status.
        /// </summary>
        Available,
        InProgress,
        ReadyToTurnIn,
        Completed,
        Locked,
        Cooldown,
        Reserved
    }
}
