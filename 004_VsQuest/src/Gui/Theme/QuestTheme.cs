using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsQuest.Gui.Theme
{
    /// <summary>
    /// Symbol shorthands used when rendering the encounter difficulty level badge.
    /// </summary>
    public enum DifficultySymbolType
    {
        /// <summary>
        /// Values follow declaration order. Adding new symbols at the end keeps existing values
        /// unchanged.
        /// </summary>
        Sand,
        Flame,
        Curse,
        Pyre,
        Swarm,
        ScarabPyre,
        Endless,
        Burial,
        ProcessionEndless,
        ProcessionBurial,
        Ash,
        Spark
    }

    /// <summary>
    /// Symbol shorthands used when rendering the encounter mode badge.
    /// </summary>
    public enum ModeSymbolType
    {
        /// <summary>
        /// Values follow declaration order. Gate is 0.
        /// </summary>
        Gate,
        Scarab,
        Procession,
        Retribution
    }
}
