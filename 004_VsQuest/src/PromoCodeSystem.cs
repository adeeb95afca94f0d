using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Constants;

namespace VsQuest
{
    /// <summary>
    /// The promo code list (mod config brinevan-promocodes.json) and its editor: "/avq promoeditor"
    /// sends an admin the code list on the promo channel, which opens PromoCodeEditorGui; the
    /// editor's save and delete come back here, change the list, store it and answer with the
    /// new list.
    /// </summary>
    public class PromoCodeSystem : ModSystem
    {
        public const string ConfigFile = "brinevan-promocodes.json";

        private ICoreServerAPI sapi;
        private ICoreClientAPI capi;
        private PromoCodeEditorGui editor;

        public PromoCodeConfig Config { get; private set; } = new PromoCodeConfig();

        private static IClientNetworkChannel RegisterTypes(IClientNetworkChannel ch) => ch
            .RegisterMessageType<PromoCodeEditorDataMessage>().RegisterMessageType<PromoCodeEditorSaveMessage>()
            .RegisterMessageType<PromoCodeEditorResultMessage>().RegisterMessageType<PromoCodeResultMessage>();

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            try { Config = api.LoadModConfig<PromoCodeConfig>(ConfigFile) ?? new PromoCodeConfig(); }
            catch (Exception ex) { api.Logger.Warning("[vsquest] Could not read {0}: {1}", ConfigFile, ex.Message); }

            api.Network.RegisterChannel(NetworkChannels.Promo)
                .RegisterMessageType<PromoCodeEditorDataMessage>().RegisterMessageType<PromoCodeEditorSaveMessage>()
                .RegisterMessageType<PromoCodeEditorResultMessage>().RegisterMessageType<PromoCodeResultMessage>()
                .SetMessageHandler<PromoCodeEditorSaveMessage>(OnSave);

            api.ChatCommands.GetOrCreate("avq")
                .BeginSubCommand("promoeditor")
                    .WithDescription("Open the promo code editor")
                    .RequiresPrivilege(Privilege.controlserver)
                    .RequiresPlayer()
                    .HandleWith(args =>
                    {
                        sapi.Network.GetChannel(NetworkChannels.Promo).SendPacket(new PromoCodeEditorDataMessage { CodesJson = JsonConvert.SerializeObject(Config.codes) }, (IServerPlayer)args.Caller.Player);
                        return TextCommandResult.Success();
                    })
                .EndSubCommand();
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            RegisterTypes(api.Network.RegisterChannel(NetworkChannels.Promo))
                .SetMessageHandler<PromoCodeEditorDataMessage>(msg =>
                {
                    editor ??= new PromoCodeEditorGui(capi);
                    if (!editor.IsOpened()) editor.TryOpen();
                    editor.OnDataReceived(msg.CodesJson);
                })
                .SetMessageHandler<PromoCodeEditorResultMessage>(msg => editor?.OnResultReceived(msg.Success, msg.Message, msg.CodesJson));
        }

        private void OnSave(IServerPlayer player, PromoCodeEditorSaveMessage msg)
        {
            if (player == null || msg == null) return;
            var (ok, text) = player.HasPrivilege(Privilege.controlserver) ? Apply(msg) : (false, "No permission");
            if (ok) sapi.StoreModConfig(Config, ConfigFile);
            sapi.Network.GetChannel(NetworkChannels.Promo).SendPacket(new PromoCodeEditorResultMessage
            {
                Success = ok,
                Message = text,
                CodesJson = JsonConvert.SerializeObject(Config.codes)
            }, player);
        }

        /// <summary>Deletes the code named OriginalCode, or puts the sent code in its place (a new code when OriginalCode is empty).</summary>
        public (bool ok, string message) Apply(PromoCodeEditorSaveMessage msg)
        {
            var comparison = Config.settings?.caseInsensitive != false ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            int index = string.IsNullOrWhiteSpace(msg.OriginalCode) ? -1 : Config.codes.FindIndex(c => string.Equals(c.code, msg.OriginalCode, comparison));
            if (msg.Delete)
            {
                if (index < 0) return (false, $"No code {msg.OriginalCode}");
                Config.codes.RemoveAt(index);
                return (true, $"Deleted {msg.OriginalCode}");
            }

            PromoCode code;
            try { code = JsonConvert.DeserializeObject<PromoCode>(msg.CodeJson ?? ""); }
            catch (JsonException) { code = null; }
            if (string.IsNullOrWhiteSpace(code?.code)) return (false, "The code is empty");
            int clash = Config.codes.FindIndex(c => string.Equals(c.code, code.code, comparison));
            if (clash >= 0 && clash != index) return (false, $"Code {code.code} already exists");

            if (index >= 0) Config.codes[index] = code;
            else Config.codes.Add(code);
            return (true, $"Saved {code.code}");
        }
    }
}
