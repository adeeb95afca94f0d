using System;

namespace zenvonix.Modules.Pets.Data;

/// <summary>
/// Lazy happiness math: stored value + timestamp, decay computed on read.
/// </summary>
public static class PetHappiness
{
    public const float Min = 0f;
    public const float Max = 100f;

    /// <summary>Happiness right now: stored value minus elapsed decay, clamped.</summary>
    public static float Current(float stored, double storedAtHours, double nowHours, float decayPerHour)
    {
        // A timestamp later than now counts as no time passed, so happiness never rises on its
        // own.
        double elapsed = Math.Max(0.0, nowHours - storedAtHours);
        return System.Math.Clamp(stored - decayPerHour * (float)elapsed, Min, Max);
    }

    public static float Add(float current, float delta)
        => System.Math.Clamp(current + delta, Min, Max);

    /// <summary>
    /// Chance-per-minute of rare idles at a given happiness. happyMultiplier 1 = flat (no scaling);
    /// >1 lifts the chance by up to that factor at full happiness, linear below.
    /// </summary>
    public static float RareIdleChancePerMinute(float happiness, float baseChance, float happyMultiplier)
        => baseChance * (1f + (happyMultiplier - 1f) * happiness / Max);
}
