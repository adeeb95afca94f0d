// Stand-in of the maker's server mod start: registers its services (Discord bot, PvP control, warnings, duel statistics) and the political chat,
// starts the duel module and listens for the clients' signature reports. The data its database holds is read from
// ModConfig/cyterexservermods.json: "CityTags" (player uid → city tag) and "Warnings" (the moderators' warnings, each issued once the
// warn module has a listener and its player is online).
using System.Collections.Generic;
using System.Linq;
using CyterexServerMods.Modules.CityTags;
using CyterexServerMods.Modules.Chat.PoliticalChat;
using CyterexServerMods.Modules.Discord.Bot;
using CyterexServerMods.Modules.PvP;
using CyterexServerMods.Modules.SpawnOverride;
using CyterexServerMods.Modules.Warn;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace CyterexServerMods.Core
{
    public class CyterexServerModsSystem : ModSystem
    {
        public override double ExecuteOrder() => -1;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            ModServices.Register<IDiscordService>(new DiscordBotService(sapi.Logger));
            ModServices.Register(new PvPControlSystem());
            var warn = new WarnClientNotifications();
            ModServices.Register<IWarnClientNotifications>(warn);
            var data = sapi.LoadModConfig("cyterexservermods.json");
            var warnings = data?["Warnings"].AsObject<List<WarningIssuedData>>() ?? new List<WarningIssuedData>();
            sapi.Event.RegisterGameTickListener(_ => warnings.RemoveAll(w => sapi.World.AllOnlinePlayers.Any(p => p.PlayerUID == w.TargetPlayerUid) && warn.Issue(w)), 1000);
            PoliticalApi.Initialize(new PoliticalChatSystem(), sapi);
            DefaultSpawnOverrideModule.Instance = new DefaultSpawnOverrideModule();
            var duelStats = new Modules.Duel.Services.DuelStatisticsService(sapi);
            ModServices.Register(duelStats);
            global::CyterexServerMods.CyterexServerMods.SetModule("duel", new Modules.Duel.DuelModule(new Modules.Duel.DuelSystem(sapi, duelStats)));
            var cityTags = new CityTagManager();
            foreach (var tag in data?["CityTags"].AsObject<Dictionary<string, PlayerCityTag>>() ?? new Dictionary<string, PlayerCityTag>()) cityTags.SetPlayerTag(tag.Key, tag.Value);
            ModServices.Register(cityTags);
            ModServices.Register(new Modules.Karma.KarmaManager(sapi));
            new Modules.ClientSignature.ClientSignatureReceiver(sapi);
        }
    }
}
