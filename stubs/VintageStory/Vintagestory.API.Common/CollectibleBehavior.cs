// Stand-in of the game's type Vintagestory.API.Common.CollectibleBehavior: a behaviour attached to a block or item.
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
    public abstract class CollectibleBehavior
    {
        public CollectibleObject collObj;
        public string propertiesAtString;
        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
        public virtual void Initialize(JsonObject properties) { }
        public virtual void OnLoaded(ICoreAPI api) { }
        public virtual void OnUnloaded(ICoreAPI api) { }
        public virtual void GetHeldItemInfo(ItemSlot inSlot, System.Text.StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
        public virtual void GetHeldItemName(System.Text.StringBuilder sb, ItemStack itemStack) { }
        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
        public virtual void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
        public virtual EnumItemStorageFlags GetStorageFlags(ItemStack itemstack, ref EnumHandling handling) { handling = EnumHandling.PassThrough; return 0; }
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling) { handling = EnumHandling.PassThrough; return Array.Empty<WorldInteraction>(); }
        public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => null;
        public virtual int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel) => 0;
        public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel, int toolMode) { }
    }
}
