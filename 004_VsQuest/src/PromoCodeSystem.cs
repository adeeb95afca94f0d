/*
 * Runs on both sides. On the server it loads the code list from mod config and the redeemer lists
 * from the save game, then registers the promo channel and the two chat commands. It applies
 * editor saves after a privilege check and redeems codes through rate limiting, lockout, condition
 * checks and reward handlers. On the client it registers the same message types, routes editor
 * data and results to PromoCodeEditorGui, and sends redeem results to the open PromoCodeGui or to
 * chat. Redeem records and saves a use before any reward is handed out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using VsQuest.Constants;

namespace VsQuest
{
    /// <summary>
    /// The promo code list (mod config brinevan-promocodes.json) and its editor: "/avq promoeditor"
    /// sends an admin the code list on the promo channel, which opens PromoCodeEditorGui; the
    /// editor's save and delete come back here, change the list, store it and answer with the
    /// new list. "/promo" sends a player the ShowPromoCodeGuiMessage that opens PromoCodeGui.
    /// A RedeemPromoCodeMessage on the quest channel redeems a code: its conditions are
    /// checked, its rewards handed out by their type's handler (RewardTypes) and the player
    /// answered with a PromoCodeResultMessage.
    /// </summary>
    public class PromoCodeSystem : ModSystem
    {
        public const string ConfigFile = "brinevan-promocodes.json";

        private ICoreServerAPI sapi;
        private ICoreClientAPI capi;
        private PromoCodeEditorGui editor;
        private PromoCodeGui redeemGui;

        public PromoCodeConfig Config { get; private set; } = new PromoCodeConfig();

        /// <summary>
        /// The client registers the four message types in the same order as the server does below,
        /// so both ends of the channel agree on them.
        /// </summary>
        private static IClientNetworkChannel RegisterTypes(IClientNetworkChannel ch) => ch
            .RegisterMessageType<PromoCodeEditorDataMessage>().RegisterMessageType<PromoCodeEditorSaveMessage>()
            .RegisterMessageType<PromoCodeEditorResultMessage>().RegisterMessageType<PromoCodeResultMessage>();

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // An unreadable config only logs a warning and leaves Config as it was, the empty
            // default on first start. A null result also falls back to an empty config.
            try { Config = api.LoadModConfig<PromoCodeConfig>(ConfigFile) ?? new PromoCodeConfig(); }
            catch (Exception ex) { api.Logger.Warning("[vsquest] Could not read {0}: {1}", ConfigFile, ex.Message); }

            // Redeemers are kept in the save game rather than the config, so each world counts its
            // own uses. The keys are the lower-cased code text.
            uses = api.WorldManager.SaveGame.GetData<Dictionary<string, List<string>>>(UsesKey) ?? new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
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
                        // The admin receives the whole code list as JSON, and the client handler
                        // opens the editor from this packet.
                        sapi.Network.GetChannel(NetworkChannels.Promo).SendPacket(new PromoCodeEditorDataMessage { CodesJson = JsonConvert.SerializeObject(Config.codes) }, (IServerPlayer)args.Caller.Player);
                        return TextCommandResult.Success();
                    })
                .EndSubCommand();

            api.ChatCommands.Create("promo")
                .WithDescription("Open the promo code window")
                .RequiresPrivilege(Privilege.chat)
                .RequiresPlayer()
                .HandleWith(args =>
                {
                    // The window is requested through the quest channel's ShowPromoCodeGuiMessage,
                    // not the promo channel.
                    sapi.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel).SendPacket(new ShowPromoCodeGuiMessage(), (IServerPlayer)args.Caller.Player);
                    return TextCommandResult.Success();
                });
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            RegisterTypes(api.Network.RegisterChannel(NetworkChannels.Promo))
                .SetMessageHandler<PromoCodeEditorDataMessage>(msg =>
                {
                    // One editor instance is reused for the whole session. A data packet reopens
                    // it if it was closed, then loads the list into it.
                    editor ??= new PromoCodeEditorGui(capi);
                    if (!editor.IsOpened()) editor.TryOpen();
                    editor.OnDataReceived(msg.CodesJson);
                })
                .SetMessageHandler<PromoCodeEditorResultMessage>(msg => editor?.OnResultReceived(msg.Success, msg.Message, msg.CodesJson))
                .SetMessageHandler<PromoCodeResultMessage>(msg =>
                {
                    // A result shows in the window only while it is open; otherwise the message
                    // goes to chat.
                    if (redeemGui?.IsOpened() == true) redeemGui.OnResult(msg.Success, msg.Message);
                    else capi.ShowChatMessage(msg.Message);
                });
        }

        /// <summary>Opens the promo code window (what a ShowPromoCodeGuiMessage asks for).</summary>
        public void ShowRedeemGui()
        {
            // The window is created once and kept, so Status from an earlier redeem stays until
            // the next result arrives.
            redeemGui ??= new PromoCodeGui(capi);
            redeemGui.TryOpen();
        }

        private void OnSave(IServerPlayer player, PromoCodeEditorSaveMessage msg)
        {
            if (player == null || msg == null) return;
            // Without controlserver nothing changes and the player gets "No permission". The
            // config file is stored only after a successful change.
            var (ok, text) = player.HasPrivilege(Privilege.controlserver) ? Apply(msg) : (false, "No permission");
            if (ok) sapi.StoreModConfig(Config, ConfigFile);
            // The reply always carries the current list, so the editor refreshes even after a
            // refused save.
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
            // Missing settings count as case-insensitive here. Example: with case-insensitive
            // matching, OriginalCode "SPRING" finds a stored code "spring".
            var comparison = Config.settings?.caseInsensitive != false ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // A blank OriginalCode gives index -1, so a delete fails and a save adds a new code.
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
            // Example: renaming code A to the name of an existing code B fails. Saving A under its
            // own name finds A itself at index, so the save passes.
            int clash = Config.codes.FindIndex(c => string.Equals(c.code, code.code, comparison));
            if (clash >= 0 && clash != index) return (false, $"Code {code.code} already exists");

            // An edit replaces the entry in place, keeping its position in the list.
            if (index >= 0) Config.codes[index] = code;
            else Config.codes.Add(code);
            return (true, $"Saved {code.code}");
        }

        public const string UsesKey = "brinevan:promocodes:uses";

        /// <summary>Reward handlers by reward type (lower case); add-ons may add their own types.</summary>
        public void RegisterRewardType(string type, PromoRewardTypeHandler handler) => RewardTypes[type] = handler;
        /// <summary>
        /// Each handler returns the text logged for its reward, or null when it gave nothing.
        /// "item" and "actionitem" share GiveItem. The quest handler reports the quest only when
        /// AcceptQuest returns null.
        /// </summary>
        public static readonly Dictionary<string, PromoRewardTypeHandler> RewardTypes = new Dictionary<string, PromoRewardTypeHandler>(StringComparer.OrdinalIgnoreCase)
        {
            ["item"] = GiveItem,
            ["actionitem"] = GiveItem,
            ["quest"] = (sapi, reward, player) => QuestSystemCache.Get(sapi)?.AcceptQuest(player, new QuestAcceptedMessage { questId = reward.questId, questGiverId = player.Entity?.EntityId ?? 0 }, sapi) == null ? $"quest {reward.questId}" : null,
            ["reputation"] = (sapi, reward, player) =>
            {
                var rep = sapi.ModLoader.GetModSystem<ReputationSystem>();
                // A missing reputation system or an unparsable scope gives nothing. Otherwise the
                // new value is the current value plus reputationAmount, so a negative amount
                // lowers it.
                if (rep == null || !rep.TryParseScope(reward.reputationType ?? "npc", out var scope)) return null;
                rep.ApplyReputationChange(sapi, player, scope, reward.reputationId, rep.GetReputationValue(player, scope, reward.reputationId) + reward.reputationAmount, true);
                return $"{reward.reputationAmount} {reward.reputationId} reputation";
            },
        };

        /// <summary>Redeemed codes (lower case) → uids of the players who redeemed them; saved with the world.</summary>
        private Dictionary<string, List<string>> uses = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by player uid: times of recent attempts in world milliseconds, failed redeems
        /// since the last success or lockout, and the time a lockout ends. Unlike uses, these live
        /// in memory only.
        /// </summary>
        private readonly Dictionary<string, List<long>> attempts = new Dictionary<string, List<long>>();
        private readonly Dictionary<string, int> failures = new Dictionary<string, int>();
        private readonly Dictionary<string, long> lockedUntil = new Dictionary<string, long>();

        public void OnRedeem(IServerPlayer player, RedeemPromoCodeMessage msg)
        {
            if (player == null || msg == null) return;
            var (ok, text) = Redeem(player, msg.Code);
            // The answer goes out on the promo channel, where the client's PromoCodeResultMessage
            // handler shows it.
            sapi.Network.GetChannel(NetworkChannels.Promo).SendPacket(new PromoCodeResultMessage { Success = ok, Message = text }, player);
        }

        /// <summary>Checks the attempt limits, the code and its conditions, then gives every reward; a failed attempt counts towards the lockout.</summary>
        public (bool ok, string message) Redeem(IServerPlayer player, string text)
        {
            var settings = Config.settings ?? new PromoCodeSettings();
            string uid = player.PlayerUID;
            long now = sapi.World.ElapsedMilliseconds;
            // The remaining minutes round up: with 61,000 ms left, (61000 + 59999) / 60000 = 2.
            if (lockedUntil.TryGetValue(uid, out long until) && now < until) return (false, Lang.Get("brinevan:promo-locked", (until - now + 59999) / 60000));
            if (!attempts.TryGetValue(uid, out var times)) attempts[uid] = times = new List<long>();
            // Attempts a minute old or older are dropped, making this a sliding 60-second window.
            // An attempt refused by the lock or by this limit is never added to the list.
            times.RemoveAll(t => now - t >= 60000);
            if (times.Count >= settings.maxAttemptsPerMinute) return (false, Lang.Get("brinevan:promo-too-many"));
            times.Add(now);

            var comparison = settings.caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Disabled codes are treated as if they did not exist, and the typed text is trimmed
            // before comparing.
            var code = Config.codes.FirstOrDefault(c => c.enabled && string.Equals(c.code, text?.Trim(), comparison));
            // An unknown code and a failed condition both count towards the lockout.
            string refused = code == null ? Lang.Get("brinevan:promo-invalid") : CheckConditions(player, code);
            if (refused != null)
            {
                failures[uid] = failures.GetValueOrDefault(uid) + 1;
                // Example: with a threshold of 3, the third failure locks the player for
                // lockoutMinutes and resets the count to zero.
                if (failures[uid] >= settings.lockoutThreshold) { lockedUntil[uid] = now + settings.lockoutMinutes * 60000L; failures[uid] = 0; }
                return (false, refused);
            }

            // A success clears the failure count but not the attempt times.
            failures.Remove(uid);
            string key = code.code.ToLowerInvariant();
            if (!uses.TryGetValue(key, out var users)) uses[key] = users = new List<string>();
            users.Add(uid);
            // The use is recorded and saved before the rewards run, and stays recorded whatever
            // the handlers return.
            sapi.WorldManager.SaveGame.StoreData(UsesKey, uses);
            var given = new List<string>();
            foreach (var reward in code.rewards)
            {
                // A reward without a type is treated as an item. An unknown type or a handler
                // returning null only logs a warning, and the redeem still succeeds.
                if (RewardTypes.TryGetValue(reward.type ?? "item", out var handler) && handler(sapi, reward, player) is string result) given.Add(result);
                else sapi.Logger.Warning("[vsquest] Promo code {0}: reward type '{1}' gave nothing", code.code, reward.type);
            }
            RewardLog.Received(player, "Promo code " + code.code, string.Join(", ", given));
            // A code's own message is used as a language key; without one, the default redeemed
            // text names the code.
            return (true, !string.IsNullOrWhiteSpace(code.message) ? Lang.Get(code.message) : Lang.Get("brinevan:promo-redeemed", code.code));
        }

        private string CheckConditions(IServerPlayer player, PromoCode code)
        {
            // Uses are looked up by the lower-cased code, the same key Redeem writes.
            var users = uses.GetValueOrDefault(code.code.ToLowerInvariant());
            if (users != null && users.Contains(player.PlayerUID)) return Lang.Get("brinevan:promo-already-used");
            // A maxUses of zero or less means unlimited. Example: with maxUses 5 and five
            // redeemers, the sixth player is refused.
            if (code.maxUses > 0 && users != null && users.Count >= code.maxUses) return Lang.Get("brinevan:promo-used-up");
            var c = code.conditions ?? new PromoCodeConditions();
            var today = DateTime.Now;
            // Dates are parsed with DateTime.TryParse and compared with local time. A missing or
            // unparsable date puts no limit on the code.
            if (DateTime.TryParse(c.validFrom, out var from) && today < from) return Lang.Get("brinevan:promo-not-yet");
            if (DateTime.TryParse(c.validUntil, out var to) && today > to) return Lang.Get("brinevan:promo-expired");
            var done = QuestSystemCache.Get(sapi)?.GetNormalizedCompletedQuestIds(player) ?? Array.Empty<string>();
            // Every required quest must be among the player's completed ids, compared ignoring
            // case.
            if (c.requiredQuests?.Any(q => !done.Contains(q, StringComparer.OrdinalIgnoreCase)) == true) return Lang.Get("brinevan:promo-needs-quest");
            foreach (var need in c.requiredItems ?? new List<PromoCodeRequiredItem>())
            {
                // Inventories and slots are deduplicated before summing, so a slot reached twice
                // counts once. Only slots whose collectible code exactly equals need.code count,
                // and the items are checked, never taken.
                int have = player.InventoryManager.Inventories.Values.Distinct().SelectMany(inv => inv).Distinct()
                    .Where(slot => slot?.Itemstack?.Collectible?.Code?.ToString() == need.code).Sum(slot => slot.StackSize);
                if (have < need.amount) return Lang.Get("brinevan:promo-needs-item", need.amount, need.code);
            }
            return null;
        }

        /// <summary>An action item (itemId, with its quality) or a plain item (itemCode).</summary>
        private static string GiveItem(ICoreServerAPI sapi, PromoCodeReward reward, IServerPlayer player)
        {
            var itemSystem = sapi.ModLoader.GetModSystem<ItemSystem>();
            ActionItem entry = null;
            if (!string.IsNullOrWhiteSpace(reward.itemId)) itemSystem?.ActionItemRegistry.TryGetValue(reward.itemId, out entry);
            var loc = new AssetLocation(entry?.itemCode ?? reward.itemCode ?? reward.itemId ?? "");
            CollectibleObject coll = (CollectibleObject)sapi.World.GetItem(loc) ?? sapi.World.GetBlock(loc);
            if (coll == null || reward.amount <= 0) return null;
            var stack = new ItemStack(coll, reward.amount);
            if (entry != null)
            {
                ItemAttributeUtils.ApplyActionItemAttributes(stack, entry);
                // forceQuality "low", "mid" or "high" maps to tier 1, 2 or 3. Anything else makes
                // IndexOf return -1, giving tier 0, which falls back to applyQuality.
                int tier = Array.IndexOf(new[] { "low", "mid", "high" }, reward.forceQuality?.ToLowerInvariant()) + 1;
                if (tier > 0) itemSystem.QualityService.TryApplyFixedQuality(stack, entry, tier);
                else if (reward.applyQuality) itemSystem.QualityService.TryApplyQuality(stack, entry, player);
            }
            // If the player cannot take the stack, it is spawned as an item entity at the player's
            // position.
            if (!player.Entity.TryGiveItemStack(stack)) sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
            // The log text describes a new plain stack of the same collectible and amount, without
            // the action item attributes or quality.
            return RewardLog.Stack(new ItemStack(coll, reward.amount));
        }
    }
}
