// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorExtraSkinnable: the player's skin on the client, over the clothes worn
// in the player's character inventory; when what is worn changes, the skin is laid on again (reloadSkin) on the next tick.
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorExtraSkinnable : EntityBehaviorTexturedClothing
    {
        ItemStack[] worn = new ItemStack[0];

        public EntityBehaviorExtraSkinnable(Entity entity) : base(entity) { }

        public override InventoryBase Inventory => (entity as EntityPlayer)?.Player?.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName) as InventoryBase;

        public override string PropertyName() => "skinnableplayer";

        /// <summary>Reloads the skin when the worn stacks are no longer the ones it was laid from.</summary>
        public override void OnGameTick(float deltaTime)
        {
            var now = Inventory?.Select(s => s.Itemstack).ToArray() ?? new ItemStack[0];
            if (now.SequenceEqual(worn)) return;
            worn = now;
            reloadSkin();
        }
    }
}
