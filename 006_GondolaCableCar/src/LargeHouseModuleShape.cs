/*
 * Pairs a module's collision cuboids with an optional stack height and allows positional
 * construction and deconstruction.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Collision boxes and optional stack height of a module.
/// </summary>
internal sealed record LargeHouseModuleShape
{
    public LargeHouseModuleShape(IReadOnlyList<Cuboidd> Boxes, double? StackHeight = null)
    {
        // The list reference is stored as given, so later changes to a mutable list show through
        // Boxes.
        this.Boxes = Boxes;
        this.StackHeight = StackHeight;
    }

    public IReadOnlyList<Cuboidd> Boxes { get; init; }

    public double? StackHeight { get; init; }

    public void Deconstruct(out IReadOnlyList<Cuboidd> Boxes, out double? StackHeight)
    {
        Boxes = this.Boxes;
        StackHeight = this.StackHeight;
    }
}
