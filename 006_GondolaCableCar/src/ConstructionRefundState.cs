/*
 * Refund progress record stored with a construction site and serialized through protobuf. Valid
 * checks one record on its own. CanFollow checks that a new record is a legal successor of the
 * previous one, so a stored refund can only move forward without changing identity.
 */
using System;
using System.IO;
using ProtoBuf;
using gondolacablecar.backend.support;

namespace GondolaCableCar
{
    [ProtoContract]
    internal sealed class ConstructionRefundState
    {
        [ProtoMember(1)] internal string OperationId { get; set; } = string.Empty;
        [ProtoMember(2)] internal ConstructionRefundPhase Phase { get; set; }
        [ProtoMember(3)] internal VirtualTransportReturnBatch Batch { get; set; } = new();
        [ProtoMember(4)] internal bool Creative { get; set; }
        [ProtoMember(5)] internal string MediumCircuitId { get; set; } = string.Empty;
        [ProtoMember(6)] internal bool LegacyCompleteStructure { get; set; }
        [ProtoMember(7)] internal bool CabinProduct { get; set; }
        /// <summary>
        /// The token always pairs the operation id with epoch 1, and generation checks on returned
        /// items compare against it.
        /// </summary>
        internal VirtualTransportToken Token => new(OperationId, 1);

        internal bool Valid()
        {
            // The operation id must parse as a GUID in "N" format, 32 hex digits without hyphens.
            if (!Guid.TryParseExact(
                    OperationId,
                    "N",
                    out _))
                return false;
            if (!Enum.IsDefined(Phase))
                return false;
            // The batch must have no intent, and creative refunds carry no entities. The circuit
            // id is at most 128 characters and is either empty or not just whitespace. A legacy
            // complete structure needs a non-empty circuit id.
            if (Batch == null || Batch.Entities == null ||
                Batch.Intent != null ||
                Creative && Batch.Entities.Count != 0 ||
                MediumCircuitId == null ||
                MediumCircuitId.Length > 128 ||
                MediumCircuitId.Length != 0 &&
                string.IsNullOrWhiteSpace(MediumCircuitId) ||
                LegacyCompleteStructure && MediumCircuitId.Length == 0)
                return false;
            // A cabin product refund returns exactly one entity and cannot also be creative,
            // legacy, or tied to a circuit.
            if (CabinProduct)
            {
                if (Creative || LegacyCompleteStructure ||
                    MediumCircuitId.Length != 0 ||
                    Batch.Entities.Count != 1)
                    return false;
            }
            try
            {
                // An InvalidDataException from the batch's own validation makes the record
                // invalid. The second argument is true in every phase except Batched.
                Batch.Validate(new long[1], Phase != ConstructionRefundPhase.Batched);
            }
            catch (InvalidDataException)
            {
                return false;
            }
            return true;
        }

        internal bool CanFollow(
            ConstructionRefundState previous)
        {
            if (!Valid() ||
                OperationId != previous.OperationId ||
                Creative != previous.Creative ||
                MediumCircuitId != previous.MediumCircuitId ||
                LegacyCompleteStructure != previous.LegacyCompleteStructure ||
                CabinProduct != previous.CabinProduct ||
                Phase < previous.Phase ||
                Phase > previous.Phase + 1 ||
                Batch.Entities.Count != previous.Batch.Entities.Count)
                return false;
            for (int i = 0; i < Batch.Entities.Count; i++)
            {
                NativeTransportEntity before = previous.Batch.Entities[i];
                NativeTransportEntity after = Batch.Entities[i];
                // Entities are compared position by position. Once the new record is Batched,
                // their payload bytes must also be identical.
                if (before.EntityId != after.EntityId ||
                    before.Code != after.Code ||
                    before.ClassName != after.ClassName ||
                    before.SeatId != after.SeatId ||
                    Phase == ConstructionRefundPhase.Batched &&
                    !before.Data.AsSpan().SequenceEqual(after.Data.AsSpan()))
                    return false;
            }
            return true;
        }
    }
}
