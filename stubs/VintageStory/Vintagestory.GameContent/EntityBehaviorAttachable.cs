// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorAttachable: the attachable accessories of an entity.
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
    public class EntityBehaviorAttachable : EntityBehaviorContainer
    {
        public EntityBehaviorAttachable(Entity entity) : base(entity) { }
        public override string PropertyName() => "attachable";
        protected InventoryGeneric inv;
        public override InventoryBase Inventory => inv;
        public bool UseShiftAttach = true;
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            int slots = attributes?["wearableSlots"].Exists == true ? attributes["wearableSlots"].AsArray().Length : 0;
            inv = new InventoryGeneric(slots, "mountedgearinv-" + entity.EntityId, entity.Api);
            // The worn gear is kept in the entity's watched attributes ("wearablesInv"): read back if saved, else written.
            if (entity.WatchedAttributes.GetTreeAttribute("wearablesInv") is ITreeAttribute saved) inv.FromTreeAttributes(saved);
            else storeInv();
        }
        public virtual Shape addGearToShape(Shape entityShape, ItemStack stack, IAttachableToEntity attachable, string slotCode, string shapePathForLogging, ref string[] willDeleteElements, Dictionary<string, StepParentElementTo> overrideStepParent = null) => entityShape;
        protected virtual Shape addGearToShape(Shape entityShape, ItemSlot gearslot, string slotCode, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements, Dictionary<string, StepParentElementTo> overrideStepParent = null) => entityShape;
        public virtual void storeInv()
        {
            var tree = new TreeAttribute();
            inv.ToTreeAttributes(tree);
            entity.WatchedAttributes["wearablesInv"] = tree;
        }
    }
}
