/*
 * Makes the teleporter block orientation-aware and lets it act as the core of a multiblock.
 * Placing it puts down the north, east, south or west variant that matches the player's facing,
 * while drops and pick-block always yield the north variant. All four variants share one name and
 * description, looked up under a lang key with the side suffix stripped. The MB* methods move
 * breaking, breaking effects and particle colours from a filler position to this block's own
 * position. Interaction and removal are handed to the teleporter block entity.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Teleporter;

public class BlockAshenTeleporter : Block, IMultiBlockBlockBreaking
{
    /// <summary>
    /// Returns the shared "block-" translation when one exists. Lang.GetMatching gives back the key
    /// itself when nothing matches, so that result also falls through to the default name.
    /// </summary>
    public override string GetHeldItemName(ItemStack itemStack)
    {
        var langKey = BaseLangKey("block");
        if (langKey != null)
        {
            var text = Lang.GetMatching(langKey);
            if (!string.IsNullOrEmpty(text) && text != langKey) return text;
        }
        return base.GetHeldItemName(itemStack);
    }

    /// <summary>
    /// Works like GetHeldItemName with the "blockdesc-" key. A newline is appended to the
    /// translation before it is returned.
    /// </summary>
    public override string GetItemDescText()
    {
        var langKey = BaseLangKey("blockdesc");
        if (langKey != null)
        {
            var text = Lang.GetMatching(langKey);
            if (!string.IsNullOrEmpty(text) && text != langKey) return text + "\n";
        }
        return base.GetItemDescText();
    }

    private static readonly string[] SideSuffixes = { "-north", "-east", "-south", "-west" };

    /// <summary>
    /// Strips one side suffix from the code path, so "ashenteleporter-west" gives
    /// "ashenteleporter". A path without a side suffix is returned unchanged.
    /// </summary>
    private string? BasePath
    {
        get
        {
            var path = Code?.Path;
            if (path is null) return null;
            foreach (var suffix in SideSuffixes)
            {
                if (path.EndsWith(suffix)) return path[..^suffix.Length];
            }
            return path;
        }
    }

    /// <summary>
    /// Builds a block code in the same domain as BasePath plus "-" plus the side. It returns null
    /// when Code or world is null, and callers then fall back to the base behaviour.
    /// </summary>
    private Block? GetOrientedVariant(IWorldAccessor? world, string side)
    {
        var basePath = BasePath;
        if (basePath is null) return null;
        return world?.GetBlock(Code.CopyWithPath(basePath + "-" + side));
    }

    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer? byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string? failureCode)
    {
        // hv[0] is the horizontal facing, and its Code is the side name that selects the variant.
        var hv = SuggestedHVOrientation(byPlayer, blockSel);
        var sidePath = hv[0].Code;

        var oriented = GetOrientedVariant(world, sidePath);
        if (oriented is null)
        {
            return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
        }

        // The chosen variant does the checks and the placement itself, so this block is never
        // placed directly when a variant exists.
        if (!oriented.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
        return oriented.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // The north variant is always dropped, whatever the placed orientation, so each
        // orientation ends up as the same item. The count is fixed at one.
        var oriented = GetOrientedVariant(world, "north");
        if (oriented is null)
        {
            return base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
        }
        return new[] { new ItemStack(oriented, 1) };
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        var oriented = GetOrientedVariant(world, "north");
        if (oriented is null)
        {
            return base.OnPickBlock(world, pos);
        }
        return new ItemStack(oriented, 1);
    }

    /// <summary>
    /// Returns null unless the text after the last dash is one of the four sides. lastDash &lt;= 0
    /// covers both a path with no dash and a path that starts with a dash.
    /// </summary>
    private string? BaseLangKey(string prefix)
    {
        if (Code == null) return null;
        var path = Code.Path;
        var lastDash = path.LastIndexOf('-');
        if (lastDash <= 0) return null;
        var variant = path[(lastDash + 1)..];
        if (variant != "north" && variant != "east" && variant != "south" && variant != "west") return null;
        var basePath = path[..lastDash];
        // E.g. "zenvonix:ashenteleporter-west" with prefix "block" gives
        // "zenvonix:block-ashenteleporter".
        return $"{Code.Domain}{':'}{prefix}-{basePath}";
    }

    /// <summary>
    /// Called while a multiblock filler is being broken. offsetInv points from the filler to this
    /// block. On the first tick, if the remaining resistance still equals the filler's own
    /// resistance (within 0.001), it is rescaled to this block's Resistance. For example, with a
    /// filler resistance of 2, Resistance of 6 and remaining 2, the remaining value becomes 6.
    /// </summary>
    public float MBOnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter, Vec3i offsetInv)
    {
        if (player == null || blockSel == null) return remainingResistance;

        var block0 = api?.World?.BlockAccessor?.GetBlock(blockSel.Position);
        float r0 = block0?.GetResistance(api.World.BlockAccessor, blockSel.Position) ?? 0f;
        if (counter == 0 && r0 > 0f && remainingResistance <= r0 + 0.001f)
        {
            remainingResistance *= Resistance / r0;
        }

        // The position is shifted on a clone rather than on the caller's selection.
        var sel = blockSel.Clone();
        sel.Position.Add(offsetInv);
        return OnGettingBroken(player, sel, itemslot, remainingResistance, dt, counter);
    }

    /// <summary>
    /// pos plus offset is the core position. A real block other than a multiblock filler is broken
    /// there. Otherwise the block at pos itself is broken.
    /// </summary>
    public void MBOnBlockBroken(IWorldAccessor world, BlockPos pos, Vec3i offset, IPlayer? byPlayer, float dropQuantityMultiplier = 1f)
    {
        var multiPos = pos.AddCopy(offset);
        var multiBlock = world?.BlockAccessor?.GetBlock(multiPos);
        if (multiBlock != null && multiBlock.Id != 0 && multiBlock is not BlockMultiblock)
        {
            multiBlock.OnBlockBroken(world, multiPos, byPlayer!, dropQuantityMultiplier);
        }
        else
        {
            if (world == null) return;
            world.BlockAccessor?.GetBlock(pos)?.OnBlockBroken(world, pos, byPlayer!, dropQuantityMultiplier);
        }
    }

    /// <summary>
    /// Colours come from the core position so that particles from filler parts match this block.
    /// </summary>
    public int MBGetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex, Vec3i offsetInv)
    {
        return GetRandomColor(capi, pos.AddCopy(offsetInv), facing, rndIndex);
    }

    public int MBGetColorWithoutTint(ICoreClientAPI capi, BlockPos pos, Vec3i offsetInv)
    {
        return GetColorWithoutTint(capi, pos.AddCopy(offsetInv));
    }

    public override void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType, string ignitedByPlayerUid)
    {
        // Invulnerable to all explosions
    }

    /// <summary>
    /// Returns true only when a teleporter block entity is present and has handled the interaction.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world == null || byPlayer == null || blockSel == null) return false;

        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityAshenTeleporter be) return false;

        be.OnInteract(byPlayer);
        return true;
    }

    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        // On the server, the block entity is told about the removal before base removal, so
        // pending teleports are cancelled first. Any exception from that call is discarded so that
        // removal continues.
        if (world?.Side == EnumAppSide.Server)
        {
            try
            {
                if (world!.BlockAccessor.GetBlockEntity(pos) is BlockEntityAshenTeleporter be)
                {
                    be.OnRemovedServerSide();
                }
            }
            catch { }
        }

        base.OnBlockRemoved(world, pos);

        // The block entity is removed explicitly, but only when this block declares an entity
        // class.
        if (world?.BlockAccessor == null || this.EntityClass == null) return;
        world!.BlockAccessor.RemoveBlockEntity(pos);
    }
}
