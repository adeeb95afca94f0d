namespace GondolaCableCar;

internal readonly record struct LargeSeatCushionRequest(
    Guid Cabin, Guid Module, long LayoutRevision, long VisualRevision);

internal static class LargeSeatCushionWire
{
    internal const int Change = 7655;

    /// <summary>
    /// Builds the 49-byte message: a leading 1 byte, the cabin Guid at offset 1, the module Guid at
    /// 17, then the two revisions as little-endian 64-bit integers at 33 and 41. TryRead expects
    /// exactly this layout.
    /// </summary>
    internal static byte[] Encode(LargeSeatCushionRequest request)
    {
        byte[] result = new byte[1 + 16 + 16 + 8 + 8];
        result[0] = 1;
        // TryWriteBytes and the Guid span constructor in TryRead use the same byte order, so both
        // Guids come back unchanged.
        request.Cabin.TryWriteBytes(result.AsSpan(1, 16));
        request.Module.TryWriteBytes(result.AsSpan(17, 16));
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(
            result.AsSpan(33, 8), request.LayoutRevision);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(
            result.AsSpan(41, 8), request.VisualRevision);
        return result;
    }

    /// <summary>
    /// Returns false for null input, for any length other than 49, or when the first byte is not 1.
    /// Otherwise it decodes the fields and then checks them, so request may already be filled in
    /// when the result is false.
    /// </summary>
    internal static bool TryRead(byte[]? bytes, out LargeSeatCushionRequest request)
    {
        request = default;
        if (bytes is null || bytes.Length != 49 || bytes[0] != 1) return false;
        request = new(
            new Guid(bytes.AsSpan(1, 16)),
            new Guid(bytes.AsSpan(17, 16)),
            System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(33, 8)),
            System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(41, 8)));
        // Both Guids must be non-empty, and each revision must lie in [0, long.MaxValue). For
        // example, a revision of -1 or of long.MaxValue makes the read fail.
        return request.Cabin != Guid.Empty && request.Module != Guid.Empty &&
            request.LayoutRevision is >= 0 and < long.MaxValue &&
            request.VisualRevision is >= 0 and < long.MaxValue;
    }
}

internal static class LargeCabinSelection
{
    /// <summary>
    /// Holds the Harmony instance once patching has succeeded; while it is non-null, Install does
    /// nothing.
    /// </summary>
    private static HarmonyLib.Harmony? patch;

    /// <summary>
    /// Adds AfterRay as a postfix to the game's selection ray trace and passes the same Harmony
    /// instance to LargeAnvilHammerAnimation.Install. The field is stored only after both steps
    /// succeed.
    /// </summary>
    internal static void Install()
    {
        if (patch is not null) return;
        HarmonyLib.Harmony harmony = new("gondolacablecar.large-house-selection");
        try
        {
            harmony.Patch(HarmonyLib.AccessTools.Method(
                typeof(Vintagestory.Common.GameMain),
                nameof(Vintagestory.Common.GameMain.RayTraceForSelection),
                [typeof(Vintagestory.API.MathTools.IWorldIntersectionSupplier),
                    typeof(Vintagestory.API.MathTools.Ray),
                    typeof(Vintagestory.API.Common.BlockSelection).MakeByRefType(),
                    typeof(Vintagestory.API.Common.EntitySelection).MakeByRefType(),
                    typeof(Vintagestory.API.MathTools.BlockFilter),
                    typeof(Vintagestory.API.MathTools.EntityFilter)]),
                postfix: new(typeof(LargeCabinSelection).GetMethod(
                    nameof(AfterRay),
                    System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Static)!));
            LargeAnvilHammerAnimation.Install(harmony);
            patch = harmony;
        }
        catch
        {
            // Removes whatever this id has already patched before rethrowing, so a failed install
            // leaves no partial patches and patch stays null, allowing a retry.
            harmony.UnpatchAll(harmony.Id);
            throw;
        }
    }

    internal static void Clear()
    {
        // Unpatching by id also removes the patches LargeAnvilHammerAnimation.Install added
        // through the same instance.
        patch?.UnpatchAll(patch.Id);
        patch = null;
    }

