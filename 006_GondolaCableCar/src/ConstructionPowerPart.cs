/*
 * Holds a construction power part's code, texture block and shape.
 */
namespace GondolaCableCar;

internal readonly record struct ConstructionPowerPart(string Code, string TextureBlock, Vintagestory.API.Common.Shape Shape);
