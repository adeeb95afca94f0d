using System;
using System.Collections.Generic;
using VsQuest.Systems.EncounterEngine;
using Vintagestory.API.Common;

namespace VsQuest.Systems.EncounterEngine;

/// <summary>
/// Encounter mode factory registry. A mode id is mapped to a factory that
/// creates the mode.
///
/// Built-in modes:
///   - "ambient"   → AmbientEncounterMode
///   - "instanced" → InstancedEncounterMode
///   - "region"    → RegionControlMode
///
/// Further modes can be added via
/// <see cref="Register"/>.
/// </summary>
public static class EncounterModeRegistry
{
    public delegate IEncounterMode ModeFactory();

    /// <summary>
    /// Mode ids are matched ignoring case, so "Region" and "region" resolve to the same factory.
    /// </summary>
    private static readonly Dictionary<string, ModeFactory> factories =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Built-ins are registered before any outside Register call, so a later call with the same id
    /// replaces them.
    /// </summary>
    static EncounterModeRegistry()
    {
        // Built-in modes.
        Register("ambient", () => new AmbientEncounterMode());
        Register("instanced", () => new InstancedEncounterMode());
        Register("region", () => new RegionControlMode());
    }

    /// <summary>
    /// Register or override a mode id with its factory. Replaces any prior
    /// registration silently.
    /// </summary>
    public static void Register(string modeId, ModeFactory factory)
    {
        // A blank id or null factory is ignored without error, and any earlier registration stays
        // in place.
        if (string.IsNullOrWhiteSpace(modeId) || factory == null) return;
        factories[modeId] = factory;
    }

    /// <summary>
    /// Create a mode instance by id. Falls back to <c>"instanced"</c> when
    /// the id is empty or unknown; an unknown id is logged as a warning.
    /// </summary>
    public static IEncounterMode Create(string modeId, ILogger logger = null)
    {
        // A blank id falls back to instanced without a warning; only an unknown non-blank id is
        // logged.
        if (string.IsNullOrWhiteSpace(modeId)) return new InstancedEncounterMode();
        // Each call invokes the factory, so every caller gets whatever instance the factory
        // returns, not one cached instance.
        if (factories.TryGetValue(modeId, out var factory)) return factory();
        logger?.Warning(
            "[EncounterModeRegistry] Unknown mode '{0}', falling back to instanced.",
            modeId);
        return new InstancedEncounterMode();
    }

    /// <summary>True when a factory is registered for <paramref name="modeId"/>.</summary>
    public static bool HasMode(string modeId)
        => !string.IsNullOrWhiteSpace(modeId) && factories.ContainsKey(modeId);
}
