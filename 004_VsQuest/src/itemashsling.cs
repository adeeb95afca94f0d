/*
 * A sling weapon whose use cycle is handled entirely by SlingWeaponHelper: the start, step, cancel
 * and stop calls pass their arguments through unchanged, and the helper's return values decide
 * whether use continues or may be cancelled. The helper also adds its own lines after the base
 * held-item info. On the client only, interaction hints are built once at load time from the
 * helper's config for this item.
 */
using System.Text;
using ArcanumLib.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace VsQuest
{
    /// <summary>
    /// Sling weapon; its behaviour is handled by SlingWeaponHelper.
    /// </summary>
    public class ItemAshSling : Item
    {
        /// <summary>
        /// Stays null on the server, because OnLoaded fills it only on the client.
        /// </summary>
        private WorldInteraction[] _interactions;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            if (!api.IsClient()) return;
            var config = SlingWeaponHelper.GetConfig(this);
            _interactions = SlingWeaponHelper.CreateInteractionHelp(api, config);
        }

        /// <summary>
        /// Returns null instead of the base item's choice, so no third-person use animation is
        /// named here.
        /// </summary>
        public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity) => null;

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            SlingWeaponHelper.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            return SlingWeaponHelper.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel);
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            return SlingWeaponHelper.OnHeldInteractCancel(secondsUsed, slot, byEntity, blockSel, entitySel, cancelReason);
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            SlingWeaponHelper.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            SlingWeaponHelper.GetHeldItemInfo(inSlot, dsc);
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            var baseHelp = base.GetHeldInteractionHelp(inSlot);
            // The sling hints come first and the base hints are appended after them; when
            // _interactions is null, as on the server, only the base hints are returned.
            return (_interactions?.Append(baseHelp) ?? baseHelp);
        }
    }
}
