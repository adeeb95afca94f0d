/*
 * Runs the transmog workflow over one network channel and watches that transmogged gear actually
 * renders. A client sends an apply or close message naming its three-slot transmog inventory. The
 * server accepts only the id "transmog-" plus that player's UID. On apply it validates slots 0 and
 * 1 through TransmogService, clears all three slots, hands the result to the player and answers
 * with a success or failure packet. The client side opens the GUI when an open packet arrives,
 * swapping in typed slots, and forwards success and failure to the active GUI on the main thread.
 * The watchdog compares the transmog codes each player's shape was last tesselated with against
 * the codes on their character inventory, and re-tesselates once per distinct set of codes.
 */
using System;
using ArcanumLib.Inventory;
using VsQuest.Achievements;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest.Systems.Transmog
{
    /// <summary>
    /// Client-to-server apply request. Only the inventory id travels; the server reads the source
    /// and target stacks from its own copy of that inventory.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class TransmogApplyMessage
    {
        public string InventoryId;
    }

    /// <summary>
    /// Server-to-client reply after a completed apply. It echoes the inventory id so the client can
    /// match it to its active GUI.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class TransmogSuccessPacket
    {
        public string InventoryId;
    }

    /// <summary>
    /// Server-to-client reply for any rejected apply. The id may be null or empty when the request
    /// had none.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class TransmogFailurePacket
    {
        public string InventoryId;
    }

    /// <summary>
    /// Client-to-server notice that the GUI closed. The server then returns the items in slots 0
    /// and 1 to the player.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class TransmogCloseMessage
    {
        public string InventoryId;
    }

    public class TransmogNetworkHandler
    {
        private readonly ICoreServerAPI sapi;
        /// <summary>
        /// The client registers the same channel name and the same five message types in the same
        /// order in TransmogClientNetwork.Init. Any change here needs the matching change there.
        /// </summary>
        private const string ChannelId = "brinevan:transmog";

        public TransmogNetworkHandler(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            // The server only handles apply and close. The open, success and failure packets are
            // registered here so they can be sent.
            sapi.Network.RegisterChannel(ChannelId)
                .RegisterMessageType<TransmogApplyMessage>()
                .RegisterMessageType<OpenTransmogGuiPacket>()
                .RegisterMessageType<TransmogSuccessPacket>()
                .RegisterMessageType<TransmogFailurePacket>()
                .RegisterMessageType<TransmogCloseMessage>()
                .SetMessageHandler<TransmogApplyMessage>(OnApplyMessage)
                .SetMessageHandler<TransmogCloseMessage>(OnCloseMessage);
            sapi.Event.PlayerLeave += OnPlayerLeave;
        }

        /// <summary>
        /// Returns whatever sits in the source and target slots to the player, or drops it, so
        /// those items do not stay in the transmog inventory after the player leaves. Slot 2 is
        /// emptied, not returned.
        /// </summary>
        private void OnPlayerLeave(IServerPlayer player)
        {
            if (player?.InventoryManager == null) return;
            IInventory inv = player.InventoryManager.GetInventory($"transmog-{player.PlayerUID}");
            if (inv == null) return;
            for (int i = 0; i < 2; i++)
            {
                ItemSlot slot = inv[i];
                if (slot == null || slot.Empty) continue;
                ItemStack stack = slot.Itemstack;
                // The slot is emptied and marked dirty before the give, so the stack is never held
                // by the slot and the player at once.
                slot.Itemstack = null;
                slot.MarkDirty();
                player.TryGiveOrDrop(stack);
            }
            inv[2].Itemstack = null;
            inv[2].MarkDirty();
        }

        /// <summary>
        /// The checks run in a fixed order: id present, id belongs to this player, inventory
        /// exists, both slots filled, valid source, compatible target, non-null result. Each
        /// rejection sends a failure packet so the client GUI can reset. All except the id-mismatch
        /// case also show an in-game error. No slot is touched until every check has passed.
        /// </summary>
        private void OnApplyMessage(IServerPlayer fromPlayer, TransmogApplyMessage message)
        {
            EntityPlayer player = fromPlayer?.Entity;
            if (player == null) return;

            QuestLog.Important("system/errors", "[Transmog] Server apply received from {0} for inventory {1}", fromPlayer.PlayerName, message?.InventoryId);
            if (string.IsNullOrEmpty(message?.InventoryId))
            {
                QuestLog.Warning("system/errors", "[Transmog] Server apply failed: missing inventory id from {0}", fromPlayer.PlayerName);
                SendFailure(fromPlayer, message?.InventoryId);
                sapi.SendIngameError(fromPlayer, "transmognotfound", Lang.Get("brinevan:transmog-error-notfound"));
                return;
            }

            // The ordinal comparison limits a client to its own transmog inventory. A player with
            // UID "abc" can only name "transmog-abc", and "Transmog-abc" is rejected.
            if (!string.Equals(message.InventoryId, $"transmog-{fromPlayer.PlayerUID}", StringComparison.Ordinal))
            {
                QuestLog.Warning("system/errors", "[Transmog] Server apply rejected: {0} sent unexpected inventory id '{1}'", fromPlayer.PlayerName, message.InventoryId);
                SendFailure(fromPlayer, message.InventoryId);
                return;
            }

            IInventory inventory = fromPlayer.InventoryManager.GetInventory(message.InventoryId);
            if (inventory == null)
            {
                QuestLog.Warning("system/errors", "[Transmog] Server apply failed: inventory {0} not found for {1}", message?.InventoryId, fromPlayer.PlayerName);
                SendFailure(fromPlayer, message?.InventoryId);
                sapi.SendIngameError(fromPlayer, "transmognotfound", Lang.Get("brinevan:transmog-error-notfound"));
                return;
            }

            // Index 0 holds the item whose look is taken and index 1 holds the item that receives
            // it. Index 2 only ever gets cleared.
            ItemSlot sourceSlot = inventory[0];
            ItemSlot targetSlot = inventory[1];
            if (sourceSlot == null || targetSlot == null || sourceSlot.Empty || targetSlot.Empty)
            {
                QuestLog.Warning("system/errors", "[Transmog] Server apply failed: missing source/target in inventory {0}; sourceEmpty={1}; targetEmpty={2}", message.InventoryId, sourceSlot?.Empty, targetSlot?.Empty);
                SendFailure(fromPlayer, message.InventoryId);
                sapi.SendIngameError(fromPlayer, "transmogmissing", Lang.Get("brinevan:transmog-error-missing"));
                return;
            }

            ItemStack source = sourceSlot.Itemstack;
            ItemStack target = targetSlot.Itemstack;

            // The source is checked first because its slot type, read on the next line, decides
            // which targets count as compatible.
            if (!TransmogService.CanBeTransmogSource(source))
            {
                QuestLog.Warning("system/errors", "[Transmog] Server apply failed: invalid source {0} in inventory {1}", source?.Collectible?.Code, message.InventoryId);
                SendFailure(fromPlayer, message.InventoryId);
                sapi.SendIngameError(fromPlayer, "transmoginvalidsource", Lang.Get("brinevan:transmog-error-invalidsource"));
                return;
            }

            string slotType = TransmogService.GetSlotType(source);
            if (!TransmogService.CanBeTransmogTarget(target, slotType))
            {
                QuestLog.Warning("system/errors", "[Transmog] Server apply failed: incompatible target {0} for slot type {1} in inventory {2}", target?.Collectible?.Code, slotType, message.InventoryId);
                SendFailure(fromPlayer, message.InventoryId);
                sapi.SendIngameError(fromPlayer, "transmogincompatible", Lang.Get("brinevan:transmog-error-incompatible"));
                return;
            }

            // A null result is treated as a failure. Both input slots are still untouched at this
            // point, so nothing is lost.
            ItemStack result = TransmogService.CreateTransmoggedStack(source, target, sapi);
            if (result == null)
            {
                QuestLog.Warning("system/errors", "[Transmog] Server apply failed: result stack null for inventory {0}", message.InventoryId);
                SendFailure(fromPlayer, message.InventoryId);
                sapi.SendIngameError(fromPlayer, "transmogfailed", Lang.Get("brinevan:transmog-error-failed"));
                return;
            }

            QuestLog.Important("system/errors", "[Transmog] Server apply valid for inventory {0}; source={1}; target={2}; result={3}", message.InventoryId, source.Collectible?.Code, target.Collectible?.Code, result.Collectible?.Code);
            // The source and target stacks are consumed only after a non-null result exists. Slot
            // 2 is discarded along with them.
            sourceSlot.Itemstack = null;
            sourceSlot.MarkDirty();
            targetSlot.Itemstack = null;
            targetSlot.MarkDirty();
            inventory[2].Itemstack = null;
            inventory[2].MarkDirty();

            // TryGiveOrDrop returning false is logged as the result being spawned near the player.
            // Both branches continue as a success.
            if (!fromPlayer.TryGiveOrDrop(result))
            {
                QuestLog.Important("system/errors", "[Transmog] Server spawned result near player for inventory {0}", message.InventoryId);
            }
            else
            {
                QuestLog.Important("system/errors", "[Transmog] Server gave result to player inventory for inventory {0}", message.InventoryId);
            }

            QuestLog.Important("system/errors", "[Transmog] Server sending success for inventory {0}", message.InventoryId);
            // The success packet goes out before the server closes the inventory.
            sapi.Network.GetChannel(ChannelId).SendPacket(new TransmogSuccessPacket { InventoryId = message.InventoryId }, fromPlayer);
            fromPlayer.InventoryManager.CloseInventory(inventory);
            QuestLog.Important("system/errors", "[Transmog] Server closed transmog inventory {0} after successful apply", message.InventoryId);
            // The achievement notification is wrapped in its own try. An exception there is only
            // logged, and the result the player has already received stays with them.
            try { sapi.ModLoader.GetModSystem<AchievementSystem>(true)?.Events?.OnTransmog(fromPlayer, null); } catch (Exception ex) { QuestLog.Warning("system/errors", "[Transmog] Failed to notify achievement system: {0}", ex); }
            // Marks the player's shape for re-tesselation after the change of equipment.
            player.MarkShapeModified();
        }

        /// <summary>
        /// Uses the same id guard as apply, but a missing id or missing inventory just returns
        /// without any reply. Slots 0 and 1 go back to the player, slot 2 is cleared, and the
        /// inventory is closed.
        /// </summary>
        private void OnCloseMessage(IServerPlayer fromPlayer, TransmogCloseMessage message)
        {
            if (fromPlayer?.InventoryManager == null) return;
            if (string.IsNullOrEmpty(message?.InventoryId)) return;
            if (!string.Equals(message.InventoryId, $"transmog-{fromPlayer.PlayerUID}", StringComparison.Ordinal))
            {
                QuestLog.Warning("system/errors", "[Transmog] Server close rejected: {0} sent unexpected inventory id '{1}'", fromPlayer.PlayerName, message.InventoryId);
                return;
            }

            QuestLog.Important("system/errors", "[Transmog] Server close received from {0} for inventory {1}", fromPlayer.PlayerName, message.InventoryId);
            IInventory inventory = fromPlayer.InventoryManager.GetInventory(message.InventoryId);
            if (inventory == null)
            {
                QuestLog.Warning("system/errors", "[Transmog] Server close ignored: inventory {0} not found for {1}", message.InventoryId, fromPlayer.PlayerName);
                return;
            }

            for (int i = 0; i < 2; i++)
            {
                ItemSlot slot = inventory[i];
                if (slot == null || slot.Empty) continue;

                ItemStack stack = slot.Itemstack;
                slot.Itemstack = null;
                slot.MarkDirty();
                fromPlayer.TryGiveOrDrop(stack);
                QuestLog.Important("system/errors", "[Transmog] Server returned slot {0} item on close for inventory {1}", i, message.InventoryId);
            }

            inventory[2].Itemstack = null;
            inventory[2].MarkDirty();
            fromPlayer.InventoryManager.CloseInventory(inventory);
            QuestLog.Important("system/errors", "[Transmog] Server closed transmog inventory {0} after client close", message.InventoryId);
        }

        /// <summary>
        /// The id is sent as given, including null. The client treats an empty id as matching
        /// whichever GUI is active.
        /// </summary>
        private void SendFailure(IServerPlayer player, string inventoryId)
        {
            QuestLog.Important("system/errors", "[Transmog] Server sending failure for inventory {0}", inventoryId);
            sapi.Network.GetChannel(ChannelId).SendPacket(new TransmogFailurePacket { InventoryId = inventoryId }, player);
        }
    }

    public static class TransmogClientNetwork
    {
        /// <summary>
        /// Each handler defers its GUI work with EnqueueMainThreadTask, so opening, closing and
        /// resetting the GUI happen on the client main thread.
        /// </summary>
        public static void Init(ICoreClientAPI capi)
        {
            capi.Network.RegisterChannel("brinevan:transmog")
                .RegisterMessageType<TransmogApplyMessage>()
                .RegisterMessageType<OpenTransmogGuiPacket>()
                .RegisterMessageType<TransmogSuccessPacket>()
                .RegisterMessageType<TransmogFailurePacket>()
                .RegisterMessageType<TransmogCloseMessage>()
                .SetMessageHandler<OpenTransmogGuiPacket>(packet =>
                {
                    capi.Event.EnqueueMainThreadTask(() =>
                    {
                        OpenTransmogGui(capi, packet);
                    }, "brinevan-open-transmog");
                })
                .SetMessageHandler<TransmogSuccessPacket>(packet =>
                {
                    QuestLog.Important("quests/quest-events", "[Transmog] Client success packet received for inventory {0}; active={1}", packet?.InventoryId, TransmogGui.ActiveGui?.InventoryId);
                    capi.Event.EnqueueMainThreadTask(() =>
                    {
                        TransmogGui.ActiveGui?.CloseAfterSuccessfulApply(packet?.InventoryId);
                    }, "brinevan-transmog-close");
                })
                .SetMessageHandler<TransmogFailurePacket>(packet =>
                {
                    QuestLog.Warning("system/errors", "[Transmog] Client failure packet received for inventory {0}; active={1}", packet?.InventoryId, TransmogGui.ActiveGui?.InventoryId);
                    capi.Event.EnqueueMainThreadTask(() =>
                    {
                        TransmogGui gui = TransmogGui.ActiveGui;
                        // A failure is dropped when no GUI is active, or when it names a different
                        // inventory. A failure with an empty id resets the active GUI.
                        if (gui == null || (!string.IsNullOrEmpty(packet?.InventoryId) && gui.InventoryId != packet.InventoryId))
                        {
                            QuestLog.Warning("system/errors", "[Transmog] Ignoring failure for inventory {0}; active GUI is {1}", packet?.InventoryId, gui?.InventoryId);
                            return;
                        }

                        gui.ResetAppliedState();
                    }, "brinevan-transmog-reset");
                });
        }

        /// <summary>
        /// Does nothing when a GUI for the same inventory is already open. Otherwise it closes any
        /// other active GUI, replaces the inventory's slots with typed slots, and opens a new GUI.
        /// </summary>
        private static void OpenTransmogGui(ICoreClientAPI capi, OpenTransmogGuiPacket packet)
        {
            if (packet == null) return;
            if (TransmogGui.ActiveGui?.InventoryId == packet.InventoryId && TransmogGui.ActiveGui.IsOpened())
            {
                QuestLog.Important("quests/quest-events", "[Transmog] Client open ignored for inventory {0}; matching GUI is already open", packet.InventoryId);
                return;
            }

            InventoryGeneric inventory = null;
            if (!string.IsNullOrEmpty(packet.InventoryId))
            {
                // The cast gives null when the inventory is missing or is not an InventoryGeneric.
                // The GUI below is still created with that null inventory.
                inventory = capi.World.Player.InventoryManager.GetInventory(packet.InventoryId) as InventoryGeneric;
            }
            QuestLog.Important("quests/quest-events", "[Transmog] Client open packet for inventory {0}; client inventory found={1}", packet.InventoryId, inventory != null);

            TransmogGui existingGui = TransmogGui.ActiveGui;
            if (existingGui != null)
            {
                existingGui.CloseSupersededByOpen(packet.InventoryId);
            }
            if (inventory != null)
            {
                // Slots are replaced by position with their stacks carried over. For a three-slot
                // inventory, index 0 becomes a TransmogSourceSlot, 1 a TransmogTargetSlot and 2 a
                // TransmogPreviewSlot; any further index would also become a preview slot.
                for (int i = 0; i < inventory.Count; i++)
                {
                    ItemSlot original = inventory[i];
                    ItemSlot slot = i switch
                    {
                        0 => new TransmogSourceSlot(inventory),
                        1 => new TransmogTargetSlot(inventory),
                        _ => new TransmogPreviewSlot(inventory)
                    };

                    slot.Itemstack = original.Itemstack;

                    inventory[i] = slot;
                }
            }

            new TransmogGui(capi, inventory, packet.InventoryId).TryOpen();
        }
    }

    /// <summary>
    /// Keeps, per player entity, the transmog codes drawn during its latest tesselation. A periodic
    /// check compares these with the codes on the player's character inventory and calls
    /// MarkShapeModified when any are absent, retrying once per combination of codes.
    /// </summary>
    public static class TransmogRenderWatchdog
    {
        // Every this long the client checks whether online players with a transmog attribute
        // actually had their shape tesselated carrying that item's transmog model.
        private const int CheckIntervalMs = 2000;

        /// <summary>
        /// Both dictionaries are read and written from the tick check and from the tesselation
        /// hooks, and every access holds this lock.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Maps an entity id to the transmog codes recorded since its last BeginTesselation.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.HashSet<string>> rendered = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.HashSet<string>>();
        /// <summary>
        /// Maps an entity id to the sorted, "|"-joined list of required codes that has already
        /// triggered one re-tesselation.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, string> retriedFor = new System.Collections.Generic.Dictionary<long, string>();
        private static ICoreClientAPI capi;

        public static void Init(ICoreClientAPI api)
        {
            capi = api;
            api.Event.RegisterGameTickListener(_ => Check(), CheckIntervalMs);
            // Both maps are keyed by entity id, so they are emptied when the client leaves a
            // world.
            api.Event.LeaveWorld += () =>
            {
                lock (sync) { rendered.Clear(); retriedFor.Clear(); }
            };
        }

        // Called at the top of EntityShapeRenderer.TesselateShape: a fresh shape is about to
        // be tesselated, so the transmog codes it renders start over as an empty set.
        internal static void BeginTesselation(Entity entity)
        {
            if (!(entity is EntityPlayer)) return;
            lock (sync) { rendered[entity.EntityId] = new System.Collections.Generic.HashSet<string>(); }
        }

        /// <summary>
        /// Adds one code to the entity's set. If no set exists yet, one is created, so a code is
        /// never dropped for lack of an earlier BeginTesselation.
        /// </summary>
        internal static void NoteRendered(Entity entity, string transmogCode)
        {
            if (!(entity is EntityPlayer) || string.IsNullOrEmpty(transmogCode)) return;
            lock (sync)
            {
                if (!rendered.TryGetValue(entity.EntityId, out System.Collections.Generic.HashSet<string> set))
                    rendered[entity.EntityId] = set = new System.Collections.Generic.HashSet<string>();
                set.Add(transmogCode);
            }
        }

        [HarmonyPatch]
        public class EntityShapeRenderer_TesselateShape_Watchdog_Patch
        {
            /// <summary>
            /// Harmony skips the patch when this returns false. That happens when transmog patches
            /// are switched off or when no TesselateShape overload with an (Action&lt;MeshData&gt;,
            /// string[]) signature exists.
            /// </summary>
            private static bool Prepare() => HarmonyPatchSwitches.TransmogPatchesEnabled && TargetMethod() != null;

            private static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(EntityShapeRenderer), "TesselateShape", new[] { typeof(Action<MeshData>), typeof(string[]) });
            }

            /// <summary>
            /// Running as a prefix resets the entity's set before the original method does its
            /// tesselation.
            /// </summary>
            public static void Prefix(EntityShapeRenderer __instance)
            {
                TransmogRenderWatchdog.BeginTesselation(__instance?.entity);
            }
        }

        private static void Check()
        {
            IPlayer[] players = capi?.World?.AllOnlinePlayers;
            if (players == null) return;

            foreach (IPlayer p in players)
            {
                EntityPlayer entity = p?.Entity;
                // Players whose entity is missing or not rendered are skipped.
                if (entity == null || !entity.IsRendered) continue;

                IInventory charInv = p.InventoryManager?.GetOwnInventory("character");
                if (charInv == null) continue;

                System.Collections.Generic.List<string> required = null;
                foreach (ItemSlot slot in charInv)
                {
                    // Every character slot whose stack has a non-blank transmog code adds that
                    // code to the required list, duplicates included.
                    string code = TransmogService.GetTransmogCode(slot?.Itemstack);
                    if (string.IsNullOrWhiteSpace(code)) { continue; }
                    (required ?? (required = new System.Collections.Generic.List<string>())).Add(code);
                }

                long eid = entity.EntityId;
                System.Collections.Generic.List<string> missing = null;
                lock (sync)
                {
                    // With no required codes, the retry memory is cleared. Without a rendered
                    // entry the entity has not been tesselated since tracking began, so there is
                    // nothing to compare yet.
                    if (required == null) { retriedFor.Remove(eid); continue; }
                    if (!rendered.TryGetValue(eid, out System.Collections.Generic.HashSet<string> have)) { continue; }
                    foreach (string code in required)
                    {
                        if (!have.Contains(code)) { (missing ?? (missing = new System.Collections.Generic.List<string>())).Add(code); }
                    }

                    // Retry once per state: a shape that still lacks these meshes after one
                    // re-tesselation is not retried again until the equipped codes change.
                    required.Sort(System.StringComparer.Ordinal);
                    // Sorting makes the key independent of slot order. Required codes "b" and "a"
                    // both give the key "a|b".
                    string key = string.Join("|", required);
                    // When nothing is missing the retry memory is dropped, so a later loss of the
                    // same codes can trigger a retry again.
                    if (missing == null) { retriedFor.Remove(eid); continue; }
                    // If key "a|b" was already retried and the same codes are still missing,
                    // nothing more is done. Once the equipped codes change to a new key, such as
                    // "a|b|c", one more retry is allowed.
                    if (retriedFor.TryGetValue(eid, out string last) && last == key) { continue; }
                    retriedFor[eid] = key;
                }

                // Logging and MarkShapeModified run outside the lock. The resulting tesselation
                // goes through the prefix again, which starts a fresh set for the next check.
                capi.Logger.Notification("[vsquest] Transmog missing from {0}'s rendered shape ({1}); re-tessellating.", p.PlayerName, string.Join(", ", missing));
                entity.MarkShapeModified();
            }
        }
    }
}
