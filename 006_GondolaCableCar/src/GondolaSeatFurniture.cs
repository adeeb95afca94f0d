/*
 * Ground-storable collectible behavior whose held-interaction start is overridden with an empty
 * body, so this behavior never touches the base placement logic or the handling flags when an
 * interaction starts with the item held.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Ground-storable seat behavior that performs no held interaction of its own.</summary>
public sealed class GondolaSeatFurniture : CollectibleBehaviorGroundStorable
{
   public GondolaSeatFurniture(CollectibleObject collectible) : base(collectible)
   {
   }

   public override void OnHeldInteractStart(
      ItemSlot slot,
      EntityAgent actor,
      BlockSelection block,
      EntitySelection entity,
      bool firstEvent,
      ref EnumHandHandling hand,
      ref EnumHandling handling)
   {
   }
}
