// Stand-in of the game's type Vintagestory.Common.InventoryNetworkUtil: the handler of an inventory's slot packets. The stand-in knows one packet, MoveItemstack (id 8): source inventory id, source slot, target inventory id, target slot, quantity (BinaryWriter); both inventories must be open for the player.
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
        public const int MoveItemstack = 8;
        public readonly InventoryBase Inventory;
        public InventoryNetworkUtil(InventoryBase inventory) { Inventory = inventory; }
        public InventoryNetworkUtil(InventoryBase inventory, ICoreAPI api) : this(inventory) { }
        public virtual void UpdateFromPacket(IWorldAccessor world, Packet_InventoryContents packet) { }
        public virtual void UpdateFromPacket(IWorldAccessor world, Packet_InventoryUpdate packet) { }
        public virtual void UpdateFromPacket(IWorldAccessor world, Packet_InventoryDoubleUpdate packet) { }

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

        public object HandleClientPacket(IPlayer player, int packetId, byte[] data)
        {
            if (packetId != MoveItemstack || !TryReadMove(data, out var si, out int ss, out var ti, out int ts, out int q)) return null;
            var invs = player.InventoryManager.Inventories;
            if (!invs.TryGetValue(si, out var src) || !invs.TryGetValue(ti, out var dst)) return null;
            var from = src[ss]; var to = dst[ts];
            if (from == null || to == null) return null;
            return from.TryPutInto(player.Entity?.World ?? Inventory.Api?.World, to, q);
        }
    }
}
