/*
 * Runs the server side of player mounts: unlocking mounts and skins, summoning and dismissing
 * mount entities, crediting riding distance toward skin unlocks, and per-player storage bags. Each
 * operation reads and writes per-player mount state through MountStateStore. Scarce-skin ownership
 * is one world-level JSON map, and bag contents are saved per uid under a key prefix. Open bag
 * inventories, riding records and toggle/dismiss timestamps live only in memory. Start must be
 * called to register the one-second RideTick and the disconnect handler, and Dispose unregisters
 * the tick and saves open bags.
 */
using zenvonix.Modules.Mounts.Data;
using zenvonix.Modules.Mounts.Network;
using zenvonix.Modules.Mounts.Entity;
using ArcanumLib.PlayerTransfer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest;

namespace zenvonix.Modules.Mounts.Server;

public class MountService
{
    /// <summary>
    /// World save key for a JSON map from "mountId/skin" to the uid of the player holding that
    /// scarce skin.
    /// </summary>
    const string UniqueOwnersKey = "zenvonix:uniqueMountSkins";
    const string BagKeyPrefix = "zenvonix:mountbag:";
    const double FlushEveryBlocks = 25;
    readonly ICoreServerAPI sapi;
    readonly MountCatalog catalog;
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed instance.
    /// </summary>
    public static MountService Current { get; private set; }
    /// <summary>
    /// 180000 ms is three minutes between a dismiss and the next summon through Toggle.
    /// </summary>
    const long SummonCooldownMs = 180000;
    /// <summary>
    /// Holds the wall-clock Unix millisecond at which summoning is allowed again; SelectSkin writes
    /// 0 to clear it.
    /// </summary>
    public const string SummonReadyKey = "cyterexmount:summonReadyUnixMs";
    /// <summary>
    /// Does nothing when the player is offline or has no entity; MarkPathDirty flags the watched
    /// attribute so the change is sent out.
    /// </summary>
    void SetSummonReady(string uid, long unixMs)
    {
        var e = sapi.World.PlayerByUid(uid)?.Entity;
        if (e == null) return;
        e.WatchedAttributes.SetLong(SummonReadyKey, unixMs);
        e.WatchedAttributes.MarkPathDirty(SummonReadyKey);
    }
    public IServerNetworkChannel Channel { get; set; }

    /// <summary>
    /// Cached bag inventory per player uid, saved on every slot change, on disconnect and in
    /// Dispose.
    /// </summary>
    readonly Dictionary<string, InventoryGeneric> openBags = new();
    /// <summary>
    /// Per rider: the last sampled mount position, the distance not yet credited, and the mount id
    /// that distance belongs to.
    /// </summary>
    readonly Dictionary<string, (Vec3d pos, double distance, string mountId)> riding = new();
    const int CombatLockSeconds = 15;
    long tickListener;
    /// <summary>
    /// Both use server elapsed milliseconds: lastToggleMs drives the 1.5 s debounce in Toggle,
    /// lastDismissMs the summon cooldown.
    /// </summary>
    readonly Dictionary<string, long> lastToggleMs = new(), lastDismissMs = new();

