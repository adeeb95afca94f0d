// Stand-in of the game's type Vintagestory.GameContent.IAttachableToEntity: a collectible that can be attached to an entity (worn).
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
    public interface IAttachableToEntity
    {
        int RequiresBehindSlots { get => 0; set { } }
        void CollectTextures(ItemStack stack, Shape shape, string texturePrefixCode, Dictionary<string, CompositeTexture> intoDict) { }
        string GetCategoryCode(ItemStack stack);
        CompositeShape GetAttachedShape(ItemStack stack, string slotCode);
        string[] GetDisableElements(ItemStack stack) => null;
        string[] GetKeepElements(ItemStack stack) => null;
        string GetTexturePrefixCode(ItemStack stack) => null;
        bool IsAttachable(Entity toEntity, ItemStack itemStack) => true;

        /// <summary>The collectible's own attachable interface, else one made from its "attachableToEntity" attributes, else null.</summary>
        public static IAttachableToEntity FromCollectible(CollectibleObject cobj)
        {
            var iate = cobj?.GetCollectibleInterface<IAttachableToEntity>();
            if (iate != null) return iate;
            var attr = cobj?.Attributes?["attachableToEntity"];
            return attr != null && attr.Exists ? new AttachableToEntityFromAttributes(attr) : null;
        }
    }
}
