// Stand-in of the game's type Vintagestory.API.Common.BlockSounds: the sounds of a block.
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

namespace Vintagestory.API.Common
{
    public class BlockSounds
    {
        public SoundAttributes Walk;
        public SoundAttributes Inside;
        public SoundAttributes Break;
        public SoundAttributes Place;
        public SoundAttributes Hit;
        public SoundAttributes Ambient;
        public BlockSounds Clone() => (BlockSounds)MemberwiseClone();
        public Dictionary<EnumTool, SoundAttributes> ByTool;
        public virtual SoundAttributes? GetBreakSound(IPlayer player)
        {
            EnumTool? tool = player?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible?.Tool;
            if (tool != null && ByTool != null && ByTool.TryGetValue(tool.Value, out var s)) return s;
            return Break.Location == null ? null : Break;
        }
    }
}