    public MountService(ICoreServerAPI sapi, MountCatalog catalog)
    {
        this.sapi = sapi;
        this.catalog = catalog;
        Current = this;
        PlayerDataTransfer.RegisterEntityAttributePrefix("cyterexmounts");
        // On character transfer: re-owns scarce skins, merges the bag into the target player's
        // bag, dismisses the source player's mounts and notes the counts.
        PlayerDataTransfer.Register("mounts", ctx =>
        {
            var owners = ReadUniqueOwners();
            int skins = 0;
            // Owner uids are matched case-insensitively, and ToList takes the keys first because
            // assigning into the dictionary while enumerating it would throw.
            foreach (var key in owners.Where(kv => string.Equals(kv.Value, ctx.FromUid, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList())
            {
                owners[key] = ctx.ToUid;
                skins++;
            }
            // The owner map is only rewritten when at least one skin changed hands.
            if (skins > 0) WriteUniqueOwners(owners);

            int bag = MergeBags(ctx.FromUid, ctx.ToUid);

            // The dismiss only runs when the source player is currently known to the world as a
            // server player.
            if (sapi.World.PlayerByUid(ctx.FromUid) is IServerPlayer srcPlayer) DismissAll(srcPlayer.PlayerUID);
            ctx.Note("mounts", $"{skins} unique skins re-owned, {bag} bag stacks moved");
        });
    }

    public void Start()
    {
        // The listener handle is kept so Dispose can unregister it.
        tickListener = sapi.Event.RegisterGameTickListener(_ => RideTick(), 1000);
        sapi.Event.PlayerDisconnect += p =>
        {
            // Distance is flushed before the dismiss so the current riding record is credited,
            // then the cached bag is removed and saved.
            FlushDistance(p);
            DismissAll(p.PlayerUID);
            if (openBags.Remove(p.PlayerUID, out var inv)) SaveBag(p.PlayerUID, inv);
        };
    }

    public void Dispose()
    {
        sapi.Event.UnregisterGameTickListener(tickListener);
        foreach (var (uid, inv) in openBags) SaveBag(uid, inv);
    }

    /// <summary>
    /// Language keys are given the "zenvonix:" prefix and translated into the player's own
    /// language.
    /// </summary>
    void Notify(IServerPlayer p, string key, params object[] args)
        => p.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(p.LanguageCode, "zenvonix:" + key, args), EnumChatType.Notification);

    static string SkinName(IServerPlayer p, string mountId, string skin)
        => Lang.GetL(p.LanguageCode, $"zenvonix:mount-skin-{mountId}-{skin}");

    #region Unlocking & selection

    /// <summary>
    /// Missing data, an empty record, JSON that deserializes to null, or any exception all yield an
    /// empty map, so the next write replaces unreadable data.
    /// </summary>
    Dictionary<string, string> ReadUniqueOwners()
    {
        try
        {
            var raw = sapi.WorldManager.SaveGame.GetData(UniqueOwnersKey);
            if (raw == null || raw.Length == 0) return new();
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(raw)) ?? new();
        }
        catch { return new(); }
    }

