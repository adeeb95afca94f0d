/*
 * Plays construction sounds: the plank building sound only on the server, and the quieter,
 * shorter-range cable detent sound only on the client, at the given position.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class ConstructionSounds {
  internal static void Build(IWorldAccessor world, BlockPos pos) {
    if (world.Side == EnumAppSide.Server) world.PlaySoundAt(new AssetLocation("game:sounds/block/planks"), pos, 0, null, true, 32f);
  }

  internal static void Cable(IWorldAccessor world, BlockPos pos) {
    if (world.Side == EnumAppSide.Client) world.PlaySoundAt(new AssetLocation(GondolaCableCarModSystem.Domain, "sounds/gondola/lever-detent_2"), pos, 0, null, false, 12f, 0.45f);
  }
}
