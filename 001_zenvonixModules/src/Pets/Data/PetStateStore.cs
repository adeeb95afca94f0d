/*
 * Keeps each player's pet collection in the player entity's watched attributes, in one tree under
 * RootKey. Read and ReadFromTree rebuild a PetPlayerState, renaming legacy pet- keys through an
 * optional resolver and merging entries that end up on the same species. Write replaces the whole
 * tree and removes stale keys; WritePetEntry updates one pet's subtree and flags only that path.
 * ToJson and FromJson turn the same state into a JSON snapshot and back, with happiness decayed to
 * a given hour.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.Pets.Data;

/// <summary>
/// Persistence for each player's pet collection via watched attribute tree at
/// <c>player.WatchedAttributes["cyterexpets"]</c>.
/// </summary>
public static class PetStateStore
{
    /// <summary>
    /// Every read, write and dirty path is built from this key, so a tree stored under any other
    /// key is never read.
    /// </summary>
    public const string RootKey = "cyterexpets";

    /// <summary>Load this player's state. Missing data yields an empty collection.</summary>
    public static PetPlayerState Read(IPlayer player, Func<string, string>? resolveSpecies = null)
    {
        // A null player, entity or attribute tree, or a missing root, all give an empty state
        // instead of throwing.
        ITreeAttribute? tree = player?.Entity?.WatchedAttributes?.GetTreeAttribute(RootKey);
        if (tree == null) return new PetPlayerState();
        return ReadFromTree(tree, resolveSpecies);
    }

    /// <summary>
    /// Only the ordinal prefix is tested, so every key that starts with pet- is passed to the
    /// resolver.
    /// </summary>
    static bool IsLegacyPetId(string key) => key.StartsWith("pet-", StringComparison.Ordinal);

    /// <summary>
    /// Rekey a persisted pet entry or unlocked id. Legacy keys (pre-species ids like <c>pet-horse-brown</c>)
    /// use <paramref name="resolveSpecies"/> or stay verbatim; already-species keys pass through — so an
    /// unlocked species id is never fed back to the resolver as if it were a variant code.
    /// </summary>
    static string ResolveKey(string key, Func<string, string>? resolveSpecies)
    {
        if (!IsLegacyPetId(key)) return key;
        // With no resolver, or one that returns null, the key stays as it is: pet-horse-brown
        // becomes horse only if the resolver answers horse.
        string resolved = resolveSpecies?.Invoke(key);
        return resolved ?? key; // unknown ids stay verbatim
    }

    public static PetPlayerState ReadFromTree(ITreeAttribute tree, Func<string, string>? resolveSpecies = null)
    {
        var state = new PetPlayerState();
        if (tree["unlocked"] is StringArrayAttribute arr && arr.value != null)
        {
            // Resolving can fold several legacy ids into one species, for example two fox skins
            // both becoming fox. The set keeps the first one in its original order and drops the
            // rest, along with empty results.
            var seen = new HashSet<string>();
            foreach (string id in arr.value)
            {
                string species = ResolveKey(id, resolveSpecies);
                if (string.IsNullOrEmpty(species) || !seen.Add(species)) continue;
                state.Unlocked.Add(species);
            }
        }

        // Active goes through the same renaming; a missing value reads as an empty string.
        state.Active = ResolveKey(tree.GetString("active", "") ?? "", resolveSpecies);

        ITreeAttribute selected = tree.GetTreeAttribute("selected");
        if (selected != null)
        {
            foreach (var kv in selected)
            {
                // When two keys resolve to the same species, the later one in iteration order
                // overwrites the earlier. Entries with an empty skin are skipped.
                string species = ResolveKey(kv.Key, resolveSpecies);
                string skin = selected.GetString(kv.Key, "") ?? "";
                if (string.IsNullOrEmpty(species) || string.IsNullOrEmpty(skin)) continue;
                state.Selected[species] = skin;
            }
        }

        ITreeAttribute pets = tree.GetTreeAttribute("pets");
        if (pets != null)
        {
            foreach (var kv in pets)
            {
                ITreeAttribute entry = pets.GetTreeAttribute(kv.Key);
                // Children that are not trees are ignored.
                if (entry == null) continue;
                // Legacy pet- ids may resolve to a species that already has an entry; merge into it.
                string species = ResolveKey(kv.Key, resolveSpecies);
                if (string.IsNullOrEmpty(species)) continue;
                // An empty pendingSkins array reads back as null, which matches the field's "null
                // when none" rule. An empty skins array stays an empty list.
                var persisted = new PetEntry
                {
                    Name = entry.GetString("name", "") ?? "",
                    Happiness = entry.GetFloat("happiness", 0f),
                    HappyTs = entry.GetDouble("happyTs", 0.0),
                    Fed = entry.GetInt("fed", 0),
                    Petted = entry.GetInt("petted", 0),
                    LastFedTs = entry.GetDouble("lastFedTs", 0.0),
                    Friendship = entry.GetInt("friendship", 0),
                    PetXpDay = entry.GetInt("petXpDay", 0),
                    PetXpToday = entry.GetInt("petXpToday", 0),
                    MinutesTogether = entry.GetDouble("minutesTogether", 0.0),
                    UnlockedSkins = (entry["skins"] is StringArrayAttribute sk && sk.value != null)
                        ? new List<string>(sk.value) : null,
                    PendingSkins = (entry["pendingSkins"] is StringArrayAttribute pk && pk.value != null
                                    && pk.value.Length > 0)
                        ? new List<string>(pk.value) : null,
                };
                // Merging sums Fed, Petted and MinutesTogether (fed 3 and 2 gives 5) and takes the
                // larger Friendship, Happiness, HappyTs and LastFedTs (friendship 40 and 90 gives
                // 90), each separately. Name is taken from the other entry only when the existing
                // one has none. The existing entry's skin lists and daily xp fields are kept as
                // they are.
                if (state.Pets.TryGetValue(species, out PetEntry existing))
                {
                    existing.Fed += persisted.Fed;
                    existing.Petted += persisted.Petted;
                    existing.Friendship = Math.Max(existing.Friendship, persisted.Friendship);
                    existing.Happiness = Math.Max(existing.Happiness, persisted.Happiness);
                    existing.HappyTs = Math.Max(existing.HappyTs, persisted.HappyTs);
                    existing.LastFedTs = Math.Max(existing.LastFedTs, persisted.LastFedTs);
                    existing.MinutesTogether += persisted.MinutesTogether;
                    if (string.IsNullOrEmpty(existing.Name)) existing.Name = persisted.Name;
                }
                else
                {
                    state.Pets[species] = persisted;
                }
            }
        }

        return state;
    }

    /// <summary>Write the whole state, then mark the root path dirty.</summary>
    public static void Write(IPlayer player, PetPlayerState state)
    {
        // Read checks for nulls, but here the player and its entity must be present.
        SyncedTreeAttribute watched = player.Entity.WatchedAttributes;
        ITreeAttribute treeRoot = watched.GetOrAddTreeAttribute(RootKey);

        treeRoot["unlocked"] = new StringArrayAttribute(state.Unlocked.ToArray());
        treeRoot.SetString("active", state.Active ?? "");

        // Remove keys no longer in the state before repopulating so removed entries don't linger.
        ITreeAttribute sel = treeRoot.GetOrAddTreeAttribute("selected");
        // Keys are copied into a list first, so attributes are never removed while the tree is
        // being enumerated.
        var deadSel = new List<string>();
        foreach (var kv in sel) deadSel.Add(kv.Key);
        foreach (string k in deadSel)
            if (!state.Selected.ContainsKey(k)) sel.RemoveAttribute(k);
        foreach (var kv in state.Selected)
            sel.SetString(kv.Key, kv.Value ?? "");

        ITreeAttribute pets = treeRoot.GetOrAddTreeAttribute("pets");
        var dead = new List<string>();
        foreach (var kv in pets) dead.Add(kv.Key);
        foreach (string k in dead)
            if (!state.Pets.ContainsKey(k)) pets.RemoveAttribute(k);

        // Entries that already exist are overwritten field by field through WriteEntry, not
        // recreated.
        foreach (var kv in state.Pets)
        {
            WriteEntry(pets, kv.Key, kv.Value);
        }

        // Flagging the root once, after every change, sends the whole collection in one sync.
        watched.MarkPathDirty(RootKey);
    }

    /// <summary>Write one pet's entry and mark only its path dirty.</summary>
    public static void WritePetEntry(IPlayer player, string species, PetEntry entry)
    {
        SyncedTreeAttribute watched = player.Entity.WatchedAttributes;
        ITreeAttribute pets = watched.GetOrAddTreeAttribute(RootKey).GetOrAddTreeAttribute("pets");
        WriteEntry(pets, species, entry);
        // The path has the form root/pets/species, so only this pet's subtree is flagged and the
        // rest of the tree is left alone.
        watched.MarkPathDirty(RootKey + "/pets/" + species);
    }

    static void WriteEntry(ITreeAttribute petsRoot, string key, PetEntry entry)
    {
        ITreeAttribute e = petsRoot.GetOrAddTreeAttribute(key);
        e.SetString("name", entry.Name ?? "");
        e.SetFloat("happiness", entry.Happiness);
        e.SetDouble("happyTs", entry.HappyTs);
        e.SetInt("fed", entry.Fed);
        e.SetInt("petted", entry.Petted);
        e.SetDouble("lastFedTs", entry.LastFedTs);
        e.SetInt("friendship", entry.Friendship);
        e.SetInt("petXpDay", entry.PetXpDay);
        e.SetInt("petXpToday", entry.PetXpToday);
        e.SetDouble("minutesTogether", entry.MinutesTogether);
        // Null skin lists are written as empty arrays. After a round trip, UnlockedSkins becomes
        // an empty list, while PendingSkins reads back as null.
        e["skins"] = new StringArrayAttribute((entry.UnlockedSkins ?? new List<string>()).ToArray());
        e["pendingSkins"] = new StringArrayAttribute((entry.PendingSkins ?? new List<string>()).ToArray());
    }

    /// <summary>JSON snapshot of the state with happiness decayed to <paramref name="nowHours"/>.</summary>
    public static string ToJson(PetPlayerState state, double nowHours, float decayPerHour)
    {
        // The lists and dictionaries are copied, so the snapshot shares no collections with the
        // live state.
        var outState = new PetPlayerState
        {
            Unlocked = new List<string>(state.Unlocked),
            Active = state.Active,
            Selected = new Dictionary<string, string>(state.Selected),
        };
        foreach (var kv in state.Pets)
        {
            // Happiness is decayed now and HappyTs is moved to nowHours. Stored 80 at hour 10,
            // with 2 per hour, at hour 14 gives 72 stamped at 14, so decaying it again at hour 14
            // still gives 72.
            outState.Pets[kv.Key] = new PetEntry
            {
                Name = kv.Value.Name,
                Happiness = PetHappiness.Current(kv.Value.Happiness, kv.Value.HappyTs, nowHours, decayPerHour),
                HappyTs = nowHours,
                Fed = kv.Value.Fed,
                Petted = kv.Value.Petted,
                LastFedTs = kv.Value.LastFedTs,
                Friendship = kv.Value.Friendship,
                PetXpDay = kv.Value.PetXpDay,
                PetXpToday = kv.Value.PetXpToday,
                MinutesTogether = kv.Value.MinutesTogether,
                UnlockedSkins = kv.Value.UnlockedSkins != null ? new List<string>(kv.Value.UnlockedSkins) : null,
                PendingSkins = kv.Value.PendingSkins != null ? new List<string>(kv.Value.PendingSkins) : null,
            };
        }
        return JsonConvert.SerializeObject(outState);
    }

    public static PetPlayerState FromJson(string json)
    {
        // Blank input, or JSON that deserializes to null, both give an empty state.
        if (string.IsNullOrWhiteSpace(json)) return new PetPlayerState();
        return JsonConvert.DeserializeObject<PetPlayerState>(json) ?? new PetPlayerState();
    }
}
