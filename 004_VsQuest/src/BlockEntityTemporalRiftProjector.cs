/*
 * Keeps a projector's on/off flag and its rift settings on the server and carries both to clients
 * in the tree attributes. Initialize fills the settings from the block's attributes unless a saved
 * tree already supplied them. A server-side interaction flips the flag, and a save packet from a
 * player with the controlserver privilege replaces the settings. Both paths then call
 * MarkDirty(true), so the changed tree is sent on and the block is redrawn.
 */
using System.Text;
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace VsQuest
{
    /// <summary>
    /// Projects a temporal rift above the block. An admin's interaction switches the projection on or off;
    /// the rift's look (offset, size, colour) comes from the block's attributes and can be replaced by a
    /// <see cref="TemporalRiftProjectorConfigData"/> packet from an admin's client.
    /// </summary>
    public class BlockEntityTemporalRiftProjector : BlockEntity
    {
        /// <summary>
        /// Packet id the client sends its edited settings under; OnReceivedClientPacket ignores
        /// every other id.
        /// </summary>
        public const int PacketSaveConfig = 1001;

        public bool Active { get; private set; }
        public TemporalRiftProjectorConfigData Config { get; private set; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // ??= keeps settings already read by FromTreeAttributes. Each fallback (offset 2, size
            // 1, colour #6fd0ff, strength 1) applies both when Attributes is null and when the key
            // is missing.
            Config ??= new TemporalRiftProjectorConfigData
            {
                riftOffsetY = Block?.Attributes?["riftOffsetY"].AsFloat(2f) ?? 2f,
                riftSize = Block?.Attributes?["riftSize"].AsFloat(1f) ?? 1f,
                riftColor = Block?.Attributes?["riftColor"].AsString("#6fd0ff") ?? "#6fd0ff",
                riftColorStrength = Block?.Attributes?["riftColorStrength"].AsFloat(1f) ?? 1f
            };
        }

        /// <summary>Called by the block on both sides; the server switches the projection.</summary>
        public void OnInteract(IPlayer byPlayer)
        {
            // Only the server toggles, so the flag changes once and then reaches clients through
            // the sync; a client-side call returns here.
            if (Api == null || !Api.IsServer()) return;
            Active = !Active;
            MarkDirty(true);
        }

        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            base.OnReceivedClientPacket(fromPlayer, packetid, data);
            // The payload is deserialised only for the save id and only from a server player
            // holding controlserver; any other packet is dropped after the base handling.
            if (packetid != PacketSaveConfig || fromPlayer is not IServerPlayer sp || !sp.HasPrivilege(Privilege.controlserver)) return;
            Config = SerializerUtil.Deserialize<TemporalRiftProjectorConfigData>(data);
            MarkDirty(true);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool("active", Active);
            // When Config is null only the flag is written, and FromTreeAttributes then keeps
            // whatever settings it already had.
            if (Config == null) return;
            tree.SetFloat("riftOffsetY", Config.riftOffsetY);
            tree.SetFloat("riftSize", Config.riftSize);
            tree.SetString("riftColor", Config.riftColor);
            tree.SetFloat("riftColorStrength", Config.riftColorStrength);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            Active = tree.GetBool("active");
            // riftSize serves as the marker that settings were saved; without it the settings from
            // Initialize or an earlier tree stay.
            if (!tree.HasAttribute("riftSize")) return;
            Config = new TemporalRiftProjectorConfigData
            {
                riftOffsetY = tree.GetFloat("riftOffsetY"),
                riftSize = tree.GetFloat("riftSize"),
                riftColor = tree.GetString("riftColor"),
                riftColorStrength = tree.GetFloat("riftColorStrength")
            };
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            dsc.AppendLine(Lang.Get(Active ? "brinevan:riftprojector-on" : "brinevan:riftprojector-off"));
            // The lang entry receives size, colour and offset as its three arguments, in that
            // order.
            if (Config != null) dsc.AppendLine(Lang.Get("brinevan:riftprojector-rift", Config.riftSize, Config.riftColor, Config.riftOffsetY));
        }
    }
}
