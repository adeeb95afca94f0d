/*
 * Fixes the showcase slot cap at three as a compile-time constant.
 */
namespace VsQuest.Achievements
{
    public static class ShowcaseLimits
    {
        public const int MaxShowcaseSlots = 3;
    }
}
