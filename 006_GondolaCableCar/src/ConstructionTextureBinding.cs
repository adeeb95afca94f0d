/*
 * Record holding a block code, face, tiling flag and grain together.
 */
namespace GondolaCableCar;
using Vintagestory.API.Common;

internal sealed record ConstructionTextureBinding(string BlockCode, string Face, bool Tiled, string Grain);
