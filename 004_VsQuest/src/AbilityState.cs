/*
 * Keeps per-entity, per-ability gameplay state (cooldown, charges, stacks, accumulator, active
 * window) as keys of one attribute sub-tree, created on first access. Every method fetches that
 * sub-tree through GetTree and treats a missing tree as zero or a no-op. Methods that change a
 * value raise the instance's OnChanged and then the static OnAnyChanged with the entity and
 * ability id. Several instances for the same entity and id read and write the same sub-tree, but
 * each has its own OnChanged list, so only OnAnyChanged reports changes made through any of them.
 */
using System;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    /// <summary>
    /// Cooldowns / charges / stacks / accumulators live in the entity's WatchedAttributes under
    /// "brinevan:ability" / abilityId, so they persist with the entity and sync to clients.
    /// All timestamps are UTC ms (not in-game seconds) via DateTimeOffset.UtcNow.
    /// </summary>
    public class AbilityState
    {
        private const string StateKey = "brinevan:ability";

        /// <summary>
        /// Per-instance only: subscribers here are not told about writes made through another
        /// AbilityState over the same entity and id.
        /// </summary>
        public event Action OnChanged;
        /// <summary>Global event fired after any per-instance OnChanged.</summary>
        public static event Action<Entity, string> OnAnyChanged;

        /// <summary>
        /// May be null; GetTree then returns null, making getters return zero or false and setters
        /// do nothing.
        /// </summary>
        private readonly Entity entity;
        /// <summary>
        /// Names the sub-tree under StateKey, so the same id on the same entity always maps to the
        /// same stored values.
        /// </summary>
        private readonly string abilityId;

        public AbilityState(Entity entity, string abilityId)
        {
            this.entity = entity;
            this.abilityId = abilityId;
        }

        public Entity Entity => entity;

        /// <summary>
        /// Lazily creates both the root and the ability sub-tree, so even a getter writes empty
        /// trees into WatchedAttributes. A stored node that is not a TreeAttribute makes the cast
        /// yield null and is replaced by a fresh tree.
        /// </summary>
        private TreeAttribute GetTree()
        {
            var watched = entity?.WatchedAttributes;
            if (watched == null) return null;
            var root = watched.GetTreeAttribute(StateKey) as TreeAttribute;
            if (root == null)
            {
                root = new TreeAttribute();
                watched.SetAttribute(StateKey, root);
            }
            var tree = root.GetTreeAttribute(abilityId) as TreeAttribute;
            if (tree == null)
            {
                tree = new TreeAttribute();
                root.SetAttribute(abilityId, tree);
            }
            return tree;
        }

        /// <summary>UTC wall-clock ms. NOT in-game seconds.</summary>
        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // ------ cooldown ------
        public long GetCooldownRemainingMs()
        {
            var tree = GetTree();
            if (tree == null) return 0;
            // "cd" holds the absolute end time, not a duration; e.g. end 10000 at now 7500 gives
            // 2500 remaining.
            long endAt = tree.GetLongSafe("cd", 0);
            long now = NowMs();
            return endAt > now ? endAt - now : 0;
        }

        // Original total cooldown duration in ms; 0 when none was stored.
        public long GetTotalCooldownMs()
        {
            var tree = GetTree();
            return tree == null ? 0 : tree.GetLongSafe("cdTotal", 0);
        }

        /// <summary>
        /// Zero or negative durations store an end at or before now, so the ability reads as off
        /// cooldown at once while "cdTotal" still keeps the given value.
        /// </summary>
        public void SetCooldown(long durationMs)
        {
            var tree = GetTree();
            if (tree == null) return;
            tree.SetLong("cd", NowMs() + durationMs);
            tree.SetLong("cdTotal", durationMs);
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        public bool IsOnCooldown => GetCooldownRemainingMs() > 0;

        public void ClearCooldown()
        {
            var tree = GetTree();
            if (tree == null) return;
            tree.RemoveAttribute("cd");
            tree.RemoveAttribute("cdTotal");
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        // ------ charges ------
        public int GetCharges()
        {
            var tree = GetTree();
            return tree == null ? 0 : tree.GetInt("ch", 0);
        }

        /// <summary>
        /// Clamps to 0 from below and to the stored max only when a max is set; e.g. value 7 with
        /// max 5 stores 5, with max 0 stores 7.
        /// </summary>
        public void SetCharges(int value)
        {
            var tree = GetTree();
            if (tree == null) return;
            int max = GetMaxCharges();
            int clamped = Math.Max(0, value);
            if (max > 0) clamped = Math.Min(clamped, max);
            tree.SetInt("ch", clamped);
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        public void AddCharges(int amount)
        {
            var tree = GetTree();
            if (tree == null) return;
            int cur = tree.GetInt("ch", 0);
            int max = GetMaxCharges();
            int next = cur + amount;
            // max <= 0 means "unlimited pool": still clamp at 0 below (no negative charges),
            // but skip the upper clamp.
            if (max > 0) next = Math.Clamp(next, 0, max); else next = Math.Max(0, next);
            tree.SetInt("ch", next);
            // Start the recharge timer the moment a cast drains charges below max.
            if (amount < 0 && next < max && GetLastChargeRechargeMs() == 0)
                SetLastChargeRechargeMs(NowMs());
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        /// <summary>Max charges. 0 = unlimited pool (no upper clamp).</summary>
        public int GetMaxCharges()
        {
            var tree = GetTree();
            return tree == null ? 0 : tree.GetInt("maxCh", 0);
        }

        /// <summary>
        /// A negative max is stored as 0 (unlimited). e.g. charges 5 with max 2 become 2, while max
        /// 0 leaves them at 5.
        /// </summary>
        public void SetMaxCharges(int max)
        {
            var tree = GetTree();
            if (tree == null) return;
            int clamped = Math.Max(0, max);
            tree.SetInt("maxCh", clamped);
            int cur = tree.GetInt("ch", 0);
            // Only clamp DOWN when max > 0. 0 means unlimited pool — charges can grow without bound.
            if (clamped > 0 && cur > clamped) tree.SetInt("ch", clamped);
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        /// <summary>UTC ms when the recharge in progress started. 0 = not set.</summary>
        public long GetLastChargeRechargeMs()
        {
            var tree = GetTree();
            return tree == null ? 0 : tree.GetLongSafe("lcr", 0);
        }

        public void SetLastChargeRechargeMs(long ms)
        {
            var tree = GetTree();
            if (tree == null) return;
            tree.SetLong("lcr", ms);
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        /// <summary>
        /// Removing "lcr" makes GetLastChargeRechargeMs return 0 again, which lets the next
        /// draining AddCharges start a new timer.
        /// </summary>
        public void ClearLastChargeRechargeMs()
        {
            var tree = GetTree();
            if (tree == null) return;
            tree.RemoveAttribute("lcr");
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        // ------ stacks (with optional decay) ------
        // Stacks stored under an inner sub-tree so we can persist "last increment" + "decay durationMs" alongside count.
        public int GetStacks()
        {
            var tree = GetTree();
            if (tree == null) return 0;
            var inner = tree.GetTreeAttribute("st") as TreeAttribute;
            if (inner == null) return 0;
            long last = inner.GetLongSafe("last", 0);
            long decay = inner.GetLongSafe("decayMs", 0);
            // Expiry is strict: with decay 5000 the stacks survive at exactly 5000 ms since the
            // last add and clear after that; decay 0 never expires. This removal raises no events.
            if (decay > 0 && NowMs() - last > decay)
            {
                // expired — clear and return 0
                tree.RemoveAttribute("st");
                return 0;
            }
            return inner.GetInt("count", 0);
        }

        /// <summary>Adds <paramref name="amount"/> stacks; refreshes "last" timestamp + decay window.</summary>
        public int AddStacks(int amount, long decayMs)
        {
            var tree = GetTree();
            if (tree == null) return 0;
            var inner = tree.GetTreeAttribute("st") as TreeAttribute;
            if (inner == null)
            {
                inner = new TreeAttribute();
                tree.SetAttribute("st", inner);
            }
            // Each add rewrites both the timestamp and the decay window, so the latest call's
            // decayMs governs expiry for the whole count.
            inner.SetLong("last", NowMs());
            inner.SetLong("decayMs", decayMs);
            // Count is not clamped; a negative amount can take it below zero. e.g. count 2 plus 1
            // returns 3.
            int curr = inner.GetInt("count", 0) + amount;
            inner.SetInt("count", curr);
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
            return curr;
        }

        /// <summary>
        /// Removing the whole "st" sub-tree clears count, timestamp and decay together; AddStacks
        /// recreates it.
        /// </summary>
        public void ResetStacks()
        {
            var tree = GetTree();
            if (tree == null) return;
            tree.RemoveAttribute("st");
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        // ------ accumulator (shared value) ------
        public float GetAccumulator()
        {
            var tree = GetTree();
            return tree == null ? 0f : tree.GetFloat("ac", 0f);
        }

        public float AddAccumulator(float value)
        {
            var tree = GetTree();
            if (tree == null) return 0f;
            // Adds to whatever is stored, starting from 0 when the key is absent, and returns the
            // new total.
            float curr = tree.GetFloat("ac", 0f) + value;
            tree.SetFloat("ac", curr);
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
            return curr;
        }

        public void ResetAccumulator()
        {
            var tree = GetTree();
            if (tree == null) return;
            // Stores 0 instead of removing the key; GetAccumulator returns 0 in both cases.
            tree.SetFloat("ac", 0f);
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        // ------ active window (timer in UTC ms) ------
        public bool IsActive()
        {
            var tree = GetTree();
            if (tree == null) return false;
            long until = tree.GetLongSafe("activeUntil", 0);
            // A stored value of 0 or less, including an absent key, means inactive without
            // comparing to the clock.
            if (until <= 0) return false;
            return NowMs() < until;
        }

        /// <summary>
        /// The argument is a duration from now, not an absolute time; e.g. 3000 stores now + 3000,
        /// active for the next three seconds.
        /// </summary>
        public void SetActiveUntil(long ms)
        {
            var tree = GetTree();
            if (tree == null) return;
            tree.SetLong("activeUntil", NowMs() + ms);
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        public void ClearActive()
        {
            var tree = GetTree();
            if (tree == null) return;
            tree.RemoveAttribute("activeUntil");
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }

        /// <summary>
        /// Clears the listed keys and then raises one pair of events, not one pair per value
        /// cleared.
        /// </summary>
        public void Reset()
        {
            var tree = GetTree();
            if (tree == null) return;
            tree.RemoveAttribute("cd");
            tree.RemoveAttribute("ch");
            tree.RemoveAttribute("maxCh");
            tree.RemoveAttribute("st");
            tree.RemoveAttribute("ac");
            tree.RemoveAttribute("activeUntil");
            OnChanged?.Invoke();
            OnAnyChanged?.Invoke(entity, abilityId);
        }
    }
}
