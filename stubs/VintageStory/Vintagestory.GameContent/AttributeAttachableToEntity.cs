// Stand-in of the game's type Vintagestory.GameContent.AttributeAttachableToEntity: attachable-to-entity properties read from the collectible's attributes.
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
    public class AttributeAttachableToEntity : IAttachableToEntity
    {
        public string CategoryCode;
        public CompositeShape AttachedShape;
        public string TexturePrefixCode;
        public string[] DisableElements, KeepElements;
        public int RequiresBehindSlots { get; set; }
        public string GetCategoryCode(ItemStack stack) => CategoryCode;
        public CompositeShape GetAttachedShape(ItemStack stack, string slotCode) => AttachedShape;
        public string[] GetDisableElements(ItemStack stack) => DisableElements;
        public string[] GetKeepElements(ItemStack stack) => KeepElements;
        public string GetTexturePrefixCode(ItemStack stack) => TexturePrefixCode;
        /// <summary>
        /// This stub's empty body leaves intoDict unchanged. The game's version fills it with the
        /// textures that the attached shape needs.
        /// </summary>
        public void CollectTextures(ItemStack stack, Shape shape, string texturePrefixCode, Dictionary<string, CompositeTexture> intoDict) { }
    }
}