    void WriteUniqueOwners(Dictionary<string, string> owners)
        => sapi.WorldManager.SaveGame.StoreData(UniqueOwnersKey, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(owners)));

    /// <summary>uid that owns a scarce skin, null when free</summary>
    public string UniqueSkinOwner(string mountId, string skin)
        => ReadUniqueOwners().TryGetValue(mountId + "/" + skin, out var o) ? o : null;

    /// <summary>
    /// Returns false only for a mount id unknown to the catalog. An existing entry is kept, and the
    /// default skin is ensured in its list. The mount becomes active when no owned mount is active.
    /// When claimUnique is set, each scarce skin not held by someone else is claimed and selected,
    /// so the last one claimed ends up as the current skin.
    /// </summary>
    public bool Unlock(IServerPlayer p, string mountId, bool claimUnique)
    {
        var def = catalog.Get(mountId);
        if (def == null) return false;

        var state = MountStateStore.Read(p);
        bool fresh = !state.Mounts.TryGetValue(mountId, out var entry);
        entry ??= new MountEntry { Skin = def.DefaultSkin };
        if (!entry.Skins.Contains(def.DefaultSkin)) entry.Skins.Add(def.DefaultSkin);
        state.Mounts[mountId] = entry;
        if (string.IsNullOrEmpty(state.Active) || !state.Owns(state.Active)) state.Active = mountId;

        if (claimUnique)
        {
            var owners = ReadUniqueOwners();
            foreach (var skin in def.UniqueSkins)
            {
                string k = mountId + "/" + skin;
                // A skin held by another uid is skipped; one this player already holds is claimed
                // again and announced again.
                if (owners.TryGetValue(k, out var o) && o != p.PlayerUID) continue;
                owners[k] = p.PlayerUID;
                if (!entry.Skins.Contains(skin)) entry.Skins.Add(skin);
                entry.Skin = skin;
                Notify(p, "mount-unique-skin", SkinName(p, mountId, skin));
            }
            // The map is written whenever claimUnique is set, even if nothing was claimed.
            WriteUniqueOwners(owners);
        }

        MountStateStore.Write(p, state);
        if (fresh) Notify(p, "mount-unlocked", Lang.GetL(p.LanguageCode, $"zenvonix:mount-name-{mountId}"));
        return true;
    }

    /// <summary>
    /// Returns false and changes nothing when the mount isn't owned. Otherwise it frees this
    /// player's scarce-skin claims on that mount and dismisses all of the player's live mounts, not
    /// just this one. state.Active is left as it was.
    /// </summary>
    public bool Lock(IServerPlayer p, string mountId)
    {
        var state = MountStateStore.Read(p);
        if (!state.Mounts.Remove(mountId)) return false;
        var owners = ReadUniqueOwners();
        // The "/" suffix keeps an id such as "horse" from matching keys of "horse2".
        foreach (var k in owners.Where(kv => kv.Value == p.PlayerUID && kv.Key.StartsWith(mountId + "/")).Select(kv => kv.Key).ToList()) owners.Remove(k);
        WriteUniqueOwners(owners);
        DismissAll(p.PlayerUID);
        MountStateStore.Write(p, state);
        return true;
    }

    /// <summary>
    /// Rejects unknown mounts, skins missing from the catalog, scarce skins (only Unlock claims
    /// those), mounts the player lacks, and skins already held.
    /// </summary>
    public bool UnlockSkin(IServerPlayer p, string mountId, string skin)
    {
        var def = catalog.Get(mountId);
        if (def == null || !def.Skins.Contains(skin) || def.IsUniqueSkin(skin)) return false;

        var state = MountStateStore.Read(p);
        if (!state.Mounts.TryGetValue(mountId, out var e) || e.Skins.Contains(skin)) return false;
        e.Skins.Add(skin);
        MountStateStore.Write(p, state);
        Notify(p, "mount-skin-unlocked", SkinName(p, mountId, skin));
        return true;
    }

    public bool SelectSkin(IServerPlayer p, string mountId, string skin)
    {
        var state = MountStateStore.Read(p);
        if (!state.Mounts.TryGetValue(mountId, out var entry) || !entry.Skins.Contains(skin)) return false;

        var def = catalog.Get(mountId);
        // When the catalog has no definition, the scarce-skin ownership check is skipped.
        if (def != null && def.IsUniqueSkin(skin) && UniqueSkinOwner(mountId, skin) != p.PlayerUID) return false;

        entry.Skin = skin;
        MountStateStore.Write(p, state);

        var current = FindMount(p.PlayerUID);
        // The live mount is only respawned with the new skin when it is this same mount and nobody
        // sits on it.
        if (current != null && catalog.ForEntity(current)?.MountId == mountId && !Ridden(current))
        {
            Dismiss(current);
            // Clears the cooldown that Dismiss has just set, so the swap is immediate; Summon here
            // also bypasses Toggle's combat and debounce checks.
            lastDismissMs.Remove(p.PlayerUID);
            SetSummonReady(p.PlayerUID, 0);
            Summon(p, mountId);
        }
        return true;
    }

    #endregion

    #region Summoning & riding

    /// <summary>
    /// Linear scan of all loaded entities, returning the first live one whose mount behavior names
    /// this owner; RideTick calls it for every online player each second.
    /// </summary>
    public Vintagestory.API.Common.Entities.Entity FindMount(string uid)
        => sapi.World.LoadedEntities.Values.FirstOrDefault(e => e.Alive && e.GetBehavior<EntityBehaviorCyterexMount>()?.OwnerUid == uid);

    /// <summary>
    /// False when the entity has no seatable behavior or every seat is empty.
    /// </summary>
    static bool Ridden(Vintagestory.API.Common.Entities.Entity e) => e.GetBehavior<EntityBehaviorSeatable>()?.Seats.Any(s => s.Passenger != null) == true;

    public void Toggle(IServerPlayer p, string mountId)
    {
        long now = sapi.World.ElapsedMilliseconds;
        // Calls within 1500 ms of the last accepted one are ignored silently and do not refresh
        // the timestamp.
        if (lastToggleMs.TryGetValue(p.PlayerUID, out var last) && now - last < 1500) return;
        lastToggleMs[p.PlayerUID] = now;

        var existing = FindMount(p.PlayerUID);
        // A live mount is dismissed whatever mountId was requested, which also starts the summon
        // cooldown.
        if (existing != null)
        {
            Dismiss(existing);
            Notify(p, "mount-dismissed");
            return;
        }

        var state = MountStateStore.Read(p);
        // An empty mountId falls back to the active mount.
        string id = string.IsNullOrEmpty(mountId) ? state.Active : mountId;
        if (!state.Owns(id)) { Notify(p, "mount-slot-empty"); return; }

        // No message is sent when the player is already mounted on something or dead.
        if (p.Entity.MountedOn != null || !p.Entity.Alive) return;
        if (sapi.ModLoader.GetModSystem<QuestSystem>()?.CooldownManager?.IsInCombat(p.PlayerUID, CombatLockSeconds) == true)
        {
            Notify(p, "mount-in-combat");
            return;
        }
        if (lastDismissMs.TryGetValue(p.PlayerUID, out var tDis) && now - tDis < SummonCooldownMs)
        {
            // Remaining time is rounded up to whole seconds: 100500 ms after a dismiss leaves
            // 79500 ms, (79500 + 999) / 1000 = 80 s, shown as 1 and "20".
            long s = (SummonCooldownMs - (now - tDis) + 999) / 1000;
            Notify(p, "mount-cooldown", s / 60, (s % 60).ToString("00"));
            return;
        }
        if (Summon(p, id)) Notify(p, "mount-summoned");
    }

    /// <summary>
    /// The name is trimmed before the length check, and an empty name is accepted and stored. The
    /// limit comes from the pet configuration, or 24 when no config is loaded.
    /// </summary>
    public bool Rename(IServerPlayer p, string mountId, string name)
    {
        name = (name ?? "").Trim();
        int max = ZenvoNix.Config?.Pets.MaxNameLength ?? 24;
        if (name.Contains('\n') || name.Contains('\r') || name.Length > max) return false;
        var state = MountStateStore.Read(p);
        if (!state.Mounts.TryGetValue(mountId, out var entry)) return false;
        entry.Name = name;
        MountStateStore.Write(p, state);
        // The live mount's name tag is updated at once when it is loaded.
        FindMount(p.PlayerUID)?.GetBehavior<EntityBehaviorNameTag>()?.SetName(name);
        return true;
    }

    /// <summary>
    /// An empty mountId is accepted and clears the active mount. When the active mount changes, a
    /// live mount whose catalog id differs from the new one is dismissed, which starts the
    /// cooldown.
    /// </summary>
    public void Equip(IServerPlayer p, string mountId)
    {
        var state = MountStateStore.Read(p);
        if (!string.IsNullOrEmpty(mountId) && !state.Owns(mountId)) return;
        if (state.Active == mountId) return;
        state.Active = mountId;
        MountStateStore.Write(p, state);
        var current = FindMount(p.PlayerUID);
        if (current != null && catalog.ForEntity(current)?.MountId != mountId) Dismiss(current);
    }

    // Ground spot on a side of the player
    const double SpawnSideDist = 2.5;

    /// <summary>
    /// Tries a point 2.5 blocks to one side of the player's facing, then the opposite side. A side
    /// is free when neither the block containing the point nor the block above it has collision
    /// boxes. With yaw 0 the candidates are offsets (+2.5, 0, 0) and (-2.5, 0, 0). When both sides
    /// are blocked, the player's own position is returned.
    /// </summary>
    Vec3d FreeSpotBeside(IServerPlayer p)
    {
        var ep = p.Entity.Pos;
        double yaw = ep.Yaw;
        foreach (double side in new[] { SpawnSideDist, -SpawnSideDist })
        {
            var c = ep.XYZ.Add(Math.Cos(yaw) * side, 0, -Math.Sin(yaw) * side);
            var at = new BlockPos((int)Math.Floor(c.X), (int)Math.Floor(c.Y), (int)Math.Floor(c.Z), ep.Dimension);
            bool free = true;
            for (int up = 0; up < 2 && free; up++)
            {
                var b = sapi.World.BlockAccessor.GetBlock(at.UpCopy(up));
                if (b.CollisionBoxes != null && b.CollisionBoxes.Length > 0) free = false;
            }
            if (free) return c;
        }
        return ep.XYZ;
    }

    /// <summary>
    /// Spawns the mount without combat, cooldown or debounce checks; those are left to the caller.
    /// </summary>
    bool Summon(IServerPlayer p, string mountId)
    {
        var def = catalog.Get(mountId);
        var state = MountStateStore.Read(p);
        if (def == null || !state.Mounts.TryGetValue(mountId, out var entry)) return false;

        // A stored skin missing from the skin list, or a scarce skin the player no longer holds,
        // falls back to the default skin.
        string skin = entry.Skins.Contains(entry.Skin) ? entry.Skin : def.DefaultSkin;
        if (def.IsUniqueSkin(skin) && UniqueSkinOwner(mountId, skin) != p.PlayerUID) skin = def.DefaultSkin;

        var type = sapi.World.GetEntityType(def.EntityCode(skin));
        if (type == null)
        {
            sapi.Logger.Warning("[Mounts] Entity type not found: {0}", def.EntityCode(skin));
            return false;
        }

        var mount = sapi.World.ClassRegistry.CreateEntity(type);
        if (mount == null) return false;

        // SetFrom copies the player's full position state, including dimension, before the
        // coordinates and angles are overwritten.
        mount.Pos.SetFrom(p.Entity.Pos);
        var spot = FreeSpotBeside(p);
        mount.Pos.SetPos(spot);
        mount.Pos.Yaw = p.Entity.Pos.Yaw;
        mount.Pos.Pitch = 0;
        mount.Pos.Roll = 0;
        // Set to the spawn spot so fall tracking starts from where the mount appears.
        mount.PositionBeforeFalling.Set(spot.X, spot.Y, spot.Z);
        mount.WatchedAttributes.SetString("cyterexmount:owner", p.PlayerUID);
        mount.WatchedAttributes.SetInt("generation", 10);

        sapi.World.SpawnEntity(mount);
        if (!string.IsNullOrEmpty(entry.Name)) mount.GetBehavior<EntityBehaviorNameTag>()?.SetName(entry.Name);

        sapi.ModLoader.GetModSystem<ModSystemEntityOwnership>(true)?.ClaimOwnership(mount, p.Entity);
        SpawnDust(mount);
        sapi.World.PlaySoundAt(new AssetLocation("zenvonix:sounds/creature/mount-scorpion/summon"), mount, null, true, 24, 1f);
        return true;
    }

    void SpawnDust(Vintagestory.API.Common.Entities.Entity e)
    {
        sapi.World.SpawnParticles(36f, ColorUtil.ToRgba(170, 196, 170, 120),
            e.Pos.XYZ.Add(-1.2, 0, -1.2), e.Pos.XYZ.Add(1.2, 1.2, 1.2),
            new Vec3f(-0.6f, 0.1f, -0.6f), new Vec3f(0.6f, 0.7f, 0.6f), 1.6f, -0.05f, 0.7f, EnumParticleModel.Quad);
    }

    /// <summary>
    /// An owned mount records the cooldown twice: server elapsed time for Toggle, and wall-clock
    /// time in the owner's watched attribute. Riders are unmounted first, the effects play, and
    /// then the entity is removed. Mounts without an owner start no cooldown.
    /// </summary>
    public void Dismiss(Vintagestory.API.Common.Entities.Entity mount)
    {
        string owner = mount.GetBehavior<EntityBehaviorCyterexMount>()?.OwnerUid ?? "";
        if (owner.Length > 0)
        {
            lastDismissMs[owner] = sapi.World.ElapsedMilliseconds;
            SetSummonReady(owner, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + SummonCooldownMs);
        }
        foreach (var seat in mount.GetBehavior<EntityBehaviorSeatable>()?.Seats ?? [])
            (seat.Passenger as EntityAgent)?.TryUnmount();

        SpawnDust(mount);
        // The sound uses coordinates read before Die removes the entity.
        sapi.World.PlaySoundAt(new AssetLocation("zenvonix:sounds/creature/mount-scorpion/dismiss"), mount.Pos.X, mount.Pos.Y, mount.Pos.Z, null, true, 24, 1f);
        mount.Die(EnumDespawnReason.Removed);
    }

    /// <summary>
    /// Takes a snapshot with ToList because Dismiss removes entities from the collection being
    /// scanned.
    /// </summary>
    void DismissAll(string uid)
    {
        foreach (var e in sapi.World.LoadedEntities.Values.Where(e => e.Alive && e.GetBehavior<EntityBehaviorCyterexMount>()?.OwnerUid == uid).ToList())
            Dismiss(e);
    }

    /// <summary>
    /// Once a second: a player riding their own mount has the distance since the last tick added
    /// to the ride (and credited to the mount at once); a player no longer riding has the ride
    /// flushed.
    /// </summary>
    void RideTick()
    {
        foreach (IServerPlayer p in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>())
        {
            var mount = FindMount(p.PlayerUID);
            // Only sitting in a seat of one's own mount counts; riding someone else's mount does
            // not.
            bool rides = mount != null && mount.GetBehavior<EntityBehaviorSeatable>()?.Seats.Any(s => s.Passenger == p.Entity) == true;
            if (!rides)
            {
                // When riding stops, the record is flushed and removed.
                if (riding.ContainsKey(p.PlayerUID)) FlushDistance(p);
                continue;
            }
            string mountId = catalog.ForEntity(mount)?.MountId;
            if (mountId == null) continue;
            Vec3d now = mount.Pos.XYZ;
            riding[p.PlayerUID] = riding.TryGetValue(p.PlayerUID, out var rec) && rec.mountId == mountId
                ? (now, rec.distance + rec.pos.DistanceTo(now), mountId)
                : (now, 0, mountId);
            // Flushing every tick credits distance at once; keepRiding resets the pending distance
            // to 0 but keeps the sampled position for the next delta.
            FlushDistance(p, keepRiding: true);
        }
    }

    /// <summary>Credit a rider's accumulated distance toward distance-based skin unlocks</summary>
    void FlushDistance(IServerPlayer p, bool keepRiding = false)
    {
        if (!riding.TryGetValue(p.PlayerUID, out var rec)) return;
        // The record is reset or removed before the checks below, so distance dropped by an early
        // return is not credited later.
        if (keepRiding) riding[p.PlayerUID] = (rec.pos, 0, rec.mountId);
        else riding.Remove(p.PlayerUID);
        if (rec.distance <= 0 || p.Entity == null) return;

        var def = catalog.Get(rec.mountId);
        var state = MountStateStore.Read(p);
        if (def == null || !state.Mounts.TryGetValue(rec.mountId, out var entry)) return;
        entry.Distance += rec.distance;

        // Collects every skin whose distance threshold the new total reaches, leaving out skins
        // already held and scarce skins; for example 950 + 60 = 1010 reaches a 1000 threshold.
        var fresh = def.SkinDistance.Where(kv => entry.Distance >= kv.Value && !entry.Skins.Contains(kv.Key) && !def.IsUniqueSkin(kv.Key)).Select(kv => kv.Key).ToList();
        entry.Skins.AddRange(fresh);
        MountStateStore.Write(p, state);
        foreach (var skin in fresh) Notify(p, "mount-skin-unlocked", SkinName(p, rec.mountId, skin));
    }

    #endregion

    #region Bags (per player, server-owned, force-attached on open)

    /// <summary>
    /// Bag size comes from the live mount's definition, else the first catalog entry, else 18, and
    /// is never below 1. The contents are serialized and sent to the client, and nothing is sent
    /// while Channel is null.
    /// </summary>
    public void OpenBag(IServerPlayer p)
    {
        var mount = FindMount(p.PlayerUID);
        var def = mount != null ? catalog.ForEntity(mount) : null;
        def ??= catalog.All.FirstOrDefault();
        int slots = Math.Max(1, def?.BagSlots ?? 18);
        var inv = GetBag(p.PlayerUID, slots);

        // The inventory is only opened for the player when it isn't already among their
        // inventories.
        if (!p.InventoryManager.Inventories.ContainsKey(inv.InventoryID)) p.InventoryManager.OpenInventory(inv);

        var tree = new TreeAttribute();
        inv.ToTreeAttributes(tree);
        Channel?.SendPacket(new MountBagOpen { InventoryId = inv.InventoryID, Slots = inv.Count, Contents = tree.ToBytes() }, p);
    }

    InventoryGeneric GetBag(string uid, int slots)
    {
        // The cached bag is reused when it has enough slots. Otherwise the old instance is closed
        // if the player has exactly that instance open, and a new one is built from saved data.
        if (openBags.TryGetValue(uid, out var inv) && inv.Count >= slots) return inv;
        var holder = sapi.World.PlayerByUid(uid) as IServerPlayer;
        if (inv != null && holder != null && holder.InventoryManager.Inventories.TryGetValue(inv.InventoryID, out var held) && held == inv) holder.InventoryManager.CloseInventory(inv);

        var tree = LoadBagTree(uid);
        // Slot count is the larger of the requested size and the saved "qslots" value.
        inv = new InventoryGeneric(Math.Max(slots, tree?.GetInt("qslots") ?? 0), "cyterexmountbag-" + uid, sapi);
        if (tree != null) inv.FromTreeAttributes(tree);
        // Every slot change rewrites the whole bag to the save game.
        inv.SlotModified += _ => SaveBag(uid, inv);
        openBags[uid] = inv;
        return inv;
    }

    TreeAttribute LoadBagTree(string uid)
    {
        // Returns null for a missing, empty or unreadable record.
        byte[] b = sapi.WorldManager.SaveGame.GetData(BagKeyPrefix + uid);
        if (b == null || b.Length == 0) return null;
        try { return TreeAttribute.CreateFromBytes(b); }
        catch { return null; }
    }

    void SaveBag(string uid, InventoryGeneric inv)
    {
        var tree = new TreeAttribute();
        inv.ToTreeAttributes(tree);
        sapi.WorldManager.SaveGame.StoreData(BagKeyPrefix + uid, tree.ToBytes());
    }

    /// <summary>moves one player's bag contents into another's on character transfer</summary>
    int MergeBags(string fromUid, string toUid)
    {
        // With no saved bag for the source, nothing is moved and 0 is returned.
        var fromTree = LoadBagTree(fromUid);
        if (fromTree == null) return 0;

        // The source bag has at least 18 slots, and its inventory id carries an extra "x" so it
        // differs from a live bag's id.
        var src = new InventoryGeneric(Math.Max(18, fromTree.GetInt("qslots", 18)), "cyterexmountbag-x" + fromUid, sapi);
        src.FromTreeAttributes(fromTree);

        // The target bag gets at least as many slots as the source and may be the cached open bag
        // of the target player.
        var dst = GetBag(toUid, Math.Max(18, src.Count));
        int moved = 0;
        foreach (var slot in src)
        {
            if (slot.Empty) continue;
            // Each stack goes into the first empty slot; stacks are not merged with matching ones.
            var free = dst.FirstOrDefault(s => s.Empty);
            // Stacks that find no free slot are logged and skipped; they stay in the source bag.
            if (free == null) { sapi.Logger.Warning("[Mounts] transfer {0}→{1}: no free bag slot for {2}", fromUid, toUid, slot.Itemstack.Collectible.Code); continue; }
            free.Itemstack = slot.Itemstack.Clone();
            slot.Itemstack = null;
            // MarkDirty triggers the target bag's SlotModified handler, which saves the bag.
            free.MarkDirty();
            moved++;
        }
        SaveBag(toUid, dst);
        // When every stack moved, the source bag is emptied by storing zero bytes; LoadBagTree reads
        // an empty record as no bag. Otherwise the leftover stacks are saved back to it.
        if (src.Any(s => !s.Empty)) SaveBag(fromUid, src);
        else sapi.WorldManager.SaveGame.StoreData(BagKeyPrefix + fromUid, Array.Empty<byte>());
        // Drops any cached copy of the source bag so a later open reloads the saved
        // data.
        openBags.Remove(fromUid);
        // The count is of stacks moved, not of items.
        return moved;
    }
    #endregion
}
