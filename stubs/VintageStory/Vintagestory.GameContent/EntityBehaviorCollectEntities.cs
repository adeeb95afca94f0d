// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorCollectEntities: the behavior that lets an entity pick up items.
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
    public class EntityBehaviorCollectEntities : EntityBehavior
    {
        public EntityBehaviorCollectEntities(Entity entity) : base(entity) { }
        public override string PropertyName() => "collectitems";
        /// <summary>Picks up a found item entity into the entity's inventory; true when anything was taken.</summary>
        public virtual bool OnFoundCollectible(Entity foundEntity)
        {
            if (foundEntity is not EntityItem item || item.Itemstack == null || entity is not EntityAgent agent) return false;
            int before = item.Itemstack.StackSize;
            // Given whole, the stack itself may have moved into a slot: the item is gone either way.
            bool whole = agent.TryGiveItemStack(item.Itemstack);
            if (!whole && item.Itemstack.StackSize == before) return false;
            if (whole || item.Itemstack.StackSize <= 0) item.Die(EnumDespawnReason.PickedUp);
            return true;
        }
    }
}
