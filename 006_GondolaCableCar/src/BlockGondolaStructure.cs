using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Breaking animation uses the construction's own authored cube faces instead of a one-block cube.</summary>
public class BlockGondolaStructure : Block
{
	public override void GetDecal(IWorldAccessor world, BlockPos pos, ITexPositionSource textures, ref MeshData decal, ref MeshData model)
	{
		// The base decal is built first so it remains when no structure geometry matches this
		// cell.
		base.GetDecal(world, pos, textures, ref decal, ref model);
		// Only the client builds meshes; on the server the base decal is kept as is.
		if (api is ICoreClientAPI client) StructureBreakDecal.Apply(client, pos, textures, ref decal, ref model);
	}
}
