using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace TalvoVex.Tailoring;

/// <summary>
/// Tailoring bookkeeping: who cut a piece, and whether a feat turned it into a masterwork.
/// </summary>
public static class TailoringData
{
    public const string AttrCraftedBy = "cyterex:craftedBy";
    public const string AttrCraftedByUid = "cyterex:craftedByUid";
    public const string AttrCraftedDay = "cyterex:craftedDay";
    public const string AttrMasterwork = "cyterex:masterwork";
    public const string AttrWearMult = "cyterex:wearMult";
    private const string PlayerTree = "cyterex:tailoring";

    /// <summary>Wear multiplier applied to a masterwork.</summary>
    public static float MasterworkWearMult => AttireConfigService.Tailoring.MasterworkWearMult;
    public static double BaseChance => AttireConfigService.Tailoring.MasterworkBaseChance;
    public static double StepChance => AttireConfigService.Tailoring.MasterworkStepChance;
    public static double MaxChance => AttireConfigService.Tailoring.MasterworkMaxChance;
    /// <summary>
    /// At least 1, so a zero or negative setting cannot divide by zero.
    /// </summary>
    public static int CraftsPerStep => Math.Max(1, AttireConfigService.Tailoring.CraftsPerStep);

    /// <summary>A learned hand dares more: every crafting step of the apprenticeship adds a little.</summary>
    public static double Chance(int crafted) =>
        Math.Min(MaxChance, BaseChance + StepChance * (Math.Max(0, crafted) / CraftsPerStep));

    /// <summary>Extra masterwork chance for a player of the tailor class.</summary>
    public static double TailorBonus => AttireConfigService.Tailoring.TailorBonus;

    public static double TailorSpareUse => AttireConfigService.Tailoring.TailorSpareUse;

    public static bool IsTailor(IPlayer player) =>
        player?.Entity?.WatchedAttributes.GetString("characterClass") == "tailor";

    /// <summary>
    /// Tailors get the bonus on top and a cap raised by the same bonus.
    /// </summary>
    public static double Chance(int crafted, IPlayer player) =>
        IsTailor(player) ? Math.Min(MaxChance + TailorBonus, Chance(crafted) + TailorBonus) : Chance(crafted);

    /// <summary>
    /// Players without a bookkeeping tree count as zero.
    /// </summary>
    public static int Count(IPlayer player, string code) =>
        player?.Entity?.WatchedAttributes.GetTreeAttribute(PlayerTree)?.GetInt(code, 0) ?? 0;

    /// <summary>Counts one finished tailored piece against its recipe's collection (or recipe when it has none).</summary>
    public static void Increment(IPlayer player, string code)
    {
        var tree = player?.Entity?.WatchedAttributes;
        if (tree == null) return;
        var sub = tree.GetOrAddTreeAttribute(PlayerTree);
        // Codes are keyed as passed; CountKey folds recipes of one collection into a shared
        // counter.
        sub.SetInt(code, sub.GetInt(code, 0) + 1);
        // Marks the tree dirty so the change to the watched attribute is synced.
        tree.MarkPathDirty(PlayerTree);
    }
}
