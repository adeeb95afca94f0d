/*
 * Decides which inventory stacks can pay for a construction ingredient, working from vanilla
 * "game" asset code paths. Variant reduces a stack's code to the choice a player commits to,
 * either an inner name such as the wood between a prefix and suffix or, for stone-like materials,
 * the whole path. Matches then accepts a stack only when its block or item class, its code shape
 * and, for variant-bound materials, its variant agree with the ingredient and the selected
 * variant. The two prefix tests feed both methods.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;

namespace GondolaCableCar
{
    internal static class ConstructionMaterials
    {
        /// <summary>
        /// True only for paths that both end in "-down-free" and start with one of the listed slab
        /// prefixes, so a cobblestone slab with any other ending fails.
        /// </summary>
        internal static bool IsStoneSlab(string path) =>
            path.EndsWith("-down-free", StringComparison.Ordinal) &&
            new[] { "cobblestoneslab-", "stonebrickslab-", "brickslabs-", "polishedrockslab-", "tileslab-" }
                .Any(prefix => path.StartsWith(prefix, StringComparison.Ordinal));
        /// <summary>
        /// Only the start of the path is compared, so every variant after a listed prefix counts as
        /// masonry; "rock-" alone admits all paths beginning with it.
        /// </summary>
        internal static bool IsMasonry(string path) => new[]
        {
            "rock-", "rockpolished-", "polishedrock-", "stonebricks-", "claybricks-", "brickcourse-",
            "polishedrockold-", "agedstonebricks-", "cobblestone-", "drystone-", "quartz-", "quartzpillar-", "diamond-stone-"
        }.Any(prefix => path.StartsWith(prefix, StringComparison.Ordinal));

        /// <summary>
        /// Each listed material has a case in Variant, and Matches fails for each of them when no
        /// variant is selected. Unlisted materials such as gears, axles, mortar or wheels are
        /// matched without looking at the selection.
        /// </summary>
        internal static bool NeedsVariant(ConstructionMaterial material) => material is
            ConstructionMaterial.Planks or ConstructionMaterial.Logs or ConstructionMaterial.CleanStone or
            ConstructionMaterial.Boards or ConstructionMaterial.FloorBlock or ConstructionMaterial.Masonry or
            ConstructionMaterial.Slab or ConstructionMaterial.LogOrStone or ConstructionMaterial.DebarkedLogs or
            ConstructionMaterial.RoofBlock or ConstructionMaterial.WoodenFence or ConstructionMaterial.CabinGlass or ConstructionMaterial.CabinPlate or
            ConstructionMaterial.CabinRod or ConstructionMaterial.LuxuryPlate or ConstructionMaterial.LuxuryRod or ConstructionMaterial.CabinCloth or ConstructionMaterial.PlankStairs or ConstructionMaterial.CabinLadder;

        /// <summary>
        /// Returns null when the code is missing, is outside the "game" domain, or has no shape
        /// accepted by the material's case. Wood-like cases return the inner name, while masonry,
        /// log-or-stone, floor, glass and stone-slab cases return the full path.
        /// </summary>
        internal static string? Variant(ItemStack stack, ConstructionMaterial material)
        {
            var code = stack.Collectible?.Code;
            // A missing code also lands here, because null never equals "game", so the helper and
            // the switch below only run with a code present.
            if (code?.Domain != "game") return null;
            // Returns the text strictly between prefix and suffix, or null when either end differs
            // or nothing is left between them.
            string? Suffix(string prefix, string suffix = "")
            {
                if (!code.Path.StartsWith(prefix, StringComparison.Ordinal) ||
                    !code.Path.EndsWith(suffix, StringComparison.Ordinal)) return null;
                // With "planks-oak-ud", prefix "planks-" and suffix "-ud", this is 13 - 7 - 3 = 3,
                // giving "oak"; for "planks-ud" the two ends overlap, the length is -1, and the
                // guard below returns null instead of building a bad range.
                var length = code.Path.Length - prefix.Length - suffix.Length;
                return length > 0 ? code.Path[prefix.Length..(prefix.Length + length)] : null;
            }

            // A fence needs "woodenfence-A-B-free" and yields A; stairs need exactly five parts
            // with "up" or "down", a compass side and "free"; a wooden ladder "ladder-wood-A-side"
            // yields A. Roof and slab differ for planks: RoofBlock gives "oak" from
            // "planks-oak-ud", while Slab gives the full path. Slab falls back to the wood between
            // "plankslab-" and "-down-free". A failed "when" guard falls through to the default
            // null.
            return material switch
            {
                ConstructionMaterial.Planks => Suffix("planks-", "-ud"),
                ConstructionMaterial.Boards => Suffix("plank-"),
                ConstructionMaterial.WoodenFence when
                    code.Path.EndsWith("-free", StringComparison.Ordinal) &&
                    code.Path.StartsWith("woodenfence-", StringComparison.Ordinal) &&
                    code.Path.Split('-') is { Length: 4 } fence => fence[1],
                ConstructionMaterial.PlankStairs when
                    code.Path.Split('-') is { Length: 5 } stairs &&
                    stairs[0] == "plankstairs" && stairs[2] is "up" or "down" &&
                    stairs[3] is "north" or "east" or "south" or "west" &&
                    stairs[4] == "free" => stairs[1],
                ConstructionMaterial.Logs => Suffix("log-placed-", "-ud"),
                ConstructionMaterial.DebarkedLogs => Suffix("debarkedlog-", "-ud"),
                ConstructionMaterial.CleanStone => Suffix("rock-"),
                ConstructionMaterial.CabinGlass => CabinConstructionMaterials.Glass(code.Path) ? code.Path : null,
                ConstructionMaterial.CabinPlate or ConstructionMaterial.LuxuryPlate => Suffix("metalplate-"),
                ConstructionMaterial.CabinRod or ConstructionMaterial.LuxuryRod => Suffix("rod-"),
                ConstructionMaterial.CabinCloth => Suffix("cloth-"),
                ConstructionMaterial.CabinLadder when code.Path.Split('-') is { Length: 4 } ladder &&
                    ladder[0] == "ladder" && ladder[1] == "wood" &&
                    ladder[3] is "north" or "east" or "south" or "west" => ladder[2],
                ConstructionMaterial.LogOrStone when
                    Suffix("log-placed-", "-ud") != null ||
                    Suffix("rock-") != null => code.Path,
                ConstructionMaterial.Masonry when IsMasonry(code.Path) => code.Path,
                ConstructionMaterial.FloorBlock when
                    IsMasonry(code.Path) ||
                    Suffix("planks-", "-ud") != null => code.Path,
                ConstructionMaterial.RoofBlock => Suffix("planks-", "-ud") ??
                    (IsMasonry(code.Path) ? code.Path : null),
                ConstructionMaterial.Slab => IsMasonry(code.Path) ||
                    Suffix("planks-", "-ud") != null
                        ? code.Path
                        : IsStoneSlab(code.Path) ? code.Path : Suffix("plankslab-", "-down-free"),
                _ => null
            };
        }

        /// <summary>
        /// Checks one stack against one ingredient; variant-bound materials compare Variant of the
        /// stack with the selected variant, others compare fixed codes or prefixes.
        /// </summary>
        internal static bool Matches(ItemStack? stack, ConstructionIngredient ingredient, string? selectedVariant)
        {
            // Null stacks, stacks with no code and stacks whose size is zero or negative never
            // match.
            if (stack?.Collectible?.Code == null || stack.StackSize <= 0) return false;
            var code = stack.Collectible.Code;
            // Plates and rods also need CabinConstructionMaterials.Metal to accept the selected
            // metal. Spur gears accept any of the six facings. For Rod, Copper accepts only
            // "rod-copper"; otherwise the part after "rod-" must be non-empty and Any accepts
            // every metal, Structural adds the listed alloys to iron, and any other setting
            // accepts only iron, so "rod-steel" passes under Structural but not under Copper.
            // Wheels compare a canonical path and are refused when their wear data reads as
            // broken.
            return ingredient.Material switch
            {
                ConstructionMaterial.CabinGlass => stack.Class == EnumItemClass.Block && selectedVariant != null &&
                    code.Domain == "game" && CabinConstructionMaterials.Glass(code.Path) && code.Path == selectedVariant,
                ConstructionMaterial.CabinPlate or ConstructionMaterial.CabinRod or
                ConstructionMaterial.LuxuryPlate or ConstructionMaterial.LuxuryRod =>
                    stack.Class == EnumItemClass.Item && selectedVariant != null &&
                    Variant(stack, ingredient.Material) == selectedVariant &&
                    CabinConstructionMaterials.Metal(selectedVariant, ingredient.Material),
                ConstructionMaterial.LargeGear => stack.Class == EnumItemClass.Block &&
                    code.ToString() == "game:largegear3",
                ConstructionMaterial.SpurGear => stack.Class == EnumItemClass.Block &&
                    code.Domain == "game" && code.Path is "spurgear-n" or "spurgear-e" or
                    "spurgear-s" or "spurgear-w" or "spurgear-u" or "spurgear-d",
                ConstructionMaterial.CabinCloth => stack.Class == EnumItemClass.Item &&
                    selectedVariant != null &&
                    Variant(stack, ingredient.Material) == selectedVariant,
                ConstructionMaterial.FloorBlock or ConstructionMaterial.Masonry or ConstructionMaterial.Slab
                    or ConstructionMaterial.LogOrStone or ConstructionMaterial.RoofBlock =>
                    stack.Class == EnumItemClass.Block && selectedVariant != null &&
                    Variant(stack, ingredient.Material) == selectedVariant,
                ConstructionMaterial.Axle => stack.Class == EnumItemClass.Block &&
                    code.Domain == "game" && code.Path.StartsWith("woodenaxle-", StringComparison.Ordinal),
                ConstructionMaterial.Boards => stack.Class == EnumItemClass.Item &&
                    selectedVariant != null && Variant(stack, ingredient.Material) == selectedVariant,
                ConstructionMaterial.CabinLadder => stack.Class == EnumItemClass.Block &&
                    selectedVariant != null && Variant(stack, ingredient.Material) == selectedVariant,
                ConstructionMaterial.IronIngot => stack.Class == EnumItemClass.Item &&
                    code.ToString() == "game:ingot-iron",
                ConstructionMaterial.Planks or
                ConstructionMaterial.Logs or ConstructionMaterial.CleanStone or ConstructionMaterial.DebarkedLogs or
                ConstructionMaterial.WoodenFence or ConstructionMaterial.PlankStairs =>
                    Variant(stack, ingredient.Material) is { } variant &&
                    stack.Class == EnumItemClass.Block && variant == selectedVariant,
                ConstructionMaterial.Mortar => stack.Class == EnumItemClass.Item && code.ToString() == "game:mortar",
                ConstructionMaterial.Plate =>
                    stack.Class == EnumItemClass.Item && code.ToString() == "game:metalplate-iron",
                ConstructionMaterial.Rod => stack.Class == EnumItemClass.Item &&
                    code.Domain == "game" && code.Path.StartsWith("rod-", StringComparison.Ordinal) &&
                    code.Path[4..] is { } rod && (ingredient.Metals == ConstructionMetals.Copper
                    ? rod == "copper" : rod.Length > 0 && (ingredient.Metals == ConstructionMetals.Any || rod == "iron" ||
                    ingredient.Metals == ConstructionMetals.Structural && rod is "tinbronze" or "bismuthbronze" or
                    "blackbronze" or "meteoriciron" or "steel")),
                // The engineered parts are the mod's own items, coded as the material's name (as its lang key).
                ConstructionMaterial.EngineeredMetalFitting or ConstructionMaterial.EngineeredRoofing or ConstructionMaterial.WrittenSteelProfile =>
                    stack.Class == EnumItemClass.Item && code.Domain == "gondolacablecar" && code.Path == ingredient.Material.ToString().ToLowerInvariant(),
                ConstructionMaterial.Ladder => stack.Class == EnumItemClass.Block &&
                    code.Domain == "game" && code.Path.StartsWith("ladder-wood-", StringComparison.Ordinal),
                ConstructionMaterial.Wheel or ConstructionMaterial.TurnaroundWheel or
                ConstructionMaterial.BigTurnaroundWheel or ConstructionMaterial.HeavyWheel =>
                    stack.Class == EnumItemClass.Item && code.Domain == "gondolacablecar" &&
                    HugeWheelCompatibility.CanonicalPath(code.Path) == (ingredient.Material is
                        ConstructionMaterial.Wheel or ConstructionMaterial.HeavyWheel ? "metalwheel" :
                        ingredient.Material == ConstructionMaterial.BigTurnaroundWheel
                            ? "big-turnaround-wheel" : "turnaround-wheel") &&
                    !RollerWearCodec.ReadItem(stack).IsBroken,
                _ => false
            };
        }
    }
}
