// Stand-in of the game's type Vintagestory.GameContent.ModSystemSurvivalHandbook: the mod system that makes the survival handbook's pages.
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
    public class ModSystemSurvivalHandbook : ModSystem
    {
        protected ICoreClientAPI capi;
        public GuiDialogHandbook Dialog;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
        public override void StartClientSide(ICoreClientAPI api) { capi = api; }

        /// <summary>Makes one page per handbook stack of every collectible.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected List<GuiHandbookPage> onCreatePagesAsync()
        {
            var pages = new List<GuiHandbookPage>();
            foreach (var c in capi.World.Collectibles)
            {
                if (c?.Code == null) continue;
                pages.Add(new GuiHandbookItemStackPage(capi, new ItemStack(c)));
            }
            return pages;
        }

        /// <summary>Builds the pages and the dialog that shows them.</summary>
        public GuiDialogHandbook CreateDialog() => Dialog = new GuiDialogHandbook(capi, onCreatePagesAsync());
    }
}
