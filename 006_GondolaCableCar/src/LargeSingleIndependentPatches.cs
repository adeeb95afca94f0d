/*
 * Holds an always-on switch for the large-station planner and a planning view. The view indexes
 * nodes and predecessor ids by ordinal string key, next to a list of cable edges.
 */
using Cairo;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

/// <summary>Gate for the large-station planner.</summary>
internal static class LargeSingleAvailability
{
    internal static bool Planner => true;
}

internal sealed class LargeSinglePlanningView
{
    internal readonly Dictionary<string, LargeSingleNode> Nodes = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, string> Previous = new(StringComparer.Ordinal);
    internal readonly List<RouteEdgeRecord> Cables = new();
    /// <summary>
    /// An unknown id yields the type's default instead of throwing.
    /// </summary>
    internal LargeSingleNode Find(string id) => Nodes.GetValueOrDefault(id);
}
