/*
 * Keeps per-anchor respawn settings keyed by block position and, when a player dies inside an
 * anchor's arena, points that player's spawn at the nearest anchor's floor for a single use.
 * Before overriding the spawn, it stores the player's own spawn in originalSpawns; the respawn and
 * leave events hand it back through RestoreSpawn, and Dispose restores all pending entries.
 * EncounterRespawnHandler asks HasPendingOriginal so it does not overwrite a spawn this registry
 * already captured. On connect, a leaked world spawn is cleared unless a capture is still pending.
 */
using System;
using System.Collections.Generic;
using VsQuest.Services;
using ArcanumLib.Geometry;
using VsQuest.Harmony;
using VsQuest.Systems.Combat;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine;

/// <summary>
/// Per-fight anchors and respawn checkpoints. A death inside an arena
/// respawns at that fight's own anchor point.
///
/// Original spawn state is captured per player so natural deaths outside
/// encounters still go to their own spawn.
/// </summary>
public class EncounterRespawnRegistry : ModSystem
{
    private ICoreServerAPI sapi;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        sapi.Event.PlayerRespawn += OnPlayerRespawn;
        sapi.Event.PlayerLeave += OnPlayerLeave;
        // Runs when a player finishes connecting, which is where a spawn point left over from an
        // earlier session is cleaned up.
        sapi.Event.PlayerNowPlaying += ClearLeakedWorldSpawn;
    }

    /// <summary>
    /// A bare connect clears any leaked world spawn left behind;
    /// skipped while an encounter owns the player's spawn.
    /// </summary>
    private void ClearLeakedWorldSpawn(IServerPlayer player)
    {
        // A pending capture means the current spawn is the anchor spawn for an upcoming respawn,
        // so clearing it here would send that player to the wrong place.
        if (player == null || originalSpawns.ContainsKey(player.PlayerUID)) return;
        try
        {
            if (!PlayerOwnSpawn.IsLeakedWorldSpawn(sapi, PlayerOwnSpawn.Get(player))) return;
            player.ClearSpawnPosition();
            sapi.Logger.Notification("[EncounterRespawnRegistry] Cleared leaked world-spawn respawn point of {0}", player.PlayerName);
        }
        catch (Exception ex) { QuestLog.Swallow(ex, "encounter/combat", "[EncounterRespawnRegistry]"); }
    }

    public override void Dispose()
    {
        if (sapi != null)
        {
            sapi.Event.PlayerRespawn -= OnPlayerRespawn;
            sapi.Event.PlayerLeave -= OnPlayerLeave;
            sapi.Event.PlayerNowPlaying -= ClearLeakedWorldSpawn;
            // Iterates a copy of the keys because RestoreSpawn removes entries, and removing from
            // a dictionary while enumerating it throws. Offline players are skipped by
            // RestoreSpawn and then dropped by the Clear below.
            foreach (var uid in new List<string>(originalSpawns.Keys))
            {
                RestoreSpawn(uid);
            }
            originalSpawns.Clear();
        }

        base.Dispose();
    }

    public void RegisterAnchor(BlockPos pos, float yOffset, bool keepInventory, float respawnRadius = 5f, int spawnDelayMs = 500, bool pvpDisabled = false, bool preserveDiet = true, float arenaRadius = -1f)
    {
        if (pos == null) return;
        // A fresh BlockPos becomes the key, so the caller can reuse or change pos without altering
        // the stored key. Registering the same position again replaces the earlier settings.
        var key = new BlockPos(pos.X, pos.Y, pos.Z, pos.dimension);
        anchorsByPos[key] = new AnchorEntry
        {
            yOffset = yOffset,
            keepInventory = keepInventory,
            respawnRadius = respawnRadius,
            spawnDelayMs = spawnDelayMs,
            pvpDisabled = pvpDisabled,
            preserveDiet = preserveDiet,
            // A non-positive arena radius means "use the default".
            arenaRadius = arenaRadius
        };
    }

    public void UnregisterAnchor(BlockPos pos)
    {
        if (pos == null) return;
        var key = new BlockPos(pos.X, pos.Y, pos.Z, pos.dimension);
        anchorsByPos.Remove(key);
    }

    /// <summary>
    /// True when any anchor in <paramref name="pos"/>'s dimension disables
    /// PvP and <paramref name="pos"/> is inside that anchor's arena.
    /// </summary>
    public bool IsPvPDisabledNear(EntityPos pos)
    {
        if (pos == null || sapi == null) return false;
        foreach (var kvp in anchorsByPos)
        {
            var anchor = kvp.Key;
            var cfg = kvp.Value;
            if (anchor == null || cfg == null || !cfg.pvpDisabled) continue;
            if (anchor.dimension != pos.Dimension) continue;

            var dx = anchor.X + 0.5 - pos.X;
            var dy = anchor.Y + 0.5 - pos.Y;
            var dz = anchor.Z + 0.5 - pos.Z;
            // Falls back to respawnRadius here, while TryFindNearestAnchor falls back to 40.
            // Example: respawnRadius 5 and arenaRadius -1 give 25; a player offset by (3, 0, 4)
            // from the block centre gives 9 + 0 + 16 = 25, which counts as inside.
            var arena = cfg.arenaRadius > 0 ? cfg.arenaRadius : cfg.respawnRadius;
            var arenaR2 = arena * arena;
            if ((dx * dx + dy * dy + dz * dz) <= arenaR2) return true;
        }
        return false;
    }

    /// <summary>True when <paramref name="uid"/> has a captured spawn awaiting restore.</summary>
    public bool HasPendingOriginal(string uid) =>
        !string.IsNullOrEmpty(uid) && originalSpawns.ContainsKey(uid);

    /// <summary>Server-side hook for a player death near a registered anchor.</summary>
    public bool TryHandlePlayerDeath(EntityPlayer player)
    {
        if (sapi == null || player?.Player == null || player.Pos == null) return false;

        var playerUid = player.Player.PlayerUID;
        if (string.IsNullOrWhiteSpace(playerUid)) return false;

        // Only anchors in the player's dimension and within their arena radius qualify.
        if (!TryFindNearestAnchor(player.Pos, out var pos, out var cfg)) return false;

        var serverPlayer = player.Player as IServerPlayer;
        if (serverPlayer == null) return false;

        // Only the first capture is kept, so a second death before respawn does not replace the
        // real spawn with the anchor spawn.
        if (!originalSpawns.ContainsKey(playerUid))
        {
            // Remember the player's own respawn point so it can be put back later.
            originalSpawns[playerUid] = PlayerOwnSpawn.Get(serverPlayer);
        }

        // Spawn feet: prefer the local terrain floor at the anchor column so
        // respawn is at the fight's own ground level.
        var spawnY = pos.Y + 1 + (int)cfg.yOffset;
        // Without a block accessor or a floor within 4 blocks of the anchor Y, spawnY stays at
        // anchor Y + 1 + offset. Example: anchor Y 100 with yOffset 1.7 gives 102, since the cast
        // truncates 1.7 to 1; a floor found at feet 98 gives 99.
        var ba = sapi.World?.BlockAccessor;
        if (ba != null
            && PositionUtils.TryFindLocalFloor(
                ba,
                new BlockPos(pos.X, 0, pos.Z, pos.dimension),
                pos.Y,
                4,
                out var localFeet))
        {
            spawnY = localFeet + (int)cfg.yOffset;
        }

        try
        {
            // With RemainingUses set to 1, the anchor spawn serves one respawn before the game
            // stops using it.
            serverPlayer.SetSpawnPosition(new PlayerSpawnPos(pos.X, spawnY, pos.Z)
            {
                RemainingUses = 1
            });
        }
        catch (Exception ex)
        {
            QuestLog.Warning(
                "encounter/combat",
                "[EncounterRespawnRegistry] Failed to set spawn position for player '{0}': {1}",
                playerUid, ex);
            // The captured original stays in originalSpawns and is still restored on respawn or
            // leave.
            return false;
        }

        if (cfg.keepInventory)
        {
            // Marks a one-time keep-inventory for the next death of this player only.
            QuestItemNoDropOnDeathPatch.SetKeepInventoryOnce(playerUid);
        }

        if (cfg.preserveDiet)
        {
            EncounterDietPreservation.CaptureDiet(serverPlayer);
        }

        return true;
    }

    private void OnPlayerRespawn(IServerPlayer player)
    {
        if (sapi == null || player == null) return;

        var uid = player.PlayerUID;
        if (string.IsNullOrWhiteSpace(uid)) return;

        if (originalSpawns.ContainsKey(uid))
            RestoreSpawn(uid, player);

        // Called on every respawn, not only after an anchor death.
        EncounterDietPreservation.RestoreDiet(player);

        // Every respawn is marked for respawn protection, whichever spawn was used.
        RespawnProtection.Mark(player);
    }

    private void OnPlayerLeave(IServerPlayer player)
    {
        if (sapi == null || player == null) return;

        var uid = player.PlayerUID;
        if (string.IsNullOrWhiteSpace(uid)) return;

        if (originalSpawns.ContainsKey(uid))
            RestoreSpawn(uid, player);

        EncounterDietPreservation.Clear(uid);
        // Drops any keep-inventory flag that was not used, so it does not carry over to a later
        // session.
        QuestItemNoDropOnDeathPatch.ClearKeepInventoryOnce(uid);
    }

    private void RestoreSpawn(string uid, IServerPlayer player = null)
    {
        player ??= QuestOnlinePlayers.GetByUid(uid);
        // An offline player keeps the entry in originalSpawns until a later call finds them
        // online.
        if (player == null) return;

        if (originalSpawns.TryGetValue(uid, out var original))
        {
            // The entry is removed before the spawn is set, so a throwing call is logged once and
            // not retried.
            originalSpawns.Remove(uid);
            try
            {
                // A null original means the player had no spawn of their own, so the override is
                // cleared rather than replaced.
                if (original != null)
                    player.SetSpawnPosition(original);
                else
                    player.ClearSpawnPosition();
            }
            catch (Exception ex)
            {
                QuestLog.Warning(
                    "encounter/combat",
                    "[EncounterRespawnRegistry] Failed to restore original spawn for player '{0}': {1}",
                    uid, ex);
            }
        }
    }

    private static PlayerSpawnPos ToPlayerSpawnPos(FuzzyEntityPos pos)
    {
        if (pos == null) return null;
        return new PlayerSpawnPos(
            (int)Math.Floor(pos.X),
            (int)Math.Floor(pos.Y),
            (int)Math.Floor(pos.Z))
        {
            RemainingUses = pos.UsesLeft
        };
    }

    /// <summary>
    /// Settings stored per anchor by RegisterAnchor. A non-positive arenaRadius falls back to a
    /// default that depends on the caller.
    /// </summary>
    private sealed class AnchorEntry
    {
        public float yOffset;
        public bool keepInventory;
        public float respawnRadius = 5f;
        public int spawnDelayMs = 500;
        public bool pvpDisabled;
        public bool preserveDiet = true;
        public float arenaRadius = -1f;
    }

    private readonly Dictionary<BlockPos, AnchorEntry> anchorsByPos = new();
    /// <summary>
    /// Keys are compared case-sensitively here, unlike the case-insensitive maps in
    /// EncounterRespawnHandler.
    /// </summary>
    private readonly Dictionary<string, PlayerSpawnPos> originalSpawns =
        new(StringComparer.Ordinal);

    private bool TryFindNearestAnchor(EntityPos playerPos, out BlockPos pos, out AnchorEntry cfg)
    {
        pos = null;
        cfg = null;
        if (playerPos == null) return false;

        BlockPos best = null;
        AnchorEntry bestCfg = null;
        var bestSqDist = double.MaxValue;

        foreach (var kvp in anchorsByPos)
        {
            var anchor = kvp.Key;
            if (anchor == null || anchor.dimension != playerPos.Dimension) continue;

            var ae = kvp.Value;
            if (ae == null) continue;

            var dx = anchor.X + 0.5 - playerPos.X;
            var dy = anchor.Y + 0.5 - playerPos.Y;
            var dz = anchor.Z + 0.5 - playerPos.Z;
            var sqDistance = dx * dx + dy * dy + dz * dz;

            // Example: with no arena radius set, the limit is 40, so an anchor whose centre is 41
            // blocks away is ignored.
            var arena = ae.arenaRadius > 0 ? ae.arenaRadius : 40.0;
            if (sqDistance > arena * arena) continue;

            // The strict less-than keeps the first anchor enumerated when two are at equal
            // distance.
            if (sqDistance < bestSqDist)
            {
                bestSqDist = sqDistance;
                best = anchor;
                bestCfg = ae;
            }
        }

        if (best != null)
        {
            pos = best;
            cfg = bestCfg;
            return true;
        }

        return false;
    }
}
