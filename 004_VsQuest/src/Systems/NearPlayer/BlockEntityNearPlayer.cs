/*
 * Runs a server-side proximity trigger. On load the block entity registers with the
 * PlayerProximityTracker, which calls back as players enter or stay within the configured radius.
 * TryTrigger then applies the one-time and cooldown limits, kept either per player or shared by
 * all players, before it spawns particles and unlocks the configured achievement. Config comes
 * from the block's JSON attributes at placement, and later from tree attributes or a client save
 * packet. Admins who sneak-interact get the config in a packet, the client opens a dialog, and the
 * edited config is sent back and persisted with MarkDirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using ArcanumLib.Spatial;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using VsQuest.Achievements;

namespace VsQuest.Systems.NearPlayer;

/// <summary>
/// Block entity that tracks nearby players and unlocks an achievement.
/// Listens for the <see cref="PlayerProximityTracker"/> callbacks and runs the trigger logic.
/// </summary>
public class BlockEntityNearPlayer : BlockEntity, IPlayerProximityListener
{
    /// <summary>
    /// Tree attribute keys under which the config and the trigger state are persisted.
    /// </summary>
    private const string AttrConfig = "brinevan:nearplayer:config";
    private const string AttrPlayerTriggered = "brinevan:nearplayer:ptriggered";
    private const string AttrPlayerCooldowns = "brinevan:nearplayer:pcooldowns";
    private const string AttrGlobalTriggered = "brinevan:nearplayer:gtriggered";
    private const string AttrGlobalCooldown = "brinevan:nearplayer:gcooldown";

    /// <summary>
    /// Packet id sent from server to client to open the config dialog; the next id is the one the
    /// server accepts from clients to save a config.
    /// </summary>
    internal const int PacketOpenConfig = 3000;
    internal const int PacketSaveConfig = 3001;

    protected NearPlayerConfig config = new();
    /// <summary>
    /// Player UIDs that have already triggered, compared case-insensitively; this is only checked
    /// when the scope is per player.
    /// </summary>
    protected HashSet<string> playerTriggered = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a player UID to the Unix time in seconds before which that player cannot retrigger.
    /// </summary>
    protected Dictionary<string, long> playerCooldowns = new(StringComparer.OrdinalIgnoreCase);
    protected bool globalTriggered;
    /// <summary>
    /// Unix time in seconds before which the global scope cannot retrigger.
    /// </summary>
    protected long globalCooldownUntil;

    private NearPlayerConfigGui? dlg;

    /// <summary>
    /// Used when config.particleColor is null.
    /// </summary>
    private static readonly int[] DefaultParticleColor = new[] { 100, 200, 255, 255 };
    /// <summary>
    /// A single builder is reused for every particle spawn from this block entity.
    /// </summary>
    private readonly ArcanumLib.Particles.ParticleEffectBuilder particleBuilder = new();

    public NearPlayerConfig Config => config;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // Registration happens only on the server, so clients never receive proximity callbacks.
        if (api.IsServer())
        {
            var tracker = api.ModLoader?.GetModSystem<PlayerProximityTracker>(true);
            tracker?.Register(this);
        }
    }

    public override void OnBlockRemoved()
    {
        // Unregistering on removal and on unload stops the tracker from calling back into a block
        // entity that is gone.
        UnregisterFromProximity();
        base.OnBlockRemoved();
    }

    public override void OnBlockUnloaded()
    {
        UnregisterFromProximity();
        base.OnBlockUnloaded();
    }

    private void UnregisterFromProximity()
    {
        if (Api == null || !Api.IsServer()) return;
        var tracker = Api.ModLoader?.GetModSystem<PlayerProximityTracker>(true);
        tracker?.Unregister(this);
    }

    public override void OnBlockPlaced(ItemStack? byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);
        // Block defaults are applied only on the server at placement, and MarkDirty persists and
        // syncs them.
        if (Api == null || !Api.IsServer()) return;

        LoadFromBlockAttributes();
        MarkDirty();
    }

    private void LoadFromBlockAttributes()
    {
        var attrs = Block?.Attributes;
        if (attrs == null) return;

        // Each key falls back to the same default as the NearPlayerConfig field when it is
        // missing.
        config.radius = attrs["radius"].AsFloat(8f);
        config.achievementId = attrs["achievementId"].AsString(null);
        // Stored ints are cast straight to the enums without range checks.
        config.triggerMode = (NearPlayerTriggerMode)attrs["triggerMode"].AsInt((int)NearPlayerTriggerMode.OnEnter);
        config.scope = (NearPlayerScope)attrs["scope"].AsInt((int)NearPlayerScope.PerPlayer);
        config.oneTime = attrs["oneTime"].AsBool(true);
        config.cooldownSeconds = attrs["cooldownSeconds"].AsFloat(0f);
        config.particleType = attrs["particleType"].AsString(null);
        var colorArr = attrs["particleColor"]?.AsArray<int>(null, "game");
        // Shorter arrays are ignored, and the field keeps its existing colour.
        if (colorArr != null && colorArr.Length >= 4)
            config.particleColor = colorArr;
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);

        // Load config from serialized data
        var cfgJson = tree.GetString(AttrConfig, null);
        // When the string is blank or deserialization fails, config keeps the value it already
        // had; a failure is only logged.
        if (!string.IsNullOrWhiteSpace(cfgJson))
        {
            try
            {
                byte[] data;
                // Data written by ToTreeAttributes is Base64; text that is not Base64 is tried as
                // raw UTF-8 bytes instead.
                try { data = Convert.FromBase64String(cfgJson); }
                catch (FormatException) { data = System.Text.Encoding.UTF8.GetBytes(cfgJson); }
                var cfgData = Vintagestory.API.Util.SerializerUtil.Deserialize<NearPlayerConfigData>(data);
                config = NearPlayerConfigSerializer.FromData(cfgData);
            }
            catch (Exception e) { QuestLog.Warning("quests/quest-events", "[NearPlayer] Failed to deserialize config: {0}", e); }
        }

        // Load per-player triggered set
        playerTriggered.Clear();
        var ptriggered = tree.GetTreeAttribute(AttrPlayerTriggered);
        if (ptriggered != null)
        {
            // Only keys with a true BoolAttribute count as triggered.
            foreach (var kvp in ptriggered)
                if ((kvp.Value as BoolAttribute)?.value == true)
                    playerTriggered.Add(kvp.Key);
        }

        // Load per-player cooldowns
        playerCooldowns.Clear();
        var pcooldowns = tree.GetTreeAttribute(AttrPlayerCooldowns);
        if (pcooldowns != null)
        {
            // A value that is not a LongAttribute is loaded as 0, and 0 never blocks a trigger.
            foreach (var kvp in pcooldowns)
                playerCooldowns[kvp.Key] = (kvp.Value as LongAttribute)?.value ?? 0;
        }

        globalTriggered = tree.GetBool(AttrGlobalTriggered, false);
        // A missing key yields 0, so the global cooldown starts expired.
        globalCooldownUntil = tree.GetLongSafe(AttrGlobalCooldown, 0L);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);

        // Serialize config
        var cfgData = NearPlayerConfigSerializer.ToData(config);
        try
        {
            var bytes = Vintagestory.API.Util.SerializerUtil.Serialize<NearPlayerConfigData>(cfgData);
            // Stored as Base64 so the protobuf bytes fit in a string attribute.
            tree.SetString(AttrConfig, Convert.ToBase64String(bytes));
        }
        catch (Exception e) { QuestLog.Warning("quests/quest-events", "[NearPlayer] Failed to serialize config: {0}", e); }

        // Serialize per-player triggered set
        var ptriggered = new TreeAttribute();
        foreach (var uid in playerTriggered)
            ptriggered.SetBool(uid, true);
        // The sets are rebuilt on every save, so removed entries do not linger.
        tree[AttrPlayerTriggered] = ptriggered;

        // Serialize per-player cooldowns
        var pcooldowns = new TreeAttribute();
        foreach (var kvp in playerCooldowns)
            pcooldowns.SetLong(kvp.Key, kvp.Value);
        tree[AttrPlayerCooldowns] = pcooldowns;

        tree.SetBool(AttrGlobalTriggered, globalTriggered);
        tree.SetLong(AttrGlobalCooldown, globalCooldownUntil);
    }

    internal void OnInteract(IPlayer byPlayer)
    {
        if (byPlayer == null) return;
        if (!Api.IsServer()) return;
        if (byPlayer is not IServerPlayer sp) return;

        // Only a sneaking player with the controlserver privilege opens the config; any other
        // interaction does nothing.
        if (byPlayer.Entity?.Controls?.Sneak == true &&
            sp.HasPrivilege(Privilege.controlserver))
        {
            var sapi = Api as ICoreServerAPI;
            var achievementSys = sapi?.ModLoader?.GetModSystem<AchievementSystem>(true);
            var discoverable = achievementSys?.GetDiscoverableAchievements();
            // Produces one "id|title" line per achievement, and the title falls back to the id, so
            // an untitled "a1" becomes "a1|a1".
            var discoverableList = discoverable != null
                ? string.Join("\n", discoverable.Select(d => d.id + "|" + (d.title ?? d.id)))
                : "";
            var data = NearPlayerConfigSerializer.ToData(config, discoverableList);
            sapi!.Network.SendBlockEntityPacket(sp, Pos, PacketOpenConfig,
                Vintagestory.API.Util.SerializerUtil.Serialize(data));
        }
    }

    public override void OnReceivedServerPacket(int packetid, byte[] bytes)
    {
        // Runs on the client. An open dialog is refreshed in place; otherwise a new one is
        // created.
        if (packetid == PacketOpenConfig)
        {
            var data = Vintagestory.API.Util.SerializerUtil.Deserialize<NearPlayerConfigData>(bytes);
            var cfg = NearPlayerConfigSerializer.FromData(data);
            if (dlg != null && dlg.IsOpened())
            {
                dlg.UpdateFromServer(cfg, data.discoverableAchievements);
            }
            else
            {
                dlg = new NearPlayerConfigGui(Pos, Api as Vintagestory.API.Client.ICoreClientAPI)
                {
                    Config = cfg,
                    DiscoverableList = data.discoverableAchievements ?? ""
                };
                dlg.TryOpen();
                // Disposing and clearing the dialog on close makes the next open packet build a
                // fresh dialog.
                dlg.OnClosed += () => { dlg?.Dispose(); dlg = null; };
            }
        }
    }

    public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] bytes)
    {
        if (fromPlayer is not IServerPlayer sp) return;

        if (packetid == PacketSaveConfig)
        {
            // The privilege is checked again on the server, because any client can send this
            // packet.
            if (!sp.HasPrivilege(Privilege.controlserver)) return;
            var data = Vintagestory.API.Util.SerializerUtil.Deserialize<NearPlayerConfigData>(bytes);
            // The whole config is replaced, and MarkDirty persists it and syncs it to clients.
            config = NearPlayerConfigSerializer.FromData(data);
            MarkDirty();
        }
    }

    // ---- IPlayerProximityListener ----

    Vintagestory.API.MathTools.BlockPos IPlayerProximityListener.Position => Pos;
    /// <summary>
    /// Returns the current config radius, so a saved config changes the value the tracker gets.
    /// </summary>
    float IPlayerProximityListener.Radius => config.radius;

    void IPlayerProximityListener.OnPlayerEntered(IServerPlayer player)
    {
        if (Api == null || !Api.IsServer()) return;
        // Without an achievement id the block never triggers.
        if (string.IsNullOrWhiteSpace(config.achievementId)) return;
        // Each callback acts only in its own mode: enter events for OnEnter and stay events for
        // OnStay.
        if (config.triggerMode != NearPlayerTriggerMode.OnEnter) return;
        var sapi = Api as ICoreServerAPI;
        if (sapi == null) return;
        TryTrigger(player, sapi);
    }

    void IPlayerProximityListener.OnPlayerStayed(IServerPlayer player)
    {
        if (Api == null || !Api.IsServer()) return;
        if (string.IsNullOrWhiteSpace(config.achievementId)) return;
        if (config.triggerMode != NearPlayerTriggerMode.OnStay) return;
        var sapi = Api as ICoreServerAPI;
        if (sapi == null) return;
        TryTrigger(player, sapi);
    }

    // IPlayerProximityListener.OnPlayerExited — intentionally not used.
    void IPlayerProximityListener.OnPlayerExited(IServerPlayer player) { }

    // ---- Trigger logic ----

    private void TryTrigger(IServerPlayer sp, ICoreServerAPI sapi)
    {
        // Cooldowns are compared in wall-clock Unix seconds, so they keep running while the chunk
        // is unloaded.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Check per-player/global limits
        if (config.scope == NearPlayerScope.PerPlayer)
        {
            // A per-player one-time block triggers once for each UID, so two players each trigger
            // it once.
            if (config.oneTime && playerTriggered.Contains(sp.PlayerUID)) return;
            long cd;
            // The cooldown applies only when cooldownSeconds > 0. With 30 s and a trigger at 1000,
            // the stored value is 1030, so 1020 is blocked and 1030 passes.
            if (config.cooldownSeconds > 0f && playerCooldowns.TryGetValue(sp.PlayerUID, out cd) && now < cd) return;
            // The UID is recorded even when oneTime is false, so turning on oneTime later blocks
            // players who already triggered.
            playerTriggered.Add(sp.PlayerUID);
            // The fractional part is truncated, so 2.9 s gives a 2 s cooldown.
            playerCooldowns[sp.PlayerUID] = now + (long)config.cooldownSeconds;
        }
        else
        {
            if (config.oneTime && globalTriggered) return;
            if (config.cooldownSeconds > 0f && now < globalCooldownUntil) return;
            globalTriggered = true;
            globalCooldownUntil = now + (long)config.cooldownSeconds;
        }

        // State is recorded and marked dirty before the unlock, so a failed unlock still counts as
        // a trigger.
        MarkDirty();

        // Do particle effect
        SpawnTriggerParticles(sapi);

        try
        {
            var achievementSys = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
            // Unlocks silently, and the caught exception keeps a failure from escaping the tracker
            // callback.
            achievementSys?.AdminUnlock(sp, config.achievementId!, silent: true);
        }
        catch (Exception e) { QuestLog.Warning("quests/quest-events", "[NearPlayer] Failed to unlock achievement: {0}", e); }
    }

    private void SpawnTriggerParticles(ICoreServerAPI sapi)
    {
        // Particles are spawned only when particleType is set.
        if (string.IsNullOrWhiteSpace(config.particleType)) return;

        var centerPos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);
        var color = config.particleColor ?? DefaultParticleColor;
        // Packs the four components in array order, with the first in the top byte and the last in
        // the bottom byte.
        int argb = (color[0] << 24) | (color[1] << 16) | (color[2] << 8) | color[3];
        var minP = centerPos.AddCopy(-0.3, -0.3, -0.3);
        // Particles start within ±0.3 of the block centre and drift mostly upward.
        var maxP = centerPos.AddCopy(0.3, 0.3, 0.3);
        var minV = new Vintagestory.API.MathTools.Vec3f(-0.3f, 0.5f, -0.3f);
        var maxV = new Vintagestory.API.MathTools.Vec3f(0.3f, 1.5f, 0.3f);

        sapi.World.SpawnParticles(
            particleBuilder
                .Count(5, 15)
                .Color(argb)
                .Position(minP, maxP)
                .Velocity(minV, maxV)
                .Life(1.5f)
                .Gravity(-0.05f)
                .Size(0.3f, 0.8f)
                .Build(),
            null);
    }
}
