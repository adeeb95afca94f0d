// Stand-in of the maker's server mod start: registers its services (Discord bot, PvP control, warnings, duel statistics) and the political chat,
// starts the duel module and listens for the clients' signature reports.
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
            ModServices.Register<IWarnClientNotifications>(new WarnClientNotifications());
            PoliticalApi.Initialize(new PoliticalChatSystem(), sapi);
            DefaultSpawnOverrideModule.Instance = new DefaultSpawnOverrideModule();
            var duelStats = new Modules.Duel.Services.DuelStatisticsService(sapi);
            ModServices.Register(duelStats);
            global::CyterexServerMods.CyterexServerMods.SetModule("duel", new Modules.Duel.DuelModule(new Modules.Duel.DuelSystem(sapi, duelStats)));
            ModServices.Register(new Modules.CityTags.CityTagManager());
            ModServices.Register(new Modules.Karma.KarmaManager(sapi));
            new Modules.ClientSignature.ClientSignatureReceiver(sapi);
        }
    }
}
