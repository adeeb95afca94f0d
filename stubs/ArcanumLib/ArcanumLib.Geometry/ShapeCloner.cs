// Stand-in of the maker's type ArcanumLib.Geometry.ShapeCloner: copies of a shape that share no elements, textures or animations with it.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace ArcanumLib.Geometry
{
    public static class ShapeCloner
    {
        /// <summary>A copy whose element tree, texture maps and animation list are its own; null for null.</summary>
        public static Shape DeepClone(Shape shape)
        {
            if (shape == null) return null;
            var copy = shape.Clone();
            copy.Elements = shape.CloneElements();
            copy.Animations = shape.CloneAnimations();
            copy.Textures = new Dictionary<string, AssetLocation>(shape.Textures ?? new Dictionary<string, AssetLocation>());
            copy.TextureSizes = shape.TextureSizes?.ToDictionary(kv => kv.Key, kv => (int[])kv.Value?.Clone()) ?? new Dictionary<string, int[]>();
            return copy;
        }
    }
}
