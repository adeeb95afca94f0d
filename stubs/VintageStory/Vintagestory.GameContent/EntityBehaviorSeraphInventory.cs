// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorSeraphInventory: the worn-gear inventory of a humanoid entity (one slot per clothes category).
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
    public class EntityBehaviorSeraphInventory : EntityBehavior
    {
        InventoryBase inv;
        public EntityBehaviorSeraphInventory(Entity entity) : base(entity) { }
        public override string PropertyName() => "seraphinventory";
        /// <summary>Whether worn clothing is left out of the entity's drawn shape.</summary>
        public bool hideClothing;
        public string InventoryClassName => "gear";
        public InventoryBase Inventory => inv ??= new Vintagestory.Common.InventoryCharacter("gear", entity.EntityId.ToString(), entity.Api);
    }
}
