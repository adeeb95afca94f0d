/*
 * Turns a construction site's saved receipts into the item stacks handed back on refund.
 * PrepareFinished serves completed sites. It works on a protobuf deep clone so the given state is
 * left as it was, overwrites each roller stage's recorded wear with the wheel's current wear, and
 * then hands the clone to Prepare. Prepare returns the planning kit unless the full material cost
 * was paid, then each non-prepaid receipt's material stacks and wheel. Each of these is rebuilt by
 * Restore from stored bytes and a code through the caller's resolve function. Creative refunds get
 * an empty array, and any inconsistency throws InvalidDataException instead of yielding a partial
 * refund.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using gondolacablecar.backend.support;
using ProtoBuf;
using Vintagestory.API.Common;

namespace GondolaCableCar
{
    internal static class ConstructionRefundMaterials
    {
        internal static ItemStack[] PrepareFinished(
            ConstructionSiteState state,
            RollerWearState? currentWear,
            bool creative,
            Func<AssetLocation, EnumItemClass, CollectibleObject> resolve)
        {
            if (!CompletedConstructionData.Valid(state))
                throw new InvalidDataException("Finished construction receipt is incomplete.");
            if (creative) return Array.Empty<ItemStack>();

            ConstructionSiteState retained = ProtoBuf.Serializer.DeepClone(state);
            ConstructionProfile profile = ConstructionProfiles.For(state);
            foreach (ConstructionStage stage in profile.Stages.Where(s => s.RollerCode != null))
            {
                // Every roller stage needs a wear part under its slot with all four values finite.
                // A null wear state, a missing slot, or a NaN or infinite field aborts the whole
                // refund.
                if (currentWear == null || !currentWear.Parts.TryGetValue(
                        ConstructionWear.Slot(profile, stage),
                        out RollerWearPart part) ||
                    !float.IsFinite(part.Durability) || !float.IsFinite(part.RepairedDurability) ||
                    !float.IsFinite(part.ProtectionModifier) || !float.IsFinite(part.DecayModifier))
                {
                    throw new InvalidDataException(
                        "Current installed wheel state is unavailable: " + stage.RollerCode);
                }
                // Single throws unless exactly one built receipt carries this stage's code, so a
                // missing or duplicated stage receipt also aborts.
                retained.Built.Single(r => r.StageCode == stage.Code).Roller = part.DeepClone();
            }
            // creative is passed as false because creative refunds have already returned an empty
            // array above.
            return Prepare(retained, false, resolve);
        }

        internal static ItemStack[] Prepare(
            ConstructionSiteState state,
            bool creative,
            Func<AssetLocation, EnumItemClass, CollectibleObject> resolve)
        {
            if (!ConstructionSiteRegistry.ValidSite(state))
                throw new InvalidDataException("Invalid construction refund source.");
            if (creative)
                return Array.Empty<ItemStack>();

            ConstructionProfile profile = ConstructionProfiles.For(state);
            List<ItemStack> result = new();
            // Only sites that did not pay the full material cost get one planning kit back,
            // resolved as an item in the gondolacablecar domain.
            if (!state.FullMaterialCost)
            {
                CollectibleObject kit = resolve(
                    new AssetLocation("gondolacablecar", profile.PlanningKitCode),
                    EnumItemClass.Item) ??
                    throw new InvalidDataException("Construction kit is not available for refund.");
                result.Add(new ItemStack(kit, 1));
            }
            foreach (ConstructionStageReceipt receipt in state.Built)
            {
                // Prepaid receipts contribute neither materials nor a wheel.
                if (receipt.Prepaid)
                    continue;
                // Codes and stacks are paired by index, so unequal counts leave no way to tell
                // which code belongs to which stack.
                if (receipt.MaterialCodes.Count != receipt.MaterialStacks.Count)
                    throw new InvalidDataException("Construction receipt has no stable material mapping.");
                for (int i = 0; i < receipt.MaterialStacks.Count; i++)
                    result.Add(Restore(
                        receipt.MaterialStacks[i],
                        receipt.MaterialCodes[i],
                        resolve));
                // An empty wheel stack means the stage has no wheel. Otherwise exactly one wheel
                // must be recorded, together with its roller wear.
                if (receipt.WheelStack.Length == 0) continue;
                ItemStack wheel = Restore(receipt.WheelStack, receipt.WheelCode, resolve);
                if (wheel.StackSize != 1 || receipt.Roller == null)
                    throw new InvalidDataException("Invalid installed wheel receipt.");
                // The wheel goes through HugeWheelCompatibility.NormalWheel before the recorded
                // wear is written onto it, so the returned item carries the stage's wear.
                wheel = HugeWheelCompatibility.NormalWheel(wheel, resolve);
                RollerWearCodec.WriteItem(wheel, receipt.Roller);
                result.Add(wheel);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Rebuilds one stack from its serialized bytes. Only the size, the class and a clone of
        /// the attributes are kept, while the collectible itself is looked up again by the stored
        /// code.
        /// </summary>
        internal static ItemStack Restore(
            byte[] bytes,
            string code,
            Func<AssetLocation, EnumItemClass, CollectibleObject> resolve)
        {
            if (bytes.Length == 0 || string.IsNullOrWhiteSpace(code))
                throw new InvalidDataException("Missing construction material identity.");
            ItemStack source = new(bytes);
            if (source.StackSize <= 0 || !Enum.IsDefined(source.Class))
                throw new InvalidDataException("Invalid construction material stack.");
            CollectibleObject definition = resolve(new AssetLocation(code), source.Class) ??
                throw new InvalidDataException("Construction material is no longer available: " + code);
            // The resolved definition must carry exactly the stored code and agree with the stored
            // class, Block versus Item. A different collectible returned by resolve counts as
            // unavailable.
            if (definition.Code.ToString() != code ||
                (definition is Block) != (source.Class == EnumItemClass.Block))
            {
                throw new InvalidDataException("Construction material is no longer available: " + code);
            }
            return new ItemStack(definition, source.StackSize)
            {
                Attributes = source.Attributes.Clone(),
            };
        }
    }
}
