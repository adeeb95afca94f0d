using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VSRoofing
{
    /// <summary>
    /// Settings read from ModConfig/vsroofing.json.
    /// </summary>
    public class VSRoofingConfig
    {
        /// <summary>Bare frames collide only along their beams, so entities fall through the middle.</summary>
        public bool FallThroughFrames = false;
        /// <summary>A chiselled fill always counts as insulating, whatever its voxels cover.</summary>
        public bool ChiselBlockAlwaysInsulates = false;
        /// <summary>While building, an empty frame is selected as one full cube.</summary>
        public bool SimpleSelectionBoxesWhileBuilding = false;
    }

    /// <summary>
    /// The mod's start: registers the roof block, its block entities, the frame tool behaviours and
    /// the firewood item class, loads the config, and on the client holds the beam highlight.
    /// </summary>
    public class VSRoofingModSystem : ModSystem
    {
        public const string ConfigFile = "vsroofing.json";
        public const string ChannelName = "vsroofing";

        public static VSRoofingConfig Config { get; private set; } = new VSRoofingConfig();
        public static AutoRoofBeamHighlightRenderer BeamHighlightRenderer { get; private set; }

        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            api.RegisterBlockClass("vsroofing.RoofBlock", typeof(RoofBlock));
            // A fresh roof gets the basic entity; "vsroofing.AutoRoofEntity" is the chiseled one the
            // fill and chisel code upgrades to.
            api.RegisterBlockEntityClass("vsroofing.AutoRoofEntityBasic", typeof(AutoRoofEntity));
            api.RegisterBlockEntityClass("vsroofing.AutoRoofEntity", typeof(AutoRoofEntityChiseled));
            api.RegisterCollectibleBehaviorClass("vsroofing.PlaceFrame", typeof(CollectibleBehaviorPlaceFrame));
            api.RegisterCollectibleBehaviorClass("vsroofing.RoofChisel", typeof(CollectibleBehaviorRoofChisel));
            api.RegisterCollectibleBehaviorClass("vsroofing.Offhand", typeof(CollectibleBehaviorOffhand));
            // Takes the place of the game's firewood class, so every firewood item gets the sneak rule.
            api.RegisterItemClass("ItemFirewood", typeof(PatchedItemFirewood));

            Config = LoadConfig(api);
        }

        private VSRoofingConfig LoadConfig(ICoreAPI api)
        {
            VSRoofingConfig config = null;
            try
            {
                config = api.LoadModConfig<VSRoofingConfig>(ConfigFile);
            }
            catch (System.Exception e)
            {
                Mod?.Logger.Error("Failed to read {0}, using defaults: {1}", ConfigFile, e.Message);
            }
            if (config == null)
            {
                config = new VSRoofingConfig();
                api.StoreModConfig(config, ConfigFile);
            }
            return config;
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            api.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<FramePlacementCheck>()
                .SetMessageHandler<FramePlacementCheck>((player, check) => OnFramePlacementCheck(api, player, check));
        }

        /// <summary>
        /// A frame the client placed that the server does not hold is sent back to the client as
        /// the server sees it.
        /// </summary>
        private static void OnFramePlacementCheck(ICoreServerAPI api, IServerPlayer player, FramePlacementCheck check)
        {
            if (check?.Position == null) return;
            if (api.World.BlockAccessor.GetBlockEntity(check.Position) is IAutoRoofEntity) return;
            api.World.BlockAccessor.MarkBlockDirty(check.Position);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            api.Network.RegisterChannel(ChannelName).RegisterMessageType<FramePlacementCheck>();

            BeamHighlightRenderer = new AutoRoofBeamHighlightRenderer(api);
            api.Event.RegisterRenderer(BeamHighlightRenderer, EnumRenderStage.Opaque, "vsroofing-beamhighlight");
        }

        public override void Dispose()
        {
            BeamHighlightRenderer?.Dispose();
            BeamHighlightRenderer = null;
        }
    }
}
