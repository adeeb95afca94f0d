using System.Collections.Generic;
using System.Linq;
using ArcanumLib.PlayerTransfer;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// The Arcane Pocket Rift — a portable pocket space, one server inventory per character.
    ///
    /// <para>A plain <see cref="InventoryGeneric"/> created and opened once per character, contents re-synced to
    /// the client on every open, UID-keyed persistence in the savegame, and transfer registration so a
    /// character swap carries it.</para>
    /// </summary>
    public class PocketRiftSystem : ModSystem
    {
        public const string ChannelId = "brinevan:pocketrift";
        /// <summary>
        /// Savegame key is KeyPrefix + player uid. InvPrefix + uid is the inventory id, which the
        /// client dialog reuses as is.
        /// </summary>
        const string KeyPrefix = "brinevan:pocketrift:";
        const string InvPrefix = "cyterexpocketrift-";
        /// <summary>How long the bearer holds it before the rift opens.</summary>
        public const float ChargeSeconds = 10f;

        public static readonly AssetLocation SoundCharge = new AssetLocation("melnevio", "sounds/void/pocketrift-charge");
        public static readonly AssetLocation SoundOpen = new AssetLocation("melnevio", "sounds/void/pocketrift-open");
        public static readonly AssetLocation SoundClose = new AssetLocation("melnevio", "sounds/void/pocketrift-close");
        public static readonly AssetLocation SoundFail = new AssetLocation("melnevio", "sounds/void/pocketrift-fail");

        public override void StartClientSide(ICoreClientAPI capi)
        {
            capi.Network.RegisterChannel(ChannelId).RegisterMessageType<PocketRiftOpenPacket>()
                .SetMessageHandler<PocketRiftOpenPacket>(m => PocketRiftDialog.Open(capi, m.InventoryId, m.Slots, m.Contents));
        }

        ICoreServerAPI sapi;
        IServerNetworkChannel serverChannel;
        /// <summary>uid → live inventory.</summary>
        readonly Dictionary<string, InventoryGeneric> open = new Dictionary<string, InventoryGeneric>();

        public static PocketRiftSystem Server { get; private set; }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            Server = this;
            serverChannel = api.Network.RegisterChannel(ChannelId).RegisterMessageType<PocketRiftOpenPacket>();

            // On disconnect the live inventory is dropped after saving, and the next open reloads
            // it from the savegame.
            api.Event.PlayerDisconnect += p => { if (open.Remove(p.PlayerUID, out var inv)) Save(p.PlayerUID, inv); };
            // Every open inventory is written on world save, together with the per-change saves.
            api.Event.GameWorldSave += () => { foreach (var (uid, inv) in open) Save(uid, inv); };

            // Carries the rift across a character swap (new uid). Contents move as stacks.
            PlayerDataTransfer.Register("pocketrift", ctx =>
            {
                int moved = Merge(ctx.FromUid, ctx.ToUid);
                ctx.Note("pocketrift", $"{moved} stacks moved");
            });
        }

        /// <summary>Opens the rift from the given slot, binding the item to the player first (no-op once
        /// bonded). The slot count comes from the item's "slots" attribute.</summary>
        public void OpenFromSlot(IServerPlayer player, ItemSlot slot)
        {
            SoulboundItems.TryBind(slot, player);
            sapi.World.PlaySoundAt(SoundOpen, player.Entity, null, true, 16, 0.8f);
            // The rift gets 60 slots when the stack, its attributes or the "slots" attribute is
            // missing.
            Open(player, slot.Itemstack?.Collectible?.Attributes?["slots"].AsInt(60) ?? 60);
        }

        /// <summary>Sends the bearer's inventory; opens the server inventory if not already open.</summary>
        public void Open(IServerPlayer player, int slots)
        {
            // Zero or negative slot requests still give a one-slot inventory.
            var inv = Get(player.PlayerUID, System.Math.Max(1, slots));
            // The server inventory is opened for a player only once. Later opens just resend the
            // contents.
            if (!player.InventoryManager.Inventories.TryGetValue(inv.InventoryID, out var cur) || cur != inv)
            {
                if (cur != null) player.InventoryManager.CloseInventory(cur);
                player.InventoryManager.OpenInventory(inv);
            }

            // The full contents go out on every open, so the client mirror is replaced rather than
            // patched.
            var tree = new TreeAttribute();
            inv.ToTreeAttributes(tree);
            serverChannel.SendPacket(new PocketRiftOpenPacket { InventoryId = inv.InventoryID, Slots = inv.Count, Contents = tree.ToBytes() },
                new IServerPlayer[] { player });
        }

        InventoryGeneric Get(string uid, int slots)
        {
            // A live inventory is reused only if it is large enough. Otherwise a new one is built
            // from the savegame data.
            if (open.TryGetValue(uid, out var inv) && inv.Count >= slots) return inv;
            var data = Load(uid);
            // Never shrink below the stored slot count.
            int create = System.Math.Max(slots, data?.GetInt("qslots") ?? 0);
            inv = Create(create, InvPrefix + uid, sapi);
            if (data != null) inv.FromTreeAttributes(data);
            // Every slot change is saved at once, so a rebuild from the savegame sees current
            // contents.
            inv.SlotModified += _ => Save(uid, inv);
            open[uid] = inv;
            return inv;
        }

        public static InventoryGeneric Create(int slots, string id, ICoreAPI api)
            => new InventoryGeneric(slots, id, api, (_, i) => new ItemSlotPocketRift(i));

        TreeAttribute Load(string uid)
        {
            var bytes = sapi.WorldManager.SaveGame.GetData(KeyPrefix + uid);
            // Empty bytes count as no storage. Merge clears a source this way.
            if (bytes == null || bytes.Length == 0) return null;
            // Unreadable data is logged and treated as no storage.
            try { return TreeAttribute.CreateFromBytes(bytes); }
            catch (System.Exception ex) { sapi.Logger.Error("[PocketRift] corrupt storage of {0}: {1}", uid, ex.Message); return null; }
        }

        void Save(string uid, InventoryGeneric inv)
        {
            var tree = new TreeAttribute();
            inv.ToTreeAttributes(tree);
            sapi.WorldManager.SaveGame.StoreData(KeyPrefix + uid, tree.ToBytes());
        }

        /// <summary>Returns stacks placed.</summary>
        int Merge(string fromUid, string toUid)
        {
            var src = Load(fromUid);
            if (src == null) return 0;
            // The "-x" id keeps this temporary inventory apart from the source's live inventory
            // id. It falls back to 30 slots when qslots is absent.
            var from = Create(System.Math.Max(1, src.GetInt("qslots", 30)), "cyterexpocketrift-x" + fromUid, sapi);
            from.FromTreeAttributes(src);
            var to = Get(toUid, from.Count);
            int placed = 0;
            foreach (var s in from)
            {
                if (s.Empty) continue;
                // Stacks go only into empty slots and never merge with existing ones. When no slot
                // is free, the stack is logged and not placed.
                var free = to.FirstOrDefault(x => x.Empty);
                if (free == null) { sapi.Logger.Warning("[PocketRift] transfer {0}→{1}: no free slot for {2}", fromUid, toUid, s.Itemstack.Collectible.Code); continue; }
                // The clone keeps the target from sharing a stack object with the temporary
                // inventory.
                free.Itemstack = s.Itemstack.Clone();
                free.MarkDirty();
                s.Itemstack = null;
                placed++;
            }
            Save(toUid, to);
            // Stacks that were not placed stay in the source. Otherwise the source is cleared with
            // empty bytes, so a second transfer from the same uid moves nothing.
            if (from.Any(x => !x.Empty)) Save(fromUid, from);
            else sapi.WorldManager.SaveGame.StoreData(KeyPrefix + fromUid, System.Array.Empty<byte>());
            // Dropping the source's live inventory keeps Get from handing out the old contents.
            open.Remove(fromUid);
            return placed;
        }
    }
}
