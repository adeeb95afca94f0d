/*
 * Places a paid construction site's blocks on the server cell by cell, and records which site
 * placed each cell. TryInstall checks the site and the player, then takes the active cells with
 * the controller first. It hands a check step and an install step to ApplyCells, which tests every
 * cell before installing any. Each install writes the site's UTF-8 id into chunk moddata under Key
 * before it sets the block and configures the entity, so cells left by a cut-off run still count
 * as this site's. ForgetProof removes a matching proof on request, and Loaded drops it once a
 * configured entity loads from saved data.
 */
namespace GondolaCableCar;

using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

internal sealed class MediumAdoptionUncertainException : IOException
{
    public MediumAdoptionUncertainException(string message, Exception inner) : base(message, inner) { }
}

internal static class ConstructionPlacementInstaller
{
    private const string TargetCode = "gondolacablecar:construction-site";

    /// <summary>
    /// The dimension is part of the key, so the same X/Y/Z in different dimensions keeps separate
    /// proofs.
    /// </summary>
    internal static string Key(BlockPos pos) => $"gondolacablecar:construction-place:{pos.dimension}:{pos.X}:{pos.Y}:{pos.Z}";

    /// <summary>
    /// If the current block is already the construction site, an entity owned by this site is
    /// accepted outright, and an empty or blank entity only with proof. Otherwise no entity may be
    /// present, and the block must be air or still the recorded original with Replaceable of at
    /// least 6000. For example, an unchanged original with Replaceable 5999 is refused, while 6000
    /// passes.
    /// </summary>
    internal static bool MayInstall(string original, string current, int replaceable,
        ConstructionPlacementOccupant occupant, bool proof)
        => current == TargetCode
            ? occupant == ConstructionPlacementOccupant.Owned ||
              (proof && (occupant == ConstructionPlacementOccupant.None ||
                  occupant == ConstructionPlacementOccupant.Blank))
            : occupant == ConstructionPlacementOccupant.None &&
              (current == "game:air" || (current == original && replaceable >= 6000));

