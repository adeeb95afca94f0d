// Stand-in of the game's type Vintagestory.API.Common.CompositeTexture: a texture reference.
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
    public class CompositeTexture
    {
        /// <summary>
        /// This stub ignores the asset manager and the blended overlays, and it reuses an existing
        /// Baked. The game builds the baked name from the base and its blended overlays.
        /// </summary>
        public static BakedCompositeTexture Bake(IAssetManager assetManager, CompositeTexture ct) { ct.Baked ??= new BakedCompositeTexture { BakedName = ct.Base }; return ct.Baked; }
        public AssetLocation Base;
        public BlendedOverlayTexture[] BlendedOverlays;
        public CompositeTexture[] Alternates;
        public CompositeTexture[] Tiles;
        public BakedCompositeTexture Baked;
        public CompositeTexture() { }
        public CompositeTexture(AssetLocation @base) { Base = @base; }
        /// <summary>
        /// This clone is shallow: Alternates, Tiles and BlendedOverlays stay shared with the
        /// source. The game's Clone copies them too.
        /// </summary>
        public CompositeTexture Clone() => (CompositeTexture)MemberwiseClone();
        /// <summary>Bakes the texture: its base and each alternate become one baked variant.</summary>
        public void Bake(IAssetManager assets)
        {
            Baked = new BakedCompositeTexture { BakedName = Base };
            var variants = new List<BakedCompositeTexture> { Baked };
            if (Alternates != null) foreach (var a in Alternates) { a.Bake(assets); variants.Add(a.Baked); }
            Baked.BakedVariants = variants.ToArray();
        }
        /// <summary>Replaces a placeholder such as "{wood}" in the paths of the texture and its parts.</summary>
        public void FillPlaceholder(string search, string replace)
        {
            if (Base != null) Base = new AssetLocation(Base.Domain, Base.Path.Replace(search, replace));
            if (BlendedOverlays != null) foreach (var o in BlendedOverlays) if (o.Base != null) o.Base = new AssetLocation(o.Base.Domain, o.Base.Path.Replace(search, replace));
            if (Alternates != null) foreach (var a in Alternates) a.FillPlaceholder(search, replace);
            if (Tiles != null) foreach (var t in Tiles) t.FillPlaceholder(search, replace);
        }
    }
}
