// Stand-in of the mod RP Voice Chat's start: its radio receiver block and block entity classes, and the stations heard on the server.
using System.Collections.Generic;
using RPVoiceChat.GameContent.Block;
using RPVoiceChat.GameContent.BlockEntity;
using RPVoiceChat.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RPVoiceChat
{
    public class RadioReceiverModSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("RadioReceiverBlock", typeof(RadioReceiverBlock));
            api.RegisterBlockEntityClass("RadioReceiver", typeof(BlockEntityRadioReceiver));
        }

        /// <summary>The stations that broadcast, by frequency, from the server's mod config rpvoicechat-stations.json.</summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            RadioStationNameResolver.Stations.Clear();
            foreach (var station in api.LoadModConfig<Dictionary<string, string>>("rpvoicechat-stations.json") ?? new Dictionary<string, string>())
                RadioStationNameResolver.Stations[station.Key] = station.Value;
        }
    }
}
