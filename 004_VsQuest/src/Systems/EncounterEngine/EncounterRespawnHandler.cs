using System;
using System.Collections.Generic;
using VsQuest.Services;
using ArcanumLib.Geometry;
using VsQuest.Systems.Combat;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine;

/// <summary>
/// Respawn handling for one encounter instance tied to a single anchor block.
///
/// - Bound players who die respawn at a random safe spot within
///   <see cref="RespawnRadius"/> of the anchor.
/// - The player's own spawn is captured on death and restored on respawn
///   or when the player leaves.
/// - Optionally the player's diet is preserved across the respawn.
///
/// Disposal waits until all captured spawns have been restored.
/// </summary>
public class EncounterRespawnHandler : IDisposable
{
    private readonly ICoreServerAPI sapi;
    /// <summary>
    /// Uids are compared ignoring case here, while the registry compares them ordinally.
    /// </summary>
    private readonly Dictionary<string, BlockPos> boundPlayers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A uid is present here only between the capture on death and the restore. A null value means
    /// the player had no own spawn, and restoring it clears the spawn.
    /// </summary>
    private readonly Dictionary<string, PlayerSpawnPos> originalSpawns = new(StringComparer.OrdinalIgnoreCase);
    private bool disposed;
    /// <summary>
    /// Set by Dispose. The event handlers stay attached until originalSpawns is empty, so a dead
    /// player still gets their spawn restored.
    /// </summary>
    private bool pendingDispose;
    private readonly bool preserveDietOnDeath;

    /// <summary>Anchor position, also used as the respawn radius center.</summary>
    public BlockPos AnchorPos { get; private set; }

    /// <summary>
    /// Random safe radius around the anchor used for respawn placement.
    /// Defaults to 5 blocks.
    /// </summary>
    public float RespawnRadius { get; set; } = 5f;

    public EncounterRespawnHandler(
        ICoreServerAPI sapi,
        BlockPos anchorPos,
        float respawnRadius,
        bool preserveDietOnDeath = true)
    {
        this.sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
        AnchorPos = anchorPos ?? throw new ArgumentNullException(nameof(anchorPos));
        RespawnRadius = respawnRadius;
        this.preserveDietOnDeath = preserveDietOnDeath;

        // These handlers must be detached again. MaybeDispose does that only once disposal is
        // pending and no captured spawns remain.
        sapi.Event.PlayerRespawn += OnPlayerRespawn;
        sapi.Event.PlayerLeave += OnPlayerLeave;
    }

    /// <summary>Bind one player so this encounter's preset is used when they die.</summary>
    public void BindPlayer(string playerUid)
    {
        if (string.IsNullOrWhiteSpace(playerUid)) return;
        // The stored value is always the current anchor; only the key matters to callers such as
        // IsBound.
        boundPlayers[playerUid] = AnchorPos;
    }

    public void UnbindPlayer(string playerUid)
    {
        if (string.IsNullOrWhiteSpace(playerUid)) return;
        boundPlayers.Remove(playerUid);
        // Unbinding a player who died but has not respawned yet restores their spawn at once, so
        // it no longer depends on the respawn event.
        if (originalSpawns.ContainsKey(playerUid))
        {
            RestoreSpawn(playerUid);
            originalSpawns.Remove(playerUid);
        }
    }

    /// <summary>Restore the spawns of living players and release all bindings.</summary>
    public void UnbindAll()
    {
        // The keys are copied because RestoreSpawn removes entries during the loop. Dead or
        // offline players keep their entry, so the respawn or leave handler can finish the restore
        // and disposal.
        foreach (var uid in new List<string>(originalSpawns.Keys))
        {
            if (QuestOnlinePlayers.GetByUid(uid) is { Entity: { Alive: true } } player)
            {
                RestoreSpawn(uid, player);
            }
        }
        boundPlayers.Clear();
        MaybeDispose();
    }

    public bool IsBound(string playerUid)
    {
        if (string.IsNullOrWhiteSpace(playerUid)) return false;
        return boundPlayers.ContainsKey(playerUid);
    }

    public IReadOnlyCollection<string> GetBoundPlayerUids() => boundPlayers.Keys;

