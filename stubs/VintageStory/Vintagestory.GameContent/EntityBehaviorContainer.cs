// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorContainer: an entity's inventory behavior; puts worn gear onto the entity's shape.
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

namespace Vintagestory.GameContent
{
    public abstract class EntityBehaviorContainer : EntityBehavior
    {
        protected EntityBehaviorContainer(Entity entity) : base(entity) { }
        public virtual InventoryBase Inventory => null;

        /// <summary>Adds the worn shape of the stack to the entity shape (the stand-in has no gear shapes, so the shape stays as it is).</summary>
        public static Shape addGearToShape(ICoreAPI api, Entity entity, ITextureAtlasAPI targetAtlas, Shape entityShape, ItemStack stack, IAttachableToEntity iatta, string slotCode, string shapePathForLogging, ref string[] willDeleteElements, Dictionary<string, CompositeTexture> intoDict = null)
            => entityShape;

        /// <summary>The game's fuller form (texture dictionary and step-parenting); the stand-in keeps the shape as it is.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Shape addGearToShape(ICoreAPI api, Entity entity, ITextureAtlasAPI targetAtlas, Shape entityShape, ItemStack stack, IAttachableToEntity iatta, string slotCode, string shapePathForLogging, ref string[] willDeleteElements, IDictionary<string, CompositeTexture> intoDict, Dictionary<string, StepParentElementTo> stepParentsOut)
            => entityShape;
    }
}
