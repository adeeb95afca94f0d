using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using ArcanumLib.Common;

namespace VsQuest.Altars.Effects;

/// <summary>
/// Registry for altar effect strategies. Maps effect IDs to factory functions.
/// </summary>
public static class AltarEffectRegistry
{
    /// <summary>
    /// Effect IDs are matched ignoring case; registering an ID again replaces its factory.
    /// </summary>
    private static readonly Dictionary<string, Func<IAltarEffectStrategy>> _factories =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Register an effect strategy factory.</summary>
    public static void Register(string id, Func<IAltarEffectStrategy> factory)
    {
        _factories[id] = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Create an effect strategy instance by ID.</summary>
    public static IAltarEffectStrategy? Create(string id)
    {
        // Each call builds a new instance, so per-player state inside a strategy is not shared
        // between altars.
        return _factories.TryGetValue(id, out var factory) ? factory() : null;
    }

    /// <summary>Check if an effect ID is registered.</summary>
    public static bool Exists(string id) => _factories.ContainsKey(id);

    /// <summary>Initialize default effect strategies.</summary>
    public static void InitializeDefaults()
    {
        Register("temporal-drain-reduction", () => new TemporalDrainReductionStrategy());
        Register("temporal-stability-suppression", () => new TemporalStabilitySuppressionStrategy(0f));
    }
}

/// <summary>
/// Healing effect: heals player over time while active.
/// Healing is applied on each update cycle.
/// </summary>
public sealed class HealingAltarEffectStrategy : IAltarEffectStrategy
{
    private readonly string _effectId;
    private readonly float _healAmount;

    public HealingAltarEffectStrategy(string effectId, float healAmount)
    {
        if (string.IsNullOrWhiteSpace(effectId))
            throw new ArgumentException("EffectId cannot be empty", nameof(effectId));
        
        _effectId = effectId;
        // A negative amount is clamped to 0, which makes Apply do nothing.
        _healAmount = Math.Max(0, healAmount);
    }

    public string EffectId => _effectId;

    public bool CanApplyTo(IServerPlayer player)
    {
        if (player?.Entity == null || !player.Entity.Alive) return false;
        return player.Entity.TryGetHealth(out _, out var current, out var max) && current < max;
    }

    public void Apply(IServerPlayer player)
    {
        if (player?.Entity == null || _healAmount <= 0) return;

        if (!player.Entity.TryGetHealth(out var health, out var currentHealth, out var maxHealth))
            return;

        if (health == null || currentHealth >= maxHealth) return;

        var newHealth = Math.Min(maxHealth, currentHealth + _healAmount);
        health.SetFloat("currenthealth", newHealth);
        // The path is marked dirty so the changed health is synced to clients.
        player.Entity.WatchedAttributes.MarkPathDirty("health");
    }

    public void Remove(IServerPlayer player)
    {
        // Healing doesn't need removal - it's exhaustible
    }
}

/// <summary>
/// Temporal drain reduction: sets the temporal blocker flag and a reduction value
/// on the player's watched attributes, restores own stability over time and
/// shows a status effect entry while active.
/// </summary>
public sealed class TemporalDrainReductionStrategy : IAltarEffectStrategy
{
    public string EffectId => "vsquest-altar-temporal-drain";

    const string AttrBlocker = "vsquest:temporalblocker";
    const string AttrBlockerReduction = "vsquest:temporalblockerred";

    /// <summary>
    /// Amount of own stability restored per second while the effect remains active.
    /// </summary>
    public double StabilityRestorePerSecond { get; set; } = 0.004;

    /// <summary>Blocker reduction fraction written to the player's entity attributes (0–1).</summary>
    public double DrainReductionFraction { get; set; } = 1.0;

    /// <summary>Stability added per stability pulse. 0 = pulse disabled.</summary>
    public double StabilityPulseAmount { get; set; } = 0;

    /// <summary>How often (ms) to apply the stability pulse. Default 60 seconds.</summary>
    public int StabilityPulseIntervalMs { get; set; } = 60_000;

    /// <summary>
    /// Both maps are keyed by player UID and hold per-player timing between Apply calls.
    /// </summary>
    readonly Dictionary<string, long> _lastApplyMs = new(StringComparer.Ordinal);
    readonly Dictionary<string, long> _nextPulseMs = new(StringComparer.Ordinal);

