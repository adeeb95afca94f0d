/*
 * Immutable anvil request: cabin, module, revision, action, and zero-defaulted coordinates and
 * recipe.
 */
using System;

namespace GondolaCableCar;

internal readonly record struct LargeAnvilRequest(Guid Cabin, Guid Module, long Revision, LargeAnvilAction Action, int X = 0, int Y = 0, int Z = 0, int Recipe = 0);
