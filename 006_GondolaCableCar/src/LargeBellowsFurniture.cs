/*
 * Helps with bellows furniture in a cabin house: it recognises usable bellows items, maps them to
 * a north-facing block whose boxes fit in one block, finds the single forge that a bellows cell
 * feeds, and reports the earliest pending air time for a forge. ForgeHours reads the Pending,
 * Receiver and Due keys from each bellows module's state. A cache per furnishing, held in a weak
 * table so it lives only as long as that object, keeps the bellows ids and rebuilds them when the
 * placements list reference changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    internal static class LargeBellowsFurniture
    {
        internal const string Pending = "bellowsPending";
        internal const string Receiver = "bellowsReceiver";
        internal const string Due = "bellowsDueHours";
        internal const string Cooldown = "bellowsCooldownHours";

        /// <summary>
        /// The exact type test excludes subclasses of BlockBellows; only the game-domain small and
        /// crude materials count.
        /// </summary>
        internal static bool IsBellows(ItemStack stack) => stack?.Block?.GetType() == typeof(BlockBellows)
            && stack.Block.Code?.Domain == "game"
            && stack.Block.Variant?["material"] is "small" or "crude";
        /// <summary>
        /// Accepts just the two north codes that Canonical can resolve to.
        /// </summary>
        internal static bool ValidCode(string code) => code is "game:bellows-small-north" or "game:bellows-crude-north";

        internal static Block Canonical(ICoreAPI api, ItemStack stack)
        {
            if (!IsBellows(stack)) return null;
            // Whatever facing the item has, the lookup asks for the north variant of the same
            // material.
            var block = api.World.GetBlock(new AssetLocation("game:bellows-" + stack.Block.Variant["material"] + "-north"));
            return block?.GetType() == typeof(BlockBellows) && Fits(block) ? block : null;
        }

        private static bool Fits(Block block)
        {
            // Every selection and collision box must lie within a single block.
            var boxes = block.SelectionBoxes;
            // A missing or empty selection or collision box array makes Canonical return null.
            if (boxes == null || boxes.Length == 0) return false;
            boxes = block.CollisionBoxes;
            if (boxes == null || boxes.Length == 0) return false;
            foreach (var set in new[] { block.SelectionBoxes, block.CollisionBoxes })
                foreach (var box in set)
                    if (!(float.IsFinite(box.X1 + box.X2 + box.Y1 + box.Y2 + box.Z1 + box.Z2)
                        && box.X1 >= 0 && box.Y1 >= 0 && box.Z1 >= 0
                        && box.X2 <= 1 && box.Y2 <= 1 && box.Z2 <= 1
                        && box.X1 < box.X2 && box.Y1 < box.Y2 && box.Z1 < box.Z2))
                        return false;
            return true;
        }

        internal static bool TryForge(IReadOnlyList<LargeHouseModulePlacement> layout, LargeHouseCell cell,
            out LargeHouseModulePlacement forge)
        {
            forge = default(LargeHouseModulePlacement);
            int found = 0;
            // Only lower-level forges on the same deck as the cell are candidates.
            foreach (var p in layout) if (p.Kind == LargeHouseModuleKind.Forge && !p.Upper && p.Cell.Deck == cell.Deck)
            {
                (int formerX, int formerY) = p.Rotation switch
                {
                    0 => (0, -1), 1 => (1, 0), 2 => (0, 1), _ => (-1, 0)
                };
                // The bellows cell must sit one unit from the forge by rotation: 0 at Z−1, 1 at
                // X+1, 2 at Z+1, otherwise X−1, within 1e-7.
                if (Math.Abs(LargeHouseLayout.X(cell) - LargeHouseLayout.X(p.Cell) - formerX) > 1e-7
                    || Math.Abs(LargeHouseLayout.Z(cell) - LargeHouseLayout.Z(p.Cell) - formerY) > 1e-7)
                    continue;
                forge = p;
                found++;
            }
            // Two matching forges count as failure, so an ambiguous cell returns false with forge
            // set to the last match.
            return found == 1;
        }
        /// <summary>
        /// Also requires the stored receiver to be that forge and the bellows to face the opposite
        /// way, e.g. forge rotation 3 needs bellows rotation 1.
        /// </summary>
        internal static bool Linked(IReadOnlyList<LargeHouseModulePlacement> layout, LargeHouseModulePlacement bellows,
            Guid receiver, out LargeHouseModulePlacement forge) => TryForge(layout, bellows.Cell, out forge)
                && forge.Id == receiver && bellows.Rotation == (forge.Rotation + 2) % 4;

        private sealed class Selection
        {
            internal IReadOnlyList<LargeHouseModulePlacement> Layout;
            internal readonly List<Guid> Bellows = new List<Guid>();
        }
        private static readonly ConditionalWeakTable<LargeHouseFurnishing, Selection> selections
            = new ConditionalWeakTable<LargeHouseFurnishing, Selection>();

        // Earliest pending bellows due hour aimed at the forge, no later than now. The bellows list is rebuilt only when the layout changes.
        internal static double ForgeHours(LargeHouseFurnishing furnishings, Guid forge, double now)
        {
            var selection = selections.GetValue(furnishings, _ => new Selection());
            // The test is by reference: a new Placements list triggers a rebuild, but a list
            // edited in place does not.
            if (!ReferenceEquals(selection.Layout, furnishings.Placements))
            {
                selection.Layout = furnishings.Placements;
                selection.Bellows.Clear();
                foreach (var p in selection.Layout)
                    if (p.Kind == LargeHouseModuleKind.Bellows) selection.Bellows.Add(p.Id);
            }
            // With no bellows the input time is returned unchanged.
            if (selection.Bellows.Count == 0) return now;
            string target = forge.ToString("N");
            foreach (var id in selection.Bellows)
            {
                // Skips modules that are missing, not pending, or aimed at another forge; the
                // receiver is compared as an "N"-form string.
                if (!furnishings.TryGet(id, out var module) || !module.State.GetBool(Pending)
                    || module.State.GetString(Receiver) != target) continue;
                double hour = module.State.GetDouble(Due, double.NaN);
                // A pending module whose due hour is missing (read as NaN) or negative throws
                // instead of being skipped.
                if (!double.IsFinite(hour) || hour < 0) throw new InvalidOperationException("Invalid pending forge-air timestamp.");
                // With now 10 and due hours 12 and 8 the result is 8; a due of 12 alone leaves 10.
                now = Math.Min(now, hour);
            }
            return now;
        }
    }
}
