/*
 * Item whose held interaction on a roof block entity asks that entity, on the client only, to
 * build its next override. The interaction is marked handled whenever a block is targeted.
 */
using oneroof.src;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

#nullable disable

namespace OneRoof
{
    public class OneRoofHatchet : Item
    {
        static OneRoofHatchet()
        {
        }
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // With no targeted block, the default item behaviour runs unchanged.
            if (blockSel?.Position == null)
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            OneRoofEntity ent = api.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(blockSel.Position);
            if (ent != null && api.Side == EnumAppSide.Client)
            {
                ent.BuildNextOverride(firstEvent);
            }
            handling = EnumHandHandling.Handled;

            // The base handler still runs after handling is set, receiving Handled.
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }
    }
}
