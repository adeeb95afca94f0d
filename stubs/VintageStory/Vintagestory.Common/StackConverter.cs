// Stand-in of the game's type Vintagestory.Common.StackConverter: turns a stack packet back into an item stack.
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

namespace Vintagestory.Common
{
    /// <summary>
    /// Writes a stack as class, id, size and attribute bytes, with class -1 for none, and reads it
    /// back by looking the id up as an item or block; an unknown id throws.
    /// </summary>
    public static class StackConverter
    {
        public static Packet_ItemStack ToPacket(ItemStack stack)
        {
            if (stack == null) return new Packet_ItemStack { ItemClass = -1 };
            using var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms)) stack.Attributes.ToBytes(writer);
            return new Packet_ItemStack { ItemClass = (int)stack.Class, ItemId = stack.Id, StackSize = stack.StackSize, Attributes = ms.ToArray() };
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ItemStack FromPacket(Packet_ItemStack fromPacket, IWorldAccessor resolver)
        {
            if (fromPacket == null || fromPacket.ItemClass < 0) return null;
            CollectibleObject obj = fromPacket.ItemClass == (int)EnumItemClass.Item ? resolver.GetItem(fromPacket.ItemId) : resolver.GetBlock(fromPacket.ItemId);
            if (obj == null) throw new InvalidDataException("Unknown collectible id " + fromPacket.ItemId);
            var stack = new ItemStack(obj, fromPacket.StackSize);
            if (fromPacket.Attributes != null && fromPacket.Attributes.Length > 0)
            {
                using var reader = new BinaryReader(new MemoryStream(fromPacket.Attributes));
                var tree = new TreeAttribute();
                tree.FromBytes(reader);
                stack.Attributes = tree;
            }
            return stack;
        }
    }
}
