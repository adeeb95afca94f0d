// Stand-in of the game's type Vintagestory.API.Common.IGameCalendar: the world's calendar, driven by the host's ticks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public interface IGameCalendar
    {
        long ElapsedSeconds => (long)(TotalHours * 3600);
        double TotalHours { get; }
        double TotalDays { get; }
        /// <summary>Days passed since the world's start.</summary>
        double ElapsedDays => TotalDays;
        float HourOfDay { get; }
        int DayOfYear { get; }
        int Year { get; }
        int Month { get; }
        EnumMonth MonthName => (EnumMonth)Month;
        /// <summary>The moon goes through its eight phases once a month.</summary>
        EnumMoonPhase MoonPhase => (EnumMoonPhase)((int)(TotalDays % DaysPerMonth / DaysPerMonth * 8) % 8);
        int DaysPerYear { get; }
        int DaysPerMonth { get; }
        float HoursPerDay { get; }
        float SpeedOfTime { get; }
        /// <summary>The stand-in's clock already runs at SpeedOfTime, so its extra multiplier is 1.</summary>
        float CalendarSpeedMul => 1f;
        EnumSeason GetSeason(BlockPos pos);
    }
}
