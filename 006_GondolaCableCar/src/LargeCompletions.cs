/*
 * Replays a native clay oven's burn ticks against a per-workplace game-hour clock, checks that a
 * pending workplace click still refers to the same unchanged stack, scans placement-preview cells
 * a budgeted number at a time, and swaps a firepit's cooking pot block for a private copy while it
 * cooks. The oven clock has to be created by Initialize before SaveClock, RestoreClock, CatchUp or
 * AdvanceLoaded look it up, because those methods throw when it is absent. CatchUp covers the game
 * hours that passed since the clock was last moved by running OnBurnTick in short slices, and
 * AdvanceLoaded moves the clock straight to the current time after a live tick. The preview scan
 * keeps per-cell states, a count of non-clear cells and a sorted set of blocked cells, and
 * refreshes them as the probe reports new results.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar {
    internal static class LargeOvenProcessing {
        /// <summary>
        /// Weak table keyed by workplace, so a clock disappears along with its owner; Add throws if
        /// the same owner is initialized twice.
        /// </summary>
        private static readonly ConditionalWeakTable<LargeNativeWorkplace, Clock> Clocks = [];
        /// <summary>
        /// Reference to the oven's private temperature field, used for reading only in the code
        /// shown.
        /// </summary>
        private static readonly AccessTools.FieldRef<BlockEntityOven, float> Temperature = AccessTools.FieldRefAccess<BlockEntityOven, float>("ovenTemperature");
        /// <summary>
        /// Delegate to the oven's private burn-tick method, so catch-up can feed it any elapsed
        /// seconds.
        /// </summary>
        private static readonly Action<BlockEntityOven, float> Tick = AccessTools.Method(typeof(BlockEntityOven), "OnBurnTick").CreateDelegate<Action<BlockEntityOven, float>>();

        internal static void Initialize(LargeNativeWorkplace owner) {
            IGameCalendar calendar = owner.Boundary.World.Calendar;
            // Real seconds per game hour is 3600 divided by the effective calendar speed, for
            // example a rate of 30 gives 120 seconds; a stopped or negative rate stores 0, which
            // makes CatchUp give up.
            double rate = calendar.SpeedOfTime * calendar.CalendarSpeedMul;
            Clocks.Add(owner, new Clock { Hours = calendar.TotalHours, SecondsPerHour = rate > 0 ? 3600 / rate : 0 });
        }

        /// <summary>
        /// Persists the clock and the ambient temperature so that a restored oven resumes catch-up
        /// from the same game hour.
        /// </summary>
        internal static void SaveClock(LargeNativeWorkplace owner, TreeAttribute tree) {
            Clock clock = Clocks.GetValue(owner, _ => throw new InvalidOperationException("Missing oven clock."));
            tree.SetDouble("ovenHours", clock.Hours);
            tree.SetDouble("ovenSecondsPerHour", clock.SecondsPerHour);
            tree.SetFloat("ovenAmbient", owner.Boundary.Climate.Temperature);
        }

        /// <summary>
        /// Missing keys keep the values Initialize set, ambient falls back to 20, and any
        /// non-finite or negative result is rejected rather than replayed.
        /// </summary>
        internal static void RestoreClock(LargeNativeWorkplace owner, TreeAttribute tree) {
            Clock clock = Clocks.GetValue(owner, _ => throw new InvalidOperationException("Missing oven clock."));
            clock.Hours = tree.GetDouble("ovenHours", clock.Hours);
            clock.SecondsPerHour = tree.GetDouble("ovenSecondsPerHour", clock.SecondsPerHour);
            owner.Boundary.Climate.Temperature = tree.GetFloat("ovenAmbient", 20);
            if (!double.IsFinite(clock.Hours) || clock.Hours < 0 || !double.IsFinite(clock.SecondsPerHour) || clock.SecondsPerHour < 0 || !float.IsFinite(owner.Boundary.Climate.Temperature))
                throw new InvalidOperationException("Invalid oven processing clock.");
        }

        /// <summary>
        /// The oven only needs simulating while it burns or is still more than one degree above
        /// ambient; otherwise nothing it does would change.
        /// </summary>
        internal static bool NeedsTick(LargeNativeWorkplace owner) => owner.Native is BlockEntityOven oven && (oven.IsBurning || Temperature(oven) > owner.Boundary.Climate.Temperature + 1);

        /// <summary>
        /// Returns true once the clock reaches the calendar's current hour, and false when the
        /// workplace is not an oven, the step budget is below one, time is not advancing, or the
        /// budget ran out first.
        /// </summary>
        internal static bool CatchUp(LargeNativeWorkplace owner, int maximumSteps = 128) {
            if (owner.Native is not BlockEntityOven oven || maximumSteps < 1) return false;
            Clock clock = Clocks.GetValue(owner, _ => throw new InvalidOperationException("Missing oven clock."));
            double target = owner.Boundary.World.Calendar.TotalHours;
            // A clock that is already at or ahead of the calendar counts as caught up.
            if (target <= clock.Hours) return true;
            if (clock.SecondsPerHour <= 0) return false;
            for (int attempt = 0; attempt < maximumSteps && clock.Hours < target; attempt++) {
                // An idle oven jumps the clock straight to the target instead of spending steps on
                // ticks that change nothing.
                if (!NeedsTick(owner)) { clock.Hours = target; owner.Boundary.MarkChanged(); return true; }
                double seconds = (target - clock.Hours) * clock.SecondsPerHour;
                // Bakeables use a fixed slice; otherwise the slice shrinks as the temperature gap grows.
                double distance = Math.Abs(Temperature(oven) - (oven.IsBurning ? 300f : owner.Boundary.Climate.Temperature));
                // Example: a burning oven at 20 degrees has a gap of 280, and 280^1.5/480 is about
                // 9.76, so the slice is 2/10.76, about 0.19 s; with no gap the slice is 2 s.
                double nativeSlice = oven.HasBakeables ? 0.25d : Math.Min(10d, 2d / (1d + Math.Pow(distance, 1.5d) / 480d));
                // The slice never exceeds the seconds still owed and never drops below 0.001 s, so
                // every step moves the clock forward.
                float delta = (float)Math.Min(seconds, Math.Max(0.001d, nativeSlice));
                // Example: 0.25 s at 120 seconds per hour moves the clock by about 0.0021 hours,
                // clamped so it never passes the target.
                double expectedHours = Math.Min(target, clock.Hours + (delta / clock.SecondsPerHour));
                // The tick runs while the boundary reports the slice's end hour, so time-dependent
                // native code sees the replayed moment rather than the present.
                owner.Boundary.AtHours(expectedHours, () => Tick(oven, delta));
                clock.Hours = expectedHours;
                owner.Boundary.MarkChanged();
            }
            // The small tolerance lets floating-point rounding still count as caught up.
            return clock.Hours >= target - 1e-9;
        }

        /// <summary>
        /// Live tick path: only positive, finite steps of at most half a second are accepted, and a
        /// non-oven workplace is rejected the same way.
        /// </summary>
        internal static void AdvanceLoaded(LargeNativeWorkplace owner, float seconds) {
            if (owner.Native is not BlockEntityOven oven || !float.IsFinite(seconds) || seconds <= 0 || seconds > 0.5f) throw new ArgumentOutOfRangeException(nameof(seconds));
            Tick(oven, seconds);
            owner.Boundary.MarkChanged();
            // The clock is synced to now after the live tick, so a later CatchUp does not replay
            // the same period again.
            Clocks.GetValue(owner, _ => throw new InvalidOperationException("Missing oven clock.")).Hours = owner.Boundary.World.Calendar.TotalHours;
        }

        private sealed class Clock { internal double Hours; internal double SecondsPerHour; }
    }
    /// <summary>
    /// Remembers the slot, the stack object and its serialized bytes at click time, so the click
    /// can be checked later.
    /// </summary>
    internal sealed class LargePendingWorkplaceClick(ItemSlot slot, long now) {
        private ItemSlot? slot = slot; private long since = now;
        private readonly ItemStack? stack = slot.Itemstack; private readonly byte[]? original = slot.Itemstack?.ToBytes();
        /// <summary>
        /// Valid only for the same slot and the same stack reference, within 5000 units after the
        /// click, and with the stack's serialized bytes unchanged; an empty slot stays valid only
        /// while it remains empty.
        /// </summary>
        internal bool Valid(ItemSlot? active, long current) => slot == active && stack == active?.Itemstack &&
            current >= since && current - since <= 5000 &&
            (stack is null || original!.AsSpan().SequenceEqual(stack.ToBytes()));
    }

    /// <summary>
    /// Probes the cells of a placement footprint relative to an origin, no more than ProbeBudget
    /// probes per Refresh, and tracks which cells are blocked or unavailable.
    /// </summary>
    internal sealed class LargePlacementPreviewScan {
        internal const int ProbeBudget = 256;
        private readonly IReadOnlyList<CollisionCell> cells;
        private readonly Dictionary<CollisionCell, int> indices;
        /// <summary>
        /// Last observed state per cell index; invalid counts the non-clear ones and unavailable
        /// counts the unavailable ones.
        /// </summary>
        private readonly LargePlacementCellState[] states;
        private readonly SortedSet<int> blocked = [];
        private readonly HashSet<int> dirty = [];
        private readonly Queue<int> changes = new Queue<int>();
        private readonly BlockPos origin = new BlockPos(0), scratch = new BlockPos(0);
        private BlockPos[] visible = [];
        private bool visibleChanged;
        /// <summary>
        /// initial is the next cell of the first pass; background and remaining track the position
        /// in the current periodic sweep.
        /// </summary>
        private int initial, invalid, unavailable, background, remaining;
        private long nextSweep;

        internal LargePlacementPreviewScan(IReadOnlyList<CollisionCell> cells, BlockPos origin) {
            this.cells = cells;
            // Maps each relative cell back to its index so a world-position change can be found
            // quickly.
            indices = cells.Select((c, i) => (c, i)).ToDictionary(p => p.c, p => p.i);
            states = new LargePlacementCellState[cells.Count];
            Reset(origin);
        }

        internal bool Uses(IReadOnlyList<CollisionCell> candidate) => ReferenceEquals(cells, candidate);
        /// <summary>
        /// Complete needs the first pass done and no pending change notifications; Clear
        /// additionally needs every cell observed clear.
        /// </summary>
        internal bool Complete => initial == cells.Count && dirty.Count == 0;
        internal bool HasObstacles => blocked.Count > 0;
        internal bool HasUnavailable => unavailable > 0;
        internal bool Clear => Complete && invalid == 0;

        internal void Reset(BlockPos target) {
            origin.Set(target); origin.dimension = target.dimension; Array.Clear(states);
            blocked.Clear(); dirty.Clear(); changes.Clear();
            // invalid starts at the full cell count, so the scan reads as not clear until the
            // cells have been inspected.
            initial = unavailable = background = remaining = 0; invalid = cells.Count; nextSweep = 0;
            visible = []; visibleChanged = false;
        }

        /// <summary>
        /// Ignores positions in another dimension or outside the footprint; the dirty set stops a
        /// cell from being queued twice before it is inspected.
        /// </summary>
        internal void Changed(BlockPos pos) {
            int i;
            if (pos.dimension == origin.dimension &&
                indices.TryGetValue(new CollisionCell(pos.X - origin.X, pos.Y - origin.Y, pos.Z - origin.Z), out i) && dirty.Add(i)) changes.Enqueue(i);
        }

        /// <summary>
        /// Per call the order is queued changes first, then the first full pass, then time-sliced
        /// background sweeps, all drawing on one shared probe budget.
        /// </summary>
        internal void Refresh(long now, Func<BlockPos, LargePlacementCellState> probe) {
            int budget = ProbeBudget;
            void Inspect(int index) {
                CollisionCell c = cells[index];
                scratch.Set(origin.X + c.X, origin.Y + c.Y, origin.Z + c.Z); scratch.dimension = origin.dimension;
                LargePlacementCellState observed = probe(scratch);
                // Counters and the blocked set change only when a cell's state actually differs,
                // and they stay consistent with the states array.
                if (states[index] != observed) {
                    if (states[index] != LargePlacementCellState.Clear) invalid--;
                    if (observed != LargePlacementCellState.Clear) invalid++;
                    if (states[index] == LargePlacementCellState.Unavailable) unavailable--;
                    if (observed == LargePlacementCellState.Unavailable) unavailable++;
                    if (observed == LargePlacementCellState.Blocked) visibleChanged |= blocked.Add(index);
                    else visibleChanged |= blocked.Remove(index);
                    states[index] = observed;
                }
                budget--;
            }
            while (budget > 0 && changes.TryDequeue(out int index)) {
                Inspect(index); dirty.Remove(index);
            }
            while (initial < cells.Count && budget > 0) Inspect(initial++);
            if (initial < cells.Count) return;
            // Once the first pass is complete, every cell is revisited after each one-second period.
            if (nextSweep == 0) nextSweep = now + 1000;
            // A new sweep starts only after the previous one finished and its one-second deadline
            // passed; a sweep that outlasts one call continues on the next.
            if (remaining == 0 && now >= nextSweep) {
                background = 0;
                remaining = cells.Count;
                nextSweep = now + 1000;
            }
            while (budget > 0 && remaining > 0) {
                Inspect(background++);
                remaining--;
            }
        }

        /// <summary>
        /// Up to 100 blocked cells, lowest index first, as world positions; the same cached array
        /// is returned until the blocked set changes.
        /// </summary>
        internal BlockPos[] Obstacles {
            get {
                if (visibleChanged) {
                    visible = blocked.Take(100)
                        .Select(i => LargeSingleSiteGeometry.World(cells[i], origin)).ToArray();
                    visibleChanged = false;
                }
                return visible;
            }
        }

        /// <summary>
        /// True if any cell's unit cube lies within range plus 0.25 of the eye.
        /// </summary>
        internal static bool WithinReach(IReadOnlyList<CollisionCell> cells, BlockPos origin, Vec3d eye, double range) {
            double allowance = (range + 0.25) * (range + 0.25);
            foreach (CollisionCell cell in cells) {
                double x = origin.X + cell.X, y = origin.Y + cell.Y, z = origin.Z + cell.Z;
                // Distance from the eye to the span x to x+1 on this axis, 0 when inside; for
                // example a cell at x=7 with the eye at 1.5 gives 5.5, which is beyond a range of
                // 5 (limit 5.25).
                double dx = Math.Max(x - eye.X, Math.Max(0, eye.X - x - 1));
                double dy = Math.Max(y - eye.Y, Math.Max(0, eye.Y - y - 1));
                double dz = Math.Max(z - eye.Z, Math.Max(0, eye.Z - z - 1));
                if (dx * dx + dy * dy + dz * dz <= allowance) return true;
            }
            return false;
        }
    }

    // Native firepit cooking only persists the stack, so a temporarily different private block
    // is invisible afterward. Protect the external reference before perturbing it.
    internal sealed class LargePrivateCookingPot : IDisposable {
        /// <summary>
        /// Shallow-copies any object through its protected MemberwiseClone.
        /// </summary>
        private static readonly Func<object, object> NativeMemberwiseCopy = AccessTools.Method(typeof(object), "MemberwiseClone").CreateDelegate<Func<object, object>>();
        private static readonly AccessTools.FieldRef<ItemStack, Block?> StackBlock = AccessTools.FieldRefAccess<ItemStack, Block?>("block");
        private static readonly AccessTools.FieldRef<CollectibleObject, ICoreAPI?> CollectibleApi = AccessTools.FieldRefAccess<CollectibleObject, ICoreAPI?>("api");
        private readonly ItemStack stack; private readonly Block original; private readonly BlockCookingContainer local; private bool disposed;

        private LargePrivateCookingPot(ItemStack stack, BlockCookingContainer original, ICoreAPI api) {
            this.stack = stack; this.original = original;
            // The copy shares every field with the shared block except those replaced below, so
            // Code and Attributes get their own clones before anything can change them.
            local = (BlockCookingContainer)NativeMemberwiseCopy(original);
            local.Code = original.Code.Clone();
            local.Attributes = original.Attributes?.Clone();
            CollectibleApi(local) = api;
            // Points only this stack at the private copy; other stacks keep the shared block.
            StackBlock(stack) = local;
        }

        /// <summary>
        /// Returns false for non-firepits and for pots of a subclass or outside the game domain;
        /// returns true with no scope when the input slot holds no cooking container.
        /// </summary>
        internal static bool TryEnter(LargeNativeWorkplace owner, out LargePrivateCookingPot? scope) {
            scope = null;
            if (owner.Native is not BlockEntityFirepit firepit) return false;
            if (firepit.inputSlot.Itemstack?.Block is not BlockCookingContainer container) return true;
            if (container.GetType() != typeof(BlockCookingContainer) || container.Code?.Domain != "game") return false;
            scope = new LargePrivateCookingPot(firepit.inputSlot.Itemstack!, container, owner.Boundary.Api);
            return true;
        }

        public void Dispose() {
            if (disposed) return;
            // Restores the shared block only if the stack still holds this copy, so a block
            // swapped in since then is kept; repeated calls do nothing.
            if (ReferenceEquals(StackBlock(stack), local)) StackBlock(stack) = original;
            disposed = true;
        }
    }
}
