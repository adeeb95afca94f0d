using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib {
    /// <summary>
    /// A block that spans several cells and provides selection and collision boxes per cell.
    /// </summary>
    public interface IAutoBoxesOwner {
        /// <remarks>
        /// {{cell}} Is relative to the owner.
        /// </remarks>
        Cuboidf[] AutoBoxesAt(BlockPos cell);

        /// <summary>
        /// The collision boxes of the owner at the given cell.
        /// </summary>
        Cuboidf[] AutoCollisionAt(BlockPos cell);
    }

    /// <summary>
    /// Whether a cell belongs to the owner.
    /// </summary>
    public interface IAutoBoxesPartOfOwner {
        /// <remarks>
        /// {{cell}} Uses the same base as <see cref="IAutoBoxesOwner.AutoBoxesAt"/>.
        /// </remarks>
        /// <param name="cell">Relative to the owner.</param>
        bool IsPartOfOwner(BlockPos cell);
    }
}
