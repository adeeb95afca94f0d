namespace VsQuest.Systems.LootChest
{
    /// <summary>
    /// Access mode for loot chests. How claim state is scoped and how re-access works depend on this value
    /// and the <see cref="LootChestLootMode"/>.
    /// </summary>
    public enum LootChestAccessMode
    {
        /// <summary>
        /// PerPlayer: first time a player claims unlocks dialog access (no reward handout). Second time they get the
        /// reward. With Chest loot, they open the chest and walk away with the loot; opening again is always free.
        /// </summary>
        PerPlayer = 0,

        /// <summary>
        /// Global: first claim by any player unlocks the chest for that player. After that, the chest enforces a
        /// server-wide cooldown (<c>ClaimCooldownHours</c>) between handouts — claimers during cooldown only get dialog
        /// access into an existing chest. With Chest loot, same behavior: you can always open chests you've unlocked.
        /// </summary>
        Global = 1,

        /// <summary>
        /// PerPlayerOnceGlobalCooldown: each player claims once. After a player's one claim, they become
        /// dialog-only in this chest forever. The global cooldown timer still applies across all players, so while a chest
        /// is on cooldown anyone walking up gets dialog access (not even the first-time unlock).
        /// </summary>
        PerPlayerOnceGlobalCooldown = 2
    }

    /// <summary>
    /// How the chest delivers its pending reward after a handout is triggered. <see cref="Direct"/> drops items
    /// straight into the claiming player's inventory and runs commands as the player (original behavior).
    /// <see cref="Chest"/> spawns a collectable block entity containing the pending items instead; the player
    /// later opens it to withdraw, and commands enter a pending-dispatch state that fires N seconds after the
    /// block has been opened.
    /// </summary>
    public enum LootChestLootMode
    {
        /// <summary>
        /// Explicit values keep Direct at 0 and Chest at 1. Direct is the default when unset.
        /// </summary>
        Direct = 0,
        Chest = 1
    }
}
