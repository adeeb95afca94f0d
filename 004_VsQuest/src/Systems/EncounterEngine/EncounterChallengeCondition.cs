using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest.Systems.EncounterEngine;

/// <summary>
/// A single post-fight challenge condition.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class EncounterChallengeCondition
{
    /// <summary>
    /// Condition kind.
    /// </summary>
    public string? type;

    /// <summary>Time-bounded conditions: threshold in minutes.</summary>
    public double thresholdMinutes;

    /// <summary>Maximum armor tier allowed in this challenge.</summary>
    public int maxArmorTier;

    /// <summary>Ability code the condition refers to.</summary>
    public string? abilityCode;

    /// <summary>
    /// Per-type parameter overrides.
    /// </summary>
    public Dictionary<string, string>? parameters;
}
