// Stand-in of the game's type Vintagestory.GameContent.BlockEntityShelf: the game's shelf; gives the compact perish info of a stored item.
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
    public class BlockEntityShelf
    {
        /// <summary>One line: the item's name, and how fresh it is when it perishes.</summary>
        public static string PerishableInfoCompact(ICoreAPI api, ItemSlot contentSlot, float ripenRate, bool withStackName = true)
        {
            var stack = contentSlot?.Itemstack;
            if (stack == null) return "";
            var sb = new System.Text.StringBuilder();
            if (withStackName) sb.Append(stack.GetName());
            var props = stack.Collectible.GetTransitionableProperties(api.World, stack, null);
            var perish = props?.FirstOrDefault(p => p.Type == EnumTransitionType.Perish);
            if (perish != null) sb.Append(", " + Lang.Get("fresh for {0} hours", Math.Round(perish.FreshHours, 1)));
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
