// Stand-in of the game's type Vintagestory.Common.InventoryNetworkUtil: the handler of an inventory's slot packets. In raw bytes the stand-in knows two packets: a slot click, ActivateInventorySlot (id 7), in the game's form (its Packet_Client's bytes), and MoveItemstack (id 8): source inventory id, source slot, target inventory id, target slot, quantity (BinaryWriter); both inventories must be open for the player.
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
    public class InventoryNetworkUtil : IInventoryNetworkUtil
    {
        public const int ActivateInventorySlot = 7;
        public const int MoveItemstack = 8;
        public readonly InventoryBase Inventory;
        public InventoryNetworkUtil(InventoryBase inventory) { Inventory = inventory; }
        public InventoryNetworkUtil(InventoryBase inventory, ICoreAPI api) : this(inventory) { }
        // Stacks go over the wire in the game's form (StackConverter): class, id, size and attribute bytes; an empty slot has class -1.
        static Packet_ItemStack StackPacket(ItemStack stack) => StackConverter.ToPacket(stack);
        static ItemStack PacketStack(IWorldAccessor world, Packet_ItemStack packet) => packet == null || world == null ? null : StackConverter.FromPacket(packet, world);
        /// <summary>Every slot of the inventory as a contents packet.</summary>
        public virtual Packet_InventoryContents ToPacket(IPlayer player) => new Packet_InventoryContents
        {
            InventoryClass = Inventory.ClassName, InventoryId = Inventory.InventoryID,
            Itemstacks = Inventory.Select(s => StackPacket(s?.Itemstack)).ToArray()
        };
        public virtual void UpdateFromPacket(IWorldAccessor world, Packet_InventoryContents packet)
        {
            for (int i = 0; i < Math.Min(Inventory.Count, packet.ItemstacksCount); i++) Inventory[i].Itemstack = PacketStack(world, packet.Itemstacks[i]);
        }
        public virtual void UpdateFromPacket(IWorldAccessor world, Packet_InventoryUpdate packet)
        {
            if (packet.SlotId >= 0 && packet.SlotId < Inventory.Count) Inventory[packet.SlotId].Itemstack = PacketStack(world, packet.ItemStack);
        }
        public virtual void UpdateFromPacket(IWorldAccessor world, Packet_InventoryDoubleUpdate packet)
        {
            if (packet.InventoryId1 == Inventory.InventoryID && packet.SlotId1 >= 0 && packet.SlotId1 < Inventory.Count) Inventory[packet.SlotId1].Itemstack = PacketStack(world, packet.ItemStack1);
            if (packet.InventoryId2 == Inventory.InventoryID && packet.SlotId2 >= 0 && packet.SlotId2 < Inventory.Count) Inventory[packet.SlotId2].Itemstack = PacketStack(world, packet.ItemStack2);
        }
        /// <summary>Handles a decoded client packet: a slot click (7) on this inventory with the player's mouse slot (the held slot stands for it, the stand-in has no cursor slot),
        /// or a move (8) or flip (9) between two of the player's open inventories.</summary>
        public virtual object HandleClientPacket(IPlayer player, int packetId, Packet_Client packet)
        {
            var invs = player.InventoryManager.Inventories;
            var world = player.Entity?.World ?? Inventory.Api?.World;
            if (packetId == 7 && packet.ActivateInventorySlot is { } click)
            {
                var op = new ItemStackMoveOperation(world, (EnumMouseButton)click.MouseButton, click.Modifiers, EnumMergePriority.DirectMerge) { ActingPlayer = player };
                Inventory.ActivateSlot(click.TargetSlot, player.InventoryManager.MouseItemSlot ?? player.InventoryManager.ActiveHotbarSlot, ref op);
                return op;
            }
            if (packetId == 8 && packet.MoveItemstack is { } move)
            {
                if (!invs.TryGetValue(move.SourceInventoryId, out var src) || !invs.TryGetValue(move.TargetInventoryId, out var dst)) return null;
                var from = src[move.SourceSlot]; var to = dst[move.TargetSlot];
                return from == null || to == null ? null : from.TryPutInto(world, to, move.Quantity);
            }
            if (packetId == 9 && packet.Flipitemstacks is { } flip)
            {
                if (!invs.TryGetValue(flip.SourceInventoryId, out var src) || !invs.TryGetValue(flip.TargetInventoryId, out var dst)) return null;
                var a = src[flip.SourceSlot]; var b = dst[flip.TargetSlot];
                if (a == null || b == null) return null;
                (a.Itemstack, b.Itemstack) = (b.Itemstack, a.Itemstack);
                a.MarkDirty(); b.MarkDirty();
                return true;
            }
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ItemStack ItemStackFromPacket(IWorldAccessor resolver, Packet_ItemStack pItemStack) => StackConverter.FromPacket(pItemStack, resolver);

        public static byte[] MoveData(string sourceInvId, int sourceSlot, string targetInvId, int targetSlot, int quantity)
        {
            using var ms = new MemoryStream(); using var w = new BinaryWriter(ms);
            w.Write(sourceInvId); w.Write(sourceSlot); w.Write(targetInvId); w.Write(targetSlot); w.Write(quantity);
            w.Flush(); return ms.ToArray();
        }
        public static bool TryReadMove(byte[] data, out string sourceInvId, out int sourceSlot, out string targetInvId, out int targetSlot, out int quantity)
        {
            sourceInvId = targetInvId = null; sourceSlot = targetSlot = quantity = 0;
            try
            {
                using var r = new BinaryReader(new MemoryStream(data ?? Array.Empty<byte>()));
                sourceInvId = r.ReadString(); sourceSlot = r.ReadInt32(); targetInvId = r.ReadString(); targetSlot = r.ReadInt32(); quantity = r.ReadInt32();
                return true;
            }
            catch (EndOfStreamException) { return false; }
        }

        /// <summary>Reads a slot click from its bytes (the game's Packet_Client); false when they hold none.</summary>
        public static bool TryReadClick(byte[] data, out Packet_ActivateInventorySlot click)
        {
            click = null;
            try { click = Packet_ClientSerializer.DeserializeBuffer(data ?? Array.Empty<byte>(), data?.Length ?? 0, new Packet_Client()).ActivateInventorySlot; }
            catch (ProtoBuf.ProtoException) { }
            return click != null;
        }

        public object HandleClientPacket(IPlayer player, int packetId, byte[] data)
        {
            if (packetId == ActivateInventorySlot) return TryReadClick(data, out var click) ? HandleClientPacket(player, packetId, new Packet_Client { Id = packetId, ActivateInventorySlot = click }) : null;
            if (packetId != MoveItemstack || !TryReadMove(data, out var si, out int ss, out var ti, out int ts, out int q)) return null;
            var invs = player.InventoryManager.Inventories;
            if (!invs.TryGetValue(si, out var src) || !invs.TryGetValue(ti, out var dst)) return null;
            var from = src[ss]; var to = dst[ts];
            if (from == null || to == null) return null;
            return from.TryPutInto(player.Entity?.World ?? Inventory.Api?.World, to, q);
        }
    }
}
