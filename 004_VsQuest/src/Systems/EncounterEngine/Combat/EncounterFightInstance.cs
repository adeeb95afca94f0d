/*
 * Holds one player's fight against one boss for a quest. It owns a FightSession, a challenge
 * status board, and a challenge engine built over both. Started, Finished and StartGameHours are
 * derived from the session. Start begins a fresh session, Reset clears session, statuses and
 * engine dirty state, and SoftReset clears only the timing and start fields. Restore reloads a
 * saved session, rolled challenges and statuses, then resumes timing from the saved duration.
 */
using System;
using System.Collections.Generic;
using VsQuest.Systems.Combat.Challenges;
using VsQuest.Systems.Combat;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine.Combat;

public class EncounterFightInstance
{
    public string QuestId { get; }
    public string PlayerUid { get; }
    public string BossKey { get; private set; }
    public int Variant { get; }
    public List<EncounterChallengeCondition> RolledChallenges { get; set; }

    public FightSession Session { get; }
    public ChallengeEngine ChallengeEngine { get; }
    public ChallengeStatusBoard StatusBoard { get; }
    public bool Started => Session?.Started ?? false;
    public bool Finished => Session?.Finished ?? false;
    public bool SoftResetted { get; private set; }
    /// <summary>
    /// Null until the session has started.
    /// </summary>
    public double? StartGameHours => Session?.Started == true ? Session.StartGameHours : null;

    private readonly ICoreServerAPI sapi;

    public EncounterFightInstance(
        string questId,
        string playerUid,
        string bossKey,
        int variant,
        ICoreServerAPI sapi)
    {
        QuestId = questId ?? throw new ArgumentNullException(nameof(questId));
        PlayerUid = playerUid ?? throw new ArgumentNullException(nameof(playerUid));
        BossKey = bossKey;
        Variant = variant;
        this.sapi = sapi;
        Session = new FightSession();
        StatusBoard = new ChallengeStatusBoard();
        // The engine gets these same session and board objects, so changes made through this
        // instance are visible to the engine.
        ChallengeEngine = new ChallengeEngine(Session, StatusBoard, sapi);
    }

    public void UpdateBossKey(string bossKey)
    {
        // The boss key can change only before the fight starts, and a blank key is ignored.
        if (!Started && !string.IsNullOrWhiteSpace(bossKey))
            BossKey = bossKey;
    }

    public void SetSoftResetted(bool value) => SoftResetted = value;

    public void Restore(FightSession savedSession, List<EncounterChallengeCondition> rolledChallenges,
        bool softResetted, Dictionary<string, ChallengeStatus> statuses)
    {
        if (savedSession != null) Session.CopyFrom(savedSession);
        // Timing resumes from the copied duration; without a saved session it uses the current
        // session's duration.
        Session.ResumeFromElapsedMs(Session.DurationMs);
        RolledChallenges = rolledChallenges ?? new List<EncounterChallengeCondition>();
        SetSoftResetted(softResetted);
        StatusBoard.ImportFrom(statuses);
    }

    public void Start(double nowHours, int variant, string firstAttackerUid)
    {
        // Does nothing once started. Otherwise it clears the soft-reset flag and wipes the session
        // before marking the new start.
        if (Session.Started) return;
        SoftResetted = false;
        Session.Reset();
        Session.MarkStarted(nowHours, variant, firstAttackerUid);
        Session.SetStartRealTime();
    }

    public void Finish(double nowHours)
    {
        if (Session.Finished) return;
        Session.MarkFinished(nowHours);
    }

    public void Reset()
    {
        Session.Reset();
        StatusBoard.Clear();
        ChallengeEngine.ClearDirty();
        SoftResetted = false;
    }

    public void SoftReset()
    {
        // Unlike Reset, this leaves the status board and every session field not listed here
        // untouched, so per-player totals and statuses carry over.
        Session.Started = false;
        Session.Finished = false;
        Session.DurationMs = 0;
        Session.StartGameHours = 0d;
        Session.EndGameHours = 0d;
        Session.FirstAttackerUid = null;
        Session.BossEnraged = false;
        SoftResetted = true;
        ChallengeEngine.ClearDirty();
    }

    public void FailAllChallengesForPlayer(string playerUid)
    {
        if (string.IsNullOrWhiteSpace(playerUid)) return;
        foreach (var key in ChallengeEngine.ActiveChallengeKeys)
        {
            var current = StatusBoard.GetStatus(playerUid, key);
            // Only challenges still pending become Failed; Passed and Failed results are kept.
            if (current != ChallengeStatus.Passed && current != ChallengeStatus.Failed)
                StatusBoard.SetStatus(playerUid, key, ChallengeStatus.Failed);
        }
    }
}
