/*
 * Runs the server side of owned pets. Each operation reads the player's pet state through
 * PetStateStore, changes it, and writes it back, then asks PetManager to respawn or despawn the
 * entity when the active pet or its look changes. Unique species are also tracked in a world-wide
 * map from species id to owner uid, saved as JSON in the save game and re-pointed when player data
 * is transferred. Happiness is stored as a value plus a calendar timestamp and decayed on read
 * through PetHappiness. Friendship XP drives level-ups that grant random skins, queue them as
 * pending reveals and tell the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ArcanumLib.PlayerData;
using ArcanumLib.PlayerTransfer;
using zenvonix.Modules.Pets.Data;
using zenvonix.Modules.Pets.Entity;
using zenvonix.Modules.Pets.Network;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Achievements;

namespace zenvonix.Modules.Pets.Server;

using Entity = Vintagestory.API.Common.Entities.Entity;

/// <summary>
/// Owner-pet gameplay: unlocking, equipping, renaming, feeding, petting and happiness.
/// State lives in attribute tree branch <c>cyterexpets</c>.
/// </summary>
public class PetService
{
    /// <summary>Set on construction for cross-module API access.</summary>
    public static PetService Current { get; private set; }

    private readonly ICoreServerAPI sapi;
    private readonly PetCatalog catalog;
    /// <summary>
    /// Holds, per petting player and pet entity, the ElapsedMilliseconds moment until which that
    /// player may not pet that entity again. It is kept in memory only, so it is empty after a
    /// restart.
    /// </summary>
    private readonly Dictionary<(string uid, long entityId), long> petCooldowns = new();
    /// <summary>
    /// Save-game data key for the JSON map from unique species id to owner uid.
    /// </summary>
    private const string UniqueOwnersKey = "zenvonix:uniquePetOwners";

    public PetManager Manager { get; }

    /// <summary>
    /// Sets Current as a side effect, so the most recently constructed instance is the one exposed.
    /// The transfer handler re-owns every unique species whose owner matches FromUid, ignoring
    /// case, and writes only when at least one moved. It also despawns the source player's pet if
    /// that player is online.
    /// </summary>
    public PetService(ICoreServerAPI sapi, PetCatalog catalog, PetManager manager)
    {
        this.sapi = sapi;
        this.catalog = catalog;
        this.Manager = manager;
        Current = this;
        PlayerDataTransfer.RegisterEntityAttributePrefix("cyterexpets", false);
        PlayerDataTransfer.Register("pets", ctx =>
        {
            var owners = ReadUniqueOwners();
            int moved = 0;
            // The keys are materialized first so the loop does not enumerate the same dictionary
            // it assigns into.
            foreach (var uid in owners.Where(kv => string.Equals(kv.Value, ctx.FromUid, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList())
            {
                owners[uid] = ctx.ToUid; moved++;
            }
            if (moved > 0) WriteUniqueOwners(owners);
            if (sapi.World.PlayerByUid(ctx.FromUid) is IServerPlayer from) Manager.Despawn(from);
            ctx.Note("pets", $"{moved} unique pets re-owned");
        });
    }

    /// <summary>
    /// Read through the static config on every access rather than cached here.
    /// </summary>
    private PetsConfig Cfg => ZenvoNix.Config.Pets;
    /// <summary>
    /// In-game calendar hours, used as the time base for happiness decay and the feed cooldown.
    /// Petting and trick cooldowns use real ElapsedMilliseconds instead.
    /// </summary>
    private double NowHours => sapi.World.Calendar.TotalHours;

    /// <summary>
    /// Mutating methods below follow the pattern read, modify, then PetStateStore.Write or
    /// WritePetEntry. Changes to the returned object are not kept until one of those writes runs.
    /// </summary>
    public PetPlayerState ReadState(IServerPlayer p) => PetStateStore.Read(p, catalog.ResolveSpeciesId);

    /// <summary>
    /// Resolves the species name in the player's client language, falling back to the raw
    /// species id when there is no translation.
    /// </summary>
    private static string SpeciesDisplayName(string species, string langCode)
    {
        // A result that still starts with the bare key prefix is treated as untranslated. For
        // example, species "fox" with no entry comes back as "fox".
        string name = Lang.GetL(langCode, "zenvonix:pet-species-" + species);
        return name.StartsWith("pet-species-", StringComparison.Ordinal) ? species : name;
    }

    private static string PetDisplayName(PetDefinition def, string langCode)
    {
        string species = SpeciesDisplayName(def.Species, langCode);
        // Species and variant fall back separately. A translated species with an untranslated
        // variant "spotted" gives "<species name> (spotted)".
        string variant = Lang.GetL(langCode, "zenvonix:pet-variant-" + def.Variant);
        if (variant.StartsWith("pet-variant-", StringComparison.Ordinal)) variant = def.Variant;
        return $"{species} ({variant})";
    }

    /// <summary>
    /// Callers pass bare keys; the "zenvonix:" domain is prepended here, and the text is localized
    /// to the receiving player's language.
    /// </summary>
    private void Notify(IServerPlayer p, string key, params object[] args)
        => p.SendMessage(GlobalConstants.GeneralChatGroup,
            Lang.GetL(p.LanguageCode, "zenvonix:" + key, args),
            EnumChatType.Notification);

    public void NotifyOwner(IServerPlayer p, string key, params object[] args)
        => Notify(p, key, args);

    /// <summary>
    /// Returns a new dictionary on every call. A missing, empty, null-deserializing or unparsable
    /// blob all yield an empty map, so the next write replaces whatever was stored.
    /// </summary>
    private Dictionary<string, string> ReadUniqueOwners()
    {
        try
        {
            var bytes = sapi.WorldManager.SaveGame.GetData(UniqueOwnersKey);
            if (bytes == null || bytes.Length == 0) return new();
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(
                System.Text.Encoding.UTF8.GetString(bytes)) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Replaces the whole stored map, so callers must read, modify and write within one operation
    /// to avoid dropping other entries.
    /// </summary>
    private void WriteUniqueOwners(Dictionary<string, string> owners)
        => sapi.WorldManager.SaveGame.StoreData(UniqueOwnersKey,
            System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(owners)));

    /// <summary>
    /// Returns null for unknown species, non-unique species, and unique species nobody has claimed.
    /// </summary>
    public string UniqueOwner(string petIdOrSpecies)
    {
        var sp = catalog.ResolveSpeciesId(petIdOrSpecies);
        if (sp == null || !catalog.IsUnique(sp)) return null;
        return ReadUniqueOwners().TryGetValue(sp, out var o) ? o : null;
    }

    public bool IsUnique(string petIdOrSpecies)
    {
        var sp = catalog.ResolveSpeciesId(petIdOrSpecies);
        return sp != null && catalog.IsUnique(sp);
    }

    /// <summary>Admin unlock; refused when a unique species is already owned by someone else.</summary>
    public bool Unlock(IServerPlayer p, string petIdOrSpecies)
    {
        string species = catalog.ResolveSpeciesId(petIdOrSpecies);
        if (species == null)
        {
            sapi.Logger.Warning("[Pets] Unlock: unknown pet '{0}'", petIdOrSpecies);
            return false;
        }
        // The claim check lets the current owner unlock again, rewriting the same entry. Anyone
        // else is refused while the claim exists.
        if (catalog.IsUnique(species))
        {
            var owners = ReadUniqueOwners();
            if (owners.TryGetValue(species, out var other) && other != p.PlayerUID)
            {
                sapi.Logger.Notification("[Pets] Unlock refused: unique pet '{0}' already belongs to {1}", species, other);
                return false;
            }
            // The world-wide claim is written before the player's own state is updated.
            owners[species] = p.PlayerUID;
            WriteUniqueOwners(owners);
        }
        var state = ReadState(p);
        if (!state.Unlocked.Contains(species)) state.Unlocked.Add(species);
        // Seed the entry at the starting happiness so it exists before the first feed/pet call.
        if (!state.Pets.ContainsKey(species))
        {
            state.Pets[species] = new PetEntry { Happiness = Cfg.StartHappiness, HappyTs = NowHours };
        }
        PetStateStore.Write(p, state);
        Notify(p, "pets-msg-unlocked", SpeciesDisplayName(species, p.LanguageCode));
        // The achievement event is skipped when the achievement system is not found, because of
        // the null-conditional call.
        sapi.ModLoader.GetModSystem<AchievementSystem>(true)?.FireEvent(p,
            new TrackerEvent { Type = "petunlock", Code = species, Quantity = 1 });
        return true;
    }

    public bool Lock(IServerPlayer p, string petIdOrSpecies)
    {
        // Falls back to the raw argument, so ids the catalog no longer resolves can still be
        // removed from the player's state.
        string species = catalog.ResolveSpeciesId(petIdOrSpecies) ?? petIdOrSpecies;
        if (catalog.IsUnique(species))
        {
            var owners = ReadUniqueOwners();
            // A unique claim is released only when this player holds it.
            if (owners.TryGetValue(species, out var who) && who == p.PlayerUID)
            {
                owners.Remove(species);
                WriteUniqueOwners(owners);
            }
        }
        var state = ReadState(p);
        // The non-short-circuit | runs both removals. The result is true if either list held the
        // species; the Selected removal does not affect it.
        bool changed = state.Unlocked.Remove(species) | state.Pets.Remove(species);
        state.Selected.Remove(species);
        // State is written before despawning, in both branches.
        if (state.Active == species)
        {
            state.Active = "";
            PetStateStore.Write(p, state);
            Manager.Despawn(p);
        }
        else PetStateStore.Write(p, state);
        return changed;
    }

    public bool Equip(IServerPlayer p, string petIdOrSpecies)
    {
        // Accept a species or a variant id.
        var def = catalog.Get(petIdOrSpecies);
        // catalog.Get resolves a variant id to its definition and selects that skin. A bare
        // species id keeps whatever skin was already selected.
        string species = def?.Species ?? (catalog.HasSpecies(petIdOrSpecies) ? petIdOrSpecies : null);
        if (species == null) return false;
        var state = ReadState(p);
        if (!state.Unlocked.Contains(species)) return false;
        if (def != null) state.Selected[species] = def.Variant;
        state.Active = species;
        PetStateStore.Write(p, state);
        // Respawn runs after the write so the change is stored before the entity is rebuilt.
        Manager.Respawn(p);
        return true;
    }

    /// <summary>Switches the appearance skin of an already-unlocked pet.</summary>
    public bool SelectSkin(IServerPlayer p, string speciesArg, string skin)
    {
        string sp = catalog.ResolveSpeciesId(speciesArg);
        if (sp == null || string.IsNullOrEmpty(skin)) return false;
        var state = ReadState(p);
        if (!state.Unlocked.Contains(sp)) return false;
        // Valid skins come from the first definition listed for the species; a skin not in that
        // list is rejected silently.
        var variants = catalog.SpeciesDefs(sp).FirstOrDefault()?.Variants ?? Array.Empty<string>();
        if (!variants.Contains(skin)) return false;
        // Friendship-reward variants must be earned before use.
        if (!IsSkinUnlocked(state, sp, skin)) { Notify(p, "pets-msg-skin-locked"); return false; }
        state.Selected[sp] = skin;
        PetStateStore.Write(p, state);
        // The visible entity is rebuilt only when the changed species is the one out.
        if (state.Active == sp) Manager.Respawn(p);
        return true;
    }

    /// <summary>
    /// Clears Active and despawns even when no pet was active.
    /// </summary>
    public void Unequip(IServerPlayer p)
    {
        var state = ReadState(p);
        state.Active = "";
        PetStateStore.Write(p, state);
        Manager.Despawn(p);
    }

    public bool Rename(IServerPlayer p, string petIdOrSpecies, string name)
    {
        string species = catalog.ResolveSpeciesId(petIdOrSpecies) ?? petIdOrSpecies;
        // A null name becomes empty. Newlines and carriage returns are rejected, and length is
        // checked after trimming: with MaxNameLength 20, "  Rex  " becomes "Rex", length 3, and
        // passes. An empty result is stored and clears the custom name, so display falls back to
        // the species and variant name.
        name = (name ?? "").Trim();
        if (name.Contains('\n') || name.Contains('\r') || name.Length > Cfg.MaxNameLength)
        {
            Notify(p, "pets-msg-name-invalid");
            return false;
        }
        var state = ReadState(p);
        if (!state.Unlocked.Contains(species)) return false;
        if (!state.Pets.TryGetValue(species, out var entry))
        {
            entry = new PetEntry { Happiness = Cfg.StartHappiness, HappyTs = NowHours };
            state.Pets[species] = entry;
        }
        entry.Name = name;
        PetStateStore.Write(p, state);
        // The live nametag is updated only when the renamed species is active and the manager can
        // map the player to an entity id.
        if (state.Active == species && Manager.IsActivePetLookup(p.PlayerUID, out long id)
            && sapi.World.GetEntityById(id) is { } e)
            e.GetBehavior<EntityBehaviorNameTag>()?.SetName(name);
        return true;
    }

    /// <summary>Petting: hearts and mood; the owner also earns capped daily petting XP toward friendship.</summary>
    public bool TryPet(IServerPlayer by, Entity pet)
    {
        var beh = pet.GetBehavior<EntityBehaviorCosmeticPet>();
        if (beh == null || string.IsNullOrEmpty(beh.OwnerUid)) return false;
        long now = sapi.World.ElapsedMilliseconds;
        var key = (by.PlayerUID, pet.EntityId);
        // The cooldown is per player and entity pair, so different players pet the same pet
        // independently. With PetCooldownSeconds 2.5 the next allowed moment is now + 2500 ms.
        if (petCooldowns.TryGetValue(key, out long until) && now < until) return false;
        petCooldowns[key] = now + (long)(Cfg.PetCooldownSeconds * 1000f);
        // prune expired entries
        if (petCooldowns.Count > 256)
            foreach (var k in petCooldowns.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList())
                petCooldowns.Remove(k);

        // Happiness and friendship change only when the owner is online. Hearts, animation and the
        // achievement event still run, and the method returns true.
        var owner = sapi.World.AllOnlinePlayers.OfType<IServerPlayer>().FirstOrDefault(pl => pl.PlayerUID == beh.OwnerUid);
        var def = beh.Def;
        string species = beh.SpeciesId;
        if (owner != null && def != null && !string.IsNullOrEmpty(species))
        {
            var state = ReadState(owner);
            if (state.Unlocked.Contains(species))
            {
                if (!state.Pets.TryGetValue(species, out var entry))
                {
                    entry = new PetEntry { Happiness = Cfg.StartHappiness, HappyTs = NowHours };
                    state.Pets[species] = entry;
                }
                // The stored value is first decayed to the present, so the bonus is added to the
                // live mood and the timestamp moves to now.
                float cur = PetHappiness.Current(entry.Happiness, entry.HappyTs, NowHours, Cfg.HappinessDecayPerHour);
                entry.Happiness = PetHappiness.Add(cur, Cfg.HappinessPerPet);
                entry.HappyTs = NowHours;
                entry.Petted++;
                if (by.PlayerUID == beh.OwnerUid)
                {
                    // The daily cap resets when the integer calendar day changes. With
                    // FriendshipPerPet 5, FriendshipPetXpPerDay 12 and 10 already earned today,
                    // allowed = min(5, max(0, 2)) = 2; the next pet that day grants 0.
                    int day = (int)sapi.World.Calendar.ElapsedDays;
                    if (entry.PetXpDay != day) { entry.PetXpDay = day; entry.PetXpToday = 0; }
                    int allowed = Math.Min(Cfg.FriendshipPerPet, Math.Max(0, Cfg.FriendshipPetXpPerDay - entry.PetXpToday));
                    if (allowed > 0)
                    {
                        entry.PetXpToday += allowed;
                        AddFriendship(owner, entry, def, allowed);
                    }
                }
                // Only this species' entry is written, not the whole state.
                PetStateStore.WritePetEntry(owner, species, entry);
            }
        }

        // A resting pet keeps its pose and does not play the pet animation.
        if (def != null && !string.IsNullOrEmpty(def.PetAnimation) && !beh.IsResting) beh.PendingAnimation = def.PetAnimation;
        SpawnHearts(pet);
        if (def != null)
            sapi.ModLoader.GetModSystem<AchievementSystem>(true)?.FireEvent(by,
                new TrackerEvent { Type = "petpet", Code = def.Species, Quantity = 1 });
        return true;
    }

    /// <summary>Owner feeds a whitelisted food item: one item consumed, happiness+friendship up.</summary>
    public bool TryFeed(IServerPlayer owner, Entity pet, ItemSlot slot)
    {
        var beh = pet.GetBehavior<EntityBehaviorCosmeticPet>();
        if (beh == null) return false;
        // Only the owner can feed; anyone else gets a notice and nothing changes.
        if (owner.PlayerUID != beh.OwnerUid) { Notify(owner, "pets-msg-not-owner"); return false; }
        var def = beh.Def;
        string species = beh.SpeciesId;
        var stack = slot?.Itemstack;
        if (def == null || string.IsNullOrEmpty(species) || stack == null || !def.IsFood(stack.Collectible))
        {
            Notify(owner, "pets-msg-not-food");
            return false;
        }
        var state = ReadState(owner);
        if (!state.Unlocked.Contains(species)) return false;
        if (!state.Pets.TryGetValue(species, out var entry))
        {
            entry = new PetEntry { Happiness = Cfg.StartHappiness, HappyTs = NowHours };
            state.Pets[species] = entry;
        }
        double now = NowHours;
        // A LastFedTs of 0 means never fed. With FeedCooldownHours 4 and a last feed at hour 100,
        // a feed at hour 103 is refused and one at hour 104 is accepted.
        if (entry.LastFedTs > 0 && now - entry.LastFedTs < Cfg.FeedCooldownHours)
        {
            Notify(owner, "pets-msg-feed-cooldown");
            return false;
        }
        // One item is taken only after every check has passed, so refused feeds cost nothing.
        slot.TakeOut(1);
        slot.MarkDirty();
        float cur = PetHappiness.Current(entry.Happiness, entry.HappyTs, now, Cfg.HappinessDecayPerHour);
        entry.Happiness = PetHappiness.Add(cur, Cfg.HappinessPerFeed);
        entry.HappyTs = now;
        entry.Fed++;
        entry.LastFedTs = now;
        // Feeding friendship has no daily cap, unlike petting XP.
        AddFriendship(owner, entry, def, Cfg.FriendshipPerFeed);
        PetStateStore.WritePetEntry(owner, species, entry);
        if (!string.IsNullOrEmpty(def.FeedAnimation)) beh.PendingAnimation = def.FeedAnimation;
        SpawnHearts(pet);
        sapi.ModLoader.GetModSystem<AchievementSystem>(true)?.FireEvent(owner,
            new TrackerEvent { Type = "petfeed", Code = def.Species, Quantity = 1 });
        return true;
    }

    /// <summary>Live (decayed) happiness value for a species; the starting value if owner or entry is unknown.</summary>
    public float GetHappiness(string ownerUid, string species)
    {
        var owner = sapi.World.AllOnlinePlayers.OfType<IServerPlayer>().FirstOrDefault(pl => pl.PlayerUID == ownerUid);
        if (owner == null) return Cfg.StartHappiness;
        var state = ReadState(owner);
        if (!state.Pets.TryGetValue(species, out var e)) return Cfg.StartHappiness;
        return PetHappiness.Current(e.Happiness, e.HappyTs, NowHours, Cfg.HappinessDecayPerHour);
    }

    public PetPlayerState GetState(IServerPlayer p) => ReadState(p);

    /// <summary>
    /// Level 1 is the fallback for an offline owner or a missing entry.
    /// </summary>
    public int GetFriendshipLevel(string ownerUid, string species)
    {
        var owner = sapi.World.AllOnlinePlayers.OfType<IServerPlayer>().FirstOrDefault(pl => pl.PlayerUID == ownerUid);
        if (owner == null) return 1;
        var state = ReadState(owner);
        if (!state.Pets.TryGetValue(species, out var e)) return 1;
        return PetFriendship.Level(e.Friendship, Cfg.FriendshipThresholds);
    }

    /// <summary>Default is always owned; a unique pet owns every skin of its species.</summary>
    public static bool IsSkinUnlocked(PetPlayerState state, string species, string skin)
    {
        if (skin == "default") return true;
        if (PetCatalog.Instance?.IsUnique(species) == true) return true;
        return state.Pets.TryGetValue(species, out var entry) && entry.UnlockedSkins != null
            && entry.UnlockedSkins.Contains(skin);
    }

    public bool IsSkinUnlockedFor(IServerPlayer p, string species, string skin)
        => IsSkinUnlocked(ReadState(p), species, skin);

    /// <summary>Grants a friendship-reward skin. Silent when not pending; otherwise queues it and
    /// notifies the client.</summary>
    public bool UnlockSkin(IServerPlayer p, string speciesArg, string skin, bool pending = true)
    {
        string species = catalog.ResolveSpeciesId(speciesArg);
        if (species == null) return false;
        var variants = catalog.SpeciesDefs(species).FirstOrDefault()?.Variants ?? Array.Empty<string>();
        if (!variants.Contains(skin)) return false;
        var state = ReadState(p);
        if (!state.Unlocked.Contains(species)) return false;
        if (!state.Pets.TryGetValue(species, out var entry))
        {
            entry = new PetEntry { Happiness = Cfg.StartHappiness, HappyTs = NowHours };
            state.Pets[species] = entry;
        }
        entry.UnlockedSkins ??= new();
        if (!entry.UnlockedSkins.Contains(skin)) entry.UnlockedSkins.Add(skin);
        if (pending) AddPending(entry, skin);
        else entry.PendingSkins?.Remove(skin);
        PetStateStore.Write(p, state);
        if (pending) PetNetwork.ServerInstance?.SendSkinUnlocked(p, species, skin);
        return true;
    }

    /// <summary>
    /// Creates the queue on demand and ignores duplicates.
    /// </summary>
    private static void AddPending(PetEntry entry, string skin)
    {
        entry.PendingSkins ??= new();
        if (!entry.PendingSkins.Contains(skin)) entry.PendingSkins.Add(skin);
    }

    /// <summary>Called by the client once it shows the reveal; clears the persisted queue entry.</summary>
    public void MarkRevealSeen(IServerPlayer p, string speciesArg, string skin)
    {
        string species = catalog.ResolveSpeciesId(speciesArg) ?? speciesArg;
        var state = ReadState(p);
        if (!state.Pets.TryGetValue(species, out var entry) || entry.PendingSkins == null) return;
        if (!entry.PendingSkins.Remove(skin)) return;
        var def = catalog.SpeciesDefs(species).FirstOrDefault();
        string petName = def != null ? (string.IsNullOrEmpty(entry.Name) ? PetDisplayName(def, p.LanguageCode) : entry.Name) : species;
        string skinName = Lang.GetL(p.LanguageCode, "zenvonix:pet-variant-" + skin);
        Notify(p, "pets-msg-skin-unlocked", petName, skinName);
        PetStateStore.WritePetEntry(p, species, entry);
    }

    /// <summary>Admin: set friendship so the entry ends at exactly the given level (1..max).</summary>
    public bool SetFriendshipLevel(IServerPlayer p, string speciesArg, int level)
    {
        string species = catalog.ResolveSpeciesId(speciesArg);
        if (species == null || level < 1) return false;
        var state = ReadState(p);
        if (!state.Unlocked.Contains(species)) return false;
        if (!state.Pets.TryGetValue(species, out var entry))
        {
            entry = new PetEntry { Happiness = Cfg.StartHappiness, HappyTs = NowHours };
            state.Pets[species] = entry;
        }
        var def = catalog.SpeciesDefs(species).FirstOrDefault();
        if (def == null) return false;
        long target = level <= 1 ? 0 : PetFriendship.NextThreshold(level - 1, Cfg.FriendshipThresholds);
        if (target <= entry.Friendship)
        {
            // Downward: reset clears earned skin progress, matching a fresh pet.
            entry.Friendship = 0;
            entry.UnlockedSkins = null;
            entry.PendingSkins = null;
            if (state.Selected.TryGetValue(species, out var sel) && sel != "default")
                state.Selected[species] = "default";
        }
        // The difference is cast to int before being granted.
        if (target > entry.Friendship) AddFriendship(p, entry, def, (int)(target - entry.Friendship));
        PetStateStore.Write(p, state);
        // Respawn shows a skin selection that may have been reset to default.
        if (state.Active == species) Manager.Respawn(p);
        return true;
    }

    /// <summary>Admin: grant friendship XP directly (no cooldown, no happiness change).</summary>
    public bool GrantFriendship(IServerPlayer p, string speciesArg, int xp)
    {
        string species = catalog.ResolveSpeciesId(speciesArg);
        if (species == null || xp <= 0) return false;
        var state = ReadState(p);
        if (!state.Unlocked.Contains(species)) return false;
        if (!state.Pets.TryGetValue(species, out var entry))
        {
            entry = new PetEntry { Happiness = Cfg.StartHappiness, HappyTs = NowHours };
            state.Pets[species] = entry;
        }
        var def = catalog.SpeciesDefs(species).FirstOrDefault();
        if (def != null) AddFriendship(p, entry, def, xp);
        PetStateStore.Write(p, state);
        return true;
    }

    /// <summary>Adds friendship XP and, on level crossings, picks a random locked variant.</summary>
    private void AddFriendship(IServerPlayer owner, PetEntry entry, PetDefinition def, int xp)
    {
        if (xp <= 0) return;
        if (def.Unique) return;
        int before = PetFriendship.Level(entry.Friendship, Cfg.FriendshipThresholds);
        entry.Friendship += xp;
        int after = PetFriendship.Level(entry.Friendship, Cfg.FriendshipThresholds);
        if (after > before)
        {
            string petName = string.IsNullOrEmpty(entry.Name) ? PetDisplayName(def, owner.LanguageCode) : entry.Name;
            Notify(owner, "pets-msg-level-up", petName, after);
            // One skin per crossed level; stop once variants run out.
            var locked = def.Variants.Where(v => v != "default" && !(entry.UnlockedSkins?.Contains(v) ?? false)).ToList();
            for (int lvl = before + 1; lvl <= after && locked.Count > 0; lvl++)
            {
                int ri = sapi.World.Rand.Next(locked.Count);
                string picked = locked[ri];
                locked.RemoveAt(ri);
                entry.UnlockedSkins ??= new();
                entry.UnlockedSkins.Add(picked);
                AddPending(entry, picked);
                PetNetwork.ServerInstance?.SendSkinUnlocked(owner, def.Species, picked);
            }
            // One achievement event per call, carrying the final level, however many levels were
            // crossed.
            sapi.ModLoader.GetModSystem<AchievementSystem>(true)?.FireEvent(owner,
                new TrackerEvent { Type = "petfriendship", Code = def.Species, Quantity = 1, Extra = after.ToString() });
        }
    }

    /// <summary>
    /// Ignores requests for entities that do not exist, are not owned by the sender, or are not the
    /// manager's current active pet for that player.
    /// </summary>
    public void HandleCommand(IServerPlayer p, PetCommandRequest req)
    {
        if (req == null || string.IsNullOrEmpty(req.Command)) return;
        var e = sapi.World.GetEntityById(req.EntityId);
        var beh = e?.GetBehavior<EntityBehaviorCosmeticPet>();
        // Only the owner may command their tracked pet entity.
        if (e == null || beh == null || beh.OwnerUid != p.PlayerUID) return;
        if (!Manager.IsActivePet(req.EntityId, p.PlayerUID)) return;
        var def = beh.Def;
        // Any command except "stay" wakes a resting pet.
        if (req.Command != "stay" && beh.IsResting) beh.WakeRequested = true;
        switch (req.Command)
        {
            case "perch_shoulder":
            case "perch_head":
                // Pets that cannot perch get a notice and keep their current mode.
                if (!beh.CanPerch) { Notify(p, "pets-msg-perch-big", PetName(e, beh, def, p)); break; }
                bool head = req.Command == "perch_head";
                beh.SetPerch(head ? "head" : "shoulder");
                Notify(p, head ? "pets-msg-perch-head" : "pets-msg-perch-shoulder", PetName(e, beh, def, p));
                break;
            case "perch_off":
                // Returns silently when not perched, so no message is sent.
                if (!beh.IsPerched) return;
                beh.SetPerch("");
                Notify(p, "pets-msg-perch-off", PetName(e, beh, def, p));
                break;
            case "stay":
                beh.SetPerch("");
                // Ground pets hold at their own current position.
                var anchor = e.Pos.XYZ;
                // Fliers hold at the owner's height.
                if (def?.Movement == PetMovement.Fly && p.Entity != null)
                    anchor.Y = p.Entity.Pos.Y;
                beh.StayAnchor = anchor;
                beh.SetMode("stay");
                Notify(p, "pets-msg-stay", PetName(e, beh, def, p));
                break;
            case "follow":
                beh.SetPerch("");
                beh.StayAnchor = null;
                beh.SetMode("follow");
                Notify(p, "pets-msg-follow", PetName(e, beh, def, p));
                break;
            case "trick":
                long now = sapi.World.ElapsedMilliseconds;
                // The cooldown is consumed even when no animation is found.
                if (now < beh.NextTrickMs) break;
                beh.NextTrickMs = now + (long)(Cfg.TrickCooldownSeconds * 1000f);
                var anims = def?.RareAnimations;
                // Picks a random rare animation if there are any, else the normal pet animation,
                // else nothing.
                string trick = anims is { Length: > 0 } ? anims[sapi.World.Rand.Next(anims.Length)] : def?.PetAnimation ?? "";
                if (!string.IsNullOrEmpty(trick)) beh.PendingAnimation = trick;
                break;
            case "dismiss":
                // Dismiss clears the active pet and despawns it, the same as an explicit unequip.
                Unequip(p);
                break;
        }
    }

    /// <summary>
    /// Prefers the nametag, which carries any custom name, then the localized species and variant,
    /// then the raw pet id.
    /// </summary>
    private static string PetName(Entity e, EntityBehaviorCosmeticPet beh, PetDefinition def, IServerPlayer p)
    {
        string n = e.GetBehavior<EntityBehaviorNameTag>()?.DisplayName;
        if (!string.IsNullOrEmpty(n)) return n;
        return def != null ? PetDisplayName(def, p.LanguageCode) : beh.PetId;
    }

    /// <summary>
    /// Sends only to players in the pet's dimension within 48 blocks; comparing squared distances
    /// avoids a square root. Rand.Next(3) yields 0 to 2, so 5 to 7 hearts are sent.
    /// </summary>
    private void SpawnHearts(Entity pet)
    {
        var targets = sapi.World.AllOnlinePlayers.OfType<IServerPlayer>()
            .Where(pl => pl.Entity != null && pl.Entity.Pos.Dimension == pet.Pos.Dimension
                         && pl.Entity.Pos.SquareDistanceTo(pet.Pos) < 48f * 48f).ToArray();
        PetNetwork.ServerInstance?.SendHearts(targets, pet.EntityId, 5 + sapi.World.Rand.Next(3));
    }
}
