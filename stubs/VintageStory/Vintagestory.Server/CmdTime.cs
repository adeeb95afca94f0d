// Stand-in of the game's /time command in its plain form: 'add <hours>' moves the world's calendar forward (admins, the time privilege).
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    public class CmdTime
    {
        readonly ServerMain server;
        public CmdTime(ServerMain server)
        {
            this.server = server;
            var api = server.ServerApi;
            var parsers = api.ChatCommands.Parsers;
            api.ChatCommands.Create("time")
                .WithDescription("Moves the world's time forward")
                .RequiresPrivilege(Privilege.time)
                .BeginSubCommand("add")
                    .WithDescription("Adds the given game hours to the calendar")
                    .WithArgs(parsers.Float("hours"))
                    .HandleWith(args => Add((float)args[0]))
                .EndSubCommand();
        }

        /// <summary>Moves the calendar on by the hours; what reads the calendar sees the time passed on its next tick.</summary>
        TextCommandResult Add(float hours)
        {
            if (hours <= 0) return TextCommandResult.Error("The hours to add must be more than 0");
            var calendar = (GameCalendar)server.Calendar;
            calendar.StartTotalHours += hours;
            return TextCommandResult.Success(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Time moved forward by {0} hours: day {1}, {2:00}:{3:00}",
                hours, (int)calendar.TotalDays, (int)calendar.HourOfDay, (int)(calendar.HourOfDay % 1 * 60)));
        }
    }
}
