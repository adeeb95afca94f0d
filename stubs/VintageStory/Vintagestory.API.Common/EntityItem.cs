// Stand-in of the game's type Vintagestory.API.Common.EntityItem: a dropped item stack lying in the world.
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
    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
        public ItemSlot Slot => new DummySlot(Itemstack);
        /// <summary>True when the entity may pick this item up: it is alive and the item holds a stack.</summary>
        public virtual bool CanCollect(Entity byEntity) => Alive && Itemstack != null && byEntity != null && byEntity.Alive;
    }
}