    /// <summary>
    /// Harmony binds these parameters by position: __0 to __3 and __5 map to the patched method's
    /// arguments. The block filter at position 4 is not taken.
    /// </summary>
    private static void AfterRay(
        Vintagestory.Common.GameMain __instance,
        Vintagestory.API.MathTools.IWorldIntersectionSupplier __0,
        Vintagestory.API.MathTools.Ray __1,
        ref Vintagestory.API.Common.BlockSelection? __2,
        ref Vintagestory.API.Common.EntitySelection? __3,
        Vintagestory.API.MathTools.EntityFilter? __5)
    {
        // Only acts when the game object itself is the intersection supplier; traces against other
        // suppliers keep the game's own result.
        if (!ReferenceEquals(__0, __instance)) return;
        Vintagestory.API.Common.BlockSelection? block = __2;
        Vintagestory.API.Common.EntitySelection? entity = __3;
        Complete(__instance.World, __1, ref block, ref entity, __5);
        // Writes the possibly replaced selections back into the game's ref arguments.
        __2 = block;
        __3 = entity;
    }

    /// <summary>
    /// Uses squared distances from the ray origin to find the nearest hit among the game's block
    /// hit, the game's entity hit and every eligible cabin. A nearer cabin hit clears the block and
    /// replaces the entity selection.
    /// </summary>
    internal static void Complete(
        Vintagestory.API.Common.IWorldAccessor world,
        Vintagestory.API.MathTools.Ray ray,
        ref Vintagestory.API.Common.BlockSelection? block,
        ref Vintagestory.API.Common.EntitySelection? entity,
        Vintagestory.API.MathTools.EntityFilter? filter)
    {
        double length = ray.Length;
        if (double.IsFinite(length) && length > 0 &&
            LargeCabinMovingFrame.TryCabins(
                world,
                out System.Collections.Concurrent.ConcurrentDictionary<long, EntityLargeGondolaCabin>?
                cabins))
        {
            // Starting at length squared means a cabin hit farther away than the ray's own reach
            // can never win.
            double selected = length * length;
            Vintagestory.API.Common.BlockSelection? vanillaBlock = block;
            // HitPosition is relative to the block, so the block position is added back to get a
            // world point. The entity case below does the same with the entity position.
            if (vanillaBlock?.Position is not null && vanillaBlock.HitPosition is not null)
                selected = Math.Min(
                    selected,
                    ray.origin.SquareDistanceTo(vanillaBlock.HitPosition.AddCopy(
                        vanillaBlock.Position.X,
                        vanillaBlock.Position.InternalY,
                        vanillaBlock.Position.Z)));
            Vintagestory.API.Common.EntitySelection? vanillaEntity = entity;
            if (vanillaEntity?.Entity is not null && vanillaEntity.HitPosition is not null)
                selected = Math.Min(
                    selected,
                    ray.origin.SquareDistanceTo(vanillaEntity.HitPosition.AddCopy(
                        vanillaEntity.Entity.Pos.X,
                        vanillaEntity.Entity.Pos.Y,
                        vanillaEntity.Entity.Pos.Z)));
            Vintagestory.API.MathTools.AABBIntersectionTest? hit = null;
            double intersection = 0;
            foreach (KeyValuePair<long, EntityLargeGondolaCabin> item in cabins)
            {
                EntityLargeGondolaCabin cabin = item.Value;
                // Skips the cabin the game already selected and dead or despawned cabins. On a
                // client it also skips cabins outside the player's dimension.
                if (ReferenceEquals(entity?.Entity, cabin) ||
                    !cabin.Alive || cabin.State == Vintagestory.API.Common.EnumEntityState.Despawned ||
                    world is Vintagestory.API.Client.IClientWorldAccessor client &&
                    client.Player?.Entity.Pos.Dimension != cabin.Pos.Dimension) continue;
                // Rough box test in the cabin's local frame, widened by the ray length. For
                // example, with length 5, a local origin at X = 12 exceeds 6.6 + 5 and is skipped.
                Vintagestory.API.MathTools.Vec3d origin = LargeHousePicking.ToLocal(
                    ray.origin, cabin.Pos.XYZ, cabin.Pos.Yaw);
                if (Math.Abs(origin.X) > 6.6 + length ||
                    Math.Abs(origin.Z) > 3.6 + length ||
                    origin.Y < -.2 - length || origin.Y > 11.9 + length) continue;
                if (filter is not null && !filter(cabin)) continue;
                // One intersection test object is created on first use and reused for every cabin.
                hit ??= new(null);
                int index = 0;
                if (!cabin.IntersectsRay(ray, hit, out intersection, ref index) ||
                    intersection > length + 1e-7) continue;
                double distance = ray.origin.SquareDistanceTo(hit.hitPosition);
                // A cabin must be nearer by more than 1e-9, so on a tie the earlier selection is
                // kept.
                if (distance >= selected - 1e-9) continue;
                selected = distance;
                block = null;
                // Stores the hit point relative to the cabin position, in the same way the game's
                // entity selections are offset.
                entity = new()
                {
                    Entity = cabin,
                    SelectionBoxIndex = index,
                    Position = cabin.Pos.XYZ,
                    HitPosition = hit.hitPosition.SubCopy(
                        cabin.Pos.X, cabin.Pos.Y, cabin.Pos.Z),
                    Face = hit.hitOnBlockFace
                };
            }
        }
    }
}

