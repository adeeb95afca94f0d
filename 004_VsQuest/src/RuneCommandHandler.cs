/*
 * Server-side handlers for the rune admin chat sub-commands: listing, unlocking, setting levels,
 * resetting, toggling cooldowns and awarding currency. Each handler reads its arguments by parser
 * index, looks up RuneSystem through the mod loader, and resolves the target player from an
 * optional name, with "(caller)" shown in the error when no name was given. Handlers that change
 * levels or reset runes follow one sequence: write the state back with SetPlayerState, push it
 * with SyncToClient, rerun RecalculateStats, then drop the player's entry in the RuneAbilitySystem
 * build cache. Every handler returns its outcome as a TextCommandResult rather than throwing.
 */
using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// /avq rune sub-commands; force-unlock a rune, or reset a player's runes.
    /// Useful for testing without going through quest prerequisites.
    /// </summary>
    public class RuneCommandHandler
    {
        /// <summary>
        /// Server API used for mod system lookups and for the online player list passed to player
        /// resolution.
        /// </summary>
        private readonly ICoreServerAPI sapi;

        public RuneCommandHandler(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        /// <summary>
        /// Lists every registered rune definition. Entries are sorted by Type, then Id. Only the
        /// types "core" and "shard" are counted in the header, so a definition with any other type
        /// adds to the total but to neither count.
        /// </summary>
        public TextCommandResult HandleList(TextCommandCallingArgs args)
        {
            // The mod system is looked up again on every call, and a null result ends the command
            // with an error.
            var rs = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (rs == null) return TextCommandResult.Error("RuneSystem not loaded.");

            var defs = rs.AllDefs.OrderBy(d => d.Type).ThenBy(d => d.Id).ToList();
            if (defs.Count == 0) return TextCommandResult.Success("No runes registered.");

            var sb = new StringBuilder();
            int coreCount = defs.Count(d => d.Type == "core");
            int shardCount = defs.Count(d => d.Type == "shard");
            sb.AppendLine($"Runes ({defs.Count}: {coreCount} core, {shardCount} shard):");
            foreach (var d in defs)
            {
                // Any type other than "core" gets the [S] tag. For example, a shard "ember" with
                // Attunement fire, no rarity and CompatibleCore "blaze" prints as "[S] ember
                // (fire, common) → blaze".
                string typeTag = d.Type == "core" ? "[C]" : "[S]";
                string compat  = d.Type == "shard" && !string.IsNullOrWhiteSpace(d.CompatibleCore)
                               ? $" → {d.CompatibleCore}" : "";
                // A null Rarity is displayed as "common".
                string rarity  = d.Rarity ?? "common";
                sb.AppendLine($"  {typeTag} {d.Id} ({d.Attunement}, {rarity}){compat}");
            }
            // AppendLine leaves a trailing newline after the last entry, which TrimEnd removes.
            return TextCommandResult.Success(sb.ToString().TrimEnd());
        }

        public TextCommandResult HandleUnlock(TextCommandCallingArgs args)
        {
            // Parser 0 is the rune id and parser 1 the optional player name; an argument that is
            // not a string becomes null through the as-cast.
            string? runeId = args.Parsers[0].GetValue() as string;
            string? target = args.Parsers[1].GetValue() as string;

            if (string.IsNullOrWhiteSpace(runeId)) return TextCommandResult.Error("Usage: /avq rune unlock <runeId> [playerName]");

            var rs = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (rs == null) return TextCommandResult.Error("RuneSystem not loaded.");

            // Validate the rune ID exists in registry so we don't store typos.
            if (!rs.HasDef(runeId)) return TextCommandResult.Error($"Rune '{runeId}' not found. Use /avq rune list to see available IDs.");

            // Player resolution runs only after the rune id has been validated, so an unknown id
            // is reported before an unknown player.
            var resolved = QuestChatCommandRegistry.ResolvePlayerByName(sapi.Server.Players, target, args.Caller.Player);
            if (resolved == null) return TextCommandResult.Error($"Player '{target ?? "(caller)"}' not found.");

            // UnlockRune's boolean separates a new unlock from an existing one, and both outcomes
            // are reported as success.
            if (rs.UnlockRune(resolved, runeId))
                return TextCommandResult.Success($"Rune '{runeId}' unlocked for {resolved.PlayerName}.");
            return TextCommandResult.Success($"Rune '{runeId}' was already unlocked for {resolved.PlayerName}.");
        }

        /// <summary>
        /// Unlocks every registered definition for the target. The count covers only new unlocks.
        /// With 10 definitions of which 3 were already unlocked, the reply is "Unlocked 7 rune(s)
        /// ... (total: 10)".
        /// </summary>
        public TextCommandResult HandleUnlockAll(TextCommandCallingArgs args)
        {
            string? target = args.Parsers[0].GetValue() as string;

            var rs = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (rs == null) return TextCommandResult.Error("RuneSystem not loaded.");

            var resolved = QuestChatCommandRegistry.ResolvePlayerByName(sapi.Server.Players, target, args.Caller.Player);
            if (resolved == null) return TextCommandResult.Error($"Player '{target ?? "(caller)"}' not found.");

            int count = 0;
            foreach (var def in rs.AllDefs)
            {
                if (rs.UnlockRune(resolved, def.Id)) count++;
            }
            return TextCommandResult.Success($"Unlocked {count} rune(s) for {resolved.PlayerName} (total: {rs.AllDefs.Count}).");
        }

        /// <summary>
        /// Sets one unlocked rune to an exact level. The requested level is clamped to the range 1
        /// to that rune's MaxLevel, and 5 is used when the definition is missing or its MaxLevel is
        /// not positive.
        /// </summary>
        public TextCommandResult HandleLevel(TextCommandCallingArgs args)
        {
            string? runeId = args.Parsers[0].GetValue() as string;
            // Convert.ToInt32 turns a null parser value into 0, which the clamp below raises to 1.
            int level = Convert.ToInt32(args.Parsers[1].GetValue());
            string? target = args.Parsers[2].GetValue() as string;

            if (string.IsNullOrWhiteSpace(runeId))
                return TextCommandResult.Error("Usage: /avq rune level <runeId> <level> [playerName]");

            var rs = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (rs == null) return TextCommandResult.Error("RuneSystem not loaded.");

            if (!rs.HasDef(runeId))
                return TextCommandResult.Error($"Rune '{runeId}' not found. Use /avq rune list to see available IDs.");

            var resolved = QuestChatCommandRegistry.ResolvePlayerByName(sapi.Server.Players, target, args.Caller.Player);
            if (resolved == null) return TextCommandResult.Error($"Player '{target ?? "(caller)"}' not found.");

            var state = rs.GetPlayerState(resolved);
            // Only runes already unlocked for the player can be levelled; this command never
            // unlocks a rune implicitly.
            if (!state.Unlocked.ContainsKey(runeId))
                return TextCommandResult.Error($"Rune '{runeId}' is not unlocked for {resolved.PlayerName}. Unlock it first with /avq rune unlock.");

            var def = rs.GetDef(runeId);
            // With a null def the lifted comparison is false, so the fallback of 5 applies. With
            // MaxLevel 3, a request for 9 becomes 3 and a request for 0 becomes 1.
            int maxLevel = def?.MaxLevel > 0 ? def.MaxLevel : 5;
            level = Math.Clamp(level, 1, maxLevel);

            // The level is changed on the state object and then stored, synced and used to
            // recalculate stats. The cache invalidation follows so the next ability use picks up
            // the new level.
            state.Unlocked[runeId].Level = level;
            rs.SetPlayerState(resolved, state);
            rs.SyncToClient(resolved, state);
            rs.RecalculateStats(resolved, state);
            sapi.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(resolved.PlayerUID);

            return TextCommandResult.Success($"Rune '{runeId}' set to level {level} for {resolved.PlayerName}.");
        }

        /// <summary>
        /// Sets every unlocked rune to one level, accepting the level and player name in either
        /// order.
        /// </summary>
        public TextCommandResult HandleLevelAll(TextCommandCallingArgs args)
        {
            string? firstArg = args.Parsers[0].GetValue()?.ToString();
            string? secondArg = args.Parsers[1].GetValue()?.ToString();
            bool firstIsLevel = int.TryParse(firstArg, out int level);
            // The second parse runs only when the first fails, so the first numeric argument wins.
            // For "levelall Bob 3", "Bob" fails to parse, 3 becomes the level and Bob the target.
            // For "levelall 3 7", the level is 3 and "7" is treated as a player name.
            bool secondIsLevel = !firstIsLevel && int.TryParse(secondArg, out level);

            if (!firstIsLevel && !secondIsLevel)
                return TextCommandResult.Error("Usage: /avq rune levelall <level> [playerName]");

            // Whichever argument was not taken as the level is used as the player name.
            string? target = firstIsLevel ? secondArg : firstArg;

            var rs = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (rs == null) return TextCommandResult.Error("RuneSystem not loaded.");

            var resolved = QuestChatCommandRegistry.ResolvePlayerByName(sapi.Server.Players, target, args.Caller.Player);
            if (resolved == null) return TextCommandResult.Error($"Player '{target ?? "(caller)"}' not found.");

            var state = rs.GetPlayerState(resolved);
            if (state.Unlocked.Count == 0)
                return TextCommandResult.Error($"{resolved.PlayerName} has no unlocked runes.");

            int changed = 0;
            // Only each entry's Level is modified, not the dictionary itself, so changing values
            // inside the foreach is allowed.
            foreach (var kvp in state.Unlocked)
            {
                var def = rs.GetDef(kvp.Key);
                // Each rune is clamped against its own maximum, so one requested level can give
                // different stored levels.
                int maxLevel = def?.MaxLevel > 0 ? def.MaxLevel : 5;
                kvp.Value.Level = Math.Clamp(level, 1, maxLevel);
                changed++;
            }

            rs.SetPlayerState(resolved, state);
            rs.SyncToClient(resolved, state);
            rs.RecalculateStats(resolved, state);
            sapi.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(resolved.PlayerUID);

            return TextCommandResult.Success($"Set {changed} rune(s) to level {level} for {resolved.PlayerName}.");
        }

        /// <summary>
        /// Like HandleLevelAll, but it only touches the equipped core and equipped shards that are
        /// also unlocked.
        /// </summary>
        public TextCommandResult HandleLevelEquipped(TextCommandCallingArgs args)
        {
            string? firstArg = args.Parsers[0].GetValue()?.ToString();
            string? secondArg = args.Parsers[1].GetValue()?.ToString();
            bool firstIsLevel = int.TryParse(firstArg, out int level);
            bool secondIsLevel = !firstIsLevel && int.TryParse(secondArg, out level);

            if (!firstIsLevel && !secondIsLevel)
                return TextCommandResult.Error("Usage: /avq rune levelequipped <level> [playerName]");

            string? target = firstIsLevel ? secondArg : firstArg;

            var rs = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (rs == null) return TextCommandResult.Error("RuneSystem not loaded.");

            var resolved = QuestChatCommandRegistry.ResolvePlayerByName(sapi.Server.Players, target, args.Caller.Player);
            if (resolved == null) return TextCommandResult.Error($"Player '{target ?? "(caller)"}' not found.");

            var state = rs.GetPlayerState(resolved);
            var equipped = new System.Collections.Generic.List<string>();
            // An equipped core that is not in Unlocked is skipped, which keeps the Unlocked
            // indexer below from failing.
            if (!string.IsNullOrWhiteSpace(state.EquippedCore) && state.Unlocked.ContainsKey(state.EquippedCore))
                equipped.Add(state.EquippedCore);

            if (state.EquippedShards != null)
            {
                foreach (var shard in state.EquippedShards)
                {
                    // Null or blank shard slots are ignored, and an id already collected (compared
                    // case-insensitively) is not added a second time.
                    if (!string.IsNullOrWhiteSpace(shard) && state.Unlocked.ContainsKey(shard) && !equipped.Contains(shard, StringComparer.OrdinalIgnoreCase))
                        equipped.Add(shard);
                }
            }

            if (equipped.Count == 0)
                return TextCommandResult.Error($"{resolved.PlayerName} has no equipped runes.");

            int changed = 0;
            // Every id in this list was checked with ContainsKey, so the indexer lookup is
            // guaranteed to find it.
            foreach (var runeId in equipped)
            {
                var def = rs.GetDef(runeId);
                int maxLevel = def?.MaxLevel > 0 ? def.MaxLevel : 5;
                state.Unlocked[runeId].Level = Math.Clamp(level, 1, maxLevel);
                changed++;
            }

            rs.SetPlayerState(resolved, state);
            rs.SyncToClient(resolved, state);
            rs.RecalculateStats(resolved, state);
            sapi.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(resolved.PlayerUID);

            return TextCommandResult.Success($"Set {changed} equipped rune(s) to level {level} for {resolved.PlayerName}.");
        }

        /// <summary>
        /// Wipes the target's rune progress: unlocked runes, the equipped core, the shard slots and
        /// the saved shard builds.
        /// </summary>
        public TextCommandResult HandleReset(TextCommandCallingArgs args)
        {
            string? target = args.Parsers[0].GetValue() as string;

            var rs = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (rs == null) return TextCommandResult.Error("RuneSystem not loaded.");

            var resolved = QuestChatCommandRegistry.ResolvePlayerByName(sapi.Server.Players, target, args.Caller.Player);
            if (resolved == null) return TextCommandResult.Error($"Player '{target ?? "(caller)"}' not found.");

            var state = rs.GetPlayerState(resolved);
            state.Unlocked.Clear();
            state.EquippedCore = null;
            // The shard slots are replaced with a fresh array of MaxShardSlots null entries
            // instead of a null reference, keeping the slot count fixed.
            state.EquippedShards = new string[RuneSystem.MaxShardSlots];
            state.SavedShardBuilds.Clear();
            rs.SetPlayerState(resolved, state);
            rs.SyncToClient(resolved, state);
            rs.RecalculateStats(resolved, state);
            // Reset clears equipped runes — drop the active-build cache.
            sapi.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(resolved.PlayerUID);

            return TextCommandResult.Success($"All runes reset for {resolved.PlayerName}.");
        }

        /// <summary>
        /// Toggles ability cooldowns for the calling player only, since this command takes no
        /// target argument. A command run with no player caller, such as from the console, gets an
        /// error.
        /// </summary>
        public TextCommandResult HandleNoCd(TextCommandCallingArgs args)
        {
            string? uid = args.Caller?.Player?.PlayerUID;
            if (string.IsNullOrWhiteSpace(uid)) return TextCommandResult.Error("Could not identify player.");
            // The toggle is keyed by player UID and returns the new setting, where true means
            // cooldowns are now disabled.
            bool now = RuneAbilitySystem.ToggleCooldownsDisabled(uid);
            string name = args.Caller.Player.PlayerName ?? uid;
            return TextCommandResult.Success($"Rune ability cooldowns {(now ? "DISABLED" : "ENABLED")} for {name}.");
        }

        /// <summary>
        /// Awards rune currency. The first argument is either a rune id or one of the keywords
        /// "all" or "equipped", and the amount must be positive.
        /// </summary>
        public TextCommandResult HandleCurrency(TextCommandCallingArgs args)
        {
            string? runeIdOrKeyword = args.Parsers[0].GetValue() as string;
            int amount = Convert.ToInt32(args.Parsers[1].GetValue());
            string? target = args.Parsers[2].GetValue() as string;

            if (string.IsNullOrWhiteSpace(runeIdOrKeyword))
                return TextCommandResult.Error("Usage: /avq rune currency <runeId|all|equipped> <amount> [playerName]");
            if (amount <= 0)
                return TextCommandResult.Error("Amount must be greater than 0.");

            var rs = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (rs == null) return TextCommandResult.Error("RuneSystem not loaded.");

            var resolved = QuestChatCommandRegistry.ResolvePlayerByName(sapi.Server.Players, target, args.Caller.Player);
            if (resolved == null) return TextCommandResult.Error($"Player '{target ?? "(caller)"}' not found.");

            // The keywords match case-insensitively. A rune id is still looked up using the text
            // exactly as typed.
            string kw = runeIdOrKeyword.ToLowerInvariant();

            if (kw == "all")
            {
                if (rs.AwardCurrencyToAllUnlockedCores(resolved, amount))
                    return TextCommandResult.Success($"Awarded {amount} rune currency to all unlocked cores for {resolved.PlayerName}.");
                return TextCommandResult.Error($"{resolved.PlayerName} has no unlocked core runes.");
            }

            // If the equipped core is unset or not unlocked, or AwardCurrency returns false,
            // control falls through to awarding every unlocked core. The final error is reached
            // only when that award also fails.
            if (kw == "equipped")
            {
                var state = rs.GetPlayerState(resolved);
                string? equippedCoreId = state.EquippedCore;
                if (!string.IsNullOrWhiteSpace(equippedCoreId) && state.Unlocked.ContainsKey(equippedCoreId))
                {
                    if (rs.AwardCurrency(resolved, equippedCoreId, amount))
                        return TextCommandResult.Success($"Awarded {amount} currency to equipped core '{equippedCoreId}' for {resolved.PlayerName}.");
                }
                if (rs.AwardCurrencyToAllUnlockedCores(resolved, amount))
                    return TextCommandResult.Success($"No core equipped. Awarded {amount} currency to all unlocked cores for {resolved.PlayerName}.");
                return TextCommandResult.Error($"{resolved.PlayerName} has no unlocked core runes.");
            }

            // Single-core targeting by id.
            if (!rs.HasDef(runeIdOrKeyword))
                return TextCommandResult.Error($"Rune '{runeIdOrKeyword}' not found. Use /avq rune list to see available IDs.");

            var def = rs.GetDef(runeIdOrKeyword);
            // Currency is stored only on core runes, so a shard id is rejected even though it is
            // registered.
            if (def == null || !string.Equals(def.Type, "core", StringComparison.OrdinalIgnoreCase))
                return TextCommandResult.Error($"Rune '{runeIdOrKeyword}' is not a core rune. Currency is only stored on core runes.");

            // A false return from AwardCurrency is reported as the core not being unlocked for the
            // player.
            if (rs.AwardCurrency(resolved, runeIdOrKeyword, amount))
                return TextCommandResult.Success($"Awarded {amount} currency to core '{runeIdOrKeyword}' for {resolved.PlayerName}.");
            return TextCommandResult.Error($"Core '{runeIdOrKeyword}' is not unlocked for {resolved.PlayerName}. Unlock it first with /avq rune unlock.");
        }
    }
}
