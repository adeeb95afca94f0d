/*
 * Wires the emoji mod into both game sides and carries custom emoji from server packs to the
 * client's display. The server reads packs from ModConfig/emojime/packs and hands them to the
 * shared PackSyncChannel. The client registers shortcodes when the pack list arrives, asks for
 * each missing image once through RequestMissingEmoji, and stores every inline image it receives
 * in PackAssetStore. Animated images are split into PNG frames by a background worker, which also
 * posts a one-time registration of AnimatedEmojiRenderer to the main thread. Dispose cancels that
 * worker and resets all static state so a later load starts empty.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using EmojiMe.Config;
using EmojiMe.Network;
using EmojiMe.Packs;
using EmojiMe.Patches;
using EmojiMe.Rendering;
using HarmonyLib;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;

namespace EmojiMe;

public class EmojiModSystem : ModSystem
{
    /// <summary>
    /// Static and set only in StartClientSide, so it stays null on a dedicated server and again
    /// after Dispose.
    /// </summary>
    internal static EmojiRegistry? Registry { get; private set; }
    internal static ILogger? Logger { get; private set; }
    /// <summary>
    /// Holds defaults until the client loads emojime.json; Dispose swaps in a fresh default
    /// instance.
    /// </summary>
    internal static ModConfig Config { get; private set; } = new();

    /// <summary>
    /// Static copy of the channel created in Start, used by the static RequestMissingEmoji, which
    /// has no instance to reach.
    /// </summary>
    private static PackSyncChannel? _staticSyncChannel;

    private Harmony? _harmony;
    private PackSyncChannel? _syncChannel;
    private AnimatedEmojiRenderer? _animRenderer;
    private ICoreClientAPI? _capi;
    private List<PackData>? _serverPacks;
    private string? _dataBasePath;
    /// <summary>
    /// Background frame-extraction worker, started at most once on the first animated image and
    /// stopped through _extractionCts in Dispose.
    /// </summary>
    private Task? _extractionTask;
    private CancellationTokenSource? _extractionCts;

    public override void Start(ICoreAPI api)
    {
        // Start runs on both sides before the side-specific methods, so the channel and data path
        // already exist when StartServerSide and StartClientSide use them.
        _syncChannel = new PackSyncChannel();
        _staticSyncChannel = _syncChannel;
        _dataBasePath = api.DataBasePath;
    }

    public override void StartServerSide(ICoreServerAPI sapi)
    {
        _serverPacks = PackLoader.LoadPacks(
            GetPacksDir(),
            msg => sapi.Logger.Notification("[EmojiMe] " + msg),
            msg => sapi.Logger.Warning("[EmojiMe] " + msg)
        );

        if (_serverPacks.Count > 0)
            sapi.Logger.Notification("[EmojiMe] Server loaded {0} custom emoji pack(s)", _serverPacks.Count);

        _syncChannel.RegisterServer(sapi, _serverPacks);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        _capi = api;

        // Falls back to defaults when no config can be loaded, then writes the result back to
        // emojime.json.
        Config = api.LoadModConfig<ModConfig>("emojime.json") ?? new ModConfig();
        api.StoreModConfig(Config, "emojime.json");

        var shortcodeSources = new List<AssetLocation>
        {
            new("emojime:config/shortcodes.json")
        };

        Logger = api.Logger;

        Registry = new EmojiRegistry(api, shortcodeSources);

        // Pack lists and inline images from the server arrive through these two callbacks.
        _syncChannel.RegisterClient(api, packs => OnPacksReceived(api, packs), msg => OnInlineEmojiReceived(api, msg));

        try
        {
            // A patching failure is logged and swallowed, so the rest of client start-up still
            // runs.
            _harmony = new Harmony(Mod.Info.ModID);
            _harmony.PatchAll(typeof(EmojiModSystem).Assembly);
            api.Logger.Notification("[EmojiMe] Harmony patches applied successfully");
        }
        catch (Exception ex)
        {
            api.Logger.Error("[EmojiMe] Failed to apply Harmony patches: {0}", ex);
        }

        api.Logger.Notification("[EmojiMe] Loaded successfully");
    }

    /// <summary>
    /// Asset paths already requested from the server; each path is requested at most once until
    /// Dispose clears the set.
    /// </summary>
    private static readonly HashSet<string> _requestedAssets = new();

    private void OnPacksReceived(ICoreClientAPI capi, List<PackData> packs)
    {
        if (Registry == null || packs.Count == 0) return;

        foreach (var pack in packs)
        {
            // Pack sizes are held to 8..128, so 200 becomes 128 and 4 becomes 8; 128 is also the
            // store's default, so SetMaxSize is only called for smaller values.
            int packMaxSize = Math.Clamp(pack.Config.MaxSize, 8, 128);
            foreach (var (shortcode, filename) in pack.Config.Emojis)
            {
                string fileNameNoExt = Path.GetFileNameWithoutExtension(filename);
                // Builds a synthetic icon id from the prefix and file name: prefix cats with
                // happy.gif gives pack/cats/happy and the asset path
                // textures/emojis/pack/cats/happy.svg, whatever the real image format is.
                string syntheticCp = "pack/" + pack.Config.Prefix + "/" + fileNameNoExt;
                string assetPath = "textures/emojis/" + syntheticCp + ".svg";

                Registry.RegisterPackEmoji(shortcode, syntheticCp, pack.Config.Prefix, msg => capi.Logger.Warning("[EmojiMe] " + msg));

                // Only sizes are recorded here; the image bytes arrive later through
                // OnInlineEmojiReceived.
                PackAssetStore.RegisterSize(assetPath, packMaxSize, packMaxSize);
                if (packMaxSize != 128)
                    PackAssetStore.SetMaxSize(assetPath, packMaxSize);
            }
        }

        capi.Logger.Notification("[EmojiMe] Registered shortcodes for {0} custom emoji pack(s) from server", packs.Count);
    }

    internal static void RequestMissingEmoji(string assetPath)
    {
        if (_staticSyncChannel == null) return;
        // HashSet.Add returns false for a path already present, which stops duplicate requests.
        if (!_requestedAssets.Add(assetPath)) return;
        _staticSyncChannel.RequestEmoji(assetPath);
    }

    private void OnInlineEmojiReceived(ICoreClientAPI capi, InlineEmojiMessage msg)
    {
        // Empty messages are ignored, and an asset already in the store is not decoded again.
        if (string.IsNullOrEmpty(msg.AssetPath) || msg.CompressedData.Length == 0) return;
        if (PackAssetStore.TryGet(msg.AssetPath) != null) return;

        // The payload is gzip data, expanded to the raw image bytes before it is stored.
        byte[] imageData = Decompress(msg.CompressedData);

        PackAssetStore.Register(msg.AssetPath, imageData, msg.Width, msg.Height);
        if (msg.MaxSize != 128)
            PackAssetStore.SetMaxSize(msg.AssetPath, msg.MaxSize);

        // An image counts as animated when SkiaSharp reports more than one frame; it stays pending
        // until its frames are extracted, and it is queued right away only when PreloadAnimations
        // is on.
        if (IsAnimatedImage(imageData))
        {
            PackAssetStore.MarkAnimated(msg.AssetPath);
            if (Config.PreloadAnimations)
                PackAssetStore.QueueExtraction(msg.AssetPath);

            // The worker is created on the first animated image only and then keeps polling the
            // queue until it is cancelled.
            if (_extractionTask == null)
            {
                _extractionCts = new CancellationTokenSource();
                _extractionTask = Task.Run(() => ProcessExtractionQueue(_extractionCts.Token));
            }
        }

        // Recomposing runs on the main thread so that chat messages already on screen are laid out
        // again with the new image.
        capi.Event.EnqueueMainThreadTask(() => RecomposeChat(capi), "emojime-inline-recompose");
    }

    /// <summary>
    /// Reaches the chat dialog's private interactiveElements field by reflection and recomposes the
    /// first rich-text element found; only the first open chat dialog is examined, and any
    /// exception is ignored.
    /// </summary>
    private static void RecomposeChat(ICoreClientAPI capi)
    {
        try
        {
            foreach (var gui in capi.Gui.OpenedGuis)
            {
                if (gui is HudDialogChat chat)
                {
                    foreach (var composer in chat.Composers.Values)
                    {
                        var field = composer.GetType().GetField("interactiveElements",
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Instance);
                        if (field?.GetValue(composer) is not System.Collections.IDictionary dict) continue;

                        foreach (System.Collections.DictionaryEntry entry in dict)
                        {
                            if (entry.Value is not GuiElementRichtext richtext) continue;
                            richtext.RecomposeText();
                            return;
                        }
                    }
                    break;
                }
            }
        }
        catch
        {
        }
    }

    private static byte[] Decompress(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var result = new MemoryStream();
        gz.CopyTo(result);
        return result.ToArray();
    }

    private static bool IsAnimatedImage(byte[] data)
    {
        // Data under 12 bytes is treated as a still image without decoding, and a decode error
        // also counts as not animated.
        if (data.Length < 12) return false;
        try
        {
            using var ms = new MemoryStream(data);
            using var codec = SKCodec.Create(ms);
            return codec != null && codec.FrameCount > 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread: it drains every path queued so far into one batch, decodes the
    /// batch in parallel, and sleeps 50 ms between polls while the queue is empty.
    /// </summary>
    private void ProcessExtractionQueue(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var batch = new List<string>();
                while (PackAssetStore.TryDequeueExtraction(out var assetPath) && assetPath != null)
                    batch.Add(assetPath);

                if (batch.Count == 0)
                {
                    Thread.Sleep(50);
                    continue;
                }

                Parallel.ForEach(batch, assetPath =>
                {
                    var data = PackAssetStore.TryGet(assetPath);
                    // A path whose bytes are no longer stored is skipped.
                    if (data == null) return;

                    var (frames, durations) = ExtractFrames(data);
                    if (frames.Count == 0) return;

                    var (w, h) = PackAssetStore.GetSize(assetPath);
                    // Stores the frames next to the original bytes and removes the path from the
                    // pending set.
                    PackAssetStore.RegisterAnimated(assetPath, data, w, h, frames, durations);
                    Logger?.Notification("[EmojiMe] Extracted {0} frames for {1}", frames.Count, Path.GetFileNameWithoutExtension(assetPath));
                });

                // The renderer has to be registered on the main thread; the check is repeated
                // inside the task because several batches can post it before the first task runs.
                if (_animRenderer == null && _capi != null)
                {
                    var capi = _capi;
                    capi.Event.EnqueueMainThreadTask(() =>
                    {
                        if (_animRenderer != null) return;
                        _animRenderer = new AnimatedEmojiRenderer(capi);
                        capi.Event.RegisterRenderer(_animRenderer, EnumRenderStage.Ortho, "emojime-animated");
                        capi.Logger.Notification("[EmojiMe] Animation renderer registered");
                    }, "emojime-anim-register");
                }
            }
        }
        catch (Exception ex)
        {
            Logger?.Error("[EmojiMe] Frame extraction queue error: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Decodes each frame of a multi-frame image into its own bitmap and re-encodes it as PNG; a
    /// still or undecodable image returns two empty lists.
    /// </summary>
    private static (List<byte[]> frames, List<int> durations) ExtractFrames(byte[] imageData)
    {
        var frames = new List<byte[]>();
        var durations = new List<int>();

        using var ms = new MemoryStream(imageData);
        using var codec = SKCodec.Create(ms);
        if (codec == null || codec.FrameCount <= 1)
            return (frames, durations);

        for (int i = 0; i < codec.FrameCount; i++)
        {
            var frameInfo = codec.FrameInfo[i];
            // Frame delays are floored at 20 ms, so a frame declared with 0 ms lasts 20 ms.
            int durationMs = Math.Max(frameInfo.Duration, 20);
            durations.Add(durationMs);

            using var bitmap = new SKBitmap(codec.Info);
            var options = new SKCodecOptions(i);
            var result = codec.GetPixels(bitmap.Info, bitmap.GetPixels(), options);
            // A partly decoded frame (IncompleteInput) is still kept; any other result skips the
            // frame.
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                continue;

            // Each frame goes through PackLoader.SwapRedBlue before PNG encoding.
            PackLoader.SwapRedBlue(bitmap);

            using var image = SKImage.FromBitmap(bitmap);
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            frames.Add(png.ToArray());
        }

        return (frames, durations);
    }

    private string GetPacksDir()
    {
        // With no data path the result is the relative path ModConfig/emojime/packs.
        return Path.Combine(_dataBasePath ?? "", "ModConfig", "emojime", "packs");
    }

    public override void Dispose()
    {
        // Stops the extraction loop before the shared stores it reads are cleared.
        _extractionCts?.Cancel();

        _harmony?.UnpatchAll(Mod.Info.ModID);
        _animRenderer?.Dispose();
        Registry?.Dispose();
        // PackAssetStore and the static fields are process-wide, so they are reset here and a
        // later load starts empty.
        PackAssetStore.Clear();
        SvgPatch.ClearCache();
        Registry = null!;
        Logger = null!;
        Config = new ModConfig();
        _animRenderer = null;
        _capi = null;
        _staticSyncChannel = null;
        _requestedAssets.Clear();
        _serverPacks = null;
        _dataBasePath = null;
        _extractionTask = null;
        _extractionCts = null;
    }
}
