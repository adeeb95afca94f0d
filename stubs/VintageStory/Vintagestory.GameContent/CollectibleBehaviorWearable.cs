// Stand-in of the game's type Vintagestory.GameContent.CollectibleBehaviorWearable: the behaviour of a wearable: its condition (0..1) in the stack attributes.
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
    public class CollectibleBehaviorWearable : CollectibleBehavior
    {
        public CollectibleBehaviorWearable(CollectibleObject collObj) : base(collObj) { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ChangeCondition(ItemSlot slot, float changeVal)
        {
            if (slot?.Itemstack == null || changeVal == 0) return;
            var attrs = slot.Itemstack.Attributes;
            attrs.SetFloat("condition", GameMath.Clamp(attrs.GetFloat("condition", 1f) + changeVal, 0, 1));
            slot.MarkDirty();
        }
    }
}
