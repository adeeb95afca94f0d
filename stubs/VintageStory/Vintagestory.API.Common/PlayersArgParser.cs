// Stand-in of the game's type Vintagestory.API.Common.PlayersArgParser: a players argument: one name, a comma list of names, or a uid, resolved among the world's players, else the server's player data (players offline).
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
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public class PlayersArgParser : ArgumentParserBase
    {
        PlayerUidName[] value;
        public PlayersArgParser(string argName, bool isMandatoryArg) : base(argName, isMandatoryArg) { }
        public override object GetValue() => value;
        public override void SetValue(object data) { value = (PlayerUidName[])data; }
        public override void PreProcess(TextCommandCallingArgs args) { value = null; }
        public override EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null)
        {
            string word = args.RawArgs.PopWord();
            if (word == null) { lastErrorMessage = "Missing argument " + ArgName; return EnumParseResult.Bad; }
            var world = args.Caller?.Player?.Entity?.World ?? args.Caller?.Entity?.World;
            var players = world?.AllPlayers ?? Array.Empty<IPlayer>();
            var found = new List<PlayerUidName>();
            foreach (string name in word.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var plr = players.FirstOrDefault(p => p.PlayerUID == name)
                    ?? players.FirstOrDefault(p => string.Equals(p.PlayerName, name, StringComparison.OrdinalIgnoreCase));
                // A player offline is found in the server's player data, by uid or last known name.
                var known = plr == null && world?.Api is ICoreServerAPI sapi ? sapi.PlayerData.GetPlayerDataByUid(name) ?? sapi.PlayerData.GetPlayerDataByLastKnownName(name) : null;
                if (plr == null && known == null) { lastErrorMessage = "No player with name or uid '" + name + "' found"; return EnumParseResult.Bad; }
                found.Add(plr != null ? new PlayerUidName(plr.PlayerUID, plr.PlayerName) : new PlayerUidName(known.PlayerUID, known.LastKnownPlayername));
            }
            value = found.ToArray();
            return EnumParseResult.Good;
        }
    }
}
