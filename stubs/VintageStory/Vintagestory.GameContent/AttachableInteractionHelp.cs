// Stand-in of the game's type Vintagestory.GameContent.AttachableInteractionHelp: the interaction help shown at an entity's attachment slots.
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
    public static class AttachableInteractionHelp
    {
        /// <summary>Help for an empty slot (put an accessory on) or a filled one (take it off).</summary>
        public static WorldInteraction[] GetOrCreateInteractionHelp(ICoreAPI api, EntityBehaviorAttachable eba, WearableSlotConfig[] wearableSlots, int slotIndex, ItemSlot slot)
        {
            if (slotIndex < 0 || wearableSlots == null || slotIndex >= wearableSlots.Length) return null;
            return new[] { new WorldInteraction { ActionLangCode = slot == null || slot.Empty ? "attachableentity-attach" : "attachableentity-detach", MouseButton = EnumMouseButton.Right } };
        }
    }
}
