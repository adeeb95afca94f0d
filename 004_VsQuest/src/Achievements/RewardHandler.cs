/*
 * Grants achievement rewards to a server player by acting on each reward's type. Items or blocks
 * go to the inventory or drop at the player's position, console commands run with player
 * placeholders filled in, and titles and experience are written to watched attributes. Rune
 * currency goes to rune cores. An item reward can carry a rarer first-earner variant: a world-save
 * ledger maps each first-claim key to the UID that claimed it, and only that player receives
 * firstValue from then on.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using System.Collections.Generic;

namespace VsQuest.Achievements
{
    public class RewardHandler
    {
        readonly ICoreServerAPI sapi;
        public RewardHandler(ICoreServerAPI sapi) => this.sapi = sapi;

        public void Grant(IServerPlayer player, List<Reward> rewards)
        {
            // A null player or list grants nothing.
            if (player == null || rewards == null) return;
            foreach (var r in rewards) Grant(player, r);
        }

        void Grant(IServerPlayer player, Reward r)
        {
            // Types without a case here grant nothing.
            switch (r.type)
            {
                case EnumRewardType.Item:
                    // The claim is decided, and saved, before the item code is resolved.
                    GiveItem(player, TryClaimFirst(player, r) ? r.firstValue : r.value, r.quantity);
                    break;
                case EnumRewardType.Command:
                    RewardLog.Received(player, "Achievement", "command: " + r.value);
                    // {player} and {uid} are replaced with the player's name and UID before the
                    // line goes to the server console.
                    sapi.InjectConsole(r.value
                        .Replace("{player}", player.PlayerName)
                        .Replace("{uid}", player.PlayerUID));
                    break;
                case EnumRewardType.Title:
                    var attr = player.Entity.WatchedAttributes.GetOrAddTreeAttribute("vsquest:titles");
                    // The title is both key and value, so granting it twice just overwrites it.
                    attr.SetString(r.value, r.value);
                    RewardLog.Received(player, "Achievement", "title " + r.value);
                    player.Entity.WatchedAttributes.MarkPathDirty("vsquest:titles");
                    break;
                case EnumRewardType.Experience:
                    // Non-numeric values are skipped silently; the amount is added to vsquest:xp,
                    // which reads 0 when unset.
                    if (int.TryParse(r.value, out int amt))
                    {
                        var tree = player.Entity.WatchedAttributes;
                        tree.SetInt("vsquest:xp", tree.GetInt("vsquest:xp") + amt);
                        RewardLog.Received(player, "Achievement", amt + " xp");
                        tree.MarkAllDirty();
                    }
                    break;
                case EnumRewardType.RuneCurrency:
                {
                    RuneSystem runes = sapi.ModLoader.GetModSystem<RuneSystem>(true);
                    if (runes == null) break;
                    GrantRuneCurrency(player, runes, r.value, r.quantity);
                    break;
                }
            }
        }

        /// <summary>
        /// The target is trimmed and lower-cased, so " ALL " pays every unlocked core. Null or
        /// "equipped" pays only the equipped core, if there is one. Any other value is tried as a
        /// core code and falls back to AddRuneCurrency; amounts of zero or less do nothing.
        /// </summary>
        private void GrantRuneCurrency(IServerPlayer player, RuneSystem runeSystem,
            string target, int amount)
        {
            if (runeSystem == null || amount <= 0 || player == null) return;

            string spec = (target ?? "equipped").Trim().ToLowerInvariant();
            switch (spec)
            {
                case "all":
                    runeSystem.AwardCurrencyToAllUnlockedCores(player, amount);
                    break;
                case "equipped":
                    RuneState equipState = runeSystem.GetPlayerState(player);
                    if (!string.IsNullOrWhiteSpace(equipState.EquippedCore))
                        runeSystem.AwardCurrency(player, equipState.EquippedCore, amount);
                    break;
                default:
                    if (!runeSystem.AwardCurrency(player, spec, amount))
                        runeSystem.AddRuneCurrency(player, spec, amount);
                    break;
            }
        }

        public const string FirstRewardsKey = "brinevan:firstrewards";

        /// <summary>
        /// Returns true if this player gets firstValue, either by claiming an unclaimed key now or
        /// by already holding it. Example: A earns first and claims it (true); B later gets false
        /// and the normal value; A again gets true.
        /// </summary>
        bool TryClaimFirst(IServerPlayer player, Reward r)
        {
            if (string.IsNullOrWhiteSpace(r.firstValue) || string.IsNullOrWhiteSpace(r.firstKey))
                return false;

            // not dirty-cache-memoised: the first-earner must be decided by
            // the actual first persisted write, which a stale in-memory copy
            // could confuse with an already-persisted claim. the world-save
            // store is a single small dictionary so a round trip is cheap.
            var claims = FirstClaims();
            if (claims.TryGetValue(r.firstKey, out var holder))
                return holder == player.PlayerUID;              // first earner gets the rare item

            claims[r.firstKey] = player.PlayerUID;              // first grant of this achievement
            // A failed save is only logged, and this call still returns true.
            try { sapi.WorldManager.SaveGame.StoreData(FirstRewardsKey, claims); }
            catch (System.Exception ex) { QuestLog.Warning("quests/quest-events", "[RewardHandler] first-reward claim not saved: {0}", ex); }
            sapi.Logger.Notification("[Achievements] {0} is the first to earn '{1}' -> {2}",
                player.PlayerName, r.firstKey, r.firstValue);
            return true;
        }

        /// <summary>First-claim ledger: achievement code -> first-earner uid.</summary>
        public Dictionary<string, string> FirstClaims()
        {
            try { return sapi.WorldManager.SaveGame.GetData<Dictionary<string, string>>(FirstRewardsKey) ?? new Dictionary<string, string>(); }
            catch { return new Dictionary<string, string>(); }
        }

        /// <summary>Clears the first-claim for one achievement code, so the next earner
        /// receives the rare firstValue.</summary>
        public void ResetFirstClaim(string key)
        {
            var claims = FirstClaims();
            // Writes back only when the key was present.
            if (claims.Remove(key))
                sapi.WorldManager.SaveGame.StoreData(FirstRewardsKey, claims);
        }

        /// <summary>
        /// Resolves the code as an item first and as a block second; an empty or unknown code
        /// grants nothing.
        /// </summary>
        void GiveItem(IServerPlayer player, string code, int qty)
        {
            if (string.IsNullOrEmpty(code)) return;

            var loc = new AssetLocation(code);
            ItemStack stack = null;

            var item = sapi.World.GetItem(loc);
            if (item != null) stack = new ItemStack(item, qty);
            else
            {
                var block = sapi.World.GetBlock(loc);
                if (block != null) stack = new ItemStack(block, qty);
            }
            if (stack == null) return;

            // If this is a registered RPG item, bake its bonus stats/icon
            // onto the stack so the inventory slot and inspection panel
            // show the same identity as ItemSystem grants do.
            var actionItems = sapi.ModLoader.GetModSystem<ItemSystem>(true)?.ActionItemRegistry;
            // Attributes are applied only when the registry entry's itemCode matches the resolved
            // collectible's code, ignoring case.
            if (actionItems != null
                && actionItems.TryGetValue(code, out var ai)
                && System.String.Equals(ai.itemCode, stack.Collectible.Code.ToString(), System.StringComparison.OrdinalIgnoreCase))
                ItemAttributeUtils.ApplyActionItemAttributes(stack, ai);

            RewardLog.Received(player, "Achievement", RewardLog.Stack(stack, code)); // log before the payload joins its stack

            // If the inventory cannot take the stack, it is spawned as an item entity at the
            // player's position.
            if (!player.InventoryManager.TryGiveItemstack(stack, false))
                sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
        }
    }
}
