/*
 * A protobuf record of a cable refund, stored in the save game under a key made of a prefix and
 * the operation id. Decode checks the size, schema, world, ids, key, phase and that every entity
 * is an item. Encode round-trips through Decode, so a record that fails those checks throws when
 * written. Delivered produces an advanced copy, and the RequireOwner overloads tie a record to the
 * medium or large removal it serves.
 */
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace GondolaCableCar;

[ProtoContract]
sealed class MediumCableReturnCheckpoint
{
    internal const string Prefix="gondolacablecar:medium-cable-return-";
    internal const string LargePrefix="gondolacablecar:large-single-cable-return-";
    [ProtoMember(1)] internal int Schema { get; set; } = 1;
    [ProtoMember(2)] internal string WorldId { get; set; } = "";
    [ProtoMember(3)] internal string CircuitId { get; set; } = "";
    [ProtoMember(4)] internal string CableId { get; set; } = "";
    [ProtoMember(5)] internal ConstructionRefundState Refund { get; set; } = new();
    [ProtoMember(6)] internal bool Large { get; set; }
    /// <summary>
    /// Must equal the storage key, so a record read under a different key is rejected by Decode.
    /// </summary>
    internal string Key => (Large ? LargePrefix : Prefix) + Refund.OperationId;
    internal string Owner => (Large ? "large-single-cable:" : "medium-cable:")+CircuitId+":"+CableId;
    /// <summary>
    /// The highest entity id in the batch, or 0 when the batch is empty.
    /// </summary>
    internal long EntityIdFloor => Refund.Batch.Entities.Select(e=>e.EntityId).DefaultIfEmpty().Max();
    internal byte[] Encode(){byte[] bytes=SerializerUtil.Serialize(this);Decode(Key,bytes,WorldId);return bytes;}
    internal static MediumCableReturnCheckpoint Decode(string key,byte[] bytes,string world)
    {
        // Accepts from 1 byte up to 72 MiB.
        if(bytes.Length==0||bytes.Length>72*1024*1024)throw new InvalidDataException("Invalid cable return size.");
        MediumCableReturnCheckpoint? val=SerializerUtil.Deserialize<MediumCableReturnCheckpoint>(bytes);
        // A record already in the Complete phase is rejected like a malformed one.
        if(val==null||val.Schema!=1||string.IsNullOrWhiteSpace(world)||val.WorldId!=world||string.IsNullOrWhiteSpace(val.CircuitId)||string.IsNullOrWhiteSpace(val.CableId)||val.Refund==null||!val.Refund.Valid()||val.Key!=key||val.Refund.Phase==ConstructionRefundPhase.Complete||val.Refund.Batch.Entities.Any(e=>e.ClassName!="EntityItem"))
            throw new InvalidDataException("Invalid Medium cable return identity, outputs or world.");
        return val;
    }
    /// <summary>
    /// A medium owner must not be large, must match the world, circuit, cable, operation and
    /// creative flag, and must have an empty StructureId.
    /// </summary>
    internal void RequireOwner(MediumRemovalCheckpoint removal)
    { if(Large||WorldId!=removal.WorldId||CircuitId!=removal.Source.CircuitId||CableId!=removal.CableId||Refund.OperationId!=removal.OperationId||Refund.Creative!=removal.Creative||removal.StructureId.Length!=0)throw new InvalidDataException("Cable refund does not belong to this removal."); }
    /// <summary>
    /// A large owner must be a cable removal, and its operation id serves as the cable id.
    /// </summary>
    internal void RequireOwner(LargeSingleRemovalGroup removal)
    { if(!Large||!removal.IsCable||WorldId!=removal.WorldId||CircuitId!=removal.Source.Id||CableId!=removal.OperationId||Refund.OperationId!=removal.OperationId||Refund.Creative!=removal.Creative)throw new InvalidDataException("Cable refund does not belong to this Large removal."); }
    internal MediumCableReturnCheckpoint Delivered()
    {
        // Works on a decoded copy so this instance is unchanged. The copy gets Batch.Copy(false)
        // and is encoded again to check that it is still valid.
        MediumCableReturnCheckpoint val=Decode(Key,Encode(),WorldId);val.Refund.Phase=ConstructionRefundPhase.Delivered;val.Refund.Batch=Refund.Batch.Copy(false);val.Encode();return val;
    }
}
