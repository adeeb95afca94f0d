// Stand-in of the game's type Vintagestory.Common.GameCalendar: the world's calendar, driven by the host's clock from the hours the save left it at.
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

namespace Vintagestory.Common
{
    /// <summary>
    /// Derives every date from StartTotalHours plus the clock's milliseconds, at 60 game seconds
    /// per real second, so 60000 ms adds 1 hour.
    /// </summary>
    public class GameCalendar : IGameCalendar
    {
        readonly Func<long> clock;
        public double StartTotalHours = 24 * 9 * 4 + 8;
        public GameCalendar(Func<long> clock) { this.clock = clock; }
        public float SpeedOfTime => 60;
        public float HoursPerDay => 24;
        public int DaysPerMonth => 9;
        public int DaysPerYear => DaysPerMonth * 12;
        public double TotalHours => StartTotalHours + clock() / 1000.0 * SpeedOfTime / 3600.0;
        public double TotalDays => TotalHours / HoursPerDay;
        public float HourOfDay => (float)(TotalHours % HoursPerDay);
        public int DayOfYear => (int)(TotalDays % DaysPerYear);
        public int Year => (int)(TotalDays / DaysPerYear);
        public int Month => DayOfYear / DaysPerMonth + 1;
        public EnumSeason GetSeason(BlockPos pos) => (EnumSeason)((Month - 1) / 3 % 4);
    }
}
