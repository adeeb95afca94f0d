/*
 * Wires the land-claims mod into the game. On both sides it registers a claims map layer with the
 * world map. On the server it builds the claims server and patches the land command. On the client
 * it builds the claims client. Each side gets its own channel named by Channel.
 */
using ArcanumLib.Network;
using LorroTra.Client;
using LorroTra.Server;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace LorroTra;

/// <summary>Chunk-based land claims.</summary>
public class LorroTraMod : ModSystem
{
    public const string ModId   = "lorrotra";
    public const string Channel = "lorrotra";

    public ClaimsServer? Server { get; private set; }
    private ClaimsClient? client;

    public override void Start(ICoreAPI api)
    {
        api.ModLoader.GetModSystem<Vintagestory.GameContent.WorldMapManager>(true)?
           .RegisterMapLayer<ClaimsMapLayer>("lorrotra", 0.75);
    }

    public override void StartServerSide(ICoreServerAPI sapi)
    {
        Server = new ClaimsServer(sapi, new TypedNetworkChannel(sapi, Channel));
        LandCommandPatch.Apply(sapi);
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        client = new ClaimsClient(capi, new TypedNetworkChannel(capi, Channel));
    }

    public override void Dispose()
    {
        // Unpatch runs only when the server side started, because only StartServerSide applies the
        // patch.
        if (Server != null) LandCommandPatch.Unpatch();
        client?.Dispose();
        client = null;
    }
}
