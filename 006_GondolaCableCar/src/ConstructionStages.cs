/*
 * Describes construction profiles as ordered stages of material ingredients and works out what is
 * still to pay at each stage. A profile takes the gross stage list and, unless it charges full
 * cost, subtracts the planning kit's material from matching ingredients stage by stage, in order.
 * It then rejects a kit whose material is not fully used, and rejects duplicate stage codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GondolaCableCar {
    internal readonly record struct ConstructionIngredient(ConstructionMaterial Material, int Quantity, ConstructionMetals Metals = ConstructionMetals.Iron);

    internal sealed class ConstructionStage {
        internal string Code { get; }
        internal ConstructionMaterial MainMaterial { get; }
        internal IReadOnlyList<ConstructionIngredient> Ingredients { get; }
        internal string? RollerCode { get; }
        internal bool IsPrepaid => Ingredients.Count == 0;

        internal ConstructionStage(string code, ConstructionMaterial main, params ConstructionIngredient[] ingredients)
            : this(code, main, (IEnumerable<ConstructionIngredient>)ingredients, null) { }
        internal ConstructionStage(string code, ConstructionMaterial main, IEnumerable<ConstructionIngredient> ingredients, string? rollerCode = null) {
            Code = code;
            MainMaterial = main;
            // Ingredients with zero or negative quantity are dropped, so a stage whose amounts are
            // all covered becomes prepaid.
            Ingredients = Array.AsReadOnly(ingredients.Where(i => i.Quantity > 0).ToArray());
            RollerCode = rollerCode;
        }
    }
    internal sealed class ConstructionProfile
    {
        internal string Code { get; }

        internal string LegacyKitCode => "kit-" + Code;

        internal string PlanningKitCode => "plan-" + Code;

        internal bool Small { get; }

        internal bool Ceiling { get; }

        internal string Recipe { get; }

        internal ConstructionIngredient KitMaterial { get; }

        internal IReadOnlyList<ConstructionStage> Stages { get; }

        internal IReadOnlyList<ConstructionStage> GrossStages { get; }

        internal bool FullMaterialCost { get; }

        internal int PlanRevision { get; }
        internal ConstructionOutput Output { get; }

        internal ConstructionProfile(string code, bool small, bool ceiling, string recipe, ConstructionIngredient kit, IEnumerable<ConstructionStage> grossStages, bool fullMaterialCost = false, int planRevision = 0, ConstructionOutput output = ConstructionOutput.Structure)
        {
            Code = code;
            Small = small;
            Ceiling = ceiling;
            Recipe = recipe;
            KitMaterial = kit;
            FullMaterialCost = fullMaterialCost;
            PlanRevision = planRevision;
            Output = output;
            GrossStages = Array.AsReadOnly(grossStages.ToArray());
            // Kit material counts as already paid; with full material cost, nothing is deducted.
            int retained = fullMaterialCost ? 0 : kit.Quantity;
            List<ConstructionStage> coded = new();
            foreach(ConstructionStage gross in GrossStages) {
                List<ConstructionIngredient> paid = new();
                foreach(ConstructionIngredient ingredient in gross.Ingredients) {
                    // Deduction goes to the earliest matching ingredients: a kit of 10 against
                    // stages needing 6 and then 8 of that material leaves 0 and 4 to pay.
                    int used = ingredient.Material == kit.Material ? Math.Min(retained, ingredient.Quantity) : 0;
                    retained -= used;
                    if(ingredient.Quantity > used) paid.Add(ingredient with { Quantity = ingredient.Quantity - used });
                }
                coded.Add(new ConstructionStage(gross.Code, gross.MainMaterial, paid, gross.RollerCode));
            }
            // Kit material left over after all stages, for example 20 against 6 plus 8, throws
            // here.
            if(retained != 0) throw new ArgumentException("Unaccounted planning-kit material: " + code);
            // Stage codes must be unique under ordinal comparison.
            if(coded.Select(s => s.Code).Distinct(StringComparer.Ordinal).Count() != coded.Count) throw new ArgumentException("Duplicate construction stage: " + code);
            Stages = coded.AsReadOnly();
        }
    }
}
