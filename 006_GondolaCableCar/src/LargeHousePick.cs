/*
 * Holds one pick result as seven values: an index, a module id, a cell, a box, a point, a distance
 * and an empty-cell flag. The constructor sets them all, and Deconstruct hands them back in the
 * same order, so callers can unpack a pick into a tuple.
 */
using System;
using Vintagestory.API.MathTools;

namespace GondolaCableCar
{
    /// <summary>
    /// Because this is a record struct, two picks compare equal when all seven values are equal.
    /// </summary>
    readonly record struct LargeHousePick
    {
        public LargeHousePick(int Index, Guid Module, LargeHouseCell Cell, Cuboidd Box, Vec3d Point, double Distance, bool EmptyCell)
        {
            this.Index = Index;
            this.Module = Module;
            this.Cell = Cell;
            this.Box = Box;
            this.Point = Point;
            this.Distance = Distance;
            this.EmptyCell = EmptyCell;
        }

        public int Index { get; init; }
        public Guid Module { get; init; }
        public LargeHouseCell Cell { get; init; }
        public Cuboidd Box { get; init; }
        public Vec3d Point { get; init; }
        public double Distance { get; init; }
        public bool EmptyCell { get; init; }

        /// <summary>
        /// The out parameters follow the constructor's order, so tuple deconstruction lists the
        /// values in the order they were passed in.
        /// </summary>
        public void Deconstruct(out int Index, out Guid Module, out LargeHouseCell Cell, out Cuboidd Box, out Vec3d Point, out double Distance, out bool EmptyCell)
        {
            Index = this.Index;
            Module = this.Module;
            Cell = this.Cell;
            Box = this.Box;
            Point = this.Point;
            Distance = this.Distance;
            EmptyCell = this.EmptyCell;
        }
    }
}
