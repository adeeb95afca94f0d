// Stand-in of the game's type Vintagestory.API.Common.Shape: a loaded shape.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public class Shape
    {
        public Dictionary<string, int[]> TextureSizes = new Dictionary<string, int[]>();
        /// <summary>The first element of that name, searched depth first through the children.</summary>
        public ShapeElement GetElementByName(string name, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase)
        {
            ShapeElement Find(ShapeElement[] elements)
            {
                if (elements == null) return null;
                foreach (var e in elements) { if (string.Equals(e.Name, name, stringComparison)) return e; var c = Find(e.Children); if (c != null) return c; }
                return null;
            }
            return Find(Elements);
        }
        /// <summary>
        /// Does nothing in this stub, so ParentElement and the joint tables stay unset after
        /// loading; the game's ResolveReferences and InitForAnimations link elements to their
        /// parents and build the joints and animation lookups that animation needs.
        /// </summary>
        public void ResolveReferences(ILogger errorLogger, string shapeNameForLogging) { }
        public void InitForAnimations(ILogger logger, string shapeNameForLogging, params string[] requireJointsForElements) { }
        public ShapeElement[] Elements = Array.Empty<ShapeElement>();
        public Dictionary<string, AssetLocation> Textures = new Dictionary<string, AssetLocation>();
        public int TextureWidth = 16, TextureHeight = 16;
        public Animation[] Animations;
        public Dictionary<uint, Animation> AnimationsByCrc32 = new Dictionary<uint, Animation>();
        public Dictionary<int, AnimationJoint> JointsById = new Dictionary<int, AnimationJoint>();
        public ShapeElement[] CloneElements() => Elements?.Select(e => e.Clone()).ToArray();
        public Animation[] CloneAnimations() => (Animation[])Animations?.Clone();
        /// <summary>A copy with its own elements (faces and children cloned), as the game's clone gives.</summary>
        public Shape Clone() { var shape = (Shape)MemberwiseClone(); shape.Elements = CloneElements(); return shape; }
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
        {
            var asset = api.Assets.TryGet(shapePath.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
            return asset?.ToObject<Shape>();
        }
    }
}
