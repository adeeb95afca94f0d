/*
 * Holds a cabin model's item code, size and staged construction profile, and adds up how much of
 * one material every stage's ingredients need.
 */
using System.Linq;

namespace GondolaCableCar;

internal sealed record CabinConstructionProfile(
    string Model,
    string ItemCode,
    CabinConstructionSize Size,
    ConstructionProfile Construction
)
{
    internal int Total(ConstructionMaterial material) =>
        Construction.Stages.Sum(s =>
            s.Ingredients.Where(i => i.Material == material).Sum(i => i.Quantity)
        );
}
