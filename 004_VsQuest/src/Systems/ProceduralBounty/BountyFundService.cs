/*
 * Manages a bounty board's donation fund, which is held in BountyBoardState.Fund as serialized
 * item stacks plus per-key currency totals. Donations from a donation inventory or from a player's
 * wallet add to the fund. PledgeForContract rolls a contract's rewards, moves the fund-backed part
 * into a reservation stored under the contract id, and rebuilds the contract's reward list to
 * match. Each reservation is settled later: Payout gives it to the player, while Release returns
 * its fund items and currency. ReleaseUnclaimedReserves runs Release for reservation ids that
 * match no contract on the board. Stacks can carry a rarity tag attribute that limits which
 * contract rarity may draw them, and the retag and summary methods rewrite or report these tags.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Inventory;
using ArcanumLib.Randomization;
using VsQuest.Systems.Reputation;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest.Systems.ProceduralBounty;

/// <summary>
/// Owns the donations fund: the bank, deposits, and bounty payouts (reservation + settlement).
/// </summary>
public class BountyFundService
{
    /// <summary>
    /// Used to look up PlayerProgressionSystem and to resolve deserialized or minted stacks against
    /// the world's item and block registry.
    /// </summary>
    private readonly ICoreServerAPI sapi;
    /// <summary>
    /// Only config.Fund.Enabled is read here. When it is false, currency rewards are not drawn from
    /// the fund and fund items are not offered.
    /// </summary>
    private readonly BountyConfig config;

    /// <summary>
    /// Stack attribute key holding a rarity id. A tagged fund stack is offered only to contracts
    /// whose rarity Id equals it, ignoring case; untagged stacks fall back to the band rules.
    /// </summary>
    public const string FundRarityAttribute = "brinevan:fundrarity";

    public BountyFundService(ICoreServerAPI sapi, BountyConfig config)
    {
        this.sapi = sapi;
        this.config = config;
    }

    /// <summary>
    /// Drains all non-empty slots of a board's donation inventory into its fund and clears the slots.
    /// If <paramref name="rarityTag"/> is set, stamp each donated stack with that rarity (donate-tier mode)
    /// so the fund only grants to contracts of the same rarity. Returns the number of stacks deposited.
    /// </summary>
    public int DonateInventory(BountyBoardState state, IInventory donationInv, string? rarityTag = null)
    {
        int deposited = 0;
        // The tag is written onto the live stack before ToBytes, so it is stored in the serialized
        // bytes; the slot is then emptied and marked dirty. Each non-empty slot becomes its own
        // fund entry, so two slots of the same item stay as two entries.
        foreach (var slot in donationInv)
        {
            if (slot == null || slot.Empty) continue;
            if (!string.IsNullOrWhiteSpace(rarityTag))
            {
                slot.Itemstack.Attributes ??= new TreeAttribute();
                slot.Itemstack.Attributes.SetString(FundRarityAttribute, rarityTag);
            }
            state.Fund.ItemStackBytes.Add(slot.Itemstack.ToBytes());
            slot.Itemstack = null;
            slot.MarkDirty();
            deposited++;
        }
        return deposited;
    }

    /// <summary>Lists fund entries as (item code, amount, rarity tag or null).</summary>
    public List<(string Code, int Amount, string? RarityTag)> ListFundEntries(BountyBoardState state)
    {
        // Entries that fail to deserialize or resolve to no collectible are skipped rather than
        // removed, so the list can be shorter than the fund.
        var list = new List<(string Code, int Amount, string? RarityTag)>();
        foreach (var bytes in state.Fund.ItemStackBytes)
        {
            var stack = TryDeserializeStack(bytes);
            if (stack?.Collectible?.Code == null) continue;
            list.Add((stack.Collectible.Code.ToString(), stack.StackSize, stack.Attributes?.GetString(FundRarityAttribute)));
        }
        return list;
    }

    /// <summary>
    /// Sets / clears the rarity tag of all fund items whose code matches the pattern (substring or '*' wildcards).
    /// </summary>
    public int RetagFundItems(BountyBoardState state, string pattern, string rarityTag)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return 0;
        int changed = 0;
        for (int i = 0; i < state.Fund.ItemStackBytes.Count; i++)
        {
            var stack = TryDeserializeStack(state.Fund.ItemStackBytes[i]);
            if (stack?.Collectible?.Code == null) continue;
            string code = stack.Collectible.Code.ToString();
            // Without '*', the pattern is a case-insensitive substring test, so "copper" matches
            // any code containing it. With '*', matching is handed to
            // BountyTargetValidator.WildcardMatch.
            bool match = pattern.IndexOf('*') < 0
                ? code.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0
                : BountyTargetValidator.WildcardMatch(code, pattern);
            if (!match) continue;
            // A blank tag clears the attribute and makes the stack untagged again, so band rules
            // govern it. Every matching stack is re-serialized and counted, even if its tag was
            // already equal.
            if (string.IsNullOrWhiteSpace(rarityTag))
                stack.Attributes?.RemoveAttribute(FundRarityAttribute);
            else
            {
                stack.Attributes ??= new TreeAttribute();
                stack.Attributes.SetString(FundRarityAttribute, rarityTag);
            }
            state.Fund.ItemStackBytes[i] = stack.ToBytes();
            changed++;
        }
        return changed;
    }

    /// <summary>Deposits currency into the fund, drained from the donor's wallet.</summary>
    public bool DonateCurrency(BountyBoardState state, IServerPlayer player, string currencyKey, int amount)
    {
        // Zero or negative amounts and blank keys are rejected before the wallet is touched.
        if (amount <= 0 || string.IsNullOrWhiteSpace(currencyKey)) return false;
        var reg = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
        if (reg == null) return false;
        if (!reg.SpendCurrency(player.PlayerUID, currencyKey, amount)) return false; // insufficient funds
        // TryGetValue leaves current at 0 for a key not yet in the fund, so a first donation of 25
        // creates the key with 25.
        state.Fund.Currencies.TryGetValue(currencyKey, out int current);
        state.Fund.Currencies[currencyKey] = current + amount;
        return true;
    }

    /// <summary>
    /// Computes a rewards plan for a contract from the pools, scaled by multipliers, and reserves the
    /// fund portion (deducting it from the fund, copying it to a reservation). The reservation is
    /// settled later by Payout(). Contract rewards lists are rebuilt to reflect what was actually reserved
    /// (so the player sees the exact paid amount on completion).
    /// </summary>
    public void PledgeForContract(BountyBoardState state, BountyContract contract, BountyPoolsConfig? pools, BountyRarityConfig? rarity, Random rng)
    {
        // Rewards is rebuilt from scratch on every pledge, so only entries produced by this roll
        // remain.
        contract.Rewards.Clear();

        // Collects everything taken from the fund or minted for this contract; it is stored under
        // contract.Id at the end, and only if non-empty.
        var reservation = new BountyFundReserve();
        // Demand raises rewards logarithmically, capped at triple: a Demand of 1 or none gives
        // 1.0, a Demand of 10 gives 2.0, and 100 or more gives 3.0.
        double scale = Math.Min(3.0, 1.0 + Math.Log10(Math.Max(1.0, contract?.Demand ?? 1)));
        // Each multiplier is floored at 0.1 before multiplying. For example, rarity 1.5, contract
        // 1.0 and Demand 10 give 1.5 × 1.0 × 2.0 = 3.0.
        double rewardMul = Math.Max(0.1, rarity?.RewardMultiplier ?? 1.0) * Math.Max(0.1, contract?.RewardMultiplier ?? 1.0) * scale;

        // Currency reward — donations-first, uses pool config for base amount.
        if (!string.IsNullOrWhiteSpace(pools?.RewardCurrencyKey))
        {
            int minC = pools.RewardCurrencyAmount?.Length > 0 ? pools.RewardCurrencyAmount[0] : 0;
            int maxC = pools.RewardCurrencyAmount?.Length > 1 ? pools.RewardCurrencyAmount[1] : minC;
            // rng.Next(n) returns 0 to n-1, so both ends of the range are inclusive: a range of
            // [5,10] with rewardMul 3.0 yields 15 to 30. A missing range gives 0, which means no
            // currency reward.
            int baseAmt = (int)Math.Round((minC + rng.Next(Math.Max(1, maxC - minC + 1))) * rewardMul);
            if (baseAmt > 0)
            {
                if (config.Fund.Enabled)
                {
                    state.Fund.Currencies.TryGetValue(pools.RewardCurrencyKey, out int avail);
                    // The payout is capped by the fund's balance. A roll of 20 with 12 available
                    // reserves 12 and leaves 0; with nothing available, no currency entry is
                    // added.
                    baseAmt = Math.Min(baseAmt, avail);
                    if (baseAmt > 0)
                    {
                        state.Fund.Currencies[pools.RewardCurrencyKey] = avail - baseAmt;
                        reservation.Currencies[pools.RewardCurrencyKey] = baseAmt;
                        contract.Rewards.Add(new BountyRewardEntry { CurrencyKey = pools.RewardCurrencyKey, CurrencyAmount = baseAmt });
                    }
                }
                else
                {
                    // With the fund disabled, the rolled amount is listed as a reward without
                    // deducting or reserving anything.
                    contract.Rewards.Add(new BountyRewardEntry { CurrencyKey = pools.RewardCurrencyKey, CurrencyAmount = baseAmt });
                }
            }
        }

        // Reputation reward.
        if (!string.IsNullOrWhiteSpace(pools?.RewardReputationKey))
        {
            // complete_encounter contracts use their own reputation range when it has at least two
            // values; otherwise the general range is used.
            var repRange = contract?.Kind == "complete_encounter"
                && pools.CompleteEncounterReputationAmount is { Length: > 1 } ? pools.CompleteEncounterReputationAmount
                : pools.RewardReputationAmount;
            if (repRange is { Length: > 1 })
            {
                int minR = repRange[0], maxR = repRange[1];
                // Reputation is only added to Rewards, never to the reservation, so Payout and
                // Release do not touch it.
                int amt = (int)Math.Round((minR + rng.Next(Math.Max(1, maxR - minR + 1))) * rewardMul);
                if (amt > 0)
                    contract.Rewards.Add(new BountyRewardEntry { ReputationKey = pools.RewardReputationKey, ReputationAmount = amt });
            }
        }

        // Item rewards from fund — rarity-aware composition, no duplicates.
        int fundGrants = 0;
        // When the fund holds no items, this block is skipped and fundGrants stays 0, so minting
        // uses RewardItemEmptyFundChance.
        if (config.Fund.Enabled && pools != null && pools.MaxFundItemRewards > 0 && state.Fund.ItemStackBytes.Count > 0)
        {
            var candidates = new List<FundPick>();
            // Iterates backwards so that removing an entry mid-loop does not skip the entry after
            // it.
            for (int i = state.Fund.ItemStackBytes.Count - 1; i >= 0; i--)
            {
                byte[] bytes = state.Fund.ItemStackBytes[i];
                var stack = TryDeserializeStack(bytes);
                if (stack?.Collectible?.Code == null)
                {
                    // Unreadable entries are purged from the fund for good. Every candidate added
                    // so far has a larger index, so each is shifted down by one and still points
                    // at its entry.
                    state.Fund.ItemStackBytes.RemoveAt(i);
                    foreach (var c in candidates) if (c.Index > i) c.Index--;
                    continue;
                }
                var band = FindFundItemBand(stack.Collectible.Code.ToString(), pools.FundItemBands);
                string? tag = stack.Attributes?.GetString(FundRarityAttribute);
                // A tagged stack must match the contract's rarity Id. An untagged one is allowed
                // when its band lists this rarity, when the band has no list, or when no band
                // matches at all.
                bool rarityMatch = string.IsNullOrWhiteSpace(tag)
                    ? IsFundItemAllowedForRarity(band, rarity)
                    : string.Equals(tag, rarity?.Id, StringComparison.OrdinalIgnoreCase);
                if (!rarityMatch) continue;
                // Weight comes from the matching band and is at least 1, so items with no band can
                // still be picked.
                candidates.Add(new FundPick { Index = i, Bytes = bytes, Stack = stack, Weight = Math.Max(1, band?.Weight ?? 1) });
            }

            // Each pick is removed from candidates, so at most one share of any fund entry is
            // taken per contract.
            int limit = Math.Min(pools.MaxFundItemRewards, candidates.Count);
            for (int picked = 0; picked < limit && candidates.Count > 0; picked++)
            {
                var pick = WeightedRandom.PickOrDefault(candidates, c => c.Weight, rng);
                if (pick == null) break;
                candidates.Remove(pick);

                int stackIndex = pick.Index;
                ItemStack originalStack = pick.Stack;
                // Medium scaling: keep a fraction so the fund slowly drains rather than vanishing.
                int takeAmt = ComputeFundTakeAmount(originalStack.StackSize);
                // ComputeFundTakeAmount returns the whole amount for sizes up to 3, so such small
                // stacks are always taken entire.
                bool takeEntire = takeAmt >= originalStack.StackSize;

                if (takeEntire)
                {
                    // Removing the entry shifts later fund entries down, so the remaining
                    // candidate indexes are adjusted to keep later picks updating the right entry.
                    state.Fund.ItemStackBytes.RemoveAt(stackIndex);
                    foreach (var c in candidates) if (c.Index > stackIndex) c.Index--;
                    // The original bytes are reserved unchanged, so any rarity tag stays with them
                    // until Payout strips it or Release returns it intact.
                    reservation.ItemStackBytes.Add(pick.Bytes);
                    contract.Rewards.Add(new BountyRewardEntry
                    {
                        ItemCode = originalStack.Collectible.Code.ToString(),
                        ItemAmount = originalStack.StackSize
                    });
                }
                else
                {
                    // For a partial take of 100 available, 46 are reserved and 54 are written back
                    // at the same fund index. The clone keeps the original attributes, including
                    // the tag.
                    var reservationStack = originalStack.Clone();
                    reservationStack.StackSize = takeAmt;
                    originalStack.StackSize -= takeAmt;
                    state.Fund.ItemStackBytes[stackIndex] = originalStack.ToBytes();
                    reservation.ItemStackBytes.Add(reservationStack.ToBytes());
                    contract.Rewards.Add(new BountyRewardEntry
                    {
                        ItemCode = originalStack.Collectible.Code.ToString(),
                        ItemAmount = takeAmt // display actual reserved amount, not the fund remainder
                    });
                }
                fundGrants++;
            }
        }

        // Mint optional item rewards. Empty-fund mode uses whatever item configs match this rarity;
        // bonus mode rolls RewardItemBonusChance after fund composition and can add a mint on top.
        if (pools?.RewardItems?.Count > 0)
        {
            // Both chances are clamped to 0..1, so a value of 1 always mints and 0 never does.
            double mintChance = fundGrants > 0
                ? Math.Max(0, Math.Min(1, pools.RewardItemBonusChance))
                : Math.Max(0, Math.Min(1, pools.RewardItemEmptyFundChance));
            if (rng.NextDouble() < mintChance)
                PledgeMintedItemReward(state, contract, pools, rarity, rng, reservation);
        }

        // Only keep the reservation if it actually has something for the player.
        if (reservation.ItemStackBytes.Count > 0 || reservation.MintedItemStackBytes.Count > 0 || reservation.Currencies.Count > 0)
            state.Fund.Reserved[contract.Id] = reservation;
    }

    /// <summary>
    /// Picks one configured reward item allowed for the rarity, by weight, and creates its stacks
    /// from nothing. It records them in the reservation's minted list and in contract.Rewards; any
    /// failed lookup simply adds nothing.
    /// </summary>
    private void PledgeMintedItemReward(BountyBoardState state, BountyContract contract, BountyPoolsConfig pools, BountyRarityConfig? rarity, Random rng, BountyFundReserve reserve)
    {
        if (pools?.RewardItems?.Count == 0) return;
        var candidates = new List<BountyRewardItemConfig>();
        foreach (var r in pools.RewardItems)
        {
            if (string.IsNullOrWhiteSpace(r?.ItemCode)) continue;
            // An item with a non-empty AllowedRarities list is kept only if the list names the
            // contract's rarity, ignoring case. An empty or missing list allows any rarity.
            if (r.AllowedRarities != null && r.AllowedRarities.Count > 0)
            {
                bool rarityOk = false;
                foreach (string rid in r.AllowedRarities)
                {
                    if (string.Equals(rid, rarity?.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        rarityOk = true;
                        break;
                    }
                }
                if (!rarityOk) continue;
            }
            candidates.Add(r);
        }
        if (candidates.Count == 0) return;

        // Negative weights count as 0.
        var picked = WeightedRandom.PickOrDefault(candidates, r => Math.Max(0, r.Weight), rng);
        if (picked == null) return;
        var code = AssetLocation.CreateOrNull(picked.ItemCode);
        if (code == null) return;
        // The code is looked up as an item first and only then as a block.
        var collectible = (sapi.World.GetItem(code) as CollectibleObject) ?? sapi.World.GetBlock(code);
        if (collectible?.Code == null) return;

        int[]? range = null;
        // A per-rarity range takes precedence over Amount: AmountByRarity rare=[2,4] yields 2 to 4
        // before the multiplier. Without either range, the base amount is 1.
        bool hasRarityRange = picked.AmountByRarity != null
            && picked.AmountByRarity.TryGetValue(rarity?.Id, out range)
            && range != null
            && range.Length > 0;
        int min, max;
        if (hasRarityRange)
        {
            min = range![0];
            max = range.Length > 1 ? range[1] : min;
        }
        else
        {
            min = picked.Amount?.Length > 0 ? picked.Amount[0] : 1;
            max = picked.Amount?.Length > 1 ? picked.Amount[1] : min;
        }
        int baseAmount = min + rng.Next(Math.Max(1, max - min + 1));
        // Per-rarity ranges, and items with ScaleAmount off, use only the contract multiplier;
        // otherwise the rarity multiplier is applied too. The Demand scale is never applied here,
        // and the result is at least 1.
        double rewardMultiplier = hasRarityRange || !picked.ScaleAmount
            ? Math.Max(0.1, contract?.RewardMultiplier ?? 1.0)
            : Math.Max(0.1, rarity?.RewardMultiplier ?? 1.0) * Math.Max(0.1, contract?.RewardMultiplier ?? 1.0);
        int amount = Math.Max(1, (int)Math.Round(baseAmount * rewardMultiplier));

        try
        {
            int max_stack = Math.Max(1, collectible.MaxStackSize);
            // Splits the amount into stacks no larger than MaxStackSize, each with its own reward
            // entry: 150 with a maximum of 64 becomes 64, 64 and 22.
            while (amount > 0)
            {
                int count = Math.Min(amount, max_stack);
                var stack = new ItemStack(collectible, count);
                reserve.MintedItemStackBytes.Add(stack.ToBytes());
                contract.Rewards.Add(new BountyRewardEntry { ItemCode = collectible.Code.ToString(), ItemAmount = count });
                amount -= count;
            }
        }
        catch (Exception e)
        {
            // If an exception is thrown, stacks already added stay in the reservation and the
            // rewards, and the rest of the amount is not minted.
            QuestLog.Warning("system/errors", "[BountyFund] Failed to mint reward item {0}: {1}", picked.ItemCode, e.Message);
        }
    }

    /// <summary>Applies a previously-reserved fund portion to a player on completion, then clears the reservation.</summary>
    public void Payout(BountyBoardState state, BountyContract contract, IServerPlayer player)
    {
        // The reservation is removed before anything is given, so a repeated call for the same
        // contract gives nothing.
        if (!state.Fund.Reserved.TryGetValue(contract.Id, out var reservation)) return;
        state.Fund.Reserved.Remove(contract.Id);

        foreach (var bytes in reservation.ItemStackBytes)
        {
            var stack = TryDeserializeStack(bytes);
            if (stack == null) continue;
            // Strips the fund rarity tag so the delivered item carries no fund-specific attribute;
            // minted stacks never had it.
            stack.Attributes?.RemoveAttribute(FundRarityAttribute);
            GiveStack(player, stack);
        }

        foreach (var bytes in reservation.MintedItemStackBytes)
        {
            var stack = TryDeserializeStack(bytes);
            if (stack == null) continue;
            GiveStack(player, stack);
        }

        // The null-conditional call skips crediting when PlayerProgressionSystem is not found, but
        // the reward log line is still written for each key.
        var progression = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
        foreach (var (key, amount) in reservation.Currencies)
        {
            RewardLog.Received(player, "Bounty fund", $"{amount} {key}");
            progression?.AddCurrency(player.PlayerUID, key, amount);
        }
    }

    /// <summary>Releases an unpaid reservation back to the fund (contract ended without paying out).</summary>
    public void Release(BountyBoardState state, string contractId)
    {
        // Minted stacks are not added back, since they were created for the contract rather than
        // taken from the fund. Released items are appended at the end of the list, so a partial
        // take returns as a separate entry from its remainder.
        if (!state.Fund.Reserved.TryGetValue(contractId, out var reservation)) return;
        state.Fund.Reserved.Remove(contractId);
        state.Fund.ItemStackBytes.AddRange(reservation.ItemStackBytes);
        foreach (var (key, amount) in reservation.Currencies)
        {
            state.Fund.Currencies.TryGetValue(key, out int cur);
            state.Fund.Currencies[key] = cur + amount;
        }
    }

    /// <summary>Releases reservations whose contract no longer exists (e.g. lost across a restart).</summary>
    public void ReleaseUnclaimedReserves(BountyBoardState state)
    {
        // Ids are gathered first because Release removes keys from Reserved, and changing a
        // Dictionary while enumerating its Keys throws.
        var orphans = new List<string>();
        foreach (var contractId in state.Fund.Reserved.Keys)
        {
            if (!state.Contracts.Exists(c => c.Id == contractId)) orphans.Add(contractId);
        }
        foreach (var contractId in orphans) Release(state, contractId);
    }

    /// <summary>
    /// Diagnostic totals: total (fund + reserved) and reserved item counts, fund currencies and reserved currencies.
    /// </summary>
    public (Dictionary<string, int> Items, Dictionary<string, int> ItemsReserved,
            Dictionary<string, int> Currencies, Dictionary<string, int> CurrenciesReserved) Summarize(BountyBoardState state)
    {
        // Fund-side amounts are summed per item code, ignoring case, over all entries; unreadable
        // entries are skipped.
        var kept = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var bytes in state.Fund.ItemStackBytes)
        {
            var stack = TryDeserializeStack(bytes);
            if (stack?.Collectible?.Code == null) continue;
            string code = stack.Collectible.Code.ToString();
            kept.TryGetValue(code, out int cur);
            kept[code] = cur + stack.StackSize;
        }

        var itemsReserved = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var currenciesReserved = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Only fund-sourced reserved items are counted here; minted stacks are left out.
        foreach (var r in state.Fund.Reserved.Values)
        {
            foreach (var bytes in r.ItemStackBytes)
            {
                var stack = TryDeserializeStack(bytes);
                if (stack?.Collectible?.Code == null) continue;
                string code = stack.Collectible.Code.ToString();
                itemsReserved.TryGetValue(code, out int cur);
                itemsReserved[code] = cur + stack.StackSize;
            }
            foreach (var kv in r.Currencies)
            {
                currenciesReserved.TryGetValue(kv.Key, out int cur);
                currenciesReserved[kv.Key] = cur + kv.Value;
            }
        }

        // Item totals are fund plus reserved: 30 in the fund and 10 reserved report 40 in total
        // and 10 reserved. Codes that exist only in reservations are added as well.
        var total = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in kept)
        {
            itemsReserved.TryGetValue(kv.Key, out int r);
            total[kv.Key] = kv.Value + r;
        }
        foreach (var kv in itemsReserved) if (!total.ContainsKey(kv.Key)) total[kv.Key] = kv.Value;

        // Currencies is a copy of the fund balances alone; reserved amounts are reported
        // separately and are not included in it.
        return (total, itemsReserved, new Dictionary<string, int>(state.Fund.Currencies), currenciesReserved);
    }

    /// <summary>
    /// Diagnostic: per (item code + rarity-tag) bucket — total available and currently-reserved amounts.
    /// </summary>
    public List<(string Code, string RarityTag, int Total, int Reserved)> SummarizeItemsByTag(BountyBoardState state)
    {
        // Keys are (code, tag) tuples compared with default, case-sensitive string equality, and
        // untagged stacks use "" as their tag.
        var keptByTag = new Dictionary<(string, string), int>();
        var reservedByTag = new Dictionary<(string, string), int>();

        foreach (var bytes in state.Fund.ItemStackBytes)
        {
            var stack = TryDeserializeStack(bytes);
            if (stack?.Collectible?.Code == null) continue;
            string code = stack.Collectible.Code.ToString();
            string tag = stack.Attributes?.GetString(FundRarityAttribute) ?? "";
            var key = (code, tag);
            keptByTag.TryGetValue(key, out int cur);
            keptByTag[key] = cur + stack.StackSize;
        }
        foreach (var r in state.Fund.Reserved.Values)
        {
            foreach (var bytes in r.ItemStackBytes)
            {
                var stack = TryDeserializeStack(bytes);
                if (stack?.Collectible?.Code == null) continue;
                string code = stack.Collectible.Code.ToString();
                string tag = stack.Attributes?.GetString(FundRarityAttribute) ?? "";
                var key = (code, tag);
                reservedByTag.TryGetValue(key, out int cur);
                reservedByTag[key] = cur + stack.StackSize;
            }
        }

        // Buckets found only in reservations are added with 0 kept, so they still appear with
        // Total equal to Reserved.
        foreach (var key in reservedByTag.Keys)
            if (!keptByTag.ContainsKey(key)) keptByTag[key] = 0;

        var result = new List<(string Code, string RarityTag, int Total, int Reserved)>(keptByTag.Count);
        foreach (var kv in keptByTag)
        {
            reservedByTag.TryGetValue(kv.Key, out int r);
            result.Add((kv.Key.Item1, kv.Key.Item2, kv.Value + r, r));
        }
        return result;
    }

    /// <summary>
    /// Re-stamps a single code's stacks (both fund and active reservations) from oldTag to newTag.
    /// Returns the number of stacks updated.
    /// </summary>
    public int RetagFundGroup(BountyBoardState state, string code, string oldTag, string newTag)
    {
        if (state == null || string.IsNullOrWhiteSpace(code)) return 0;
        // A null oldTag becomes "", which selects untagged stacks, because a missing tag is read
        // as "" when comparing.
        oldTag ??= "";
        // Reserved entries are retagged along with the fund, so a reservation released later
        // brings the new tag back into the fund.
        int changed = RetagStackList(state.Fund.ItemStackBytes, code, oldTag, newTag);
        foreach (var reservation in state.Fund.Reserved.Values)
        {
            if (reservation?.ItemStackBytes == null) continue;
            changed += RetagStackList(reservation.ItemStackBytes, code, oldTag, newTag);
        }
        return changed;
    }

    private int RetagStackList(List<byte[]> stackBytes, string code, string oldTag, string newTag)
    {
        int changed = 0;
        for (int i = 0; i < stackBytes.Count; i++)
        {
            var stack = TryDeserializeStack(stackBytes[i]);
            if (stack?.Collectible?.Code == null) continue;
            // The code must equal the given code apart from case, unlike the substring or wildcard
            // match in RetagFundItems.
            if (!string.Equals(stack.Collectible.Code.ToString(), code, StringComparison.OrdinalIgnoreCase)) continue;
            string currentTag = stack.Attributes?.GetString(FundRarityAttribute) ?? "";
            if (!string.Equals(currentTag, oldTag, StringComparison.OrdinalIgnoreCase)) continue;

            if (string.IsNullOrWhiteSpace(newTag))
            {
                stack.Attributes?.RemoveAttribute(FundRarityAttribute);
            }
            else
            {
                stack.Attributes ??= new TreeAttribute();
                stack.Attributes.SetString(FundRarityAttribute, newTag);
            }
            // Only matching stacks are re-serialized; all others keep their original bytes.
            stackBytes[i] = stack.ToBytes();
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// First (insertion-order) band whose trimmed match substring is contained in <paramref name="itemCode"/>
    /// (case-insensitive, '*' wildcard supported), or null if none apply.
    /// </summary>
    internal static BountyFundItemBandConfig? FindFundItemBand(string itemCode, List<BountyFundItemBandConfig>? bands)
    {
        // Band order matters: the first match wins, so a broad pattern listed early shadows
        // narrower ones after it.
        if (string.IsNullOrWhiteSpace(itemCode) || bands == null) return null;
        foreach (var band in bands)
        {
            string match = band?.Match?.Trim();
            if (string.IsNullOrEmpty(match)) continue;
            bool hit = match.IndexOf('*') >= 0
                ? BountyTargetValidator.WildcardMatch(itemCode, match)
                : itemCode.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0;
            if (hit) return band;
        }
        return null;
    }

    /// <summary>
    /// Whether a fund band's (optional) AllowedRarities set admits this rarity; a band with no list admits all.
    /// </summary>
    internal static bool IsFundItemAllowedForRarity(BountyFundItemBandConfig? band, BountyRarityConfig? rarity)
    {
        // With no band, or a band with no list, the item is allowed for every rarity.
        if (band?.AllowedRarities == null || band.AllowedRarities.Count == 0) return true;
        foreach (string rid in band.AllowedRarities)
            if (string.Equals(rid, rarity?.Id, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>"Medium" scaling: take 15-100% of the available amount, a smaller share the larger the stack.</summary>
    private int ComputeFundTakeAmount(int available)
    {
        // Worked values: 10 gives t 0.73, so 7 are taken; 100 gives 0.46, so 46; 1000 gives 0.19,
        // so 190. From about 1400 up the 15% floor applies, so 10000 gives 1500. An amount of 0 or
        // 1 is returned unchanged.
        if (available <= 1) return available;
        double t = 1.0 - 0.27 * Math.Log10(available);
        t = Math.Max(0.15, Math.Min(1.0, t));
        return Math.Max(1, (int)Math.Round(available * t));
    }

    /// <summary>
    /// Deserializes stack bytes created from <c>ItemStack.ToBytes()</c> and resolves the
    /// block or item via <see cref="ItemStack.ResolveBlockOrItem"/>.
    /// Returns null on bad bytes.
    /// </summary>
    private ItemStack? TryDeserializeStack(byte[] bytes)
    {
        // Null or empty input returns null without logging. Exceptions from parsing or resolution
        // are logged with the full exception, and the method then returns null.
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            var stack = new ItemStack(bytes);
            stack.ResolveBlockOrItem(sapi.World);
            return stack;
        }
        catch (Exception e)
        {
            QuestLog.Warning("system/errors", "[Bounty] Failed to deserialize fund stack: {0}", e);
            return null;
        }
    }

    /// <summary>
    /// Every delivered stack, whether fund-sourced or minted, goes through here, so each is logged
    /// under the Bounty fund source.
    /// </summary>
    private void GiveStack(IServerPlayer player, ItemStack stack)
    {
        RewardLog.Received(player, "Bounty fund", RewardLog.Stack(stack));
        player.TryGiveOrDrop(stack);
    }

    /// <summary>
    /// Index is mutable because fund removals during both the scan and the picks shift entries.
    /// Bytes keep the exact serialized form for whole-stack reservations, and Stack is the
    /// deserialized copy that partial takes change and write back.
    /// </summary>
    private sealed class FundPick
    {
        public int Index;
        public byte[] Bytes;
        public ItemStack Stack;
        public int Weight;
    }
}
