/*
 * Registers an entity behavior under the property name "ashfloorcontrols" that adds nothing beyond
 * the base class except that name and the entity it wraps.
 */
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    // This behavior is intentionally a no-op.
    public class EntityBehaviorAshFloorControls : EntityBehavior
    {
        public EntityBehaviorAshFloorControls(Entity entity) : base(entity) { }
        public override string PropertyName() => "ashfloorcontrols";
    }
}
