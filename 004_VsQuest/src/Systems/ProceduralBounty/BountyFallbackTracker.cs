/*
 * Tracks progress on claimed bounty contracts from live server events. An entity death credits the
 * killer's claimed kill_entity contracts, and a block break credits the breaker's claimed
 * break_block contracts. Every five seconds a tick recounts the inventory of each online player
 * for gather_item contracts. Contracts are read from the lifecycle service's board state, which is
 * injected through SetLifecycle after construction. Until then every lookup returns an empty list
 * and events change nothing. Progress is always clamped to the contract's Demand, and TurnIn
 * consumes gathered items when it pays out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest.Systems.ProceduralBounty;

public class BountyFallbackTracker
{
    private readonly ICoreServerAPI sapi;
    private readonly BountyQuestBridge bridge;
    /// <summary>
    /// Set later than the constructor, so events that arrive before SetLifecycle find no contracts.
    /// </summary>
    private BountyLifecycleService? lifecycle;
    /// <summary>
    /// Kept so Dispose can remove the 5000 ms tick listener registered in the constructor.
    /// </summary>
    private readonly long tickListenerId;

    public BountyFallbackTracker(ICoreServerAPI sapi, BountyQuestBridge bridge)
    {
        this.sapi = sapi;
        this.bridge = bridge;

        sapi.Event.OnEntityDeath += OnEntityDeath;
        sapi.Event.DidBreakBlock += OnBlockBroken;
        tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 5000);
    }

    public void SetLifecycle(BountyLifecycleService lifecycle)
    {
        this.lifecycle = lifecycle;
    }

    public void Dispose()
    {
        sapi.Event.OnEntityDeath -= OnEntityDeath;
        sapi.Event.DidBreakBlock -= OnBlockBroken;
        sapi.Event.UnregisterGameTickListener(tickListenerId);
    }

    public void EnsureRuntimeQuest(BountyContract contract) { }

    /// <summary>
    /// Progress is reset only when both arguments are non-null.
    /// </summary>
    public void AcceptFor(IServerPlayer player, BountyContract contract)
    {
        if (contract != null && player != null)
            contract.Progress = 0;
    }

    public void Abandon(IServerPlayer player, BountyContract contract)
    {
        if (contract != null)
            contract.Progress = 0;
    }

    /// <summary>
    /// Kill_player contracts count as completable here without any check. Gather contracts count
    /// the live inventory instead of trusting Progress, which can be up to one tick stale; for
    /// example, Demand 10 with 12 matching items returns true.
    /// </summary>
    public bool IsCompletable(IServerPlayer player, BountyContract contract)
    {
        if (player == null || contract == null) return false;

        if (contract.Kind == "kill_player") return true;

        if (contract.Kind == "gather_item")
            return CountMatchingItems(player, contract) >= contract.Demand;

        return contract.Progress >= contract.Demand;
    }

    /// <summary>
    /// With force set, the Progress check is bypassed. For gather contracts, matching items are
    /// then removed up to Demand, or as many as exist if fewer are held. Progress is set to Demand
    /// before returning true.
    /// </summary>
    public bool TurnIn(IServerPlayer player, BountyContract contract, bool force)
    {
        if (player == null || contract == null) return false;

        if (contract.Kind == "kill_player") return true;

        if (force || contract.Progress >= contract.Demand)
        {
            if (contract.Kind == "gather_item")
                RemoveMatchingItems(player, contract);
            contract.Progress = contract.Demand;
            return true;
        }

        return false;
    }

    private void OnEntityDeath(Entity entity, DamageSource damageSource)
    {
        if (entity == null) return;

        // Only deaths whose cause entity is a player are credited; environmental or creature kills
        // return here.
        var causeEntity = damageSource?.GetCauseEntity();
        var player = (causeEntity as EntityPlayer)?.Player as IServerPlayer;
        if (player == null) return;

        var entityCode = entity.Code?.ToString();
        if (string.IsNullOrWhiteSpace(entityCode)) return;

        foreach (var contract in GetClaimedContracts(player.PlayerUID, "kill_entity"))
        {
            if (MatchesKill(contract, entityCode, entity))
            {
                // Clamped, so with Demand 5 and Progress 5 a further kill leaves Progress at 5.
                contract.Progress = Math.Min(contract.Demand, contract.Progress + 1);
            }
        }
    }

    private void OnBlockBroken(IServerPlayer player, int oldBlockId, BlockSelection blockSel)
    {
        if (player == null || blockSel == null) return;

        // The broken block's code is found by a linear search of the world block list for the old
        // block id.
        var block = sapi.World.Blocks.FirstOrDefault(b => b != null && b.BlockId == oldBlockId);
        var code = block != null ? block.Code?.ToString() : null;
        if (string.IsNullOrWhiteSpace(code)) return;

        foreach (var contract in GetClaimedContracts(player.PlayerUID, "break_block"))
        {
            if (MatchesBreak(contract, code))
            {
                contract.Progress = Math.Min(contract.Demand, contract.Progress + 1);
            }
        }
    }

    private void OnTick(float dt)
    {
        foreach (var player in QuestOnlinePlayers.All)
        {
            if (player?.InventoryManager?.Inventories == null) continue;

            foreach (var contract in GetClaimedContracts(player.PlayerUID, "gather_item"))
            {
                int count = CountMatchingItems(player, contract);
                // Progress follows the count both up and down, because items dropped or used lower
                // it on the next tick.
                if (contract.Progress != count)
                    contract.Progress = Math.Min(contract.Demand, count);
            }
        }
    }

    /// <summary>
    /// FindAll returns a new list, so callers can change Progress on the returned contracts while
    /// iterating. Kind and state are compared case-sensitively, and only contracts claimed by this
    /// player UID are returned.
    /// </summary>
    private List<BountyContract> GetClaimedContracts(string playerUid, string kind)
    {
        var state = lifecycle?.State;
        if (state == null) return new List<BountyContract>();

        return state.Contracts.FindAll(c =>
            c.Kind == kind &&
            c.State == "claimed" &&
            c.ClaimedByUid == playerUid);
    }

    /// <summary>
    /// When TargetTag is set it decides the match alone and TargetCode is ignored. The single tag
    /// is turned into a tag set, and an unavailable registry or an empty resulting set means no
    /// match. Otherwise a trailing asterisk means a prefix match; without it the code must be equal
    /// or followed by a hyphen, so "drifter" matches "drifter-normal" but not "drifterx".
    /// </summary>
    private bool MatchesKill(BountyContract contract, string killedCode, Entity killedEntity)
    {
        if (!string.IsNullOrWhiteSpace(contract.TargetTag))
        {
            if ((sapi as ICoreAPI)?.EntityTagRegistry is not ITagRegistry<TagSetFast> tagRegistry) return false;
            var tagString = contract.TargetTag;
            TagSetFast fast = default;
            tagRegistry.TryCreateTagSet(ref fast, new ReadOnlySpan<string>(ref tagString));
            if (fast.IsEmpty) return false;
            return killedEntity != null && killedEntity.Tags.Overlaps(ref fast);
        }

        if (string.IsNullOrWhiteSpace(contract.TargetCode) || string.IsNullOrWhiteSpace(killedCode))
            return false;

        if (contract.TargetCode.EndsWith("*"))
        {
            var prefix = contract.TargetCode[..^1];
            return killedCode.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(killedCode, contract.TargetCode, StringComparison.OrdinalIgnoreCase) ||
               killedCode.StartsWith(contract.TargetCode + "-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries three checks in order. First the validator's wildcard match, then a hyphenated variant
    /// when the target has no asterisk, and last the ore family pattern derived from the target, if
    /// there is one.
    /// </summary>
    private bool MatchesBreak(BountyContract contract, string brokenCode)
    {
        if (string.IsNullOrWhiteSpace(contract.TargetCode) || string.IsNullOrWhiteSpace(brokenCode))
            return false;

        if (BountyTargetValidator.WildcardMatch(brokenCode, contract.TargetCode))
            return true;

        if (!contract.TargetCode.Contains("*") && brokenCode.StartsWith(contract.TargetCode + "-", StringComparison.OrdinalIgnoreCase))
            return true;

        var oreFamilyPattern = BountyTargetValidator.GetOreFamilyPattern(contract.TargetCode);
        if (string.IsNullOrWhiteSpace(oreFamilyPattern))
            return false;

        return BountyTargetValidator.WildcardMatch(brokenCode, oreFamilyPattern);
    }

    /// <summary>
    /// Uses the same rules as the code branch of MatchesKill: an asterisk prefix, an exact match,
    /// or the target followed by a hyphen, all case-insensitive.
    /// </summary>
    private bool MatchesGather(BountyContract contract, string code)
    {
        if (string.IsNullOrWhiteSpace(contract.TargetCode) || string.IsNullOrWhiteSpace(code))
            return false;

        if (contract.TargetCode.EndsWith("*"))
        {
            var prefix = contract.TargetCode[..^1];
            return code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(code, contract.TargetCode, StringComparison.OrdinalIgnoreCase) ||
               code.StartsWith(contract.TargetCode + "-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sums StackSize over every matching slot in all of the player's inventories.
    /// </summary>
    private int CountMatchingItems(IPlayer player, BountyContract contract)
    {
        int count = 0;
        if (player?.InventoryManager?.Inventories == null) return 0;

        foreach (var inv in player.InventoryManager.Inventories.Values)
        {
            if (inv == null) continue;
            foreach (var slot in inv)
            {
                if (slot?.Itemstack == null) continue;

                var code = slot.Itemstack.Collectible?.Code?.ToString();
                if (MatchesGather(contract, code))
                    count += slot.Itemstack.StackSize;
            }
        }

        return count;
    }

    /// <summary>
    /// Takes items in inventory iteration order until Demand is met. For example, with Demand 10
    /// and matching stacks of 4 and 8, it empties the first stack and leaves 2 in the second.
    /// </summary>
    private void RemoveMatchingItems(IPlayer player, BountyContract contract)
    {
        if (player?.InventoryManager?.Inventories == null) return;

        int remaining = contract.Demand;

        foreach (var inv in player.InventoryManager.Inventories.Values)
        {
            if (inv == null) continue;

            foreach (var slot in inv)
            {
                if (slot?.Itemstack == null) continue;

                var code = slot.Itemstack.Collectible?.Code?.ToString();
                if (!MatchesGather(contract, code)) continue;

                int take = Math.Min(remaining, slot.Itemstack.StackSize);
                slot.Itemstack.StackSize -= take;

                if (slot.Itemstack.StackSize <= 0)
                    slot.Itemstack = null;

                slot.MarkDirty();
                remaining -= take;

                if (remaining <= 0) break;
            }

            if (remaining <= 0) break;
        }
    }
}
