/*
 * Rebuilds a cabin and its riders from a stored snapshot at a new floor position and yaw, and
 * returns fresh entities without adding them to any world. The protobuf classes are the stored
 * form. A snapshot lists its entities in order, with the cabin first, and carries the transport id
 * and generation that are stamped onto each rebuilt entity.
 */
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

static class VirtualCabinMaterialization {
    internal static Entity[] Prepare(VirtualCabinSnapshot snapshot, Func<string, Entity> create, Vec3d floor, float yaw, int dimension, Dictionary<string, string>? codeRemaps = null) {
        VirtualCabinSnapshotCodec.Validate(snapshot);
        if (!double.IsFinite(floor.X) || !double.IsFinite(floor.Y) || !double.IsFinite(floor.Z) || !float.IsFinite(yaw) || dimension != snapshot.Dimension) throw new InvalidDataException("Invalid transport destination.");
        // The reference comparer makes the duplicate check catch a factory that returns the same
        // instance twice, whatever Equals overrides the entity has.
        Entity[] cabins = new Entity[snapshot.Entities.Count]; var fresh = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < cabins.Length; i++) {
            NativeTransportEntity saved = snapshot.Entities[i];
            Entity entity = create(saved.ClassName) ?? throw new InvalidDataException("Saved entity class is unavailable: " + saved.ClassName);
            if (entity.World is not null || entity.Api is not null || entity.EntityId != 0 || !fresh.Add(entity)) throw new InvalidDataException("Materialization requires fresh unregistered instances.");
            // Index 0 must be one of the three cabin classes, because its position and yaw become
            // the source pose for every other entity.
            if (i == 0 ? entity is not (EntityGondolaCabin or EntitySmallGondolaCabin or EntityLargeGondolaCabin) : entity is not EntityAgent or EntityPlayer) throw new InvalidDataException("Saved class is incompatible with its transport role.");
            VirtualCabinSnapshotCodec.ReadEntity(saved, entity, codeRemaps);
            if (entity.Pos.Dimension != snapshot.Dimension) throw new InvalidDataException("Saved entity dimension mismatch.");
            cabins[i] = entity;
        }
        Vec3d sourceFloor = cabins[0].Pos.XYZ; float sourceYaw = cabins[0].Pos.Yaw; if (cabins[0] is EntityLargeGondolaCabin large && (cabins.Length != 1 || large.CabinIdentity == Guid.Empty)) throw new InvalidDataException("Large cabin cannot restore without its identity or with unsupported passengers.");
        foreach (Entity cabin in cabins) {
            // The transform is chosen by the entity at index 0 for every entity, so riders keep
            // their offset from the cabin floor. The cabin itself moves from its own floor to the
            // target floor.
            Vec3d world = cabins[0] is EntityLargeGondolaCabin ? LargeHousePicking.ToWorld(LargeHousePicking.ToLocal(cabin.Pos.XYZ, sourceFloor, sourceYaw, false), floor, yaw) : GondolaCabinPlatformPhysics.TransformBetweenPoses(cabin.Pos.XYZ, sourceFloor, sourceYaw, floor, yaw);
            // Clearing motion and moving the fall start to the new position keeps no movement
            // state from the old pose.
            cabin.Pos.SetPos(world); cabin.Pos.Yaw += yaw - sourceYaw; cabin.Pos.Motion.Set(0, 0, 0); cabin.PositionBeforeFalling?.Set(world);
            NativeTransportGeneration.Stamp(cabin, snapshot.TransportId, snapshot.Generation);
        }
        return cabins;
    }
}

[ProtoContract]
sealed class NativeTransportEntity {
    /// <summary>
    /// Member numbers are the stored wire tags, so renumbering them would stop earlier snapshots
    /// from being read.
    /// </summary>
    [ProtoMember(1)] public long EntityId { get; set; }
    [ProtoMember(2)] public string Code { get; set; } = "";
    [ProtoMember(3)] public string ClassName { get; set; } = "";
    [ProtoMember(4)] public byte[] Data { get; set; } = [];
    [ProtoMember(5)] public string SeatId { get; set; } = "";
}
[ProtoContract]
sealed class VirtualCabinSnapshot {
    [ProtoMember(1)] public int Schema { get; set; } = 1;
    [ProtoMember(2)] public string TransportId { get; set; } = "";
    [ProtoMember(3)] public long Generation { get; set; }
    [ProtoMember(4)] public int Dimension { get; set; }
    [ProtoMember(5)] public List<NativeTransportEntity> Entities { get; set; } = [];
}
[ProtoContract]
sealed class VirtualCabinEnvelope {
    [ProtoMember(1)] public byte[] Payload { get; set; } = [];
    [ProtoMember(2)] public byte[] Digest { get; set; } = [];
}