    /// <summary>
    /// Moves a bound player's spawn near the anchor on death. Returns true
    /// when the death was handled.
    /// </summary>
    public bool TryHandlePlayerDeath(EntityPlayer player)
    {
        if (player == null) return false;
        if (player.Player is not IServerPlayer serverPlayer) return false;
        var uid = serverPlayer.PlayerUID;
        // The diet is captured only for players bound to this encounter.
        if (!boundPlayers.ContainsKey(uid)) return false;

        if (preserveDietOnDeath)
            EncounterDietPreservation.CaptureDiet(serverPlayer);

        // Capture the player's own spawn so it can be restored later — unless a
        // leaked one-use spawn at this anchor is already pending; then only the
        // respawn point is moved and the original is not overwritten.
        if (!originalSpawns.ContainsKey(uid))
        {
            // A spawn the registry has already captured, or a one-use spawn in the anchor column,
            // is treated as already overridden. Capturing it as the player's own would make the
            // restore put them back at the anchor.
            var registryOwn = sapi?.ModLoader?.GetModSystem<EncounterRespawnRegistry>(true);
            var ownSpawn = PlayerOwnSpawn.Get(serverPlayer);
            var pendingWorldLeak = registryOwn?.HasPendingOriginal(uid) == true
                || (ownSpawn is { RemainingUses: 1 }
                    && ownSpawn.x == AnchorPos.X
                    && ownSpawn.z == AnchorPos.Z);
            if (pendingWorldLeak)
            {
                var randomAnchor = ComputeRespawnPosition();
                if (randomAnchor != null)
                {
                    try { serverPlayer.SetSpawnPosition(randomAnchor); }
                    catch (Exception ex)
                    {
                        QuestLog.Warning(
                            "encounter/combat",
                            "[EncounterRespawnHandler] Failed to overwrite anchor spawn for player '{0}': {1}",
                            uid, ex);
                    }
                }
                // In this case the death counts as handled even when no new position could be set,
                // and nothing is added to originalSpawns.
                return true;
            }
            // The capture happens before the new spawn is set, so a failure below leaves an entry
            // behind for the restore.
            originalSpawns[uid] = ownSpawn;
        }

        var respawnPos = ComputeRespawnPosition();
        if (respawnPos == null)
        {
            QuestLog.Warning(
                "encounter/combat",
                "[EncounterRespawnHandler] Failed to compute respawn position for player '{0}'",
                uid);
            // When false is returned, any spawn captured above stays recorded and is restored on
            // respawn or leave.
            return false;
        }

        try
        {
            serverPlayer.SetSpawnPosition(respawnPos);
        }
        catch (Exception ex)
        {
            QuestLog.Warning(
                "encounter/combat",
                "[EncounterRespawnHandler] Failed to set spawn position for player '{0}': {1}",
                uid, ex);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Compute a random spawn around the anchor on a local floor, falling back
    /// to the anchor column and finally to one block above the anchor.
    /// </summary>
    private PlayerSpawnPos ComputeRespawnPosition()
    {
        var anchor = AnchorPos;
        if (anchor == null) return null;

        var ba = sapi?.World?.BlockAccessor;
        var rand = sapi?.World?.Rand;
        if (ba == null || rand == null)
        {
            // Fallback: just land 1 above the anchor.
            return new PlayerSpawnPos(anchor.X, anchor.Y + 1, anchor.Z) { RemainingUses = 1 };
        }

        const int maxAttempts = 15;
        // The radius is at least 0.5. With the default 5 the minimum ring is min(1.5, 2.5) = 1.5
        // blocks, and with radius 2 it is 1.
        var minDist = Math.Max(0.5, RespawnRadius);
        var minRadialBeforeClamp = Math.Min(1.5, minDist * 0.5);
        var anchorVec = new Vec3d(anchor.X + 0.5, anchor.Y, anchor.Z + 0.5);

        // Sample offsets around the anchor until a floor is found.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var sample = PositionUtils.GetRandomHorizontalOffset(
                anchorVec,
                minRadialBeforeClamp,
                minDist,
                rand);
            var x = (int)Math.Floor(sample.X);
            var z = (int)Math.Floor(sample.Z);
            // The floor is searched within 3 blocks of the anchor's Y, so spots on distant ledges
            // or pits are rejected.
            if (TryFindLocalFloor(ba, new BlockPos(x, 0, z, anchor.dimension), anchor.Y, 3, out var feetY))
            {
                // A single use means the game falls back to its normal spawn after this respawn,
                // even when restoring the original fails.
                return new PlayerSpawnPos(x, feetY, z) { RemainingUses = 1 };
            }
        }

        // Last resort: center column at anchor Y.
        if (TryFindLocalFloor(
                ba,
                new BlockPos(anchor.X, 0, anchor.Z, anchor.dimension),
                anchor.Y,
                3,
                out var centerFeetY))
        {
            return new PlayerSpawnPos(anchor.X, centerFeetY, anchor.Z) { RemainingUses = 1 };
        }

        return new PlayerSpawnPos(anchor.X, anchor.Y + 1, anchor.Z) { RemainingUses = 1 };
    }

