using System;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    /// <summary>
    /// A named roof slope with optional snow variants.
    /// </summary>
    public class AutoRoofSlope
    {
        public AssetLocation Main;
        public AssetLocation Sections;
        public AssetLocation[] MainSnow;
        public AssetLocation[] SectionsSnow;
    }

    /// <summary>
    /// Shape configuration for a roof type (slopes + snow handling).
    /// </summary>
    public class AutoRoofShape
    {
        public AutoRoofSlope[] Slopes;
        /// <summary>
        /// Per-slope row counts alongside a single column count for the texture sections.
        /// </summary>
        public int[] Rows;
        public int Columns;
        public bool Frostable;
        /// <summary>
        /// Defaults to a zero offset, so configs that leave it out are not moved.
        /// </summary>
        public Vec3f Offset = new Vec3f();
    }

    /// <summary>
    /// Describes a single texture path and its index in the roof material texture list.
    /// </summary>
    public class AutoRoofMaterialTexture
    {
        /// <summary>May be null for algorithm-generated materials like Terracotta.</summary>
        public string TextureCode;
        /// <summary>
        /// Index in the roof material texture list, which is how a texture is found when
        /// TextureCode is null.
        /// </summary>
        public int Index;
    }
}
