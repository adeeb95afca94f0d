using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    /// <summary>
    /// Configuration for a roof variant (one per roof type/style).
    /// Contains all geometry, material, and behaviour settings for a single roof style.
    /// </summary>
    public class AutoRoofVariant
    {
        public string Key;
        public string DisplayName;
        /// <summary>
        /// Bounds of the slope indices this style allows, within the 1 to 5 range.
        /// </summary>
        public int SlopeMin;
        public int SlopeMax;
        public AutoRoofShape Shape;
        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();
        /// <summary>
        /// Defaults to true, so materials are returned unless the config turns it off.
        /// </summary>
        public bool ReturnMaterials = true;
        public int Retention = 1;
        /// <summary>
        /// Default 99 when not set in the config.
        /// </summary>
        public int LightAbsorption = 99;
        public AutoRoofOffhandInfo Offhand;
        public AutoRoofMaterialInfoCollection[] Materials;
        public Dictionary<string, AutoRoofMaterialTexture> TexturesFromMaterial;
        public Dictionary<string, AutoRoofMaterialVariantTexture> TexturesByMaterial;
        public string ColorTextureCode;
        public EnumBlockMaterial BlockMaterial;
        public BlockSounds Sounds;

        [JsonConverter(typeof(JsonObjectConverter))]
        public JsonObject Attributes;
    }

    /// <summary>
    /// Represents a single fence configuration with composite shapes, offset and rotation.
    /// </summary>
    public class AutoFence
    {
        public CompositeShape[] Shapes;
        /// <summary>
        /// Lower-case fields, so the JSON keys bind to these names as they stand.
        /// </summary>
        public float offset = 0;
        public float rotation = 0;
    }
}
