/*
 * Enumerates the spatial shapes an ability can use to select its targets.
 */
namespace VsQuest
{
    public enum AbilityTargeting
    {
        Self = 0,
        SingleTarget = 1,
        Radius = 2,
        Cone = 3,
        Line = 4,
        Ground = 5,
        EquippedItem = 6,
    }
}
