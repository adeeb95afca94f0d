/*
 * Network messages for the encounter HUD, serialized with protobuf. The server fills one snapshot
 * per player with wave, mob, boss, participant, timer and challenge state, and the client HUD
 * reads it. Per-player stats and challenge progress travel as nested entry lists. The remove flag
 * lets the shared HUD sync code mark a snapshot as a removal.
 */
using System.Collections.Generic;
using ArcanumLib.Gui.Hud;
using ProtoBuf;

namespace VsQuest.Systems.EncounterEngine;

/// <summary>
/// The ProtoMember numbers, not field order, identify fields on the wire (e.g. totalMobCount is 18
/// and killedMobCount is 29), so both sides must agree on them and existing numbers must not be
/// reused for other fields.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class EncounterHudSnapshot : IHudSnapshot
{
    [ProtoMember(1)]
    public string? encounterId;
    [ProtoMember(2)]
    public int status;
    [ProtoMember(3)]
    public int currentWave;
    [ProtoMember(4)]
    public int totalWaves;
    [ProtoMember(5)]
    public string? difficultyId;
    [ProtoMember(6)]
    public long elapsedMs;
    [ProtoMember(7)]
    public long timeLimitMs;
    [ProtoMember(8)]
    public int aliveMobCount;
    [ProtoMember(18)]
    public int totalMobCount;
    [ProtoMember(29)]
    public int killedMobCount;
    [ProtoMember(9)]
    public bool bossWave;
    [ProtoMember(10)]
    public float bossHealthPercent;
    [ProtoMember(11)]
    public string? bossName;
    [ProtoMember(12)]
    public int aliveParticipants;
    [ProtoMember(13)]
    public int totalParticipants;
    [ProtoMember(14)]
    public long cooldownRemainingMs;
    [ProtoMember(15)]
    public int bestWave;
    [ProtoMember(16)]
    public long survivalMs;
    [ProtoMember(17)]
    public bool remove;
    [ProtoMember(19)]
    public float stormIntensity;
    [ProtoMember(20)]
    public bool secondaryBossWave;
    [ProtoMember(21)]
    public float secondaryBossHealthPercent;
    [ProtoMember(22)]
    public string? secondaryBossName;
    [ProtoMember(23)]
    public List<EncounterHudPlayerEntry> playerEntries = new List<EncounterHudPlayerEntry>();
    [ProtoMember(24)]
    public long resultHoldMs;
    [ProtoMember(25)]
    public long speedkillLimitMs;
    [ProtoMember(26)]
    public List<ChallengeEntry> challenges = new List<ChallengeEntry>();
    [ProtoMember(27)]
    public string? modifierName;
    [ProtoMember(28)]
    public bool passive;

    /// <summary>
    /// IHudSnapshot members that set and read the remove field.
    /// </summary>
    public void MarkRemoved() => remove = true;
    public bool IsRemoved() => remove;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class EncounterHudPlayerEntry
{
    [ProtoMember(1)]
    public string? name;
    [ProtoMember(2)]
    public int kills;
    [ProtoMember(3)]
    public float damageDealt;
    [ProtoMember(4)]
    public int deaths;
    [ProtoMember(5)]
    public bool isAlive;
    [ProtoMember(6)]
    public bool secondChanceUsed;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ChallengeEntry
{
    [ProtoMember(1)]
    public string? Key;
    [ProtoMember(2)]
    public VsQuest.Systems.Combat.ChallengeStatus Status;
    [ProtoMember(3)]
    public string? FailureReason;
    [ProtoMember(4)]
    public string? AbilityCode;
    /// <summary>
    /// Progress is a current and maximum count pair; nothing here keeps ProgressCurrent within
    /// ProgressMax.
    /// </summary>
    [ProtoMember(5)]
    public int ProgressCurrent;
    [ProtoMember(6)]
    public int ProgressMax;
    [ProtoMember(7)]
    public string? DisplayName;
}
