using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>One site-planned cell and the exact finished block that may occupy it.</summary>
internal readonly record struct ConstructionFinishedCell(BlockPos Position, string BlockCode,
    BlockFacing? PowerFace = null);
