// Stand-in of the game's type Vintagestory.GameContent.InWorldContainer: a block entity's in-world container: its room and perish rate.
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
    public class InWorldContainer
    {
        public Room Room;
        private readonly Func<InventoryBase> getInv;
        public InWorldContainer(Func<InventoryBase> getInv) { this.getInv = getInv; }
        // The stand-in world has no room finder: a container stands in the open.
        public void ReloadRoom() { Room ??= new Room { ExitCount = 1 }; }
        public float GetPerishRate() => Room == null ? 1f : (Room.ExitCount == 0 ? 0.5f : 1f);
    }
}