    /// <summary>
    /// Returns false without touching the world when there is no placement, the registry rejects
    /// the site, a refund is pending, the phase is not Working, or the player is in another
    /// dimension. rejected receives a text for each refusal.
    /// </summary>
    internal static bool TryInstall(ICoreServerAPI api, IPlayer player, ConstructionSiteState site,
        Action<string>? rejected = null)
    {
        if (site.Placement == null || !ConstructionSiteRegistry.ValidSite(site) || site.Refund != null ||
            site.Phase != ConstructionCompletionPhase.Working || player.Entity.Pos.Dimension != site.Dimension)
        {
            rejected?.Invoke("placement: invalid state, journal or player dimension");
            return false;
        }
        var accessor = api.World.BlockAccessor;
        var target = api.World.GetBlock(new AssetLocation(TargetCode));
        if (target is not BlockConstructionSite || target.Id == 0)
        {
            rejected?.Invoke("placement: construction block unavailable");
            return false;
        }
        BlockPos controller = ConstructionSiteGeometry.Controller(site);
        var cells = ActiveCells(site);
        byte[] identity = Encoding.UTF8.GetBytes(site.SiteId);
        return ApplyCells(cells,
            cell =>
            {
                BlockPos pos = cell.Position(site);
                var chunk = accessor.GetChunkAtBlockPos(pos);
                if (chunk == null)
                {
                    rejected?.Invoke($"placement: unloaded chunk at {pos}");
                    return false;
                }
                if (!api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak))
                {
                    rejected?.Invoke($"placement: build permission denied at {pos}");
                    return false;
                }
                var original = accessor.GetBlock(pos);
                var entity = accessor.GetBlockEntity(pos);
                ConstructionPlacementOccupant occupant = Occupant(entity, site, controller);
                // Proof holds only when the stored bytes equal this site's id exactly. A missing
                // key or another site's id gives false.
                bool owned = chunk.GetModdata(Key(pos)) is byte[] stored && stored.AsSpan().SequenceEqual(identity);
                bool valid = MayInstall(cell.OriginalCode, original.Code?.ToString() ?? "",
                    original.Replaceable, occupant, owned);
                if (!valid)
                    rejected?.Invoke($"placement: cell={pos} original={cell.OriginalCode} current={original.Code} replaceable={original.Replaceable} occupant={occupant} proof={owned} entity={entity?.GetType().Name ?? "none"} owner={(entity as BlockEntityConstructionSite)?.SiteId ?? "none"}");
                return valid;
            },
            cell =>
            {
                BlockPos pos = cell.Position(site);
                if (accessor.GetBlock(pos).Id == target.Id &&
                    Occupant(accessor.GetBlockEntity(pos), site, controller) == ConstructionPlacementOccupant.Owned)
                    return;
                IWorldChunk chunk = accessor.GetChunkAtBlockPos(pos);
                // The proof is written before the block changes. If the run stops after SetBlock
                // but before Configure, the block with a blank or missing entity still passes
                // MayInstall on the next attempt.
                chunk.SetModdata(Key(pos), identity);
                chunk.MarkModified();
                if (accessor.GetBlock(pos).Id != target.Id) accessor.SetBlock(target.Id, pos);
                if (accessor.GetBlockEntity(pos) == null)
                    accessor.SpawnBlockEntity(target.EntityClass, pos, null);
                var part = accessor.GetBlockEntity(pos) as BlockEntityConstructionSite;
                if (part == null)
                    throw new InvalidOperationException("Paid construction placement needs block entity recovery.");
                part.Configure(site);
            });
    }

    /// <summary>
    /// Pit cells deferred by LargeSinglePlacementSpace are left out. The controller cell sorts
    /// first, because true orders before false in a descending sort, and the stable sort keeps the
    /// other cells in order.
    /// </summary>
    internal static ConstructionPlacementCell[] ActiveCells(ConstructionSiteState site)
    {
        BlockPos controller = ConstructionSiteGeometry.Controller(site);
        return site.Placement!.Cells
            .Where(c => !LargeSinglePlacementSpace.DeferPitCell(site, c.Position(site)))
            .OrderByDescending(c => c.Position(site).Equals(controller)).ToArray();
    }

    /// <summary>
    /// Every cell is checked before any is installed, so a failure found up front changes nothing.
    /// Each cell is checked again just before its install, because earlier installs can change what
    /// the check sees. A failure at that point returns false with the earlier cells already
    /// installed, and their proofs let a later run accept them.
    /// </summary>
    internal static bool ApplyCells(ConstructionPlacementCell[] cells,
        Func<ConstructionPlacementCell, bool> canInstall, Action<ConstructionPlacementCell> install)
    {
        if (cells.Any(cell => !canInstall(cell))) return false;
        foreach (var cell in cells)
        {
            if (!canInstall(cell)) return false;
            install(cell);
        }
        return true;
    }

    /// <summary>
    /// Returns None when there is no entity and Owned for a site entity with this site's id and
    /// controller. It returns Blank for a site entity with neither id nor controller, and Foreign
    /// for anything else, including a site entity of another site or controller.
    /// </summary>
    private static ConstructionPlacementOccupant Occupant(BlockEntity? entity,
        ConstructionSiteState site, BlockPos controller)
    {
        if (entity == null) return ConstructionPlacementOccupant.None;
        return entity is not BlockEntityConstructionSite part ? ConstructionPlacementOccupant.Foreign
            : part.SiteId == site.SiteId && (part.Controller?.Equals(controller) ?? false)
                ? ConstructionPlacementOccupant.Owned
                : string.IsNullOrEmpty(part.SiteId) && part.Controller == null
                    ? ConstructionPlacementOccupant.Blank
                    : ConstructionPlacementOccupant.Foreign;
    }

    /// <summary>
    /// True only for a cell of this placement (matched by offset from the site origin, in the same
    /// dimension) that holds the construction-site block, has an empty or blank entity, and carries
    /// this site's proof. That is what an install cut off before Configure leaves behind.
    /// </summary>
    internal static bool OwnsInterrupted(IBlockAccessor accessor, BlockPos pos, ConstructionSiteState site)
    {
        if (site.Placement == null || pos.dimension != site.Dimension ||
            !site.Placement.Cells.Any(c => c.X == pos.X - site.X && c.Y == pos.Y - site.Y &&
                c.Z == pos.Z - site.Z) ||
            accessor.GetBlock(pos).Code?.ToString() != TargetCode)
            return false;
        ConstructionPlacementOccupant occupant = Occupant(accessor.GetBlockEntity(pos), site,
            ConstructionSiteGeometry.Controller(site));
        return (occupant == ConstructionPlacementOccupant.None || occupant == ConstructionPlacementOccupant.Blank)
            && accessor.GetChunkAtBlockPos(pos)?.GetModdata(Key(pos)) is byte[] stored &&
                stored.AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(site.SiteId));
    }

    /// <summary>
    /// The key is deleted only when it names this site. A missing placement, chunk or key makes
    /// this a no-op.
    /// </summary>
    internal static void ForgetProof(IBlockAccessor accessor, BlockPos pos, ConstructionSiteState site)
    {
        if (site.Placement == null) return;
        var chunk = accessor.GetChunkAtBlockPos(pos);
        if (chunk?.GetModdata(Key(pos)) is not byte[] stored ||
            !stored.AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(site.SiteId))) return;
        chunk.RemoveModdata(Key(pos));
        chunk.MarkModified();
    }

    /// <summary>
    /// A site entity loaded on the server from tree data, with an id and a controller, is Owned,
    /// which MayInstall accepts without proof, so its matching key is dropped. Blank entities and
    /// client-side loads keep it.
    /// </summary>
    internal static void Loaded(BlockEntityConstructionSite part, bool fromTree)
    {
        if (!fromTree || part.Api?.Side != EnumAppSide.Server || string.IsNullOrEmpty(part.SiteId) ||
            part.Controller == null)
            return;
        var chunk = part.Api.World.BlockAccessor.GetChunkAtBlockPos(part.Pos);
        if (chunk?.GetModdata(Key(part.Pos)) is not byte[] stored ||
            !stored.AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(part.SiteId))) return;
        chunk.RemoveModdata(Key(part.Pos));
        chunk.MarkModified();
    }
}
