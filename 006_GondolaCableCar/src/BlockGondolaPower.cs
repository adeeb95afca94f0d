/*
 * Gives the power consumer block the structure-shaped breaking decal: the base decal is built
 * first, then on the client StructureBreakDecal may replace it.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

public class BlockGondolaPower : BlockMPConsumer
{
	public override void GetDecal(IWorldAccessor world, BlockPos pos, ITexPositionSource textures, ref MeshData decal, ref MeshData model)
	{
		base.GetDecal(world, pos, textures, ref decal, ref model);
		if (api is ICoreClientAPI client) StructureBreakDecal.Apply(client, pos, textures, ref decal, ref model);
	}
}
