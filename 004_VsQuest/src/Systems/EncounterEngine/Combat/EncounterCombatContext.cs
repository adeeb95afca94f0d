/*
 * Bundles the shared dependencies and callback hooks that the encounter combat classes share:
 * challenge config and definitions, the boss entity tracker, the modifier system and an
 * attribute-key prefix. The delegates and BossConfig are public mutable fields set after
 * construction, so callers must check them for null.
 */
using System;
using System.Collections.Generic;
using VsQuest.Systems.Combat;
using VsQuest.Systems.BossLifecycle;
using VsQuest.Systems.Modifiers;
using VsQuest.Systems.Tracking;

namespace VsQuest.Systems.EncounterEngine.Combat;

public class EncounterCombatContext
{
    public readonly string AttrPrefix;
    public readonly IChallengeConfigProvider ChallengeConfig;
    public readonly Dictionary<string, ChallengeDefinition> ChallengeDefinitions;
    public readonly BossEntityTracker EntityTracker;
    public readonly TemporaryModifierSystem ModifierSystem;
    /// <summary>
    /// Each hook may be unset; EncounterCombatRouter calls them with ?.Invoke, so an unset hook
    /// does nothing.
    /// </summary>
    public Action<string, double> ScheduleSoftReset;
    public Action<string> CancelScheduledSoftReset;
    public Func<string, string, string, int, List<EncounterChallengeCondition>> ResolveRolledChallenges;
    public Func<string> GetActiveModifierKey;
    public Func<string, IEncounterBossEntry> FindBoss;
    public object BossConfig;

    public EncounterCombatContext(
        string attrPrefix,
        IChallengeConfigProvider challengeConfig,
        Dictionary<string, ChallengeDefinition> challengeDefinitions,
        BossEntityTracker entityTracker,
        TemporaryModifierSystem modifierSystem)
    {
        // Null prefix falls back to the default, so AttrKey("x") gives
        // "brinevan:encounter:x".
        AttrPrefix = attrPrefix ?? "brinevan:encounter";
        ChallengeConfig = challengeConfig;
        ChallengeDefinitions = challengeDefinitions;
        EntityTracker = entityTracker;
        ModifierSystem = modifierSystem;
    }

    /// <summary>
    /// Joins prefix and suffix with one colon and adds no check of its own, so a null suffix gives
    /// a key ending in ":".
    /// </summary>
    public string AttrKey(string suffix) => AttrPrefix + ":" + suffix;
}
