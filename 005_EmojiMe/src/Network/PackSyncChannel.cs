/*
 * Keeps emoji packs in step between server and client over one network channel. On the server,
 * RegisterServer stores the pack list and, at each player join, sends only the packs' configs as
 * JSON; images stay behind until a client asks for one by asset path. The reply also carries the
 * image size and the owning pack's MaxSize. On the client, RegisterClient turns the config list
 * into image-less PackData for onPacks and hands each image reply to onInline. Both sides register
 * the same three message types in the same order, which the game API uses to number them.
 */
using System.Text.Json;
using EmojiMe.Packs;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace EmojiMe.Network;

/// <summary>
/// The emojime channel: the server sends its pack list to each player that joins, and answers
/// each image request with that image, gzipped.
/// </summary>
internal class PackSyncChannel
{
    public const string ChannelName = "emojime";

    private ICoreServerAPI? _sapi;
    private IServerNetworkChannel? _serverChannel;
    private IClientNetworkChannel? _clientChannel;
    /// <summary>
    /// Empty until RegisterServer runs, so a join before that sends nothing.
    /// </summary>
    private List<PackData> _packs = new();

    public void RegisterServer(ICoreServerAPI sapi, List<PackData> packs)
    {
        _sapi = sapi;
        _packs = packs;
        _serverChannel = sapi.Network.RegisterChannel(ChannelName)
            .RegisterMessageType<PackListMessage>()
            .RegisterMessageType<EmojiRequestMessage>()
            .RegisterMessageType<InlineEmojiMessage>()
            .SetMessageHandler<EmojiRequestMessage>(OnEmojiRequested);
        sapi.Event.PlayerJoin += OnPlayerJoin;
    }

    private void OnPlayerJoin(IServerPlayer player)
    {
        if (_packs.Count == 0) return;
        var configs = _packs.Select(p => p.Config).ToList();
        _serverChannel!.SendPacket(new PackListMessage { PacksJson = JsonSerializer.Serialize(configs) }, player);
    }

    private void OnEmojiRequested(IServerPlayer fromPlayer, EmojiRequestMessage msg)
    {
        foreach (var pack in _packs)
        {
            // The first pack holding the path answers; a later pack with the same path is never
            // asked.
            if (!pack.Images.TryGetValue(msg.AssetPath ?? "", out var image)) continue;
            _serverChannel!.SendPacket(new InlineEmojiMessage
            {
                AssetPath = msg.AssetPath!,
                CompressedData = image.CompressedData,
                Width = image.Width,
                Height = image.Height,
                MaxSize = pack.Config.MaxSize,
            }, fromPlayer);
            return;
        }
        // An unknown path gets no reply at all, only this warning.
        _sapi?.Logger.Warning("[EmojiMe] {0} asked for unknown emoji {1}", fromPlayer.PlayerName, msg.AssetPath);
    }

    public void RegisterClient(ICoreClientAPI capi, Action<List<PackData>> onPacks, Action<InlineEmojiMessage> onInline)
    {
        _clientChannel = capi.Network.RegisterChannel(ChannelName)
            .RegisterMessageType<PackListMessage>()
            .RegisterMessageType<EmojiRequestMessage>()
            .RegisterMessageType<InlineEmojiMessage>()
            .SetMessageHandler<PackListMessage>(msg =>
            {
                // A JSON null gives an empty list; each PackData holds only its Config until
                // images arrive.
                var configs = JsonSerializer.Deserialize<List<PackConfig>>(msg.PacksJson) ?? new();
                onPacks(configs.Select(c => new PackData { Config = c }).ToList());
            })
            .SetMessageHandler<InlineEmojiMessage>(msg => onInline(msg));
    }

    /// <summary>
    /// Asks the server for one pack image; the reply comes back as an <see cref="InlineEmojiMessage"/>.
    /// </summary>
    public void RequestEmoji(string assetPath) => _clientChannel?.SendPacket(new EmojiRequestMessage { AssetPath = assetPath });
}
