/*
 * Takes construction costs out of inventory slots, or puts returned items into them, so that each
 * change can be undone. Each reserve method checks its cost first, records a clone of every slot
 * before changing it, and then changes the slot. The caller receives a ConstructionPayment, calls
 * Commit once the construction step has succeeded, and disposes it; Dispose puts the recorded
 * stacks back unless Commit ran. When a reservation throws partway, it disposes its own partial
 * payment before rethrowing. CreateReceipt turns a reservation into a stored record of what was
 * paid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace GondolaCableCar
{
    internal sealed class ConstructionPayment : IDisposable
    {
        /// <summary>
        /// The variant comes from the held stack alone, and every ingredient is then paid in that
        /// variant. A false return leaves the slots unchanged; only a shortage invokes the
        /// callback.
        /// </summary>
        internal static bool TryReserve(IEnumerable<ItemSlot> source, ConstructionStage stage,
            ItemStack held, bool creative, out ConstructionPayment? payment,
            Action? insufficientMaterials = null)
        {
            payment = null;
            if (stage.IsPrepaid) return false;
            var variant = ConstructionMaterials.Variant(held, stage.MainMaterial);
            // When no ingredient uses the main material, the held stack is tested against a
            // one-unit iron ingredient instead. That ingredient only gates the check and is never
            // deducted.
            var mains = stage.Ingredients.Where(i => i.Material == stage.MainMaterial).ToArray();
            if (mains.Length == 0)
                mains = new[] { new ConstructionIngredient(stage.MainMaterial, 1, ConstructionMetals.Iron) };
            if (!mains.Any(i => ConstructionMaterials.Matches(held, i, variant))) return false;
            var next = new ConstructionPayment { Variant = variant, stageCode = stage.Code, creative = creative };
            // A creative reservation deducts nothing and records no originals, so Dispose has
            // nothing to restore.
            if (creative)
            {
                // For a roller stage the held stack is recorded as the installed wheel with its
                // count forced to 1.
                if (stage.RollerCode != null)
                {
                    next.installedWheel = held.Clone();
                    next.installedWheel.StackSize = 1;
                }
                payment = next;
                return true;
            }
            // Distinct keeps a slot that is listed twice from being counted twice, and empty slots
            // are dropped.
            var slots = source.Distinct().Where(s => s?.Itemstack != null).ToArray();
            // Holds what earlier ingredients have already claimed from each slot. If a stack of 64
            // has 60 claimed and the next ingredient needs 8, it gets 4 here and must find 4 more
            // elsewhere.
            var deductions = new int[slots.Length];
            // Ingredients are planned in order of their Metals value, so those sorted first claim
            // shared stacks first.
            foreach (var ingredient in stage.Ingredients.OrderBy(i => i.Metals))
            {
                var remaining = ingredient.Quantity;
                for (var index = 0; index < slots.Length && remaining > 0; index++)
                {
                    var stack = slots[index].Itemstack;
                    if (stack == null || !ConstructionMaterials.Matches(stack, ingredient, variant)) continue;
                    var used = Math.Min(remaining, stack.StackSize - deductions[index]);
                    deductions[index] += used;
                    remaining -= used;
                }
                // Planning has not touched any slot yet, so a shortage returns with the inventory
                // unchanged.
                if (remaining != 0)
                {
                    insufficientMaterials?.Invoke();
                    return false;
                }
            }
            try
            {
                for (var index = 0; index < slots.Length; index++)
                {
                    if (deductions[index] == 0) continue;
                    var slot = slots[index];
                    if (slot.Itemstack == null)
                        throw new InvalidOperationException("Construction material disappeared during reservation.");
                    // The clone is recorded before TakeOut so that rollback restores the stack as
                    // it was before the take.
                    next.originals.Add((slot, slot.Itemstack.Clone()));
                    var taken = slot.TakeOut(deductions[index]);
                    // A different amount means the stack changed after planning; the throw reaches
                    // the catch, which rolls back every slot already taken from.
                    if (taken == null || taken.StackSize != deductions[index])
                        throw new InvalidOperationException("Construction material changed during reservation.");
                    next.receipts.Add(taken.Clone());
                }
                // A roller stage needs exactly one deducted stack; Single throws otherwise, which
                // also triggers rollback.
                if (stage.RollerCode != null) next.installedWheel = next.receipts.Single().Clone();
                payment = next;
                return true;
            }
            catch
            {
                next.Dispose();
                throw;
            }
        }
        internal static bool TryReservePlanner(ItemSlot slot, bool creative, out ConstructionPayment? payment)
        {
            payment = null;
            // Needs exactly one route planner in the slot.
            if (slot.Itemstack?.Collectible is not ItemRoutePlanner || slot.StackSize != 1) return false;
            var remaining = RoutePlannerDurability.Remaining(slot.Itemstack);
            // Each use costs 10 durability, so a planner with 25 is left at 15. Creative mode
            // skips both this check and the charge.
            if (!creative && remaining < 10) return false;
            var next = new ConstructionPayment { creative = creative };
            if (!creative)
            {
                next.originals.Add((slot, slot.Itemstack.Clone()));
                // A planner with exactly 10 remaining is removed from the slot instead of being
                // left at zero.
                if (remaining == 10) slot.Itemstack = null;
                else slot.Itemstack.Attributes.SetInt("durability", remaining - 10);
            }
            payment = next;
            return true;
        }

        internal static bool TryReserveMediumCreativeKit(ItemSlot slot, ConstructionSiteState site,
            bool creative, out ConstructionPayment? payment)
        {
            payment = null;
            // Works only in creative mode, on a site flagged for a complete kit, with a kit whose
            // profile code matches the site. Nothing is removed, so Dispose restores nothing.
            if (!creative || !site.CreativeCompleteKit || slot.StackSize < 1 ||
                ItemMediumLoopKit.Profile(slot.Itemstack)?.Code != site.ProfileCode) return false;
            payment = new ConstructionPayment { creative = true };
            return true;
        }

        internal static bool TryReserveKit(ItemSlot slot, ConstructionProfile profile,
            bool creative, out ConstructionPayment? payment)
        {
            payment = null;
            if (slot.Itemstack?.Collectible.Code?.ToString() !=
                "gondolacablecar:" + profile.PlanningKitCode || slot.StackSize < 1) return false;
            var next = new ConstructionPayment { creative = creative };
            try
            {
                if (!creative)
                {
                    next.originals.Add((slot, slot.Itemstack.Clone()));
                    // Exactly one kit must come out; any other result throws and the catch
                    // restores the slot.
                    if (slot.TakeOut(1)?.StackSize != 1)
                        throw new InvalidOperationException("Construction kit changed during placement.");
                }
                payment = next;
                return true;
            }
            catch
            {
                next.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Once committed, Dispose keeps the slot changes instead of restoring them.
        /// </summary>
        internal void Commit()
        {
            if (disposed) throw new ObjectDisposedException(nameof(ConstructionPayment));
            committed = true;
        }

        /// <summary>
        /// Repeated calls do nothing. Every touched slot is marked dirty whether or not it was
        /// restored.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            var touched = originals.ToArray();
            if (!committed)
                foreach (var original in touched) original.Slot.Itemstack = original.Original;
            originals.Clear();
            Exception? failure = null;
            // Each slot is notified even after an earlier notification fails; the first failure is
            // rethrown wrapped after all have been tried.
            foreach (var original in touched)
            {
                try { original.Slot.MarkDirty(); }
                catch (Exception exception) { failure ??= exception; }
            }
            if (failure != null)
                throw new InvalidOperationException(
                    "Failed to notify a construction inventory change.", failure);
        }
        /// <summary>
        /// Places each returned stack into the slots, trying occupied slots first because false
        /// sorts before true. If any return cannot be placed in full, everything placed so far is
        /// rolled back and false is returned.
        /// </summary>
        internal static bool TryReserveCredit(IWorldAccessor world, IEnumerable<ItemSlot> source,
            ItemStack[] returns, out ConstructionPayment? credit)
        {
            credit = null;
            var next = new ConstructionPayment();
            var slots = source.Distinct().ToArray();
            try
            {
                foreach (var returned in returns)
                {
                    var dummy = new DummySlot(returned.Clone());
                    foreach (var slot in slots.OrderBy(s => s.Empty))
                    {
                        if (dummy.Empty) break;
                        if (!slot.CanTakeFrom(dummy, EnumMergePriority.DirectMerge)) continue;
                        // Only the first change to a slot is recorded, so rollback returns the
                        // slot to its state before any return; a previously empty slot is recorded
                        // as null.
                        if (!next.originals.Any(p => p.Slot == slot))
                            next.originals.Add((slot, slot.Itemstack?.Clone()));
                        dummy.TryPutInto(world, slot, dummy.StackSize);
                    }
                    if (!dummy.Empty)
                    {
                        next.Dispose();
                        return false;
                    }
                }
                credit = next;
                return true;
            }
            catch
            {
                next.Dispose();
                throw;
            }
        }

        internal string? Variant { get; private set; }
        /// <summary>
        /// Returns clones so callers cannot alter the stored receipts.
        /// </summary>
        internal IReadOnlyList<ItemStack> ReceiptCopies() => receipts.Select(s => s.Clone()).ToArray();
        internal ConstructionStageReceipt CreateReceipt(double installedAtHours)
        {
            if (disposed) throw new ObjectDisposedException(nameof(ConstructionPayment));
            // Rejects a disposed payment and NaN, infinite or negative install times.
            if (!double.IsFinite(installedAtHours) || installedAtHours < 0d)
                throw new ArgumentOutOfRangeException(nameof(installedAtHours));
            var receipt = new ConstructionStageReceipt
            {
                StageCode = stageCode, MaterialVariant = Variant ?? string.Empty, Creative = creative
            };
            // A roller stage stores only the wheel: its bytes, code, wear and install time. Other
            // stages store the taken material stacks and their codes without a time. A null
            // variant is stored as an empty string.
            if (installedWheel != null)
            {
                receipt.WheelStack = installedWheel.ToBytes();
                receipt.WheelCode = installedWheel.Collectible.Code.ToString();
                receipt.Roller = RollerWearCodec.ReadItem(installedWheel);
                receipt.InstalledAtHours = installedAtHours;
            }
            else
            {
                receipt.MaterialStacks = receipts.Select(stack => stack.ToBytes()).ToList();
                receipt.MaterialCodes = receipts.Select(stack => stack.Collectible.Code.ToString()).ToList();
            }
            return receipt;
        }
        bool committed;
        bool disposed;
        bool creative;
        ItemStack? installedWheel;
        /// <summary>
        /// Each touched slot paired with its stack before the first change; Dispose reads this to
        /// restore slots and mark them dirty.
        /// </summary>
        readonly List<(ItemSlot Slot, ItemStack? Original)> originals = new();
        /// <summary>
        /// Copies of the stacks actually taken out, in slot order, used for receipts and the
        /// installed wheel.
        /// </summary>
        readonly List<ItemStack> receipts = new();
        string stageCode = string.Empty;
    }
}
