namespace GondolaCableCar;

/// <summary>Revisioned selection key for a planner node on a route.</summary>
internal readonly record struct PlannerSelection(string RouteId, string NodeId, long Revision)
{
   /// <summary>
   /// Revision is ignored here; whitespace-only route or node ids count as unset.
   /// </summary>
   internal bool IsSet => !string.IsNullOrWhiteSpace(RouteId) && !string.IsNullOrWhiteSpace(NodeId);
}

/// <summary>Revisioned selection key for a cable spool node on a route.</summary>
internal readonly record struct CableSpoolSelection(string RouteId, string NodeId, long Revision)
{
   /// <summary>
   /// Same rule as the planner key: both ids must contain non-whitespace text.
   /// </summary>
   internal bool IsSet => !string.IsNullOrWhiteSpace(RouteId) && !string.IsNullOrWhiteSpace(NodeId);
}
