/*
 * Turns a cabin's furniture placements into collision geometry. Each placement becomes a resolved
 * module carrying its footprint, optional stack level and rotation, together with a list of local
 * boxes stored under the placement's id. Both collections are then handed to
 * LargeHouseFurnitureGeometry.TryBuild, which fetches each module's boxes from that dictionary.
 * The first placement whose furniture cannot be resolved ends the whole build with false and a
 * null geometry. Every box is shifted by half a block in X and Z, so a block-space 0..1 box
 * becomes -0.5..0.5 around the cell centre, while Y is left unchanged.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// Movable blocks contribute their shipped collision volume to a copied resolved layout;
/// the stored authored layout remains byte-for-byte unchanged across move and resume.
/// </summary>
internal static class LargeCabinCollisionGeometry
{
    /// <summary>
    /// Placements are handled in order, and the resolved list keeps that order. On success the
    /// geometry comes only from the final TryBuild call. An empty placement list skips the loop
    /// entirely and passes an empty module list to that call.
    /// </summary>
    internal static bool TryBuild(IReadOnlyList<LargeHouseModulePlacement> placements,
        ICoreAPI api, out LargeHouseFurnitureGeometry geometry)
    {
        List<LargeHouseModule> resolved = new(placements.Count);
        // Dictionary.Add throws on a repeated key, so two placements sharing an Id throw here
        // rather than returning false.
        Dictionary<Guid, LargeHouseModuleShape> shapes = [];
        foreach (LargeHouseModulePlacement placement in placements)
        {
            // Each placement gets a fresh tree, so footprint and stack level never leak into the
            // next module.
            TreeAttribute attributes = new();
            attributes.SetFloat("footprintWidth", placement.Width);
            attributes.SetFloat("footprintDepth", placement.Depth);
            // Stack level travels as state, so a tier-two placement still
            // resolves an extended tray; the default tier would otherwise
            // name a block or item the registry lacks.
            if (placement.Upper)
            {
                attributes.SetInt("stackLevel", placement.Level);
            }
            // The out parameter is cleared on every pass, so each early return below leaves the
            // geometry null.
            geometry = null;
            if (placement.Kind == LargeHouseModuleKind.ToolRack)
            {
                // An absent wall hanger defers the load: its default item would
                // otherwise rest on the deck where the visual body omits it.
                if (LargeToolRackFurniture.DisplayRack(api, placement.ItemCode) is null)
                {
                    return false;
                }
                // A tool rack always uses the same fixed body box, whatever its item code. Its
                // item only has to resolve to a display rack.
                Cuboidf body = LargeToolRackFurniture.BodyBox;
                shapes.Add(placement.Id, new([new(
                    body.X1 - 0.5D, body.Y1, body.Z1 - 0.5D,
                    body.X2 - 0.5D, body.Y2, body.Z2 - 0.5D)]));
                resolved.Add(new(placement.Id, placement.Kind, placement.Cell,
                    placement.Rotation, false, attributes, LegacyLocation: placement.LegacyLocation));
            }
            else if (placement.Kind == LargeHouseModuleKind.Seat)
            {
                // Seats cannot sit on an upper tier. A seat whose item code does not resolve to a
                // seat type also fails.
                if (placement.Upper || LargeSeatFurniture.Resolve(api, placement.ItemCode) is not { } seatType)
                {
                    return false;
                }
                List<Cuboidd> seatBoxes = [];
                foreach (Cuboidf source in LargeSeatFurniture.Boxes(seatType))
                {
                    seatBoxes.Add(new(
                        source.X1 - 0.5D, source.Y1, source.Z1 - 0.5D,
                        source.X2 - 0.5D, source.Y2, source.Z2 - 0.5D));
                }
                shapes.Add(placement.Id, new(seatBoxes));
                resolved.Add(new(placement.Id, placement.Kind, placement.Cell,
                    placement.Rotation, false, attributes, LegacyLocation: placement.LegacyLocation));
            }
            else
            {
                // From this point every kind, lamps included, needs a block code.
                if (placement.BlockCode is null)
                {
                    return false;
                }
                // A lamp's stack is its own model, so none of the block cases
                // applies: its boxes come from the displayed stack.
                if (placement.Kind == LargeHouseModuleKind.Lamp)
                {
                    // Both a missing display stack and a missing block fall through to the empty
                    // check and fail.
                    Cuboidf[] lampBoxes = LargeLampFurniture.DisplayStack(api, placement)
                        ?.Block?.SelectionBoxes;
                    if (lampBoxes is not { Length: > 0 })
                    {
                        return false;
                    }
                    List<Cuboidd> boxes = [];
                    foreach (Cuboidf lampBox in lampBoxes)
                    {
                        // Each selection box is adjusted for this placement before the half-block
                        // shift is applied.
                        Cuboidf box = LargeLampFurniture.Box(lampBox, placement);
                        boxes.Add(new(
                            box.X1 - 0.5D, box.Y1, box.Z1 - 0.5D,
                            box.X2 - 0.5D, box.Y2, box.Z2 - 0.5D));
                    }
                    shapes.Add(placement.Id, new(boxes));
                    // Lamps are always recorded as lower-tier and non-legacy, whatever the
                    // placement says.
                    resolved.Add(new(placement.Id, placement.Kind, placement.Cell,
                        placement.Rotation, false, attributes,
                        LegacyLocation: false));
                    continue;
                }
                Block source = api.World.GetBlock(new AssetLocation(placement.BlockCode));
                // A block id of 0 counts as unresolved, just like a null block.
                if (source is null || source.Id == 0)
                {
                    // The registry is immutable after asset mapping, so an
                    // unresolved radio contributes its vanilla unit cube
                    // rather than deferring the cabin on every later load.
                    if (placement.Kind != LargeHouseModuleKind.Radio)
                    {
                        return false;
                    }
                    // The fallback cube spans -0.5..0.5 in X and Z and 0..1 in height.
                    shapes.Add(placement.Id, new([
                        new(-0.5D, 0, -0.5D, 0.5D, 1, 0.5D)]));
                    resolved.Add(new(placement.Id, placement.Kind, placement.Cell,
                        placement.Rotation, false, attributes,
                        LegacyLocation: placement.LegacyLocation));
                    continue;
                }
                // This list collects the boxes for beds, containers and every remaining block
                // kind. All of them share the shape construction below.
                List<Cuboidd> doubleBedBoxes = [];
                if (placement.Kind == LargeHouseModuleKind.Bed)
                {
                    if (!LargeBedFurniture.TryParts(api, source,
                        out BlockBed footPart, out BlockBed headPart))
                    {
                        return false;
                    }
                    // The foot part stays in its own cell. The head part is offset one block along
                    // X only. A 0..1 box on each part therefore becomes -0.5..0.5 for the foot and
                    // 0.5..1.5 for the head.
                    AppendBoxes(doubleBedBoxes, footPart, 0D);
                    AppendBoxes(doubleBedBoxes, headPart, 1D);
                }
                else if (placement.Kind == LargeHouseModuleKind.Container)
                {
                    // The container must resolve for its type and also fit the looked-up block. If
                    // either check fails, the build is abandoned.
                    if (LargeContainerFurniture.Resolve(
                            api, placement.BlockCode, placement.ContainerType) is null
                        || !LargeContainerFurniture.Fits(source, placement.ContainerType))
                    {
                        return false;
                    }
                    foreach (Cuboidf source2 in LargeContainerFurniture.Boxes(source, placement.ContainerType))
                    {
                        doubleBedBoxes.Add(new(
                            source2.X1 - .5D, source2.Y1, source2.Z1 - .5D,
                            source2.X2 - .5D, source2.Y2, source2.Z2 - .5D));
                    }
                    // A crate's visual ground is the packed_crate shelf at
                    // submerged height, lower than the crate body, so the
                    // footprint supplies the missing drop box.
                    if (source is BlockCrate)
                    {
                        // The drop box is a 1/32-block slab spanning the union of the floor boxes
                        // in X and Z, with its top at the container height. For example, floor
                        // boxes over 0.0625..0.9375 with a height of 0.5 give X -0.4375..0.4375
                        // and Y 0.46875..0.5.
                        Cuboidf[] floor = LargeContainerFurniture.Boxes(source, placement.ContainerType);
                        double drop = LargeContainerFurniture.Height(source, placement.ContainerType);
                        doubleBedBoxes.Add(new(
                            floor.Min(b => b.X1) - .5D, drop - .03125D,
                            floor.Min(b => b.Z1) - .5D, floor.Max(b => b.X2) - .5D,
                            drop, floor.Max(b => b.Z2) - .5D));
                    }
                }
                else
                {
                    // Anvil, forge and firepit require the exact block type, so subclasses are
                    // rejected. The other kinds delegate the check to their furniture helpers. Any
                    // kind not listed yields false and fails the build.
                    bool shipped = placement.Kind switch
                    {
                        LargeHouseModuleKind.Anvil => source.GetType() == typeof(BlockAnvil),
                        LargeHouseModuleKind.Forge => source.GetType() == typeof(BlockForge),
                        LargeHouseModuleKind.Firepit => source.GetType() == typeof(BlockFirepit),
                        LargeHouseModuleKind.Radio => LargeRadioFurniture.Resolve(
                            api, placement.BlockCode) is not null,
                        LargeHouseModuleKind.Lamp =>
                            LargeLampFurniture.DisplayStack(api, placement) is not null,
                        LargeHouseModuleKind.Bellows => LargeBellowsFurniture.IsBellows(new(source)),
                        LargeHouseModuleKind.Table => LargeTableFurniture.IsTable(new(source)),
                        LargeHouseModuleKind.Bloomery => LargeBloomeryFurniture.IsBase(new(source)),
                        LargeHouseModuleKind.BloomeryChimney =>
                            LargeBloomeryFurniture.IsChimney(new(source)),
                        LargeHouseModuleKind.Quern or LargeHouseModuleKind.Oven
                            or LargeHouseModuleKind.MoldRack or LargeHouseModuleKind.ToolMold
                            or LargeHouseModuleKind.IngotMold or LargeHouseModuleKind.CableExtruder
                            => LargeUtilityFurniture.TryKind(new(source), out LargeHouseModuleKind kind)
                                && kind == placement.Kind,
                        _ => false
                    };
                    if (!shipped)
                    {
                        return false;
                    }
                    // Shipped blocks add their own boxes with no offset.
                    AppendBoxes(doubleBedBoxes, source, 0D);
                }
                // The second shape argument is the stack height for stackable container kinds, 1
                // for a bloomery base, and null for everything else.
                shapes.Add(placement.Id, new(doubleBedBoxes,
                    LargeContainerFurniture.Stackable(placement.Kind)
                        ? LargeContainerFurniture.StackHeight(source, placement.ContainerType)
                        : placement.Kind == LargeHouseModuleKind.Bloomery
                            // The shaft model spans from the brazier mouth to
                            // a node above the highest stair's block top, set
                            // by the block's own travel, so the plane starts
                            // above that node; the pillar box is the untilted
                            // XZ footprint of every choice.
                            ? 1D : null));
                // Only this path copies the placement's Upper flag. Racks, seats, lamps and
                // fallback radios are always stored as lower-tier.
                resolved.Add(new(placement.Id, placement.Kind, placement.Cell,
                    placement.Rotation, placement.Upper, attributes,
                    LegacyLocation: placement.LegacyLocation));
            }
        }
        // Every resolved module had its shape added in the same step, so this dictionary lookup
        // cannot miss.
        return LargeHouseFurnitureGeometry.TryBuild(resolved, module => shapes[module.Id], out geometry);
    }

    /// <summary>
    /// Collision boxes are preferred and selection boxes are the fallback. With neither present,
    /// nothing is added. The offset shifts X only, matching the bed's head-part placement.
    /// </summary>
    private static void AppendBoxes(List<Cuboidd> doubleBedBoxes, Block source, double offset = 0D)
    {
        // An anvil's selection-derived collision box pools every part.
        Cuboidf[] parts = source.CollisionBoxes ?? source.SelectionBoxes ?? [];
        // An anvil contributes only its first box, while every other block contributes all of
        // them.
        foreach (Cuboidf part in parts.Take(
            source.GetType() == typeof(BlockAnvil) ? 1 : parts.Length))
        {
            doubleBedBoxes.Add(new(
                part.X1 - 0.5D + offset, part.Y1, part.Z1 - 0.5D,
                part.X2 - 0.5D + offset, part.Y2, part.Z2 - 0.5D));
        }
    }
}
