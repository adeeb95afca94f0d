using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    /// <summary>
    /// Represents a material required for a roof variant, with its quantity.
    /// </summary>
    public class AutoRoofMaterialInfo
    {
        /// <summary>
        /// An array of asset codes; ToString prints the array itself, not its entries.
        /// </summary>
        public AssetLocation[] Code;
        /// <summary>
        /// Defaults to one item when the config leaves it out.
        /// </summary>
        public int Quantity = 1;

        public override string ToString() => $"{Quantity} x {Code}";
    }

    /// <summary>
    /// Configuration for an offhand tool used during roof generation.
    /// </summary>
    public class AutoRoofOffhandInfo
    {
        /// <summary>
        /// Nullable, so that "no tool required" differs from any EnumTool value.
        /// </summary>
        public EnumTool? Tool;
        public AutoRoofMaterialInfo Material;
    }

    /// <summary>
    /// Offhand item configuration for frame blocks.
    /// </summary>
    public struct FrameOffhand
    {
        public ItemStack Collectible;
        public EnumTool? Tool;

        public override readonly string ToString() => $"Collectible: {Collectible} Tool: {Tool}";
    }
}