internal static class LargeCabinSway
{
    internal readonly record struct Angle(double X, double Z);

    /// <summary>
    /// PI / 45 radians, which is 4 degrees, caps both sway angles.
    /// </summary>
    internal const double Maximum = Math.PI / 45;

    /// <summary>
    /// Returns no tilt if any input is not finite. The phase comes from the entity id modulo 997,
    /// so different cabins swing out of step. Gust lies in [-1, 1], so the wind factor ranges over
    /// [.0015, .0045]. For example, windZ = 10 with gust = 1 gives X = -0.045, inside the 0.0698
    /// cap. Inertia is added directly to Z before clamping.
    /// </summary>
    internal static Angle At(
        double seconds, long entity, double windX, double windZ,
        double inertia)
    {
        if (!double.IsFinite(seconds) || !double.IsFinite(windX) ||
            !double.IsFinite(windZ) || !double.IsFinite(inertia)) return new(0, 0);
        double phase = entity % 997 * .017;
        double gust = .65 * Math.Sin(seconds * .75 + phase) +
            .35 * Math.Sin(seconds * 1.07 + phase * .83);
        return new(
            Math.Clamp(-windZ * (.003 + .0015 * gust), -Maximum, Maximum),
            Math.Clamp(inertia + windX * (.003 + .0015 * gust), -Maximum, Maximum));
    }

    /// <summary>
    /// Starts from identity, translates, applies yaw, then tilts about a point pivot units up by
    /// translating there, rotating and translating back, so the cabin swings from that height.
    /// </summary>
    internal static Vintagestory.API.Client.Matrixf Start(
        Vintagestory.API.Client.Matrixf matrix, float dx, float dy, float dz,
        float yaw, Angle angle = default, double pivot = 11.75) =>
        matrix.Identity().Translate(dx, dy, dz).RotateY(-yaw)
            .Translate(0, pivot, 0).RotateX((float)angle.X).RotateZ((float)angle.Z)
            .Translate(0, -pivot, 0);

    /// <summary>
    /// A null cabin gives no tilt and the default pivot of 11.75.
    /// </summary>
    internal static Vintagestory.API.Client.Matrixf Start(
        Vintagestory.API.Client.Matrixf matrix, EntityLargeGondolaCabin? cabin,
        float dx, float dy, float dz, float yaw) => Start(
            matrix, dx, dy, dz, yaw,
            cabin?.RenderSwing ?? default,
            cabin?.RenderSuspensionPivot ?? 11.75);
}

internal static class LargeTableWire
{
    internal const int Transfer = 7659;

    /// <summary>
    /// Expects 50 bytes: the 49-byte layout above plus a final byte from 1 to 4, which is shifted
    /// down to 0 to 3. For example, a final byte of 3 gives 2.
    /// </summary>
    internal static bool TryRead(byte[]? bytes, out LargeToolRackRequest request)
    {
        request = default;
        if (bytes is null || bytes.Length != 50 || bytes[0] != 1 ||
            bytes[49] is < 1 or > 4) return false;
        request = new(
            new Guid(bytes.AsSpan(1, 16)),
            new Guid(bytes.AsSpan(17, 16)),
            System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(33)),
            System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(41)),
            bytes[49] - 1);
        return request.Cabin != Guid.Empty && request.Module != Guid.Empty &&
            request.Layout is >= 0 and < long.MaxValue &&
            request.Revision is >= 0 and < long.MaxValue;
    }
}
