/*
 * Builds a fixed, read-only table of legacy construction bills keyed by structure code, and turns
 * a bill into refund item stacks. Create assembles each bill from one stage per material plus one
 * roller stage per installed wheel. Profile maps a node kind and style to a bill code, and
 * Material maps each ingredient to a game asset code and item class. Prepare walks every stage and
 * ingredient of the chosen bill, resolves the items through the supplied callback, and splits the
 * quantities into stacks. It also copies installed roller wear onto wheel stacks through
 * InstalledPart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    // The immutable legacy building bills used for refunds.
    internal static class LegacyStructureMaterials
    {
        internal const int RecipeVersion = 1;

        /// <summary>
        /// Built once, when the class is first used; the read-only wrapper prevents callers from
        /// adding or replacing bills.
        /// </summary>
        internal static IReadOnlyDictionary<string, ConstructionProfile> Profiles { get; } = Create();

        private static IReadOnlyDictionary<string, ConstructionProfile> Create()
        {
            // Local helpers for the common ingredients; every legacy ingredient in this table uses
            // iron as its metal.
            ConstructionIngredient Logs(int n) { return new ConstructionIngredient(ConstructionMaterial.Logs, n, ConstructionMetals.Iron); }
            ConstructionIngredient Rods(int n) { return new ConstructionIngredient(ConstructionMaterial.Rod, n, ConstructionMetals.Iron); }
            ConstructionIngredient Stone(int n) { return new ConstructionIngredient(ConstructionMaterial.CleanStone, n, ConstructionMetals.Iron); }
            // Ordinal comparison makes the bill lookup in Prepare an exact, case-sensitive match.
            var profiles = new Dictionary<string, ConstructionProfile>(StringComparer.Ordinal);
            // The arguments are code, small, ceiling, wheel count and materials. For example,
            // station yields three material stages (32 logs, 64 planks, 5 rods) followed by
            // roller-0, roller-1 and roller-2 wheel stages.
            add("station", false, false, 3, new[] { Logs(32), new ConstructionIngredient(ConstructionMaterial.Planks, 64, ConstructionMetals.Iron), Rods(5) });
            add("station-underground", false, false, 3, new[] { Logs(16), Rods(1) });
            // Declared with two wheels, but add gives it a single roller stage and puts the second
            // wheel into a legacy-extra-wheel stage.
            add("station-ceiling", false, true, 2, new[] { Rods(4) });
            add("stationguide", false, false, 1, new[] { Logs(64), Rods(2) });
            add("stationguide-underground", false, false, 1, new[] { Logs(16), Rods(1) });
            add("tower", false, false, 1, new[] { Logs(112), Rods(1) });
            add("tower-ceiling", false, true, 1, new[] { Rods(2) });
            add("small-station", true, false, 4, new[] { Stone(44), Rods(1) });
            add("small-ceiling-station", true, true, 4, new[] { Rods(3) });
            add("small-double-tower", true, false, 2, new[] { Stone(10), Rods(1) });
            add("small-single-tower", true, false, 1, new[] { Stone(10), Rods(1) });
            add("small-entry", true, false, 2, new[] { Stone(5), Rods(1) });
            add("small-ceiling-support", true, true, 2, new[] { Rods(1) });
            add("small-ceiling-single-support", true, true, 1, new[] { Rods(1) });
            add("small-turnaround", true, false, 0, new[] { Stone(4), Rods(1) });
            add("small-ceiling-turnaround", true, true, 0, new[] { Rods(3) });
            // The turnarounds are first added with zero wheels and then replaced. Each replacement
            // keeps the same small and ceiling flags and the same material stages, and appends a
            // roller-0 stage holding one turnaround wheel.
            foreach (var code in new[] { "small-turnaround", "small-ceiling-turnaround" })
            {
                var old = profiles[code];
                profiles[code] = new ConstructionProfile(code, old.Small, old.Ceiling, "", new ConstructionIngredient(ConstructionMaterial.Rod, 0, ConstructionMetals.Iron),
                    System.Linq.Enumerable.Concat(old.Stages, new[] { new ConstructionStage("roller-0", ConstructionMaterial.TurnaroundWheel,
                        new[] { new ConstructionIngredient(ConstructionMaterial.TurnaroundWheel, 1, ConstructionMetals.Iron) }, RollerWearCodec.PartCode(0)) }),
                    true, 0, ConstructionOutput.Structure);
            }
            // The platform and control bills have no wheels, so they consist of material stages
            // only.
            add("stationplatform", false, false, 0, new[] { new ConstructionIngredient(ConstructionMaterial.Slab, 12, ConstructionMetals.Iron) });
            add("stationcontrol", false, false, 0, new[] { new ConstructionIngredient(ConstructionMaterial.Planks, 1, ConstructionMetals.Iron),
                new ConstructionIngredient(ConstructionMaterial.Axle, 1, ConstructionMetals.Iron), Rods(1) });
            return new System.Collections.ObjectModel.ReadOnlyDictionary<string, ConstructionProfile>(profiles);

            void add(string code, bool small, bool ceiling, int wheels, ConstructionIngredient[] materials)
            {
                // One stage per ingredient, named legacy-material-0, legacy-material-1 and so on
                // by list position, with no roller code.
                var stages = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(materials, (m, i) =>
                    new ConstructionStage("legacy-material-" + i.ToString(), m.Material, new[] { m }, null)));
                // Only station-ceiling installs fewer rollers than its wheel count (1 of 2); every
                // other bill gets one roller stage per wheel.
                int current = code == "station-ceiling" ? 1 : wheels;
                for (int i = 0; i < current; i++) stages.Add(new ConstructionStage("roller-" + i.ToString(), ConstructionMaterial.Wheel,
                    new[] { new ConstructionIngredient(ConstructionMaterial.Wheel, 1, ConstructionMetals.Iron) }, RollerWearCodec.PartCode(i)));
                // Reached only for station-ceiling, whose extra stage holds 2 - 1 = 1 wheel
                // without a roller code.
                if (wheels > current) stages.Add(new ConstructionStage("legacy-extra-wheel", ConstructionMaterial.Wheel,
                    new[] { new ConstructionIngredient(ConstructionMaterial.Wheel, wheels - current, ConstructionMetals.Iron) }, null));
                // Dictionary.Add throws on a duplicate code; the turnaround replacement above uses
                // the indexer instead.
                profiles.Add(code, new ConstructionProfile(code, small, ceiling, "", new ConstructionIngredient(ConstructionMaterial.Rod, 0, ConstructionMetals.Iron),
                    stages, true, 0, ConstructionOutput.Structure));
            }
        }

        /// <summary>
        /// Underground towers map to the tower-ceiling bill, and a style not tested for a kind
        /// falls back to that kind's plain bill. Any other node kind throws.
        /// </summary>
        internal static string Profile(GondolaNodeKind kind, GondolaStructureStyle style)
        {
            switch (kind)
            {
                case GondolaNodeKind.Station:
                    return style == GondolaStructureStyle.Ceiling ? "station-ceiling" : style == GondolaStructureStyle.Underground ? "station-underground" : "station";
                case GondolaNodeKind.StationGuide: return style == GondolaStructureStyle.Underground ? "stationguide-underground" : "stationguide";
                case GondolaNodeKind.Tower: return style == GondolaStructureStyle.Underground ? "tower-ceiling" : "tower";
                default: throw new InvalidDataException("Unknown legacy structure type.");
            }
        }

        /// <summary>
        /// Fixed asset codes for refunds. Several materials share one code (planks, floor blocks
        /// and roof blocks all refund as oak planks), and only a copper rod differs by metal.
        /// </summary>
        internal static (string Code, EnumItemClass Class) Material(ConstructionIngredient ingredient)
        {
            switch (ingredient.Material)
            {
                case ConstructionMaterial.Planks:
                case ConstructionMaterial.FloorBlock:
                case ConstructionMaterial.RoofBlock: return ("game:planks-oak-ud", EnumItemClass.Block);
                case ConstructionMaterial.Logs:
                case ConstructionMaterial.LogOrStone: return ("game:log-placed-oak-ud", EnumItemClass.Block);
                case ConstructionMaterial.DebarkedLogs: return ("game:debarkedlog-oak-ud", EnumItemClass.Block);
                case ConstructionMaterial.CleanStone:
                case ConstructionMaterial.Masonry: return ("game:rock-andesite", EnumItemClass.Block);
                case ConstructionMaterial.Mortar: return ("game:mortar", EnumItemClass.Item);
                case ConstructionMaterial.Boards: return ("game:plank-oak", EnumItemClass.Item);
                case ConstructionMaterial.Rod: return (ingredient.Metals == ConstructionMetals.Copper ? "game:rod-copper" : "game:rod-iron", EnumItemClass.Item);
                case ConstructionMaterial.Plate: return ("game:metalplate-iron", EnumItemClass.Item);
                case ConstructionMaterial.Ladder: return ("game:ladder-wood-oak-north", EnumItemClass.Block);
                case ConstructionMaterial.WoodenFence: return ("game:woodenfence-oak-ew-free", EnumItemClass.Block);
                case ConstructionMaterial.Axle: return ("game:woodenaxle-ud", EnumItemClass.Block);
                case ConstructionMaterial.Slab: return ("game:plankslab-oak-down-free", EnumItemClass.Block);
                case ConstructionMaterial.Wheel: return ("gondolacablecar:metalwheel", EnumItemClass.Item);
                case ConstructionMaterial.TurnaroundWheel: return ("gondolacablecar:turnaround-wheel", EnumItemClass.Item);
                case ConstructionMaterial.BigTurnaroundWheel: return ("gondolacablecar:big-turnaround-wheel", EnumItemClass.Item);
                default: throw new InvalidDataException("Unknown legacy refund material.");
            }
        }

        internal static RollerWearPart InstalledPart(RollerWearState wear, string slot)
        {
            // Without any wear data, a wheel is refunded with a default part state.
            if (wear == null) return new RollerWearPart();
            RollerWearPart part;
            // The slot must exist and hold finite durability and modifier values; otherwise the
            // refund throws rather than inventing a state.
            if (!wear.Parts.TryGetValue(slot, out part) || !float.IsFinite(part.Durability) || !float.IsFinite(part.RepairedDurability) || !float.IsFinite(part.ProtectionModifier) || !float.IsFinite(part.DecayModifier))
                throw new InvalidDataException("Missing installed legacy roller state: " + slot);
            return part.DeepClone();
        }

        internal static ItemStack[] Prepare(string code, RollerWearState wear, bool creative, Func<AssetLocation, EnumItemClass, CollectibleObject> resolve)
        {
            // Creative mode refunds nothing.
            if (creative) return Array.Empty<ItemStack>();
            ConstructionProfile profile;
            // An unknown code throws rather than refunding an empty list.
            if (!Profiles.TryGetValue(code, out profile)) throw new InvalidDataException("Missing legacy construction bill: " + code);
            var stacks = new List<ItemStack>();
            foreach (var stage in profile.Stages) foreach (var ingredient in stage.Ingredients)
            {
                var mapping = Material(ingredient);
                var item = resolve(new AssetLocation(mapping.Code), mapping.Class);
                // The resolved collectible must match the requested code exactly, and must be a
                // block exactly when the mapping says Block; anything else throws.
                if (item == null || item.Code?.ToString() != mapping.Code || (item is Block) != (mapping.Class == EnumItemClass.Block))
                    throw new InvalidDataException("Missing legacy refund resource: " + mapping.Code);
                var remaining = ingredient.Quantity;
                while (remaining > 0)
                {
                    // Splits the quantity into stacks of at most MaxStackSize, treating a size
                    // below 1 as 1 so that the loop always advances. For example, 112 logs with a
                    // stack size of 64 give stacks of 64 and 48.
                    var size = Math.Min(remaining, Math.Max(1, item.MaxStackSize));
                    var stack = new ItemStack(item, size);
                    // Roller stages must produce single-item stacks, each stamped with the wear of
                    // the slot that ConstructionWear picks for that stage. Otherwise, the
                    // legacy-extra-wheel stack carries the wear of roller slot 1 when that slot is
                    // recorded.
                    if (stage.RollerCode != null)
                    {
                        if (size != 1) throw new InvalidDataException("Missing installed legacy roller state.");
                        RollerWearCodec.WriteItem(stack, InstalledPart(wear, ConstructionWear.Slot(profile, stage)));
                    }
                    else if (stage.Code == "legacy-extra-wheel" && wear?.Parts.ContainsKey(RollerWearCodec.PartCode(1)) == true)
                        RollerWearCodec.WriteItem(stack, InstalledPart(wear, RollerWearCodec.PartCode(1)));
                    stacks.Add(stack);
                    remaining -= size;
                }
            }
            // Stacks follow the bill's order: stage by stage, then ingredient by ingredient, then
            // each split stack.
            return stacks.ToArray();
        }
    }
}