    public void Apply(IServerPlayer player)
    {
        if (player?.Entity == null) return;
        var tw = player.Entity.WatchedAttributes;
        // Activate the blocker flag
        if (!tw.GetBool(AttrBlocker, false))
        {
            tw.SetBool(AttrBlocker, true);
            tw.MarkPathDirty(AttrBlocker);
        }

        // Write reduction value
        float want = (float)DrainReductionFraction;
        // The value is written and marked dirty only when it differs, so it is not re-synced on
        // every update. The -1 default always counts as different.
        if (Math.Abs(tw.GetFloat(AttrBlockerReduction, -1f) - want) > 0.0001f)
        {
            tw.SetFloat(AttrBlockerReduction, want);
            tw.MarkPathDirty(AttrBlockerReduction);
        }

        RestoreStability(player);
        PulseStability(player);

        var hud = player.Entity.Api.ModLoader
            .GetModSystem<StatusEffectHudSystem>(true);
        hud?.Registry.AddOrRefresh(player.PlayerUID, new StatusEffectEntry
        {
            Id              = "temporal-blocker",
            DisplayName     = "brinevan:temporal-blocker",
            Description     = "brinevan:temporal-blocker-desc",
            ColorHex        = "#40D6E6",
            AbilityCode     = "temporalblocker",
            IsOnPlayer      = true,
            MaxDurationSec  = -1,
            RemainingSec    = -1,
        });
    }

    void RestoreStability(IServerPlayer player)
    {
        if (StabilityRestorePerSecond <= 0) return;

        var world = player.Entity?.World;
        if (world == null) return;

        var now = world.ElapsedMilliseconds;
        double delta;
        // The first Apply for a player only records a timestamp and restores nothing.
        if (_lastApplyMs.TryGetValue(player.PlayerUID, out var last))
            delta = (now - last) / 1000.0;
        else
            delta = 0;

        _lastApplyMs[player.PlayerUID] = now;
        if (delta <= 0) return;

        // A gap is capped at 30 seconds, so a long pause gives at most 0.12 stability at the
        // default rate.
        if (delta > 30) delta = 30;

        var beh = player.Entity.GetBehavior<
            Vintagestory.GameContent.EntityBehaviorTemporalStabilityAffected>();
        if (beh == null) return;

        if (beh.OwnStability >= 1.0) return;

        beh.OwnStability = Vintagestory.API.MathTools.GameMath.Clamp(
            beh.OwnStability + StabilityRestorePerSecond * delta, 0.0, 1.0);
    }

    void PulseStability(IServerPlayer player)
    {
        if (StabilityPulseAmount <= 0) return;

        var world = player.Entity?.World;
        if (world == null) return;

        var now = world.ElapsedMilliseconds;
        // With no stored time the pulse fires at once. The next time is set before the stability
        // check, so a full player still waits a full interval.
        if (_nextPulseMs.TryGetValue(player.PlayerUID, out var nextPulseMs) && now < nextPulseMs)
            return;

        _nextPulseMs[player.PlayerUID] = now + StabilityPulseIntervalMs;

        var beh = player.Entity!.GetBehavior<
            Vintagestory.GameContent.EntityBehaviorTemporalStabilityAffected>();
        if (beh == null || beh.OwnStability >= 1.0) return;

        beh.OwnStability = Vintagestory.API.MathTools.GameMath.Clamp(
            beh.OwnStability + StabilityPulseAmount, 0.0, 1.0);
    }

    public void Remove(IServerPlayer player)
    {
        if (player == null) return;
        // Restore timing is cleared even without an entity, so a later activation starts a fresh
        // interval instead of catching up on the gap.
        _lastApplyMs.Remove(player.PlayerUID);
        if (player.Entity == null) return; // ← player disconnected or entity unloaded   
        player.Entity.WatchedAttributes.SetBool(AttrBlocker, false);
        player.Entity.WatchedAttributes.MarkPathDirty(AttrBlocker);
        player.Entity.WatchedAttributes.RemoveAttribute(AttrBlockerReduction);
        player.Entity.WatchedAttributes.MarkPathDirty(AttrBlockerReduction);

        var hud = player.Entity.Api.ModLoader
            .GetModSystem<StatusEffectHudSystem>(true);
        hud?.Registry.Remove(player.PlayerUID, "temporal-blocker");
    }

    public bool CanApplyTo(IServerPlayer player) => true;
}

/// <summary>
/// Temporal Stability suppression: sets the player's "temporalstabilitymult" stat
/// to the configured multiplier while active.
/// </summary>
public sealed class TemporalStabilitySuppressionStrategy : IAltarEffectStrategy
{
    public string EffectId => "vsquest-altar-temporal-stability-suppress";

    public float StabilityMultiplier { get; set; } = 0f;

    public TemporalStabilitySuppressionStrategy(float stabilityMultiplier = 0f)
    {
        StabilityMultiplier = stabilityMultiplier;
    }

    public void Apply(IServerPlayer player)
    {
        // The stat entry is keyed by EffectId, so Remove clears only this strategy's modifier.
        player.Entity.Stats.Set("temporalstabilitymult", EffectId, StabilityMultiplier, true);
    }

    public void Remove(IServerPlayer player)
    {
        player.Entity.Stats.Remove("temporalstabilitymult", EffectId);
    }

    public bool CanApplyTo(IServerPlayer player) => true;
}
