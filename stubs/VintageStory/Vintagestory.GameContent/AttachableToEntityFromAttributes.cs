// Stand-in of the game's type Vintagestory.GameContent.AttachableToEntityFromAttributes: an attachable read from a collectible's attachableToEntity attributes.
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
    /// <summary>
    /// Reads categoryCode and attachShape straight from the given attributes, ignoring the stack
    /// and slot code passed in.
    /// </summary>
    public class AttachableToEntityFromAttributes : IAttachableToEntity
    {
        private readonly JsonObject attr;
        public AttachableToEntityFromAttributes(JsonObject attr) { this.attr = attr; }
        public string GetCategoryCode(ItemStack stack) => attr["categoryCode"].AsString();
        public CompositeShape GetAttachedShape(ItemStack stack, string slotCode) => attr["attachShape"].AsObject<CompositeShape>();
    }
}
