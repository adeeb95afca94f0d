/*
 * Two material checks: one accepts only the eleven listed glass codes, and the other pairs a metal
 * code with a construction material.
 */
namespace GondolaCableCar
{
    internal static class CabinConstructionMaterials
    {
        internal static bool Glass(string path) => path switch
        {
            "glass-plain" or "glass-green" or "glass-brown" or "glass-smoky" or "glass-quartz" or "glass-violet" or "glass-yellow" or "glass-blue" or "glass-pink" or "glass-red" or "glass-vintage" => true,
            _ => false,
        };

        /// <summary>
        /// Hinges and Lock need "silver" or "gold", IronRail and IronBar accept any non-blank
        /// metal, and every other material returns false.
        /// </summary>
        internal static bool Metal(string metal, ConstructionMaterial material) =>
            material is ConstructionMaterial.Hinges or ConstructionMaterial.Lock ? metal is "silver" or "gold" :
            (material is ConstructionMaterial.IronRail or ConstructionMaterial.IronBar) && !string.IsNullOrWhiteSpace(metal);
    }
}
