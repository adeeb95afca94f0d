/*
 * Validates a pending ghost construction site for a player and places it, then reserves payment
 * and installs the site. TryPlaceResolved checks the site's state, owner and confirmation hit. It
 * tests reach from an eye position that depends on the output kind, checks every reserved cell for
 * a loaded chunk, claim access and free space, and runs a support check specific to the output. It
 * then records each cell's current block relative to the site origin, reserves payment from the
 * held slot, and hands the site to the site world to pay and install. ConfirmationInside and
 * WithinReach are bounds and distance helpers over the reserved positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class ConstructionSitePlacement
{
    internal static bool TryPlaceResolved(
        ICoreServerAPI api,
        IPlayer player,
        ItemSlot slot,
        ConstructionSiteState site,
        ConstructionSiteWorld sites,
        BlockSelection confirmation,
        GondolaCableCarConfig config)
    {
        // To proceed, the site must be new (revision 0), valid in the registry, owned by this
        // player, not already tracked and in the Ghost phase. It must have no built record that is
        // not prepaid, and the confirmation must carry a hit position in the same dimension as
        // both the site and the player.
        if (!sites.Writable || !ConstructionSiteRegistry.ValidSite(site) || sites.Find(site.SiteId) != null ||
            site.Revision != 0 || site.OwnerUid != player.PlayerUID || site.Phase != ConstructionCompletionPhase.Ghost ||
            site.Built.Any(r => !r.Prepaid) || confirmation?.HitPosition == null ||
            confirmation.Position.dimension != site.Dimension || player.Entity.Pos.Dimension != site.Dimension) return false;
        Vec3d hit = confirmation.Position.ToVec3d().Add(confirmation.HitPosition);
        // Rejects NaN or infinite hit coordinates from the confirmation.
        if (!double.IsFinite(hit.X) || !double.IsFinite(hit.Y) || !double.IsFinite(hit.Z)) return false;
        ConstructionProfile output = ConstructionProfiles.For(site);
        var positions = ConstructionSiteGeometry.ReservedPositions(api, site, config);
        var eye = player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos);
        // Cabin outputs take their eye from the cabin placement helper; large-single kinds and the
        // large-single control lower eye Y by 32768 per dimension index, so dimension 2 moves it
        // down 65536.
        if (output.Output == ConstructionOutput.Cabin)
            eye = CabinConstructionPlacement.PlacementEye(player, site.Dimension);
        else if (LargeSingleConstructionAssembly.TryKind(output.Code, out _) ||
            output.Code == "large-single-control")
            eye.Y -= site.Dimension * 32768d;
        // Placement fails unless at least one reserved cell lies within the player's picking
        // range.
        if (!WithinReach(positions, eye, player.WorldData.PickingRange)) return false;
        IServerWorldAccessor world = api.World;
        IBlockAccessor accessor = world.BlockAccessor;
        Block block = world.GetBlock(new AssetLocation("gondolacablecar", "construction-site"));
        // Fails when the construction-site block is not a BlockConstructionSite or resolves to id
        // 0.
        if (block is not BlockConstructionSite || block.Id == 0) return false;
        foreach (BlockPos p in positions)
        {
            if (accessor.GetChunkAtBlockPos(p) == null ||
                !world.Claims.TryAccess(player, p, EnumBlockAccessFlags.BuildOrBreak)) return false;
            // Deferred pit cells still must pass the chunk and claim checks above but skip the
            // occupancy checks below.
            if (LargeSinglePlacementSpace.DeferPitCell(site, p)) continue;
            if (output.Output == ConstructionOutput.Cabin &&
                LargeSinglePlacementSpace.Probe(api, player, p) != LargePlacementCellState.Clear)
                return false;
            Block existing = accessor.GetBlock(p);
            // A non-air cell blocks placement if its Replaceable value is below 6000 or it holds a
            // block entity.
            if (existing.Id != 0 && (existing.Replaceable < 6000 || accessor.GetBlockEntity(p) != null)) return false;
        }
        if (output.Output == ConstructionOutput.Cabin)
        {
            if (!CabinAssemblyAssets.Supported(output.Code) || !CabinAssemblyAssets.SupportedGround(api, site))
                return false;
        }
        else if (LargeSingleConstructionAssembly.TryKind(output.Code, out _))
        {
            if (!LargeSinglePlacementSpace.Check(api, player, site, out _)) return false;
        }
        else if (ConstructionUtilities.IsUtility(output.Code))
        {
            if (!ConstructionUtilityPlacement.OwnerAvailable(world, site, player, out _)) return false;
        }
        else if (MediumLoopConstructionProfiles.ByCode.ContainsKey(output.Code))
        {
            if (output.Ceiling)
            {
                // Anchors are structure-map cells at local Y 0 with any box reaching Y2 0.9999 or
                // more. The block at site Y+1 above each must be loaded, solid on its down face
                // and claim-accessible, and an empty anchor list fails.
                var anchors = MediumLoopStructureAssets.Map(api, site).Where(p => p.Key.Y == 0 &&
                        p.Value.Any(b => b.Y2 >= 0.9999f))
                    .Select(p => new BlockPos(site.X + p.Key.X, site.Y + 1, site.Z + p.Key.Z, site.Dimension))
                    .ToArray();
                if (anchors.Length == 0 || anchors.Any(p => accessor.GetChunkAtBlockPos(p) == null ||
                    !accessor.GetBlock(p).SideSolid[BlockFacing.DOWN.Index] ||
                    !world.Claims.TryAccess(player, p, EnumBlockAccessFlags.BuildOrBreak)))
                    return false;
            }
        }
        else if (output.Small)
        {
            if (output.Ceiling &&
                !SmallCeilingMounting.Supported(world, ConstructionSiteGeometry.SmallRecord(site))) return false;
        }
        else if (!ItemStructureKit.ValidateVolume(world, player, ConstructionSiteGeometry.Origin(site),
            ConstructionSiteGeometry.MediumKind(site), (GondolaStructureStyle)site.MediumStyleValue,
            site.Heading / 2, config, out _)) return false;
        // Stores each cell's offset from the site origin and the block code there now; a deferred
        // pit cell whose block has Replaceable below 6000 is stored as game:air instead.
        site.Placement = new ConstructionPlacementRecord
        {
            Cells = positions.Select(p => new ConstructionPlacementCell
            {
                X = p.X - site.X,
                Y = p.Y - site.Y,
                Z = p.Z - site.Z,
                OriginalCode = LargeSinglePlacementSpace.DeferPitCell(site, p) &&
                    accessor.GetBlock(p).Replaceable < 6000 ? "game:air" :
                    accessor.GetBlock(p).Code.ToString()
            }).ToList()
        };
        // CanPlace is checked only after Placement has been filled in.
        if (!sites.CanPlace(site)) return false;
        bool creative = player.WorldData.CurrentGameMode == EnumGameMode.Creative;
        ConstructionPayment prepayment;
        // Creative complete kits are checked first, then full-material planners, otherwise the kit
        // for this output; each is told whether the player is in creative mode.
        bool reserved = site.CreativeCompleteKit ? ConstructionPayment.TryReserveMediumCreativeKit(slot, site, creative, out prepayment) :
            site.FullMaterialCost ? ConstructionPayment.TryReservePlanner(slot, creative, out prepayment) :
            ConstructionPayment.TryReserveKit(slot, output, creative, out prepayment);
        if (!reserved) return false;
        // The reservation is disposed on every exit from this block, including a failed
        // PayPlacement.
        using (prepayment)
        {
            if (!sites.PayPlacement(player, site, prepayment)) return false;
            // Once payment succeeds the method returns true even if installation fails; the build
            // sound plays only after a successful install, at the reserved cell nearest the
            // player.
            if (sites.InstallPaidPlacement(player, site, null))
                ConstructionSounds.Build(world, positions.MinBy(p => p.ToVec3d().SquareDistanceTo(player.Entity.Pos.XYZ)));
            return true;
        }
    }
    /// <summary>
    /// True when hit lies inside the X/Z bounding box of positions and within one block below or
    /// above its Y range; empty positions or a different dimension give false.
    /// </summary>
    internal static bool ConfirmationInside(BlockPos[] positions, BlockPos hit)
    {
        if (positions.Length == 0 || positions[0].dimension != hit.dimension) return false;
        int minX = positions.Min(p => p.X), maxX = positions.Max(p => p.X);
        int minZ = positions.Min(p => p.Z), maxZ = positions.Max(p => p.Z);
        int minY = positions.Min(p => p.Y), maxY = positions.Max(p => p.Y);
        return hit.X >= minX && hit.X <= maxX && hit.Z >= minZ && hit.Z <= maxZ &&
            hit.Y >= minY - 1 && hit.Y <= maxY + 1;
    }
    /// <summary>
    /// Per axis, measures the distance from the eye to the unit cube at p, zero inside it: eye.X
    /// 10.5 gives dx 1.5 for both p.X 12 and p.X 8. The range is padded by 0.25 and compared
    /// squared.
    /// </summary>
    internal static bool WithinReach(IEnumerable<BlockPos> positions, Vec3d eye, double range) =>
        positions.Any(p =>
        {
            double dx = Math.Max(p.X - eye.X, Math.Max(0, eye.X - p.X - 1));
            double dy = Math.Max(p.Y - eye.Y, Math.Max(0, eye.Y - p.Y - 1));
            double dz = Math.Max(p.Z - eye.Z, Math.Max(0, eye.Z - p.Z - 1));
            return dx * dx + dy * dy + dz * dz <= Math.Pow(range + 0.25, 2);
        });
}
