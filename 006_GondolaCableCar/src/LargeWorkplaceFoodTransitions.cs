using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GondolaCableCar;

// Advances the firepit output stack's transitions to the given completion time.
internal static class LargeWorkplaceFoodTransitions
{
    /// <summary>
    /// Runs the output stack's transitions as if at totalHours, then marks the boundary changed for
    /// saving.
    /// </summary>
    internal static void AdvanceOutput(LargeNativeWorkplace candidate, double totalHours)
    {
        // NaN, infinite or negative hours throw rather than advancing food state.
        if (candidate.Native is not BlockEntityFirepit fire ||
            !double.IsFinite(totalHours) || totalHours < 0)
            throw new ArgumentException("Expected a firepit and a valid completion time.");
        // An empty output slot is a no-op and marks nothing changed.
        if (fire.outputSlot.Empty) return;
        // Direct item component path, not ReferenceTimeSlot/transition multipliers.
        candidate.Boundary.AtHours(totalHours, () =>
            fire.outputSlot.Itemstack.Collectible.UpdateAndGetTransitionStates(
                candidate.Boundary.World, fire.outputSlot));
        candidate.Boundary.MarkChanged();
    }
}
