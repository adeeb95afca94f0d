/*
 * Shows active status effects, such as boss debuffs, in a client HUD and clears lingering debuff
 * state from players on the server. On the server a 200 ms tick advances the registry and, at most
 * every 500 ms, sends each online player in the Playing state a snapshot of their effects; a
 * player who drops out of the active set gets one empty packet so their HUD clears. On the client
 * the last server packet is merged with locally set entries to drive the HUD, and a separate tick
 * fades a fog modifier toward the watched "brinevan:blinded" flag. Death, respawn and (if
 * configured) join reset boss-written watched attributes and stat modifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using VsQuest.Harmony;
using VsQuest.Services;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Wire message holding one player's full effect list; an empty array tells the client to close its
/// HUD.
/// </summary>
[ProtoContract]
public class StatusEffectPacket
{
    [ProtoMember(1)]
    public StatusEffectEntry[] Entries;
}

/// <summary>
/// One HUD row; the ProtoMember numbers are the serialized tags, so client and server must agree on
/// them and renumbering changes the wire format.
/// </summary>
[ProtoContract]
public class StatusEffectEntry
{
    [ProtoMember(1)]
    public string Id;

    [ProtoMember(2)]
    public string AbilityCode;

    [ProtoMember(3)]
    public string DisplayName;

    [ProtoMember(4)]
    public string IconSymbol;

    [ProtoMember(5)]
    public string ColorHex;

    /// <summary>
    /// Seconds left and total duration, which together give the fraction of the effect remaining.
    /// </summary>
    [ProtoMember(6)]
    public float RemainingSec;

    [ProtoMember(7)]
    public float MaxDurationSec;

    [ProtoMember(8)]
    public int StackCount;

    [ProtoMember(9)]
    public bool IsOnPlayer;

    /// <summary>
    /// Fading state lets an ended effect stay visible for FadeOutRemainingSec before it disappears.
    /// </summary>
    [ProtoMember(10)]
    public bool IsFadingOut;

    [ProtoMember(11)]
    public float FadeOutRemainingSec;

    [ProtoMember(12)]
    public string Description;
}

/// <summary>
/// One instance runs on each side; sapi and capi say which side this instance is, and the fields
/// below are used by that side only.
/// </summary>
public class StatusEffectHudSystem : ModSystem
{
    public const string ChannelName = "brinevan:StatusEffectHud";
    /// <summary>
    /// Server broadcasts are throttled to this interval in milliseconds, independent of the faster
    /// 200 ms tick.
    /// </summary>
    public const int BroadcastIntervalMs = 500;

    private ICoreServerAPI sapi;
    private ICoreClientAPI capi;

    private StatusEffectRegistry registry;
    private long serverTickId;
    /// <summary>
    /// Elapsed world milliseconds at the last broadcast, compared against BroadcastIntervalMs.
    /// </summary>
    private long lastBroadcastMs;

    private StatusEffectHud clientHud;
    private BlindScreenOverlay blindOverlay;
    /// <summary>
    /// Latest server snapshot, kept so local entry changes can be merged with it without waiting
    /// for the next packet.
    /// </summary>
    private StatusEffectPacket _lastServerPacket;

    /// <summary>
    /// Key of the ambient modifier this system owns in the client's modifier dictionary.
    /// </summary>
    private const string BlindFogKey = "brinevan:bossblindfog";
    private const string IntoxUntilMsKey = "brinevan:bossintoxaura:until";
    private const string BossGrabNoSneakUntilKey = "brinevan:bossgrab:nosneakuntil";
    private const string AshFloorNoJumpUntilKey = "brinevan:ashfloor:nojumpuntil";
    private const string AshFloorNoShiftUntilKey = "brinevan:ashfloor:noshiftuntil";
    private const string AshFloorUntilKey = "brinevan:ashfloor:until";
    private const string AshFloorWalkSpeedMultKey = "brinevan:ashfloor:walkspeedmult";
    private const string SecondChanceDebuffUntilKey = "brinevan:secondchance:debuffuntil";
    private long clientTickId;

    /// <summary>
    /// Visibility weight applied to the fog modifier — 0 = fully transparent, 1 = full effect.
    /// Moves smoothly toward the blinded flag so the fog fades in and out instead of snapping.
    /// </summary>
    private float _fogWeight;
    /// <summary>
    /// With a tick dt near 0.2 s each step moves the weight about 0.5, so a full fade takes roughly
    /// two ticks.
    /// </summary>
    private const float FogFadeSpeed = 2.5f; // weight units per second

    // Counts broadcast rounds between the periodic expiry sweeps over all online players.
    private int sweepCounter;
    /// <summary>
    /// Sweeps run once per this many broadcasts, so at one broadcast about every 600 ms that is
    /// roughly every six seconds.
    /// </summary>
    private const int SweepEveryRounds = 10;

    public StatusEffectRegistry Registry => registry;

    /// <summary>
    /// Remembered so a HUD created later starts with the visibility already requested.
    /// </summary>
    private bool hudVisible = true;

    private readonly List<StatusEffectEntry> _localEntries = new();
    /// <summary>
    /// Players who got a non-empty broadcast last round, used to send a single clearing packet when
    /// they drop out.
    /// </summary>
    private HashSet<string> lastBroadcastActiveUids = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reused each broadcast to test membership without allocating; ignores case like the set
    /// above.
    /// </summary>
    private readonly HashSet<string> activeSet = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> toRemove = new();

    /// <summary>
    /// Safe to call before the HUD exists; the flag is applied when it is created.
    /// </summary>
    public void SetVisible(bool visible)
    {
        hudVisible = visible;
        if (clientHud != null)
            clientHud.SetVisible(visible);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        // Both sides set the same default prefix only when nothing has set one yet.
        if (string.IsNullOrWhiteSpace(StatusEffectHud.LocalizationPrefix))
            StatusEffectHud.LocalizationPrefix = "brinevan:boss-debuff";
        registry = new StatusEffectRegistry(sapi);

        sapi.Network
            .RegisterChannel(ChannelName)
            .RegisterMessageType<StatusEffectPacket>();

        // The registry is ticked every 200 ms, but packets go out only when the broadcast interval
        // has passed.
        serverTickId = sapi.Event.RegisterGameTickListener(OnServerTick, 200);
        sapi.Event.PlayerDeath += OnPlayerDeath;
        sapi.Event.PlayerRespawn += OnPlayerRespawn;
        sapi.Event.PlayerLeave += OnPlayerLeave;
        sapi.Event.PlayerJoin += OnPlayerJoin;
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        if (string.IsNullOrWhiteSpace(StatusEffectHud.LocalizationPrefix))
            StatusEffectHud.LocalizationPrefix = "brinevan:boss-debuff";
        // Fills the ability-code-to-icon map before any packet can arrive.
        StatusEffectIconConfig.Load(capi, capi.Logger);

        capi.Network
            .RegisterChannel(ChannelName)
            .RegisterMessageType<StatusEffectPacket>()
            .SetMessageHandler<StatusEffectPacket>(OnClientPacket);

        // The overlay is created up front so the client tick can open it as soon as the blinded
        // flag appears.
        blindOverlay = new BlindScreenOverlay(capi);
        // Client-side tick that fades the blind fog in and out toward the blinded flag.
        clientTickId = capi.Event.RegisterGameTickListener(OnClientTick, 200);
    }

    /// <summary>
    /// Unregisters only what this side registered; a zero tick id means that listener was never set
    /// up or is already removed.
    /// </summary>
    public override void Dispose()
    {
        if (sapi != null)
        {
            if (serverTickId != 0)
            {
                sapi.Event.UnregisterGameTickListener(serverTickId);
                serverTickId = 0;
            }

            sapi.Event.PlayerDeath -= OnPlayerDeath;
            sapi.Event.PlayerRespawn -= OnPlayerRespawn;
            sapi.Event.PlayerLeave -= OnPlayerLeave;
            sapi.Event.PlayerJoin -= OnPlayerJoin;
        }
        if (capi != null && clientTickId != 0)
        {
            capi.Event.UnregisterGameTickListener(clientTickId);
            clientTickId = 0;
        }
        base.Dispose();
    }

    private void OnClientTick(float dt)
    {
        // No local player entity yet (for example while joining), so there is nothing to fog.
        if (capi?.World?.Player?.Entity == null) return;
        // Drop the fog immediately while the player is dead
        if (!capi.World.Player.Entity.Alive)
        {
            _fogWeight = 0f;
            UpdateBlindFog(0f);
            return;
        }

        var watched = (capi.World.Player.Entity.WatchedAttributes as Vintagestory.API.Datastructures.TreeAttribute);
        bool isBlinded = watched?.GetBool("brinevan:blinded", false) ?? false;
        // The closed overlay gets no render frames; it opens itself once the flag is set.
        if (isBlinded && !blindOverlay.IsOpened()) blindOverlay.OnRenderGUI(dt);
        // Weight moves linearly toward 0 or 1 and is clamped at the target so it never overshoots.
        float target = isBlinded ? 1f : 0f;
        if (_fogWeight < target)
            _fogWeight = System.Math.Min(target, _fogWeight + FogFadeSpeed * dt);
        else if (_fogWeight > target)
            _fogWeight = System.Math.Max(target, _fogWeight - FogFadeSpeed * dt);
        UpdateBlindFog(_fogWeight);
    }

    /// <summary>
    /// Writes the fog values every call and lets the weight decide how much of them the ambient
    /// system blends in.
    /// </summary>
    private void UpdateBlindFog(float weight)
    {
        Vintagestory.API.Datastructures.OrderedDictionary<string, Vintagestory.API.Common.AmbientModifier> mods = capi?.Ambient?.CurrentModifiers;
        if (mods == null) return;
        // The modifier is created once and then reused, since it stays in the dictionary under
        // BlindFogKey.
        if (!mods.TryGetValue(BlindFogKey, out var modifier))
        {
            modifier = new Vintagestory.API.Common.AmbientModifier().EnsurePopulated();
            mods[BlindFogKey] = modifier;
        }
        modifier.FogDensity.Value = 0.18f;
        modifier.FogDensity.Weight = weight;
        modifier.FogMin.Value = 0.04f;
        modifier.FogMin.Weight = weight;
        // Fog colour comes packed as 0xBBGGRR in a watched attribute; zero means no tint.
        int packed = capi.World.Player.Entity.WatchedAttributes.GetInt("brinevan:blindfogcolor", 0);
        // Tint is applied only while the fog is visible and a colour was set; otherwise the colour
        // weight drops to zero so the default fog colour shows.
        if (weight > 0.001f && packed != 0)
        {
            if (modifier.FogColor.Value == null) modifier.FogColor.Value = new float[3];
            // Low byte is red, then green, then blue: packed 0x0000FF gives red 1, green 0, blue
            // 0.
            modifier.FogColor.Value[0] = (packed        & 0xFF) / 255f;
            modifier.FogColor.Value[1] = ((packed >> 8) & 0xFF) / 255f;
            modifier.FogColor.Value[2] = ((packed >> 16) & 0xFF) / 255f;
            modifier.FogColor.Weight = weight;
        }
        else
        {
            modifier.FogColor.Weight = 0f;
        }
    }

    /// <summary>
    /// Registry tick runs every call; everything after the interval check runs only on broadcast
    /// rounds.
    /// </summary>
    private void OnServerTick(float dt)
    {
        if (registry == null) return;
        registry.Tick(dt);

        long nowMs = sapi.World.ElapsedMilliseconds;
        if (nowMs - lastBroadcastMs < BroadcastIntervalMs) return;
        lastBroadcastMs = nowMs;

        // The list is copied into activeSet first so the second loop can find who dropped out
        // since the last round.
        string[] players = registry.GetActivePlayerUids();
        activeSet.Clear();
        foreach (var uid in players) activeSet.Add(uid);

        // Send each active, playing player their current effect snapshot
        foreach (string uid in players)
        {
            var player = QuestOnlinePlayers.GetByUid(uid);
            // Players not found or not yet fully in the game are skipped and will be tried again
            // next round.
            if (player == null || player.ConnectionState != EnumClientState.Playing)
            {
                continue;
            }

            var snapshot = registry.GetSnapshot(uid);
            if (snapshot.Length == 0)
            {
                continue;
            }

            var packet = new StatusEffectPacket { Entries = snapshot };
            sapi.Network
                .GetChannel(ChannelName)
                .SendPacket(packet, player);
        }

        // Players active last round but not now get one empty packet, which makes their client
        // close the HUD.
        foreach (string uid in lastBroadcastActiveUids)
        {
            if (activeSet.Contains(uid)) continue;
            var player = QuestOnlinePlayers.GetByUid(uid);
            if (player == null || player.ConnectionState != EnumClientState.Playing)
            {
                continue;
            }

            sapi.Network
                .GetChannel(ChannelName)
                .SendPacket(new StatusEffectPacket { Entries = System.Array.Empty<StatusEffectEntry>() }, player);
        }

        // Becomes next round's previous set; the set object is reused rather than reallocated.
        lastBroadcastActiveUids.Clear();
        lastBroadcastActiveUids.UnionWith(activeSet);

        // Every few broadcast rounds, clear expired debuffs on all online players.
        sweepCounter++;
        if (sweepCounter >= SweepEveryRounds)
        {
            sweepCounter = 0;
            foreach (var player in sapi.World.AllOnlinePlayers)
            {
                if (player is IServerPlayer sp && sp.Entity != null)
                {
                    // Both helpers are called for every online server player that has an entity,
                    // not only for players with registered effects.
                    VsQuest.Harmony.Players.PlayerEffectScheduler.TryClearExpiredDebuffs(sp.Entity);
                    HeldDebuffHelper.TryClearExpired(sp.Entity);
                }
            }
        }
    }

    /// <summary>
    /// Drops the player's registry effects as well as their boss attributes; respawn repeats only
    /// the attribute reset.
    /// </summary>
    private void OnPlayerDeath(IServerPlayer player, DamageSource damageSource)
    {
        registry?.ClearPlayer(player.PlayerUID);
        ClearBossDebuffAttributes(player);
    }

    private void OnPlayerRespawn(IServerPlayer player)
    {
        ClearBossDebuffAttributes(player);
    }

    /// <summary>
    /// Each key is removed, rewritten with its neutral value and marked dirty, so clients receive
    /// an explicit reset rather than just a missing key.
    /// </summary>
    private static void ClearBossDebuffAttributes(IServerPlayer player)
    {
        if (player?.Entity?.WatchedAttributes == null) return;

        var wa = player.Entity.WatchedAttributes;
        string[] debuffKeys = new[]
        {
            "brinevan:blinded", "brinevan:disarmed",
            "brinevan:silenced", "brinevan:mindcontrol:active"
        };

        // Debuff flags are forced to false while permission flags below are forced to true, both
        // being the unaffected state.
        foreach (string key in debuffKeys)
        {
            wa.RemoveAttribute(key);
            wa.SetBool(key, false);
            wa.MarkPathDirty(key);
        }

        string[] permitKeys = new[] { "brinevan:canshift", "brinevan:canjump", "brinevan:canuseitems" };
        foreach (string key in permitKeys)
        {
            wa.RemoveAttribute(key);
            wa.SetBool(key, true);
            wa.MarkPathDirty(key);
        }

        // Clears the record of the last damaging entity and its time.
        ResetLong(wa, "lastDamageByEntityMs", 0);
        ResetLong(wa, "lastDamageByEntityId", 0);

        ResetLong(wa, "brinevan:bossrepulsestun:until", 0);
        ResetFloat(wa, "brinevan:bossrepulsestun:mult", 1f);

        ResetLong(wa, "brinevan:bossparasiteleech:until", 0);

        // Reset the grab no-sneak guard so it does not outlast a death or respawn.
        ResetLong(wa, BossGrabNoSneakUntilKey, 0);

        if (player.Entity?.Stats != null)
        {
            bool needsRecalc = false;
            // Each removal is guarded on its own so one failing category still lets the rest be
            // removed.
            foreach (var (statCategory, keyPrefix) in BossAbilityBase.BossAppliedStatModifiers)
            {
                try
                {
                    player.Entity.Stats.Remove(statCategory, keyPrefix);
                    needsRecalc = true;
                }
                catch (Exception ex)
                {
                    QuestLog.Swallow(ex, "bosses/boss-combat", "[StatusEffectHudSystem]");
                }
            }
            // A small nonzero dt is passed to run the walk speed update once right away.
            if (needsRecalc)
            {
                // Force walk speed recalc so removed boss penalties take effect
                BossBehaviorUtils.UpdatePlayerWalkSpeed(player.Entity, 0.001f);
            }
        }
    }

    /// <summary>
    /// Full cleanup pass for a player: clears the boss debuff flags, leftover boss and terrain
    /// attributes (intoxication, grab and ash-floor guards, second-chance timer, knockback,
    /// hurt state, ash-floor walk speed) and removes boss-owned stat modifiers.
    /// </summary>
    public static void ClearStuckPlayerState(IServerPlayer player)
    {
        // Calls ClearBossDebuffAttributes first, then clears extra attributes and stat modifiers
        // that it does not touch.
        if (player?.Entity?.WatchedAttributes == null) return;

        // 1. Boss debuff flags and boss stat modifiers.
        ClearBossDebuffAttributes(player);

        var wa = player.Entity.WatchedAttributes;

        // 2. Leftover boss-controlled attributes.
        try
        {
            // Intoxication is removed only when the boss aura's expiry key is nonzero, so
            // intoxication from other sources is left alone.
            if (WatchedAttributeReadExtensions.GetLongSafe(wa, IntoxUntilMsKey, 0L) != 0L)
            {
                wa.RemoveAttribute("intoxication");
                wa.RemoveAttribute(IntoxUntilMsKey);
            }
            // AttributeClear only touches keys that exist, so clean players cause no extra sync
            // traffic.
            AttributeClear(BossGrabNoSneakUntilKey);
            AttributeClear(AshFloorNoJumpUntilKey);
            AttributeClear(AshFloorNoShiftUntilKey);
            AttributeClear(AshFloorUntilKey);
            AttributeClear(SecondChanceDebuffUntilKey);
            AttributeClear("helddebuff:registereduntil");

            // Zero a leftover knockback direction and mark it dirty so the client picks it up.
            bool kbDirty = wa.GetDouble("kbdirX", 0d) != 0 || 
                           wa.GetDouble("kbdirY", 0d) != 0 || 
                           wa.GetDouble("kbdirZ", 0d) != 0;
            if (kbDirty)
            {
                wa.SetDouble("kbdirX", 0);
                wa.SetDouble("kbdirY", 0);
                wa.SetDouble("kbdirZ", 0);
                wa.MarkPathDirty("kbdirX");
                wa.MarkPathDirty("kbdirY");
                wa.MarkPathDirty("kbdirZ");
            }
            
            // Reset a leftover hurt value.
            bool hurtDirty = wa.GetFloat("onHurt", 0f) != 0f;
            if (hurtDirty)
            {
                wa.SetFloat("onHurt", 0f);
                wa.MarkPathDirty("onHurt");
            }

            // Reset a leftover ash-floor walk speed multiplier.
            if (wa.GetFloat("brinevan:ashfloor:walkspeedmult", 1f) != 1f)
            {
                wa.SetFloat("brinevan:ashfloor:walkspeedmult", 1f);
                wa.MarkPathDirty("brinevan:ashfloor:walkspeedmult");
            }
        }
        catch (Exception ex)
        {
            QuestLog.Error("system/errors", "[StatusEffectHudSystem] ClearStuckPlayerState attributes failed for '{0}': {1}", player.PlayerName, ex);
        }

        // 3. Stat modifiers — remove regardless of whether the attribute pass above succeeded.
        if (player.Entity?.Stats != null)
        {
            // Stat modifier categories and key prefixes set by ash floor and the second-chance
            // debuff, plus one held-debuff entry per known category added below.
            var statMods = new List<(string cat, string keyPrefix)>
            {
                ("walkspeed", "brinevan:ashfloor"),
                ("walkspeed", "brinevan:secondchance:debuff"),
                ("hungerrate", "brinevan:secondchance:debuff"),
                ("healingeffectivness", "brinevan:secondchance:debuff")
            };
            foreach (string cat in HeldDebuffHelper.KnownStatCategories)
                statMods.Add((cat, "helddebuff"));

            bool anyStatRemoved = false;
            // As above, a failure on one modifier is logged and the loop continues, and any
            // success triggers one walk speed update.
            foreach (var (statCategory, keyPrefix) in statMods)
            {
                try
                {
                    player.Entity.Stats.Remove(statCategory, keyPrefix);
                    anyStatRemoved = true;
                }
                catch (Exception ex)
                {
                    QuestLog.Swallow(ex, "bosses/boss-combat", "[StatusEffectHudSystem]");
                }
            }
            if (anyStatRemoved)
            {
                BossBehaviorUtils.UpdatePlayerWalkSpeed(player.Entity, 0.001f);
            }
        }

        // Local helper sharing wa from the enclosing method.
        void AttributeClear(string key)
        {
            if (wa.HasAttribute(key))
            {
                wa.RemoveAttribute(key);
                wa.MarkPathDirty(key);
            }
        }
    }

    /// <summary>
    /// Whether stuck boss debuffs should be cleared when a player joins, per the boss combat config.
    /// </summary>
    private bool ShouldClearOnJoin()
    {
        // True only when the QuestSystem config is reachable and the flag is explicitly true; a
        // missing config counts as disabled.
        var sys = sapi?.ModLoader?.GetModSystem<QuestSystem>(true);
        return sys?.CoreConfig?.BossCombat?.ClearStuckDebuffsOnJoin == true;
    }

    private void OnPlayerJoin(IServerPlayer player)
    {
        if (!ShouldClearOnJoin()) return;
        if (sapi == null || player?.Entity?.WatchedAttributes == null) return;
        // Runs one second later, named per player UID, once the player's entity is in the world.
        QuestDeferred.Schedule(
            "bossdebuff-clear-" + player.PlayerUID,
            () =>
            {
                // Re-check the gate inside the deferred closure so a config change
                // in the meantime doesn't still wipe the slate.
                if (ShouldClearOnJoin() && player?.Entity?.WatchedAttributes != null)
                    ClearStuckPlayerState(player);
            },
            1000);
    }

    /// <summary>
    /// Only registry effects are dropped on leave; watched attributes stay with the saved entity.
    /// </summary>
    private void OnPlayerLeave(IServerPlayer player)
    {
        registry?.ClearPlayer(player.PlayerUID);
    }

    /// <summary>
    /// Every server packet replaces the previous snapshot in full, then the HUD is rebuilt.
    /// </summary>
    private void OnClientPacket(StatusEffectPacket packet)
    {
        _lastServerPacket = packet;
        UpdateClientHud();
    }

    public void SetLocalEntry(string id, StatusEffectEntry entry)
    {
        if (capi == null || string.IsNullOrWhiteSpace(id) || entry == null) return;
        // An existing entry with the same id, ignoring case, is replaced, so each id appears at
        // most once among local entries.
        _localEntries.RemoveAll(e => string.Equals(e?.Id, id, StringComparison.OrdinalIgnoreCase));
        _localEntries.Add(entry);
        UpdateClientHud();
    }

    /// <summary>
    /// Removing an id that is not present still rebuilds the HUD, which has no other effect.
    /// </summary>
    public void RemoveLocalEntry(string id)
    {
        if (capi == null || string.IsNullOrWhiteSpace(id)) return;
        _localEntries.RemoveAll(e => string.Equals(e?.Id, id, StringComparison.OrdinalIgnoreCase));
        UpdateClientHud();
    }

    /// <summary>
    /// Server entries come first, then local ones; with no entries at all the HUD is closed but
    /// kept for reuse.
    /// </summary>
    private void UpdateClientHud()
    {
        if (capi == null) return;

        var combinedEntries = new List<StatusEffectEntry>();
        if (_lastServerPacket?.Entries != null) combinedEntries.AddRange(_lastServerPacket.Entries);
        combinedEntries.AddRange(_localEntries);

        if (combinedEntries.Count == 0)
        {
            clientHud?.TryClose();
            return;
        }

        // The HUD is created and registered lazily on the first non-empty update, with the
        // remembered visibility.
        if (clientHud == null)
        {
            clientHud = new StatusEffectHud(capi);
            capi.Gui.RegisterDialog(clientHud);
            clientHud.SetVisible(hudVisible);
        }

        // A fresh packet wraps the merged list so the stored server packet is left unchanged.
        clientHud.UpdateFromPacket(new StatusEffectPacket { Entries = combinedEntries.ToArray() });
    }

    /// <summary>
    /// Removing before setting makes the key be rewritten even if it held another type.
    /// </summary>
    private static void ResetLong(SyncedTreeAttribute wa, string key, long value)
    {
        wa.RemoveAttribute(key);
        wa.SetLong(key, value);
        wa.MarkPathDirty(key);
    }

    /// <summary>
    /// Same remove, set and dirty sequence as ResetLong, for float values.
    /// </summary>
    private static void ResetFloat(SyncedTreeAttribute wa, string key, float value)
    {
        wa.RemoveAttribute(key);
        wa.SetFloat(key, value);
        wa.MarkPathDirty(key);
    }
}
