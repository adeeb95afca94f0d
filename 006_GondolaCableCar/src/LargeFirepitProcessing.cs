/*
 * Catches a restored firepit up from its last recorded hour to a target hour by replaying its own
 * tick logic in 0.1-second slices. Whenever the furnace and any heated stacks already sit at their
 * target temperature, it instead jumps ahead in one long step that stops just short of the next
 * fuel or smelting event. Each slice runs twice inside the workplace boundary: once at its start
 * to read state and size the step, and once at its end to advance the firepit. Short slices and
 * long jumps count against separate budgets. Exceeding either budget abandons the run or saves
 * partial progress.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeFirepitProcessing {
    /// <summary>
    /// This is the smallest simulated slice in seconds. It is also the margin kept before a
    /// predicted event, so the event itself is stepped finely.
    /// </summary>
    private const float Quantum = 0.1f;
    internal enum Result { Complete, NoElapsedTime, BudgetExceeded, UnsupportedClock, UnsupportedRecipe, Pending }
    internal readonly record struct Work(int TransientSteps, int Events);

    internal static Result TryAdvance(
            ICoreAPI api,
            Guid cabin,
            Guid module,
            TreeAttribute saved,
            double now,
            out LargeNativeWorkplace? completed,
            out Work work,
            int maxTransientSteps = 8192,
            int maxEvents = 2048,
            bool checkpointOnBudget = false) {
        completed = null;
        work = default;
        // Rejects non-finite or negative times and negative budgets before anything is restored.
        if (!double.IsFinite(now) || now < 0d || maxTransientSteps < 0 || maxEvents < 0) {
            throw new ArgumentOutOfRangeException(nameof(now));
        }
        LargeNativeWorkplace candidate = LargeNativeWorkplace.Restore(api, cabin, module, saved);
        BlockEntity native = candidate.Native;
        if (native is not BlockEntityFirepit fire) {
            throw new ArgumentException("Expected firepit state.");
        }
        double previous = candidate.FirepitLastHours;
        double secondsPerHour = candidate.FirepitSecondsPerHour;
        // No time has passed, so the restored workplace is handed back unchanged for the caller to
        // use.
        if (now <= previous) {
            completed = candidate;
            return Result.NoElapsedTime;
        }
        if (secondsPerHour <= 0d) return Result.UnsupportedClock;
        if (!LargePrivateCookingPot.TryEnter(candidate, out LargePrivateCookingPot? pot)) {
            return Result.UnsupportedRecipe;
        }
        using LargePrivateCookingPot _ = pot!;
        // Game hours become seconds: 0.5 hours at 60 seconds per hour gives 30 seconds, which is
        // 300 slices if the fire never settles.
        double remaining = (now - previous) * secondsPerHour;
        double elapsed = 0d;
        if (!double.IsFinite(remaining)) return Result.UnsupportedClock;
        int transient = 0;
        int events = 0;
        while (remaining > 1e-6) {
            // This is the default slice; the first callback below can only lengthen it.
            float step = (float)Math.Min(Quantum, remaining);
            bool steady = false;
            bool heatInput = false;
            bool heatOutput = false;
            float inputTemperature = 20f;
            float outputTemperature = 20f;
            candidate.Boundary.AtHours(previous + elapsed / secondsPerHour, () => {
                inputTemperature = fire.InputStackTemp;
                outputTemperature = fire.OutputStackTemp;
                // A burning fire heads toward its maximum temperature, and an unlit one toward the
                // surroundings.
                float target = fire.IsBurning
                    ? Maximum(fire)
                    : fire.enviromentTemperature();
                heatInput = HeatInput(fire);
                heatOutput = HeatOutput(fire);
                steady = Furnace(fire) == target &&
                    (!heatInput || inputTemperature == target) &&
                    (!heatOutput || outputTemperature == target);
                // An unlit fire that could catch and has burnable fuel is about to change state,
                // so it is stepped finely.
                if (!fire.IsBurning && Ignitable(fire) && CanBurnFuel(fire)) steady = false;
                if (!steady) return;
                double limit = remaining;
                if (fire.IsBurning) {
                    // Remaining burn time is scaled by the empty-pit bonus when nothing is
                    // cooking. The jump stops one slice short, so 5 seconds of fuel at modifier 1
                    // allows 4.9 seconds.
                    double modifier = fire.inputSlot.Empty ? EmptyBonus(fire) : 1f;
                    limit = Math.Min(limit,
                        Math.Max(Quantum, Fuel(fire) * modifier - Quantum));
                }
                if (!fire.inputSlot.Empty && CanSmelt(fire)) {
                    float melt = fire.inputSlot.Itemstack.Collectible.GetMeltingPoint(
                        candidate.Boundary.World,
                        (InventorySmelting)fire.Inventory,
                        fire.inputSlot);
                    if (melt > 0f && inputTemperature >= melt) {
                        // Progress per second is the temperature-to-melting-point ratio, clamped
                        // to 1..30. For example, 1100 degrees over a 500 melting point gives 2, so
                        // 20 seconds of remaining cooking time allows a 10.1-second jump.
                        int progressPerStep = Math.Clamp(
                            (int)(inputTemperature / melt),
                            1,
                            30);
                        limit = Math.Min(limit, Math.Max(
                            Quantum,
                            (fire.maxCookingTime() - Progress(fire)) / progressPerStep + Quantum));
                    } else if (Progress(fire) > 0f) {
                        // Below the melting point, any partial progress pins the step to a single
                        // slice.
                        limit = Quantum;
                    }
                }
                // The cap at a quarter of float.MaxValue keeps later float sums finite.
                step = (float)Math.Min(float.MaxValue / 4f, Math.Max(step, limit));
            });
            // Long steady jumps count as events, and everything else counts as transient slices.
            // The slice that overflows a budget is neither applied nor counted in work.
            if (steady && step > Quantum) {
                if (++events > maxEvents) {
                    work = new Work(transient, events - 1);
                    return Checkpoint(out completed);
                }
            } else if (++transient > maxTransientSteps) {
                work = new Work(transient - 1, events);
                return Checkpoint(out completed);
            }
            // A jump sized by fuel or cooking limits can exceed the time left, so it is trimmed to
            // the target.
            step = (float)Math.Min(step, remaining);
            double segmentEnd = Math.Min(now, previous + (elapsed + step) / secondsPerHour);
            candidate.Boundary.AtHours(segmentEnd, () => {
                // During a steady burning jump, the stack temperatures read at the segment start
                // are written back at the segment-end clock before advancing. This keeps heated
                // stacks at their target across the jump.
                if (steady && step > Quantum && fire.IsBurning) {
                    if (heatInput) fire.InputStackTemp = inputTemperature;
                    if (heatOutput) fire.OutputStackTemp = outputTemperature;
                }
                candidate.AdvanceFirepitEvent(step);
            });
            elapsed += step;
            remaining -= step;
        }
        // Output stacks are advanced to the target hour through the food-transition helper before
        // the clock is stamped.
        LargeWorkplaceFoodTransitions.AdvanceOutput(candidate, now);
        candidate.Boundary.AtHours(now, candidate.RecordFirepitClock);
        candidate.Boundary.MarkChanged();
        completed = candidate;
        work = new Work(transient, events);
        return Result.Complete;

        Result Checkpoint(out LargeNativeWorkplace? pending) {
            pending = null;
            // Without checkpointing, or before any time was simulated, the run is abandoned and
            // completed stays null.
            if (!checkpointOnBudget || elapsed <= 0d) return Result.BudgetExceeded;
            // Progress is saved at the hour actually reached, so a later call resumes from there.
            double reached = Math.Min(now, previous + elapsed / secondsPerHour);
            LargeWorkplaceFoodTransitions.AdvanceOutput(candidate, reached);
            candidate.Boundary.AtHours(reached, candidate.RecordFirepitClock);
            candidate.Boundary.MarkChanged();
            pending = candidate;
            return Result.Pending;
        }
    }
    /// <summary>
    /// These accessors reach the firepit's non-public fields and methods. They are resolved once,
    /// when the class is first used, and shared by every call.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<BlockEntityFirepit, float> Furnace =
        HarmonyLib.AccessTools.FieldRefAccess<BlockEntityFirepit, float>("furnaceTemperature");
    private static readonly HarmonyLib.AccessTools.FieldRef<BlockEntityFirepit, float> Fuel =
        HarmonyLib.AccessTools.FieldRefAccess<BlockEntityFirepit, float>("fuelBurnTime");
    private static readonly HarmonyLib.AccessTools.FieldRef<BlockEntityFirepit, int> Maximum =
        HarmonyLib.AccessTools.FieldRefAccess<BlockEntityFirepit, int>("maxTemperature");
    private static readonly HarmonyLib.AccessTools.FieldRef<BlockEntityFirepit, float> Progress =
        HarmonyLib.AccessTools.FieldRefAccess<BlockEntityFirepit, float>("inputStackCookingTime");
    private static readonly HarmonyLib.AccessTools.FieldRef<BlockEntityFirepit, float> EmptyBonus =
        HarmonyLib.AccessTools.FieldRefAccess<BlockEntityFirepit, float>("emptyFirepitBurnTimeMulBonus");
    private static readonly Func<BlockEntityFirepit, bool> CanSmelt =
        HarmonyLib.AccessTools.Method(typeof(BlockEntityFirepit), "canSmeltInput")
            .CreateDelegate<Func<BlockEntityFirepit, bool>>();
    private static readonly Func<BlockEntityFirepit, bool> HeatInput =
        HarmonyLib.AccessTools.Method(typeof(BlockEntityFirepit), "canHeatInput")
            .CreateDelegate<Func<BlockEntityFirepit, bool>>();
    private static readonly Func<BlockEntityFirepit, bool> HeatOutput =
        HarmonyLib.AccessTools.Method(typeof(BlockEntityFirepit), "canHeatOutput")
            .CreateDelegate<Func<BlockEntityFirepit, bool>>();
    /// <summary>
    /// This is bound to canSmelt. TryAdvance combines it with canIgniteFuel to detect an unlit fire
    /// that is about to light.
    /// </summary>
    private static readonly Func<BlockEntityFirepit, bool> CanBurnFuel =
        HarmonyLib.AccessTools.Method(typeof(BlockEntityFirepit), "canSmelt")
            .CreateDelegate<Func<BlockEntityFirepit, bool>>();
    private static readonly HarmonyLib.AccessTools.FieldRef<BlockEntityFirepit, bool> Ignitable =
        HarmonyLib.AccessTools.FieldRefAccess<BlockEntityFirepit, bool>("canIgniteFuel");
}
