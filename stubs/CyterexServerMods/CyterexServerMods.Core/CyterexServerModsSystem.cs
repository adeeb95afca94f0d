// Stand-in of the maker's server mod start: registers its services (Discord bot, PvP control, warnings) and the political chat.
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
            PoliticalApi.Initialize(new PoliticalChatSystem());
            DefaultSpawnOverrideModule.Instance = new DefaultSpawnOverrideModule();
            ModServices.Register(new Modules.Duel.Services.DuelStatisticsService());
            ModServices.Register(new Modules.CityTags.CityTagManager());
            ModServices.Register(new Modules.Karma.KarmaManager(sapi));
        }
    }
}
