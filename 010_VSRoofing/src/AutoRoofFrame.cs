/*
 * Holds the settings for one roof frame block variant as public fields: shapes, textures,
 * materials, offhand tool, sounds and free-form attributes. AutoRoofMaterialVariantTexture pairs
 * an index with textures keyed by asset location, and a frame can hold a dictionary of them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    /// <summary>
    /// Configuration for a roof frame block variant.
    /// </summary>
    public class AutoRoofFrame
    {
        public string Key;
        public string DisplayName;
        public Dictionary<string, CompositeShape[]> Shapes;
        /// <summary>
        /// Textures starts as an empty dictionary, so it is never null even when none are given;
        /// the other dictionaries stay null unless assigned.
        /// </summary>
        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();
        public Dictionary<string, AutoRoofMaterialTexture> TexturesFromMaterial;
        public Dictionary<string, AutoRoofMaterialVariantTexture> TexturesByMaterial;
        public CompositeTexture BlendedOverlay;
        public AutoRoofMaterialInfo Material;
        public AutoRoofOffhandInfo Offhand;
        public string ColorTextureCode;
        public EnumBlockMaterial BlockMaterial;
        public BlockSounds Sounds;

        /// <summary>
        /// The converter lets Newtonsoft.Json fill the Vintage Story JsonObject type, so any nested
        /// attribute data is kept.
        /// </summary>
        [JsonConverter(typeof(JsonObjectConverter))]
        public JsonObject Attributes;
    }

    /// <summary>
    /// A material variant texture with per-material composite textures.
    /// </summary>
    public class AutoRoofMaterialVariantTexture
    {
        public int Index;
        public Dictionary<AssetLocation, CompositeTexture> Textures;
    }
}
