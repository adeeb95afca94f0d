/*
 * Holds the protobuf-serialized state of one construction site and the guarded transitions that
 * change it. Each mutating method returns false instead of throwing on a mismatch, and bumps
 * Revision on success. Callers that pass an expected revision must read Revision first. Stages are
 * recorded in profile order through NextStage; completion then moves from External through
 * Prepared to Complete one phase at a time. A refund may start only from External or Complete and
 * then walks its own phase sequence, and once Refund is set, stage recording and completion steps
 * are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace GondolaCableCar
{
    /// <summary>
    /// The ProtoMember numbers, not the declaration order, define the stored format, so an existing
    /// number must keep its meaning; internal members are serialized as well.
    /// </summary>
    [ProtoContract]
    public sealed class ConstructionSiteState
    {
        /// <summary>
        /// NextStage and TryBeginCompletion refuse to act when Schema is anything but 1.
        /// </summary>
        [ProtoMember(1)] public int Schema { get; set; } = 1;
        [ProtoMember(2)] public string SiteId { get; set; } = string.Empty;
        [ProtoMember(3)] public string ProfileCode { get; set; } = string.Empty;
        [ProtoMember(4)] public int X { get; set; }
        [ProtoMember(5)] public int Y { get; set; }
        [ProtoMember(6)] public int Z { get; set; }
        [ProtoMember(7)] public int Dimension { get; set; }
        [ProtoMember(8)] public int Heading { get; set; }
        [ProtoMember(9)] public string OwnerUid { get; set; } = string.Empty;
        [ProtoMember(10)] public string PlannedPreviousId { get; set; } = string.Empty;
        [ProtoMember(11)] public string StationId { get; set; } = string.Empty;
        [ProtoMember(12)] public int StationSide { get; set; }
        /// <summary>
        /// Every successful transition increments Revision, and each one refuses at long.MaxValue,
        /// so the counter never wraps.
        /// </summary>
        [ProtoMember(13)] public long Revision { get; set; }
        /// <summary>
        /// Holds receipts in the order they were recorded, starting with the prepaid ones that
        /// Create adds.
        /// </summary>
        [ProtoMember(14)] public List<ConstructionStageReceipt> Built { get; set; } = new List<ConstructionStageReceipt>();
        [ProtoMember(15)] public ConstructionCompletionPhase Phase { get; set; }
        [ProtoMember(16)] public string CompletionOperationId { get; set; } = string.Empty;
        [ProtoMember(17)] public int MediumStyleValue { get; set; }
        [ProtoMember(18)] internal ConstructionRefundState Refund { get; set; }
        [ProtoMember(19)] internal double? NativeWearLastDecayDays { get; set; }
        [ProtoMember(20)] internal ConstructionPlacementRecord Placement { get; set; }
        [ProtoMember(21)] public bool FullMaterialCost { get; set; }
        [ProtoMember(22)] public int PlanRevision { get; set; }
        [ProtoMember(23)] public bool UtilitySmallStation { get; set; }
        [ProtoMember(24)] public int UtilityStationX { get; set; }
        [ProtoMember(25)] public int UtilityStationY { get; set; }
        [ProtoMember(26)] public int UtilityStationZ { get; set; }
        [ProtoMember(27)] public bool UtilityMediumLoop { get; set; }
        [ProtoMember(28)] public bool CreativeCompleteKit { get; set; }
        [ProtoMember(29)] internal int LegacyRefundRecipeVersion { get; set; }

        /// <summary>
        /// Throws on a blank ID. Prepaid stages get receipts at once, so NextStage skips them.
        /// Cabin or small profiles use the surface style; all others take theirs from the legacy
        /// kit path.
        /// </summary>
        internal static ConstructionSiteState Create(ConstructionProfile profile, string siteId)
        {
            if (string.IsNullOrWhiteSpace(siteId)) throw new ArgumentException("A construction site needs a stable ID.", nameof(siteId));
            ConstructionSiteState state = new ConstructionSiteState
            { SiteId = siteId, ProfileCode = profile.Code, FullMaterialCost = profile.FullMaterialCost,
              PlanRevision = profile.PlanRevision,
              // A cabin is structurally surface-style in every world.
              MediumStyleValue = (int)(profile.Output == ConstructionOutput.Cabin || profile.Small ? GondolaStructureStyle.Surface : StructureProfile.FromKitPath(profile.LegacyKitCode)) };
            foreach (ConstructionStage stage in profile.Stages.Where(s => s.IsPrepaid))
                state.Built.Add(new ConstructionStageReceipt { StageCode = stage.Code, Prepaid = true });
            return state;
        }
        /// <summary>
        /// Returns the first stage, in profile order, with no receipt of the same code. For
        /// example, with stages A, B and C, where A is prepaid and B is built, it returns C. It
        /// returns null when everything is built, the schema is not 1, a refund has begun, the
        /// phase has left External, or the profile cannot be resolved.
        /// </summary>
        internal ConstructionStage NextStage()
        {
            return Schema == 1 && Refund == null
                && Phase == ConstructionCompletionPhase.External
                && ConstructionProfiles.TryFor(this, out ConstructionProfile profile)
                ? profile.Stages.FirstOrDefault(s => !Built.Any(b => b.StageCode == s.Code)) : null;
        }
        /// <summary>
        /// A deep clone is stored, so later changes to the caller's receipt object do not reach the
        /// stored list.
        /// </summary>
        internal bool TryRecordStage(long expectedRevision, ConstructionStageReceipt receipt)
        {
            if (Revision != expectedRevision || Revision == long.MaxValue || !ValidReceipt(receipt)) return false;
            Built.Add(Serializer.DeepClone(receipt));
            Revision++;
            return true;
        }
        /// <summary>
        /// The receipt must match the next stage and must not be prepaid, because prepaid receipts
        /// come only from Create. A roller stage needs an unbroken roller, a finite non-negative
        /// install time, a wheel stack and no material stacks. Other stages must carry neither a
        /// roller nor a wheel stack. Every material stack must be non-empty. A non-roller receipt
        /// that is not creative needs at least one stack.
        /// </summary>
        private bool ValidReceipt(ConstructionStageReceipt receipt)
        {
            ConstructionStage stage = NextStage();
            if (stage == null || receipt.StageCode != stage.Code || receipt.Prepaid) return false;
            if (ConstructionMaterials.NeedsVariant(stage.MainMaterial) &&
                string.IsNullOrWhiteSpace(receipt.MaterialVariant)) return false;
            if (stage.RollerCode != null)
            {
                if (receipt.Roller == null || receipt.Roller.IsBroken ||
                    !double.IsFinite(receipt.InstalledAtHours) || receipt.InstalledAtHours < 0 ||
                    receipt.WheelStack.Length == 0 || receipt.MaterialStacks.Count != 0) return false;
            }
            else if (receipt.Roller != null || receipt.WheelStack.Length != 0) return false;
            return receipt.MaterialStacks.All(bytes => bytes != null && bytes.Length > 0) &&
                (receipt.Creative || stage.RollerCode != null || receipt.MaterialStacks.Count > 0);
        }
        /// <summary>
        /// Needs every stage built and a profile that does not produce a cabin. The stored
        /// operation ID is what AdvanceCompletion later has to match.
        /// </summary>
        internal bool TryBeginCompletion(long expectedRevision, string operationId)
        {
            if (Schema != 1 ||
                Refund != null || string.IsNullOrWhiteSpace(operationId) ||
                Revision != expectedRevision || Revision == long.MaxValue ||
                Phase != ConstructionCompletionPhase.External ||
                !ConstructionProfiles.TryFor(this, out ConstructionProfile profile) ||
                profile.Output == ConstructionOutput.Cabin || profile.Stages.Any(s => !Built.Any(b => b.StageCode == s.Code))) return false;
            CompletionOperationId = operationId; Phase = ConstructionCompletionPhase.Prepared; Revision++; return true;
        }
        /// <summary>
        /// Moves exactly one phase forward, for example from Prepared to the phase right after it,
        /// and never past Complete. It cannot start from External, which only TryBeginCompletion
        /// leaves. A blank or different operation ID is refused.
        /// </summary>
        internal bool AdvanceCompletion(string operationId,
            ConstructionCompletionPhase expected, ConstructionCompletionPhase next)
        {
            if (Refund != null || operationId != CompletionOperationId || string.IsNullOrEmpty(operationId) ||
                Phase != expected || Revision == long.MaxValue ||
                expected == ConstructionCompletionPhase.External || next != expected + 1 ||
                next > ConstructionCompletionPhase.Complete) return false;
            Phase = next; Revision++; return true;
        }
        /// <summary>
        /// For a cabin product, the site must be a cabin, have no stage left, and still be
        /// External. The refund is checked with Valid before it is stored, so a false return leaves
        /// the state unchanged.
        /// </summary>
        internal bool BeginRefund(long expectedRevision, string operationId,
            VirtualTransportReturnBatch batch, bool creative, string mediumCircuitId = "", bool cabinProduct = false)
        {
            if (Refund != null || Revision != expectedRevision || Revision == long.MaxValue ||
                Phase != ConstructionCompletionPhase.External && Phase != ConstructionCompletionPhase.Complete) return false;
            ConstructionRefundState refund = new ConstructionRefundState
            { OperationId = operationId, Batch = batch.Copy(true), Creative = creative,
              MediumCircuitId = mediumCircuitId, CabinProduct = cabinProduct };
            if (cabinProduct && (!CabinAssemblyAssets.IsCabin(this) || NextStage() != null ||
                Phase != ConstructionCompletionPhase.External)) return false;
            if (!refund.Valid()) return false;
            Refund = refund; Revision++; return true;
        }
        /// <summary>
        /// Steps the refund exactly one defined phase forward and copies the batch again with false
        /// each time. Unlike the other transitions, it takes no expected revision.
        /// </summary>
        internal bool AdvanceRefund(ConstructionRefundPhase next)
        {
            if (Refund == null || !Refund.Valid() || Revision == long.MaxValue ||
                next != Refund.Phase + 1 || !Enum.IsDefined(typeof(ConstructionRefundPhase), next)) return false;
            Refund.Phase = next; Refund.Batch = Refund.Batch.Copy(false); Revision++; return true;
        }
    }
    /// <summary>
    /// The wire numbers here are out of declaration order; the numbers, not the order, fix the
    /// format.
    /// </summary>
    [ProtoContract]
    public sealed class ConstructionStageReceipt
    {
        [ProtoMember(1)] public string StageCode { get; set; } = string.Empty;
        [ProtoMember(2)] public string MaterialVariant { get; set; } = string.Empty;
        [ProtoMember(3)] public List<byte[]> MaterialStacks { get; set; } = new List<byte[]>();
        [ProtoMember(9)] public List<string> MaterialCodes { get; set; } = new List<string>();
        [ProtoMember(10)] public string WheelCode { get; set; } = string.Empty;
        [ProtoMember(4)] public bool Prepaid { get; set; }
        [ProtoMember(5)] public bool Creative { get; set; }
        /// <summary>
        /// Starts empty rather than null; ValidReceipt reads zero length as no wheel.
        /// </summary>
        [ProtoMember(6)] public byte[] WheelStack { get; set; } = Array.Empty<byte>();
        [ProtoMember(7)] public RollerWearPart Roller { get; set; }
        [ProtoMember(8)] public double InstalledAtHours { get; set; }
    }
}
