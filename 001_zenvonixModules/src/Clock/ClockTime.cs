/*
 * Turns calendar hours into a chime count from 1 to 12, where hours 0 and 12 give 12. It also
 * gives hand angles in radians that grow more negative as time advances.
 */
using System;
using Vintagestory.API.Common;

namespace zenvonix.Modules.Clock;

internal static class ClockTime
{
    internal static int GetChimeCount(long totalHour)
    {
        var displayHour = (int)((totalHour % 24 + 24) % 24);
        var count = displayHour % 12;
        return count == 0 ? 12 : count;
    }

    internal static float GetHourAngle(double totalHours)
    {
        // Decimal modulo keeps the remainder exact, and negative times wrap into 0 to 12.
        var value = (decimal)totalHours % 12m;
        if (value < 0m) value += 12m;
        return (float)(-(double)value / 12d * (MathF.PI * 2f));
    }

    internal static float GetMinuteAngle(double totalHours)
    {
        var value = ((decimal)totalHours % 1m) * 60m;
        if (value < 0m) value += 60m;
        return (float)(-(double)value / 60d * (MathF.PI * 2f));
    }
}
