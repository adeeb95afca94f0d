using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsQuest
{
    /// <summary>
    /// Attribute-based item ownership.
    /// An itemstack carrying "brinevan:soulOwner" (a player UID) may only be used by that player. Items
    /// flagged soulbound but not yet claimed stay claimable until bound via <see cref="TryBind"/>.
    /// Items without the "soulbound" attribute are unrestricted.
    ///
    /// "soulbound" is a boolean attribute on the item's collectible.
    /// </summary>
    public static class SoulboundItems
    {
        public const string OwnerUidKey = "brinevan:soulOwner";   // string: player UID
        public const string OwnerNameKey = "brinevan:soulOwnerName"; // string: owner name (display only)

        /// <returns>true if the stack is flagged soulbound (any claim state, incl. unclaimed-yet).</returns>
        public static bool IsSoulbound(ItemStack stack) => stack?.Collectible?.Attributes?["soulbound"].AsBool(false) == true;

        /// <returns>the bound owner's UID, or null if unclaimed/none.</returns>
        public static string OwnerUid(ItemStack stack) => stack?.Attributes?.GetString(OwnerUidKey);

        /// <summary>true if <paramref name="player"/> may use this stack (not soulbound, unclaimed, or their own).</summary>
        public static bool CanUse(ItemStack stack, IPlayer player)
        {
            // The soulbound flag is read from the collectible, not the stack, so it applies to
            // every stack of that item type.
            if (!IsSoulbound(stack)) return true;
            var owner = OwnerUid(stack);
            // A null or empty owner counts as unclaimed, so anyone may use it. A null player gets
            // a null UID and is refused once an owner is set.
            return string.IsNullOrEmpty(owner) || owner == player?.PlayerUID;
        }

        /// <summary>
        /// Claims a soulbound, still-unclaimed stack in the given slot for the player.
        /// Returns true if this call bound the item.
        /// </summary>
        public static bool TryBind(ItemSlot slot, IPlayer player)
        {
            var stack = slot?.Itemstack;
            // A stack that already has an owner is never rebound, so the first claimant keeps it.
            // A null stack fails IsSoulbound before Attributes is touched.
            if (player == null || !IsSoulbound(stack) || !string.IsNullOrEmpty(OwnerUid(stack))) return false;
            stack.Attributes.SetString(OwnerUidKey, player.PlayerUID);
            // The name is for display only; CanUse checks the UID alone.
            stack.Attributes.SetString(OwnerNameKey, player.PlayerName);
            slot.MarkDirty();
            return true;
        }

        /// <summary>Appends the soulbound tooltip line.</summary>
        public static void AppendInfo(ItemStack stack, StringBuilder dsc)
        {
            if (!IsSoulbound(stack)) return;
            // The tooltip reads the name, so a stack with a UID but no name shows as unbound.
            var owner = stack.Attributes.GetString(OwnerNameKey);
            dsc.AppendLine(string.IsNullOrEmpty(owner) ? Lang.Get("brinevan:soulbound-unbound") : Lang.Get("brinevan:soulbound-owner", owner));
        }
    }
}
