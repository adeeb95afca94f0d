/*
 * Data types for a large build step: an identifier plus its ingredients, each pairing a material
 * with a quantity.
 */
using System.Collections.Generic;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal readonly record struct LargeBuildIngredient(
	LargeBuildMaterial Material,int Quantity);

internal sealed record LargeBuildStep(string Id,
	IReadOnlyList<LargeBuildIngredient> Ingredients);
