/*
 * Routes combat events for a player to that player's started fight instances, either one instance
 * by quest id or all of them, through the challenge manager. It logs any exception from an
 * instance and does not pass it on. It also answers whether a player is fighting alone within a
 * radius, and schedules or cancels a boss soft reset through the context's callback hooks. Dispose
 * only sets a flag that stops event dispatch and soft-reset scheduling.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Systems.Combat;
using System;
using VsQuest.Services;

namespace VsQuest.Systems.EncounterEngine.Combat;

public class EncounterCombatRouter : IDisposable
{
    private readonly ICoreServerAPI sapi;
    private readonly EncounterCombatContext context;
    private readonly EncounterFightInstanceManager instances;
    private readonly EncounterChallengeManager challengeManager;
    private readonly System.Func<string, string> getQuestIdForBossKey;
    /// <summary>
    /// Once set, dispatch and CheckSoftReset return early; IsSoloEnforced and CancelSoftReset do
    /// not check it.
    /// </summary>
    private bool disposed;

    public EncounterCombatRouter(
        ICoreServerAPI sapi,
        EncounterCombatContext context,
        EncounterFightInstanceManager instances,
        EncounterChallengeManager challengeManager,
        System.Func<string, string> getQuestIdForBossKey)
    {
        this.sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
        this.context = context ?? throw new ArgumentNullException(nameof(context));
        this.instances = instances ?? throw new ArgumentNullException(nameof(instances));
        this.challengeManager = challengeManager ?? throw new ArgumentNullException(nameof(challengeManager));
        this.getQuestIdForBossKey = getQuestIdForBossKey;
    }

    public void Start() { }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
    }

    public void DispatchEvent(string playerUid, string questId, CombatEvent ev)
    {
        if (disposed || string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId)) return;
        var instance = instances.TryGet(questId, playerUid);
        if (instance == null || !instance.Started) return;
        DispatchToInstance(instance, playerUid, ev);
    }

    public void DispatchEventToPlayer(string playerUid, CombatEvent ev)
    {
        if (disposed || string.IsNullOrWhiteSpace(playerUid)) return;
        // A player can be in several instances at once; each started one receives its own copy of
        // the event.
        foreach (var instance in instances.GetAllForPlayer(playerUid))
        {
            if (instance?.Started != true) continue;
            DispatchToInstance(instance, playerUid, ev);
        }
    }

    private void DispatchToInstance(EncounterFightInstance instance, string playerUid, CombatEvent ev)
    {
        // Exceptions are logged and not rethrown, so in DispatchEventToPlayer a failing instance
        // does not stop the others from getting the event.
        try { challengeManager.DispatchEvent(instance, in ev); }
        catch (Exception ex) { QuestLog.Warning("encounter/combat", "[EncounterCombatRouter] Failed to dispatch event {0}: {1}", new object[]{ev.Type, ex}); }
    }

    public bool IsSoloEnforced(string playerUid, string questId, float radius = 32f)
    {
        if (string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId)) return false;
        var instance = instances.TryGet(questId, playerUid);
        // A player with no started instance, or who is offline, counts as not solo.
        if (instance == null || !instance.Started) return false;
        var player = QuestOnlinePlayers.GetByUid(playerUid);
        if (player?.Entity == null) return false;
        var pos = player.Entity.Pos.XYZ;
        int enforcers = 0;
        float r = radius;
        foreach (var p in BossBehaviorUtils.GetOnlinePlayersAround(sapi, pos, r, r))
        {
            if (p is not IServerPlayer entity) continue;
            if (string.Equals(entity.PlayerUID, playerUid, StringComparison.OrdinalIgnoreCase)) continue;
            if (entity.Entity == null) continue;
            var dx = entity.Entity.Pos.X - pos.X;
            var dy = entity.Entity.Pos.Y - pos.Y;
            var dz = entity.Entity.Pos.Z - pos.Z;
            // The helper's search is refined by a true sphere test. With radius 32, another player
            // at dx 30, dz 20 gives 900 + 400 = 1300 > 1024 and is not counted.
            if ((dx * dx + dy * dy + dz * dz) <= radius * radius) enforcers++;
        }
        return enforcers == 0;
    }

    public void CheckSoftReset(string bossKey, double nowHours)
    {
        if (disposed || string.IsNullOrWhiteSpace(bossKey)) return;
        var entry = context.FindBoss?.Invoke(bossKey);
        if (entry == null) return;
        var idle = entry.GetSoftResetIdleHours(context.BossConfig);
        // The idle time comes from the boss entry read against the shared BossConfig.
        if (idle <= 0d) return;  // 0 or negative = disabled
        var entity = context.EntityTracker?.GetTrackedEntity(bossKey);
        if (entity == null || !entity.Alive) return;
        // The deadline is current game hours plus the idle time; for example, 100.0 + 0.5
        // schedules 100.5. It is set only while the boss is tracked and alive.
        context.ScheduleSoftReset?.Invoke(bossKey, nowHours + idle);
    }

    public void CancelSoftReset(string bossKey)
    {
        context.CancelScheduledSoftReset?.Invoke(bossKey);
    }
}
