// Stand-in of the game's type Vintagestory.API.Common.Entities.EntityClientProperties: an entity type's client-side properties.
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
using Vintagestory.GameContent;

namespace Vintagestory.API.Common.Entities
{
    /// <summary>
    /// Client-side data of an entity type: textures, shape, renderer, size and animations;
    /// FirstTexture is null without textures.
    /// </summary>
    public class EntityClientProperties
    {
        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();
        public EntityRenderer Renderer;
        public Dictionary<string, AnimationMetaData> AnimationsByMetaCode = new Dictionary<string, AnimationMetaData>();
        public Shape LoadedShape;
        /// <summary>The shape as loaded for this one entity (after its own changes).</summary>
        public Shape LoadedShapeForEntity;
        public float Size = 1f;
        public CompositeShape Shape;
        public AnimationMetaData[] Animations = Array.Empty<AnimationMetaData>();
        public CompositeTexture FirstTexture => Textures.Values.FirstOrDefault();
    }
}
