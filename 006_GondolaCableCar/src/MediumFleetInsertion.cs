/*
 * Adds one new cabin to a circuit and then lays out the whole fleet. After validation it appends
 * the cabin with the next addition sequence to a copy. It then hands that copy to
 * MediumDormantFleetLayout with the current direction, which also checks the layout against every
 * cabin.
 */
using System;
using System.Linq;

namespace GondolaCableCar;

internal static class MediumFleetInsertion
{
    internal static MediumCircuitRecord Prepare(MediumCircuitRecord current, SmallCircuitPath path,
        MediumFleetLayout layout, string cabinId, long entityId, string variant)
    {
        // Rejects bad ids, a non-modular variant, a cabin missing from the layout, duplicates, and
        // a fleet already at capacity.
        if (entityId <= 0 || !GondolaConstants.IsModularCabinVariant(variant) ||
            string.IsNullOrWhiteSpace(cabinId) || !layout.Offsets.ContainsKey(cabinId) ||
            current.Cabins.Any(c => c.CabinId == cabinId || c.EntityId == entityId) ||
            current.Cabins.Count >= MediumCircuitRules.Capacity(path.Length, true))
            throw new InvalidOperationException("New Medium cabin does not match the prepared fleet insertion.");
        MediumCircuitRecord clone = Vintagestory.API.Util.SerializerUtil.Deserialize<MediumCircuitRecord>(
            Vintagestory.API.Util.SerializerUtil.Serialize(current));
        // Overflow of the sequence throws.
        long sequence = checked(clone.NextAdditionSequence + 1);
        clone.NextAdditionSequence = sequence;
        clone.Cabins.Add(new MediumLoopCabinRecord
        {
            CabinId = cabinId,
            EntityId = entityId,
            Variant = variant,
            AdditionSequence = sequence,
        });
        // The clone still carries the current revision here, so the layout's revision check
        // compares against it.
        return MediumDormantFleetLayout.Prepare(clone, path, layout, current.Direction);
    }
}
