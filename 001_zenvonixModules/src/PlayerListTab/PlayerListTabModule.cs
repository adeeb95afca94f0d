/*
 * Builds and shows a player list on both sides of the game. On the server, each online player's
 * city tag, political flag, ping, role, equipped title and playtime are packed into a
 * PlayerListTabPacket and broadcast every three seconds, two seconds after each join, and on each
 * leave. On the client, each packet goes to a HUD on the main thread. Admin commands add fake
 * entries that expire after five minutes and are appended to every broadcast. The role code also
 * travels through a watched attribute tree, which a client tick reads for nearby players so it can
 * mark their nametag dirty when the role changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using zenvonix.Core;
using zenvonix.Modules.PlayerListTab.Nametag;
using CyterexServerMods.Core;
using CyterexServerMods.Modules.Chat.PoliticalChat;
using CyterexServerMods.Modules.CityTags;
using ArcanumLib.Common;
using ArcanumLib.Core;
using ArcanumLib.Data;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using VsQuest;
using VsQuest.Systems.Titles;

namespace zenvonix.Modules.PlayerListTab
{
    /// <summary>
    /// One instance serves whichever side Initialize receives, so the server fields stay null on a
    /// client and the client fields stay null on a server.
    /// </summary>
    public class PlayerListTabModule : IModule
    {
        public string Name => "PlayerListTab";

        /// <summary>
        /// Used both as the network channel name and as the hotkey code, so the two sides must
        /// agree on it.
        /// </summary>
        private const string ChannelName = "cyterexplayerlisttab";
        private const int UpdateIntervalMs = 3000;
        private const string LangPrefix = "zenvonix:";

        // ==================== Сервер ====================

        private ICoreServerAPI _sapi;
        private IServerNetworkChannel _serverChannel;
        private long _gameTickListenerId;

        /// <summary>
        /// Five minutes, measured against Environment.TickCount64 in milliseconds.
        /// </summary>
        private const int FakePlayerLifetimeMs = 300_000;
        /// <summary>
        /// Maps a fake name to the tick at which it expires; _fakePlayerPlayTime holds the same
        /// keys and is added to and cleared in step with it.
        /// </summary>
        private readonly Dictionary<string, long> _fakePlayers = new Dictionary<string, long>();
        private readonly Dictionary<string, float> _fakePlayerPlayTime = new Dictionary<string, float>();

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (api is ICoreServerAPI sapi)
            {
                InitializeServer(sapi);
            }
            else if (api is ICoreClientAPI capi)
            {
                InitializeClient(capi);
            }
        }

        /// <summary>
        /// Each side is undone only if it was set up; the null checks let one Dispose serve both
        /// server and client.
        /// </summary>
        public void Dispose(Harmony harmony)
        {
            if (_sapi != null)
            {
                _sapi.Event.PlayerJoin -= OnPlayerJoin;
                _sapi.Event.PlayerLeave -= OnPlayerLeave;
                _sapi.Event.UnregisterGameTickListener(_gameTickListenerId);
            }

            if (_capi != null)
            {
                // Puts back the chat handler captured during client setup, removing the wrapper
                // that swallowed chat key presses.
                if (_vanillaChatHandler != null)
                    _capi.Input.SetHotKeyHandler("chatdialog", _vanillaChatHandler);

                _capi.Event.UnregisterGameTickListener(_clientRoleTickId);
            }
            // _hud exists only on the client, hence the null-conditional call.
            _hud?.TryClose();
            _hud = null;
        }

        // ==================== Сервер ====================

        private void InitializeServer(ICoreServerAPI sapi)
        {
            _sapi = sapi;

            // Must register the same message type as the client, or the packet cannot be decoded
            // there.
            _serverChannel = sapi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<PlayerListTabPacket>();

            sapi.Event.PlayerJoin += OnPlayerJoin;
            sapi.Event.PlayerLeave += OnPlayerLeave;

            RegisterCommands(sapi);
            // Periodic full resend, so pings, titles and fake-player expiry refresh even without
            // joins or leaves.
            _gameTickListenerId = sapi.Event.RegisterGameTickListener(_ =>
            {
                SendPlayerListToAll();
            }, UpdateIntervalMs);

            sapi.Logger.Notification("[PlayerListTab] Server initialized");
        }

        private void OnPlayerJoin(IServerPlayer byPlayer)
        {
            // The resend is deferred by two seconds instead of being sent during the join event
            // itself.
            _sapi?.Event.RegisterCallback(_ => SendPlayerListToAll(), 2000);
        }

        private void OnPlayerLeave(IServerPlayer byPlayer)
        {
            SendPlayerListToAll();
        }

        /// <summary>
        /// Rebuilds the whole list from scratch on every call; no diff is kept between sends.
        /// </summary>
        private void SendPlayerListToAll()
        {
            if (_sapi == null || _serverChannel == null) return;

            var onlinePlayers = ArcanumServices.Get<OnlinePlayerCache>().All;
            // With nobody online nothing is sent, and expired fake players are not pruned until
            // someone joins.
            if (onlinePlayers == null || onlinePlayers.Count == 0) return;

            var cityManager = ModServices.Get<CityTagManager>();
            bool politicalInitialized = PoliticalApi.IsInitialized;

            var packet = new PlayerListTabPacket
            {
                MaxSlots = _sapi.Server.Config.MaxClients
            };

            foreach (var p in onlinePlayers)
            {
                if (p == null) continue;

                var player = p;

                string tag = "";
                string color = "";
                bool isPolitical = false;
                int pingMs = 0;

                if (cityManager != null)
                {
                    var playerTag = cityManager.GetPlayerTag(player.PlayerUID);
                    if (playerTag != null)
                    {
                        // An empty CityTag falls back to CityName, so a city with no short tag
                        // still shows its name.
                        tag = !string.IsNullOrEmpty(playerTag.CityTag)
                            ? playerTag.CityTag
                            : playerTag.CityName;
                        color = playerTag.TagColor;
                    }
                }

                if (politicalInitialized)
                {
                    isPolitical = PoliticalApi.IsPoliticalParticipant(player.PlayerUID);
                }

                // Ping arrives in seconds; for example 0.085 becomes 85 ms. A NaN ping leaves
                // PingMs at 0.
                float pingSeconds = player.Ping;
                if (!float.IsNaN(pingSeconds))
                {
                    pingMs = (int)(pingSeconds * 1000f);
                }

                float playtimeHours = GetPlaytimeHours(player.PlayerUID);

                // The title system is looked up again for every player; if it is missing, all
                // title fields stay empty.
                var titleSystem = _sapi.ModLoader.GetModSystem<TitleSystem>();
                string title = titleSystem != null ? titleSystem.GetEquippedTitleText(player) ?? "" : "";
                string titleColor = titleSystem != null ? titleSystem.GetEquippedTitleColor(player) ?? "" : "";
                string equippedTitleId = titleSystem != null ? titleSystem.GetEquippedTitleId(player) ?? "" : "";
                var equippedTitle = titleSystem != null ? titleSystem.GetTitle(equippedTitleId) : null;
                string titleCategory = equippedTitle?.Category ?? "";
                string titleKey = equippedTitle?.TitleKey ?? "";

                // Lower-cased, and empty when the player has no role or role code.
                string role = player.Role?.Code?.ToLowerInvariant() ?? "";

                // The role code is mirrored into the "zenvonix" tree on the entity and marked
                // dirty only when it changes, so clients receive it through watched-attribute sync
                // without a resend every three seconds.
                var attrTree = player.Entity.GetOrCreateTreeAttribute("zenvonix");
                if (attrTree != null)
                {
                    var prev = attrTree.GetString("rolecode", null);
                    // Comparing against the stored value means the dirty mark fires only on a real
                    // change, not on every three-second pass.
                    if (!string.Equals(prev, role, StringComparison.OrdinalIgnoreCase))
                    {
                        attrTree.SetString("rolecode", role);
                        player.Entity.WatchedAttributes?.MarkPathDirty("zenvonix");
                    }
                }

                packet.Entries.Add(new PlayerListTabEntry
                {
                    Name = player.PlayerName,
                    CityTag = tag,
                    TagColor = color,
                    IsPolitical = isPolitical,
                    PingMs = pingMs,
                    Role = role,
                    Title = title,
                    TitleColor = titleColor,
                    TitleCategory = titleCategory,
                    TitleKey = titleKey,
                    PlayTimeHours = playtimeHours
                });
            }

            // Fake entries are appended after all real players, so they come last in Entries.
            AddFakePlayersToPacket(packet);

            // Despite its name, this list holds the player objects themselves, with nulls removed,
            // as the recipients.
            var onlineUids = new List<IServerPlayer>(onlinePlayers.Count);
            foreach (var opl in onlinePlayers)
                if (opl != null) onlineUids.Add(opl);
            if (onlineUids.Count > 0)
                _serverChannel.SendPacket(packet, onlineUids.ToArray());
        }

        private long _lastPlaytimeResolveMs;
        private System.Reflection.MethodInfo _playtimeMethod;
        private object _questSystemInstance;

        /// <summary>
        /// Reaches the quest system's playtime method through reflection and caches both the method
        /// and the system instance after the first success. Any failure yields 0 hours.
        /// </summary>
        private float GetPlaytimeHours(string playerUid)
        {
            try
            {
                if (_playtimeMethod == null || _questSystemInstance == null)
                {
                    var now = Environment.TickCount64;
                    // Failed lookups are retried at most once every 30 seconds; for example, after
                    // a failure at tick 100000, calls before 130000 return 0 without another
                    // lookup.
                    if (now - _lastPlaytimeResolveMs < 30_000) return 0f;
                    _lastPlaytimeResolveMs = now;

                    var questType = AccessTools.TypeByName("VsQuest.QuestSystem");
                    var sys = questType != null ? _sapi?.ModLoader.GetModSystem("VsQuest.QuestSystem") : null;
                    var m = questType?.GetMethod("GetPlaytimeHours", new[] { typeof(string) });
                    // The resolve time is recorded before this check, so a failed lookup still
                    // starts the 30-second wait.
                    if (sys == null || m == null) return 0f;

                    _questSystemInstance = sys;
                    _playtimeMethod = m;
                }

                var result = _playtimeMethod.Invoke(_questSystemInstance, new object[] { playerUid });
                // A result that is not a float, including null, is reported as 0 hours.
                return result is float f ? f : 0f;
            }
            catch
            {
                // Exceptions from lookup or Invoke are swallowed; the cached method is kept, so a
                // later call tries it again.
                return 0f;
            }
        }

        /// <summary>
        /// All three commands need the controlserver privilege and only touch the fake-player
        /// dictionaries.
        /// </summary>
        private void RegisterCommands(ICoreServerAPI sapi)
        {
            sapi.ChatCommands.Create("fp")
                .WithDescription(Lang.Get($"{LangPrefix}playerlisttab-cmd-fp-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.Word("name"))
                .HandleWith(OnFakePlayerAdd);

            sapi.ChatCommands.Create("fpclear")
                .WithDescription(Lang.Get($"{LangPrefix}playerlisttab-cmd-fpclear-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(OnFakePlayerClear);

            sapi.ChatCommands.Create("fpbulk")
                .WithDescription(Lang.Get($"{LangPrefix}playerlisttab-cmd-fpbulk-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.Int("count"))
                .HandleWith(OnFakePlayerBulk);
        }

        private TextCommandResult OnFakePlayerAdd(TextCommandCallingArgs args)
        {
            // The name is trimmed, so surrounding whitespace never becomes part of a key.
            string name = (args.Parsers[0].GetValue() as string ?? "").Trim();

            if (string.IsNullOrWhiteSpace(name))
                return TextCommandResult.Error(Lang.Get($"{LangPrefix}playerlisttab-cmd-fp-error-name"));

            long expiresAt = Environment.TickCount64 + FakePlayerLifetimeMs;
            // Re-adding an existing name resets its five-minute timer and rolls a new playtime.
            _fakePlayers[name] = expiresAt;
            // The random playtime falls between 0 and 500 hours.
            _fakePlayerPlayTime[name] = (float)(new Random().NextDouble() * 500.0);
            SendPlayerListToAll();
            return TextCommandResult.Success(Lang.Get($"{LangPrefix}playerlisttab-cmd-fp-success", name));
        }

        private TextCommandResult OnFakePlayerClear(TextCommandCallingArgs args)
        {
            // The count is read before clearing so the message can report how many were removed.
            int count = _fakePlayers.Count;
            _fakePlayers.Clear();
            _fakePlayerPlayTime.Clear();
            SendPlayerListToAll();
            return TextCommandResult.Success(FormatFakePlayerCount(count, added: false));
        }

        private TextCommandResult OnFakePlayerBulk(TextCommandCallingArgs args)
        {
            int count = args.Parsers[0].GetValue() is int c ? c : 0;

            // Only 1 to 100 is accepted per command.
            if (count <= 0 || count > 100)
                return TextCommandResult.Error(Lang.Get($"{LangPrefix}playerlisttab-cmd-fpbulk-error-range"));

            var rnd = new Random();
            long expiresAt = Environment.TickCount64 + FakePlayerLifetimeMs;
            int added = 0;

            // Each name is "aboba" plus 2 to 5 random lowercase letters or digits. A name that
            // already exists is skipped, so added can be lower than count.
            for (int i = 0; i < count; i++)
            {
                var sb = new System.Text.StringBuilder("aboba");
                // The upper bound of Next is exclusive, so this yields 2, 3, 4 or 5.
                int randomLen = rnd.Next(2, 6);
                const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
                for (int j = 0; j < randomLen; j++)
                    sb.Append(chars[rnd.Next(chars.Length)]);

                string name = sb.ToString();

                if (!_fakePlayers.ContainsKey(name))
                {
                    _fakePlayers[name] = expiresAt;
                    _fakePlayerPlayTime[name] = (float)(rnd.NextDouble() * 500.0);
                    added++;
                }
            }

            SendPlayerListToAll();
            return TextCommandResult.Success(FormatFakePlayerCount(added));
        }

        /// <summary>
        /// Chooses a plural form from the last digits: 1 and 21 give "one", 3 and 24 give "few",
        /// while 0, 5, 12 and 111 give "many", because 11 to 19 modulo 100 override the last digit.
        /// </summary>
        private static string FormatFakePlayerCount(int count, bool added = true)
        {
            int mod100 = count % 100;
            int mod10 = count % 10;

            string form;
            if (count == 0 || (mod100 >= 11 && mod100 <= 19))
                form = "many";
            else if (mod10 == 1)
                form = "one";
            else if (mod10 >= 2 && mod10 <= 4)
                form = "few";
            else
                form = "many";

            // Builds keys such as "zenvonix:playerlisttab-fakeplayers-added-few", with the count
            // passed as the format argument.
            string suffix = added ? "added" : "removed";
            return Lang.Get($"{LangPrefix}playerlisttab-fakeplayers-{suffix}-{form}", count);
        }

        private void AddFakePlayersToPacket(PlayerListTabPacket packet)
        {
            long now = Environment.TickCount64;
            // Expired names are collected into a list first, because removing from a Dictionary
            // while enumerating it throws.
            var expired = _fakePlayers.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList();
            foreach (var name in expired)
            {
                _fakePlayers.Remove(name);
                _fakePlayerPlayTime.Remove(name);
            }

            // Fake pings are rolled again on every broadcast, from 20 to 299 ms, so they vary
            // between updates. Title fields stay null for fake entries.
            var rnd = new Random();
            foreach (var kv in _fakePlayers)
            {
                packet.Entries.Add(new PlayerListTabEntry
                {
                    Name = kv.Key,
                    CityTag = "",
                    TagColor = "",
                    IsPolitical = false,
                    PingMs = rnd.Next(20, 300),
                    Role = "",
                    PlayTimeHours = _fakePlayerPlayTime.GetValueOrDefault(kv.Key, 0f)
                });
            }
        }

        // ==================== Клиент ====================

        private ICoreClientAPI _capi;
        private IClientNetworkChannel _clientChannel;
        private PlayerListTabHud _hud;
        /// <summary>
        /// Holds the game's original chat hotkey handler, so it can be called from the wrapper and
        /// restored in Dispose.
        /// </summary>
        private ActionConsumable<KeyCombination> _vanillaChatHandler;
        private long _clientRoleTickId;
        private const int RoleTickMs = 20000;
        /// <summary>
        /// Keys are player UIDs, compared case-insensitively. Values are the last role code seen
        /// for a nearby player.
        /// </summary>
        private readonly Dictionary<string, string> _lastRoleCodes = new(StringComparer.OrdinalIgnoreCase);

        private void InitializeClient(ICoreClientAPI capi)
        {
            _capi = capi;

            capi.Input.RegisterHotKey(
                ChannelName,
                Lang.Get($"{LangPrefix}playerlisttab-hotkey-name"),
                GlKeys.Tab,
                HotkeyType.CharacterControls
            );

            // The module's own hotkey handler only reports the key as handled.
            capi.Input.SetHotKeyHandler(ChannelName, _ => true);

            var vanillaChat = capi.Input.GetHotKeyByCode("chatdialog");
            if (vanillaChat != null)
            {
                _vanillaChatHandler = vanillaChat.Handler;
                // Wraps the chat hotkey: when chat is bound to exactly the same combination as
                // this module's hotkey, including the second key and modifiers, the press is
                // swallowed; otherwise it goes to the original handler.
                capi.Input.SetHotKeyHandler("chatdialog", vanillaCombo =>
                {
                    var ourCombo = capi.Input.GetHotKeyByCode(ChannelName).CurrentMapping;
                    bool sameBinding = vanillaCombo.KeyCode == ourCombo.KeyCode
                        && vanillaCombo.SecondKeyCode == ourCombo.SecondKeyCode
                        && vanillaCombo.Alt == ourCombo.Alt
                        && vanillaCombo.Ctrl == ourCombo.Ctrl
                        && vanillaCombo.Shift == ourCombo.Shift;

                    if (sameBinding) return true;

                    // If no original handler was captured, the press is reported as not handled.
                    return _vanillaChatHandler?.Invoke(vanillaCombo) ?? false;
                });
            }

            _clientChannel = capi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<PlayerListTabPacket>()
                .SetMessageHandler<PlayerListTabPacket>(OnPacketReceived);

            _hud = new PlayerListTabHud(capi);
            capi.Gui.RegisterDialog(_hud);
            // The HUD is opened once here and kept open; packets only change its contents.
            _hud.TryOpen();

            _clientRoleTickId = capi.Event.RegisterGameTickListener(OnRoleClientTick, RoleTickMs);

            capi.Logger.Notification("[PlayerListTab] Client initialized");
        }

        /// <summary>
        /// Every 20 seconds, scans players within 64 blocks and flags a nametag refresh for anyone
        /// whose synced role code differs from the last one seen.
        /// </summary>
        private void OnRoleClientTick(float dt)
        {
            var player = _capi?.World?.Player?.Entity;
            if (player == null) return;

            const float radius = 64f;
            var nearby = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // GetEntitiesAround searches a box, so the squared-distance check below trims it to a
            // sphere: 64 × 64 = 4096.
            var entities = _capi.World.GetEntitiesAround(player.Pos.XYZ, radius, radius,
                e => e is EntityPlayer);
            foreach (var e in entities)
            {
                if (e is not EntityPlayer other) continue;
                if (other.Pos.SquareDistanceTo(player.Pos) > radius * radius) continue;

                string uid = other.PlayerUID;
                if (string.IsNullOrWhiteSpace(uid)) continue;

                nearby.Add(uid);

                // A player with no synced role tree reads as an empty role.
                string role = other.WatchedAttributes?.GetTreeAttribute("zenvonix")?.GetString("rolecode", null) ?? "";

                _lastRoleCodes.TryGetValue(uid, out var prev);
                // On first sighting, prev is null and never equals a role, even an empty one, so
                // each newly seen player is marked dirty once.
                if (!string.Equals(prev, role, StringComparison.OrdinalIgnoreCase))
                {
                    _lastRoleCodes[uid] = role;
                    // Marks the other player's "nametag" path dirty whenever the role code has
                    // changed since the last tick.
                    other.WatchedAttributes?.MarkPathDirty("nametag");
                }
            }

            // prune stale entries for players no longer nearby
            foreach (var stale in new List<string>(_lastRoleCodes.Keys))
            {
                // Pruning means a player who leaves the radius and comes back counts as newly seen
                // and is marked dirty again.
                if (!nearby.Contains(stale))
                    _lastRoleCodes.Remove(stale);
            }
        }

        private void OnPacketReceived(PlayerListTabPacket packet)
        {
            if (_capi == null) return;

            // The message handler hands the update to the main thread; the HUD is only touched
            // from there.
            _capi.Event.EnqueueMainThreadTask(() =>
            {
                _hud?.UpdateFromPacket(packet);
            }, "playerlisttab-update");
        }
    }

    // ==================== Пакеты ====================

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PlayerListTabPacket
    {
        /// <summary>
        /// Filled from the server's MaxClients setting.
        /// </summary>
        public int MaxSlots;
        /// <summary>
        /// Initialised so the server can add entries to a new packet without a null check.
        /// </summary>
        public List<PlayerListTabEntry> Entries = new List<PlayerListTabEntry>();
    }

    /// <summary>
    /// Field numbers come implicitly from the public fields, so server and client must use the same
    /// definition of this class.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PlayerListTabEntry
    {
        public string Name;
        public string CityTag;
        public string TagColor;
        public bool IsPolitical;
        /// <summary>
        /// Milliseconds; 0 when the server saw a NaN ping.
        /// </summary>
        public int PingMs;
        /// <summary>
        /// Lower-case role code, empty for fake players or players with no role.
        /// </summary>
        public string Role;
        public string Title;
        public string TitleColor;
        public string TitleCategory;
        public string TitleKey;
        /// <summary>
        /// 0 when the playtime lookup is unavailable; a random 0 to 500 for fake players.
        /// </summary>
        public float PlayTimeHours;
    }
}
