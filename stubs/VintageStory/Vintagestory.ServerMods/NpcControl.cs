// Stand-in of the game's type Vintagestory.ServerMods.NpcControl: the game's NPC editing tool (server): remembers which NPC each player last clicked.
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

namespace Vintagestory.ServerMods
{
    public class NpcControl : ModSystem
    {
        Dictionary<string, long> currentEntityIdByPlayerUid = new Dictionary<string, long>();
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
        public override void StartServerSide(ICoreServerAPI api) => api.Event.OnPlayerInteractEntity += Event_OnPlayerInteractEntity;

        /// <summary>The NPC a player clicked last (0 for none).</summary>
        public long CurrentEntityId(string playerUid) => playerUid != null && currentEntityIdByPlayerUid.TryGetValue(playerUid, out long id) ? id : 0;

        /// <summary>A right click (mode 1) on an NPC bot selects it for editing.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Event_OnPlayerInteractEntity(Entity entity, IPlayer byPlayer, ItemSlot slot, Vec3d hitPosition, int mode, ref EnumHandling handling)
        {
            if (mode != 1 || entity is not EntityAnimalBot) return;
            currentEntityIdByPlayerUid[byPlayer.PlayerUID] = entity.EntityId;
        }
    }
}
