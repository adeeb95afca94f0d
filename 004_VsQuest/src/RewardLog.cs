using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Who received which rewards, through which portal, and when — composed here, not by each portal, so
    /// wherever an item changes hands is visible in one place.
    /// <para>
    /// Lines go to the player-rewards log category.
    /// </para>
    /// </summary>
    public static class RewardLog
    {
        /// <summary>Grants to a player's inventory. <paramref name="source"/> names the portal,
        /// <paramref name="what"/> the payload from <see cref="Stacks"/>, <paramref name="context"/> extra
        /// details.</summary>
        public static void Received(IPlayer player, string source, string what, string context = null)
            => Write(player?.PlayerName ?? player?.PlayerUID ?? "?", source, "received", what, context);

        /// <summary>For call sites that hold a player name rather than an <see cref="IPlayer"/>.</summary>
        public static void Received(string playerName, string source, string what, string context = null)
            => Write(playerName, source, "received", what, context);

        /// <summary>Uid-only form; resolves the player name when possible and falls back to the uid.</summary>
        public static void ReceivedByUid(string playerUid, string source, string what, string context = null)
        {
            // A null uid is logged as "?".
            string name = playerUid ?? "?";
            // Any failure in the name lookup is swallowed and the uid is kept, so the reward line
            // is still written.
            try { name = QuestSystemCache.Api?.World?.PlayerByUid(playerUid)?.PlayerName ?? name; } catch { }
            Write(name, source, "received", what, context);
        }

        /// <summary>A sale. <paramref name="what"/> the payload from <see cref="Stacks"/>; <paramref name="price"/>
        /// in the payment's own units (<c>"2 x pantheon-coin-silver-honor"</c>, <c>"42 silver"</c>).</summary>
        public static void Bought(IPlayer player, string source, string what, string price, string context = null)
            => Write(player?.PlayerName ?? "?", source, "bought", what + " for " + price, context);

        /// <summary>
        /// <c>blocksaltaraxis-rune-solar x1</c> — or <c>… x1 [uncommon]</c> when the stack carries a quality id.
        /// <paramref name="codeOverride"/> replaces the stack's own code in the output.
        /// </summary>
        public static string Stack(ItemStack stack, string codeOverride = null)
        {
            // A null stack renders as the override code, or "?" without one.
            if (stack == null) return codeOverride ?? "?";
            string code = codeOverride ?? stack.Collectible?.Code?.ToString() ?? "?";
            // The quality tag is appended only when the attribute is non-empty. Example:
            // "game:gear-rusty x3 [uncommon]".
            string quality = stack.Attributes?.GetString("brinevan:qualityId");
            return $"{code} x{stack.StackSize}"
                + (string.IsNullOrEmpty(quality) ? "" : " [" + quality + "]");
        }

        /// <summary>A display line, <c>"nothing"</c> when empty — never an empty gap in the sentence.</summary>
        public static string Stacks(IEnumerable<ItemStack> stacks)
        {
            // Null stacks are dropped, so a list holding only nulls renders as "nothing".
            var rendered = stacks?.Where(s => s != null).Select(s => Stack(s)).ToList();
            return rendered is { Count: > 0 } ? string.Join(", ", rendered) : "nothing";
        }

        /// <summary>
        /// The line is "[source] player verb: what (context)". Example: source "shop", verb
        /// "bought", no context gives "[shop] name bought: item x1 for 42 silver".
        /// </summary>
        static void Write(string player, string source, string verb, string what, string context)
        {
            // One category, one line shape — every portal composes rewards through this.
            QuestLog.Important(
                QuestLogger.Categories.PlayerRewards,
                "[{0}] {1} {2}: {3}{4}",
                source, player, verb, what,
                string.IsNullOrEmpty(context) ? "" : " (" + context + ")");
        }
    }
}
