using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Exact relative cell and semantic part.</summary>
internal readonly record struct StructureCell(BlockPos Offset, StructurePartKind PartKind);
