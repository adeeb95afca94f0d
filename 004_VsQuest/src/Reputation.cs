using ProtoBuf;

namespace VsQuest
{
    /// <summary>
    /// Scope that a node (objective, reward facet, or npc-side entry) applies to.
    /// <list type="bullet">
    /// <item><description><c>Npc</c> — per-NPC progression (the classic behaviour).</description></item>
    /// <item><description><c>Faction</c> — npc-agnostic shared progression keyed by faction.</description></item>
    /// </list>
    /// </summary>
    public enum ReputationScope
    {
        /// <summary>
        /// Npc is 0, so an unset scope means per-NPC progression.
        /// </summary>
        Npc,
        Faction
    }

    /// <summary>
    /// Explicit values pin Locked, Available and Claimed to 0, 1 and 2 even if members are
    /// reordered. Locked is the default.
    /// </summary>
    public enum ReputationNodeStatus
    {
        Locked = 0,
        Available = 1,
        Claimed = 2,
    }
}
