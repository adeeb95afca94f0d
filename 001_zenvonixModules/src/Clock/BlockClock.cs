/*
 * Forwards right-clicks on a clock block to its BlockEntityClock. Variants whose code ends in a
 * compass direction take their held name and description from a lang key built from the code
 * without that direction. If no such key can be built, or Lang has no text for it, the base
 * block's text is used.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace zenvonix.Modules.Clock
{
    // Блок-часы: клик по нему передаётся BlockEntityClock.
    // Варианты с окончанием "-north"/"-east"/"-south"/"-west" берут имя и описание
    // по ланг-ключу основы (код без окончания направления).
    public class BlockClock : Block
    {
        public override string GetHeldItemName(ItemStack itemStack)
            => BaseLangKey("block") is { } key && Lang.GetMatching(key) is { Length: > 0 } name && name != key ? name : base.GetHeldItemName(itemStack);

        public override string GetItemDescText()
            => BaseLangKey("blockdesc") is { } key && Lang.GetMatching(key) is { Length: > 0 } name && name != key ? name + "\n" : base.GetItemDescText();

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world == null || byPlayer == null || blockSel == null) return false;
            (world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityClock)?.OnInteract(byPlayer);
            // Returns true whenever the arguments are non-null, even if no BlockEntityClock sits
            // at the position.
            return true;
        }

        // {domain}:{path}-{facing} → {domain}:{prefix}-{path}
        private string BaseLangKey(string prefix)
        {
            if (Code == null) return null;
            var path = Code.Path;
            var cut = path.LastIndexOf('-');
            // Example: path "clock-north" with prefix "block" gives cut 5, suffix "north" and key
            // "{domain}:block-clock". cut <= 0 rejects paths with no dash or only a leading dash.
            if (cut <= 0) return null;
            var suffix = path[(cut + 1)..];
            if (suffix is not ("north" or "east" or "south" or "west")) return null;
            return $"{Code.Domain}:{prefix}-{path[..cut]}";
        }
    }
}
