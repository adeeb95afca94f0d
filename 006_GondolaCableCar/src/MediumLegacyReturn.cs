/*
 * Rebuilds a completed construction site ledger for a legacy support adopted into a medium loop.
 * The site then carries placement cells and per-stage material receipts like a site built through
 * construction. Prepare derives the site from the adopted node, its footprint and the legacy
 * material profile, and it throws if the result fails site validation. Matches later confirms that
 * a stored site still corresponds to the same unrefunded structure.
 */
using System;
using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class MediumLegacyReturn
{
    internal static ConstructionSiteState Prepare(
        MediumLoopStructureRecord structure, BlockPos[] footprint,
        Func<AssetLocation, EnumItemClass, CollectibleObject> resolve)
    {
        if (!MediumSingleSupportAdoption.Valid(structure) || structure.Construction != null ||
            structure.AdoptedNode == null || structure.AdoptedNode.Construction != null)
            throw new InvalidDataException("Not an adopted legacy complete support.");
        var node = structure.AdoptedNode;
        // The profile is chosen by the node's kind and style, the same lookup Matches repeats to
        // compare ProfileCode.
        var profile = LegacyStructureMaterials.Profiles[
            LegacyStructureMaterials.Profile(node.Kind, node.StructureStyle)];
        var site = ConstructionSiteState.Create(profile, node.NodeId);
        site.X = node.X; site.Y = node.Y; site.Z = node.Z; site.Dimension = node.Dimension;
        // The heading is stored doubled, so a yaw of one quarter turn becomes 2.
        site.Heading = GondolaUtil.CardinalQuarterTurns(node.YawRadians) * 2;
        site.MediumStyleValue = (int)node.StructureStyle;
        // Each call creates a new completion operation id, so two Prepare calls for the same
        // structure give sites that differ in this field.
        site.CompletionOperationId = Guid.NewGuid().ToString("N");
        site.Phase = ConstructionCompletionPhase.Complete;
        site.LegacyRefundRecipeVersion = 1;
        site.Placement = new ConstructionPlacementRecord();
        // Duplicate footprint positions are dropped, and every remaining block must lie in the
        // site's dimension.
        foreach (var block in footprint.Distinct()) {
            if (block.dimension != site.Dimension)
                throw new InvalidDataException("Foreign legacy footprint dimension.");
            // Cells are stored as offsets from the site origin and recorded as originally air.
            site.Placement.Cells.Add(new ConstructionPlacementCell {
                X = block.X - site.X, Y = block.Y - site.Y, Z = block.Z - site.Z,
                OriginalCode = "game:air"
            });
        }
        LegacyStructureMaterials.Prepare(profile.Code, structure.RollerWear, false, resolve);
        foreach (var stage in profile.Stages) {
            var receipt = new ConstructionStageReceipt { StageCode = stage.Code };
            foreach (var ingredient in stage.Ingredients) {
                var material = LegacyStructureMaterials.Material(ingredient);
                var single = new ItemStack(
                    resolve(new AssetLocation(material.Item1), material.Item2), ingredient.Quantity);
                // When a stage's main material needs a variant, the variant is read from the
                // resolved stack, and a missing variant aborts the whole return.
                if (ingredient.Material == stage.MainMaterial && ConstructionMaterials.NeedsVariant(stage.MainMaterial))
                    receipt.MaterialVariant = ConstructionMaterials.Variant(single, stage.MainMaterial) ??
                                              throw new InvalidDataException("Missing legacy material variant.");
                // Roller stages record the ingredient as a wheel stack plus an installed part
                // whose wear is looked up by this stage's wear slot.
                if (stage.RollerCode != null) {
                    receipt.WheelStack = single.ToBytes();
                    receipt.WheelCode = material.Item1;
                    receipt.Roller = LegacyStructureMaterials.InstalledPart(
                        structure.RollerWear, ConstructionWear.Slot(profile, stage));
                } else {
                    // Material is split into stacks no larger than the item's max stack size. For
                    // example, 70 with a max of 64 gives stacks of 64 and 6. Math.Max keeps a
                    // count of at least 1 so the loop always ends.
                    var remaining = ingredient.Quantity;
                    while (remaining > 0) {
                        var count = Math.Min(remaining, Math.Max(1, single.Collectible.MaxStackSize));
                        receipt.MaterialStacks.Add(new ItemStack(single.Collectible, count).ToBytes());
                        receipt.MaterialCodes.Add(material.Item1);
                        remaining -= count;
                    }
                }
            }
            site.Built.Add(receipt);
        }
        if (!ConstructionSiteRegistry.ValidSite(site))
            throw new InvalidDataException("Invalid legacy return ledger.");
        return site;
    }

    internal static bool Matches(MediumLoopStructureRecord structure, ConstructionSiteState site)
    {
        // The structure must still be a valid adopted complete support with no construction, and
        // the site must be complete, unrefunded, placed and valid.
        if (!MediumSingleSupportAdoption.Valid(structure) || structure.Construction != null ||
            structure.AdoptedNode?.Construction != null || site.Refund != null ||
            site.Phase != ConstructionCompletionPhase.Complete || site.Placement == null ||
            !ConstructionSiteRegistry.ValidSite(site))
            return false;
        // The site's coordinates were set from the adopted node, so they must also equal the
        // structure's own. Heading and profile are derived exactly as in Prepare.
        return site.SiteId == structure.Id &&
               site.X == structure.X && site.Y == structure.Y && site.Z == structure.Z &&
               site.Dimension == structure.Dimension &&
               site.MediumStyleValue == (int)structure.AdoptedNode.StructureStyle &&
               site.Heading == GondolaUtil.CardinalQuarterTurns(structure.AdoptedNode.YawRadians) * 2 &&
               site.ProfileCode == LegacyStructureMaterials.Profile(structure.AdoptedNode.Kind,
                   structure.AdoptedNode.StructureStyle);
    }
}
