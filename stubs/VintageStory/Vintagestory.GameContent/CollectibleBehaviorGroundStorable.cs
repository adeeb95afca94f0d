// Stand-in of the game's type Vintagestory.GameContent.CollectibleBehaviorGroundStorable: the behavior that lets a collectible be stored on the ground.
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
    public class CollectibleBehaviorGroundStorable : CollectibleBehavior
    {
        public GroundStorageProperties StorageProps { get; protected set; }
        public CollectibleBehaviorGroundStorable(CollectibleObject collObj) : base(collObj) { }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            Interact(slot, byEntity, blockSel, entitySel, firstEvent, ref handHandling, ref handling);
        }

        /// <summary>
        /// Empty here, so nothing is placed, unlike the game's version, which puts the held stack
        /// into a ground storage block at the target.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Interact(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
        }
    }
}
