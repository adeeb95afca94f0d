using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine;

/// <summary>
/// Per-quest loot configuration.
/// </summary>
public class EncounterLootTable
{
    /// <summary>Ordered list of loot entries to roll.</summary>
    public List<EncounterLootEntry> entries = new();

    /// <summary>Returns true when the table is non-empty and every entry is valid.</summary>
    public bool IsValid()
    {
        // A table with no entries counts as invalid, so an empty list never passes as a loot
        // table.
        if (entries == null || entries.Count == 0) return false;
        foreach (var entry in entries)
        {
            // One null or invalid entry makes the whole table invalid rather than being skipped.
            if (entry == null || !entry.IsValid()) return false;
        }
        return true;
    }
}

/// <summary>
/// Single loot entry within an <see cref="EncounterLootTable"/>.
/// </summary>
public class EncounterLootEntry
{
    /// <summary>Item code.</summary>
    public string itemCode;

    /// <summary>Drop chance.</summary>
    public float chance = 1.0f;

    /// <summary>Minimum rolled quantity.</summary>
    public int minQty = 1;

    /// <summary>Maximum rolled quantity.</summary>
    public int maxQty = 1;

    /// <summary>
    /// Drop mode, "shared" by default.
    /// </summary>
    public string dropMode = "shared";

    /// <summary>
    /// Optional condition expression.
    /// </summary>
    public string condition;

    /// <summary>
    /// Optional minimum quest tier.
    /// </summary>
    public int minTier;

    /// <summary>Optional rarity tag.</summary>
    public string rarity;

    /// <summary>True when the entry has enough data to drop.</summary>
    public bool IsValid()
    {
        // The quantity range is inclusive and must be at least one, so minQty 2 and maxQty 2 is
        // valid while minQty 3 and maxQty 2 is not. A chance of zero or below is rejected.
        return !string.IsNullOrWhiteSpace(itemCode)
            && chance > 0f
            && minQty > 0
            && maxQty >= minQty;
    }
}
