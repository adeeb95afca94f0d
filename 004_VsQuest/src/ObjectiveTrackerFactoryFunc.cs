/*
 * Delegate that builds an objective tracker from one Objective.
 */
namespace VsQuest
{
    public delegate IObjectiveTracker ObjectiveTrackerFactoryFunc(Objective objective);
}
