// Stand-in of the game's type Vintagestory.API.Common.IChatCommand: a chat command built with the fluent calls the parts use.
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
    /// <summary>
    /// Validate's default body here checks nothing and returns the same command, while the game's
    /// command implementation checks the finished command tree.
    /// </summary>
    public interface IChatCommand
    {
        string Name { get; }
        string Description { get; }
        string Privilege { get; }
        List<string> Aliases { get; }
        Dictionary<string, IChatCommand> AllSubcommands { get; }
        bool Incomplete { get; }
        IChatCommand WithName(string name);
        IChatCommand WithDescription(string description);
        IChatCommand WithAdditionalInformation(string detail);
        IChatCommand WithExamples(params string[] examaples);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithArgs(params ICommandArgumentParser[] args);
        IChatCommand HandleWith(OnCommandDelegate handler);
        IChatCommand BeginSubCommand(string name);
        IChatCommand BeginSubCommands(params string[] name);
        IChatCommand EndSubCommand();
        // Checks the command tree once it is built; the stand-in's builder already keeps it whole.
        IChatCommand Validate() => this;
        IChatCommand WithAlias(params string[] name);
        IChatCommand WithRootAlias(string name);
        IChatCommand IgnoreAdditionalArgs();
        void Execute(TextCommandCallingArgs callargs, Action<TextCommandResult> onCommandComplete = null);
    }
}
