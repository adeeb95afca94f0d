/*
 * Lets a claim's everyone-flags open doors and containers to any player, and carries those flags
 * as packed areas. Handler wraps a FlagsAt lookup into a block-access test. It only upgrades a Use
 * that a land claim denied. It resolves multiblock parts to their core block, then checks the
 * flags and the block's kind. Pack writes, and Inside reads, the same six-int-per-area layout.
 */
using ArcanumLib.Network;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LorroTra.Shared;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimFlagsEntry
{
    public List<int> Areas = new();
    /// <summary>
    /// One flag set applies to every area packed in Areas.
    /// </summary>
    public EveryoneFlags Flags;
}

/// <summary>Everyone-flags of claims, each with its packed areas.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimFlagsPacket
{
    public List<ClaimFlagsEntry> Claims = new();
}

/// <summary>Rules that let a claim's everyone-flags open its doors and containers to all.</summary>
public static class ClaimAccessRules
{
    /// <summary>Block classes and behaviors counted as doors.</summary>
    private static readonly string[] DoorTypes = { "BlockBaseDoor" };
    private static readonly string[] DoorBehaviors = { "BlockBehaviorDoor", "BlockBehaviorTrapDoor" };

    public static Vintagestory.API.Common.TestBlockAccessClaimDelegate Handler(Vintagestory.API.Common.IWorldAccessor world, FlagsAt flagsAt) =>
        (player, blockSel, accessType, ref claimant, claim, response) =>
        {
            // Only a use that a claim denied can be granted by the flags.
            if (response != EnumWorldAccessResponse.LandClaimed || accessType != EnumBlockAccessFlags.Use) return response;
            if (blockSel?.Position == null) return response;
            // A click on any part of a multiblock is judged by its core block and the flags there.
            var pos = CorePos(world, blockSel.Position);
            var flags = flagsAt(pos);
            // With no flags at the position, the claim's denial stands.
            if (flags == EveryoneFlags.None) return response;
            if (flags.HasFlag(EveryoneFlags.Doors) && IsDoor(world, pos)) return EnumWorldAccessResponse.Granted;
            if (flags.HasFlag(EveryoneFlags.Containers) && IsContainer(world, pos)) return EnumWorldAccessResponse.Granted;
            return response;
        };

    /// <summary>Multiblock parts resolve to their core block.</summary>
    private static BlockPos CorePos(Vintagestory.API.Common.IWorldAccessor world, BlockPos pos) =>
        world.BlockAccessor.GetBlock(pos) is Vintagestory.GameContent.BlockMultiblock mb ? pos.AddCopy(mb.OffsetInv) : pos;

    public static bool IsDoor(Vintagestory.API.Common.IWorldAccessor world, BlockPos pos)
    {
        var block = world.BlockAccessor.GetBlock(pos);
        if (block == null || block.Id == 0) return false;
        // Walks the class hierarchy by type name, stopping at Block, so subclasses of a listed
        // door class also count.
        for (var t = block.GetType(); t != null && t != typeof(Block); t = t.BaseType)
            if (DoorTypes.Contains(t.Name)) return true;
        // Failing a class match, any attached behavior whose class name is listed makes the block
        // a door.
        return block.BlockBehaviors.Any(b => DoorBehaviors.Contains(b.GetType().Name));
    }

    /// <summary>
    /// A block counts as a container when its block entity implements IBlockEntityContainer.
    /// </summary>
    public static bool IsContainer(Vintagestory.API.Common.IWorldAccessor world, BlockPos pos) =>
        world.BlockAccessor.GetBlockEntity(pos) is Vintagestory.API.Common.IBlockEntityContainer;

    public delegate EveryoneFlags FlagsAt(BlockPos pos);

    /// <summary>Six ints (min x/y/z, max x/y/z) per area.</summary>
    public static List<int> Pack(IEnumerable<Vintagestory.API.MathTools.Cuboidi> areas)
    {
        var list = new List<int>();
        // Order is min X, Y, Z, then max X, Y, Z; Inside reads these offsets.
        foreach (var a in areas) list.AddRange(new[] { a.MinX, a.MinY, a.MinZ, a.MaxX, a.MaxY, a.MaxZ });
        return list;
    }

    public static bool Inside(List<int> areas, BlockPos pos)
    {
        // The i + 5 bound skips an incomplete trailing group. Max edges are exclusive and Y is
        // compared as InternalY. Example: [0,0,0,32,256,32] contains x = 31 but not x = 32.
        for (int i = 0; i + 5 < areas.Count; i += 6)
            if (pos.X >= areas[i] && pos.X < areas[i + 3] && pos.InternalY >= areas[i + 1] && pos.InternalY < areas[i + 4] && pos.Z >= areas[i + 2] && pos.Z < areas[i + 5]) return true;
        return false;
    }
}
