// Stand-in of the game's type Vintagestory.GameContent.BlockEntityGroundStorage: a pile of items on the ground; its texture source picks per texture code.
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
    public class BlockEntityGroundStorage : BlockEntityContainer, ITexPositionSource
    {
        protected InventoryGeneric inventory;
        public GroundStorageProperties StorageProps;
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "groundstorage";
        public BlockEntityGroundStorage() { inventory = new InventoryGeneric(4, null, null); }
        public Size2i AtlasSize => new Size2i(16, 16);

        /// <summary>The atlas position of a texture code of the stored item (none in the stand-in atlas).</summary>
        public TextureAtlasPosition this[string textureCode]
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => null;
        }
    }
}
