/*
 * Mechanical-power consumer for gondola station blocks. After the base setup, Initialize picks
 * whether the shaft connects above or below from the block type and code, and a ceiling station
 * control replaces the rendered shape with the mod's block/empty asset.
 */
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

public sealed class BEBehaviorStationPowerConsumer : BEBehaviorMPConsumer
{
    internal const int TopConnectorAxisY = -1;

    public BEBehaviorStationPowerConsumer(BlockEntity blockEntity) : base(blockEntity)
    {
    }

    protected override CompositeShape GetShape() =>
        Blockentity is BlockEntityCeilingStationControl
            ? new() { Base = new AssetLocation("gondolacablecar", "block/empty") }
            : base.GetShape();

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        var path = Blockentity.Block.Code.Path;
        // Underground ports keep the AxisSign set by the base Initialize. Ceiling controls and the
        // bottom port face +Y, and every other code faces down.
        if (path.StartsWith("stationpowerportunderground-", StringComparison.Ordinal)) return;
        AxisSign = Blockentity is BlockEntityCeilingStationControl
            || path.Equals("stationpowerport-bottom", StringComparison.Ordinal)
            ? [0, 1, 0]
            : [0, TopConnectorAxisY, 0];
    }
}