    /// <summary>
    /// Resolve a feet Y for <paramref name="pos"/> near the encounter anchor.
    /// </summary>
    private bool TryFindLocalFloor(
        IBlockAccessor ba,
        BlockPos pos,
        int anchorY,
        int maxDelta,
        out int feetY)
        => PositionUtils.TryFindLocalFloor(ba, pos, anchorY, maxDelta, out feetY);

    /// <summary>
    /// On respawn, restore the original spawn (so the next death uses the
    /// normal spawn). The current respawn position itself is the anchor-area
    /// spot computed in <see cref="TryHandlePlayerDeath"/>.
    /// </summary>
    private void OnPlayerRespawn(IServerPlayer player)
    {
        if (player == null) return;
        // Restore runs before the diet is restored and before MaybeDispose, so a pending disposal
        // can finish on the last respawn.
        if (originalSpawns.ContainsKey(player.PlayerUID))
            RestoreSpawn(player.PlayerUID, player);

        if (preserveDietOnDeath)
            EncounterDietPreservation.RestoreDiet(player);

        MaybeDispose();
    }

    /// <summary>
    /// When a bound player leaves the server, their spawn override is cleared so
    /// the next login does not spawn them at the anchor.
    /// </summary>
    private void OnPlayerLeave(IServerPlayer player)
    {
        if (player == null) return;
        // The spawn is put back when the player logs out, so their next login does not start at
        // the anchor.
        if (originalSpawns.ContainsKey(player.PlayerUID))
            RestoreSpawn(player.PlayerUID, player);

        if (preserveDietOnDeath)
            EncounterDietPreservation.Clear(player.PlayerUID);

        MaybeDispose();
    }

    private void RestoreSpawn(string playerUid, IServerPlayer player = null)
    {
        player ??= QuestOnlinePlayers.GetByUid(playerUid);
        // An offline player keeps their entry until they respawn or leave and a restore can run.
        if (player == null) return;
        if (originalSpawns.TryGetValue(playerUid, out var original))
        {
            // The entry is removed before the restore call, so a failure that throws is logged
            // once and not tried again.
            originalSpawns.Remove(playerUid);
            try
            {
                if (original != null)
                    player.SetSpawnPosition(original);
                else
                    player.ClearSpawnPosition();
            }
            catch (Exception ex)
            {
                QuestLog.Warning(
                    "encounter/combat",
                    "[EncounterRespawnHandler] Failed to restore original spawn for player '{0}': {1}",
                    playerUid, ex);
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

    public void Dispose()
    {
        // Repeat calls do nothing, including while disposal is still waiting for restores.
        if (disposed || pendingDispose) return;

        pendingDispose = true;
        UnbindAll();
    }

    private void MaybeDispose()
    {
        if (!pendingDispose || disposed) return;
        // Captured spawns are still waiting for restore, so the event handlers must stay attached.
        if (originalSpawns.Count > 0) return;

        disposed = true;
        if (sapi != null)
        {
            sapi.Event.PlayerRespawn -= OnPlayerRespawn;
            sapi.Event.PlayerLeave -= OnPlayerLeave;
        }
        boundPlayers.Clear();
    }
}
