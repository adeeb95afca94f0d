using System;
using System.Collections.Generic;
using ArcanumLib.Inventory;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>
    /// Manages the item-escrow lifecycle for a <see cref="BountyContract"/>.
    ///
    /// When a contract with escrow rewards is accepted the items placed in
    /// the escrow slots are serialized into
    /// <see cref="BountyBoardState.EscrowStacksByContract"/> and
    /// <see cref="BountyContract.Rewards"/> is rebuilt as a summary of the
    /// escrowed items.
    ///
    /// Payout and refund are idempotent — calling either one a second time
    /// is a no-op because the escrow entry is removed on first call.
    /// </summary>
    public class BountyEscrowService
    {
        private readonly ICoreServerAPI sapi;

        public BountyEscrowService(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        /// <summary>
        /// Moves all non-empty stacks from <paramref name="escrowInv"/> into the
        /// board state, records the full list in
        /// <see cref="BountyBoardState.EscrowStacksByContract"/>, and replaces
        /// <see cref="BountyContract.Rewards"/> with per-code totals.
        /// </summary>
        /// <returns><c>true</c> if at least one stack was captured.</returns>
        public bool Deposit(BountyBoardState state, BountyContract contract,
            IInventory escrowInv)
        {
            try
            {
                var serialized = new List<byte[]>();
                var amountByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Slots whose stack fails to serialize are kept so the clearing loop below leaves
                // those items with the player instead of deleting them.
                var failedSlots = new HashSet<ItemSlot>();

                foreach (var slot in escrowInv)
                {
                    if (slot == null || slot.Empty) continue;
                    var stack = slot.Itemstack;
                    if (stack == null || stack.Collectible == null) continue;

                    try
                    {
                        serialized.Add(stack.ToBytes());
                    }
                    catch (Exception ex)
                    {
                        sapi.Logger.Error(
                            "[BountyEscrowService] Failed to serialize escrow stack for contract {0}: {1}",
                            contract?.Id, ex);
                        failedSlots.Add(slot);
                        continue;
                    }

                    // Items with no code are still escrowed and paid out, but they are missing
                    // from the Rewards summary.
                    if (stack.Collectible.Code != null)
                    {
                        var key = stack.Collectible.Code.ToString();
                        amountByCode.TryGetValue(key, out var cur);
                        amountByCode[key] = cur + stack.StackSize;
                    }
                }

                // Nothing is written to state or Rewards when no stack was captured, so an empty
                // or fully failed deposit leaves the contract untouched.
                if (serialized.Count == 0) return false;

                // The indexer overwrites an earlier escrow under the same contract id; those
                // earlier bytes are no longer referenced.
                state.EscrowStacksByContract[contract.Id] = serialized;

                // Rewards are cleared only after at least one stack was captured, so any reward
                // list set before escrow survives a false return.
                contract.Rewards.Clear();
                foreach (var pair in amountByCode)
                {
                    contract.Rewards.Add(new BountyRewardEntry
                    {
                        ItemCode = pair.Key,
                        ItemAmount = pair.Value
                    });
                }

                // Clear only slots that were not marked as failed.
                foreach (var slot in escrowInv)
                {
                    if (slot == null || slot.Empty) continue;
                    if (failedSlots.Contains(slot)) continue;
                    slot.Itemstack = null;
                    slot.MarkDirty();
                }
                return true;
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[BountyEscrowService] Deposit failed for contract {0}: {1}",
                    contract?.Id, ex);
                return false;
            }
        }

        /// <summary>
        /// Deserialises the escrowed stacks for the contract and gives them to
        /// <paramref name="player"/>'s inventory. Items that don't fit fall
        /// back to drop-to-ground. No-op if no escrow exists for this contract.
        /// </summary>
        public void Payout(BountyBoardState state, BountyContract contract,
            IServerPlayer player)
        {
            if (!state.EscrowStacksByContract.TryGetValue(contract.Id, out var bytesList)) return;
            // The entry is removed before any items are given, so a second call returns early.
            // Stacks that fail to deserialize are dropped for good.
            state.EscrowStacksByContract.Remove(contract.Id);

            foreach (var bytes in bytesList)
            {
                var stack = Deserialize(bytes);
                if (stack == null) continue;
                player.TryGiveOrDrop(stack);
            }
        }

        /// <summary>
        /// Returns escrowed items to the contract author's inventory when the
        /// author is online, otherwise adds them to the board fund's stored
        /// item stacks. No-op if no escrow exists for this contract.
        /// </summary>
        public void Refund(BountyBoardState state, BountyContract contract)
        {
            // Same remove-first order as Payout, which makes a repeated refund a no-op.
            if (!state.EscrowStacksByContract.TryGetValue(contract.Id, out var bytesList)) return;
            state.EscrowStacksByContract.Remove(contract.Id);

            // The author is looked up once before the loop, so all stacks go the same way: all to
            // the author, or all to the fund.
            var author = QuestOnlinePlayers.GetByUid(contract.AuthorUid);
            foreach (var bytes in bytesList)
            {
                // Deserialization runs before the online check, so a stack that fails to decode is
                // skipped even when it would only have been stored as bytes in the fund.
                var stack = Deserialize(bytes);
                if (stack == null) continue;
                if (author != null)
                {
                    author.TryGiveOrDrop(stack);
                }
                else
                {
                    // Author is offline — keep the stack in the fund.
                    state.Fund.ItemStackBytes.Add(bytes);
                }
            }
        }

        // Rebuilds a stack from its bytes and resolves its block or item
        // against the server world.
        private ItemStack Deserialize(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;

            try
            {
                var stack = new ItemStack(bytes);
                // A stack built from bytes is not tied to a block or item until it is resolved
                // against the world.
                stack.ResolveBlockOrItem(sapi.World);
                return stack;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors",
                    "[BountyEscrow] Failed to deserialize escrowed stack: {0}",
                    ex);
                return null;
            }
        }
    }
}
