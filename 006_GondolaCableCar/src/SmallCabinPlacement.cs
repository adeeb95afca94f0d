/*
 * Runs multi-tick changes to a small gondola circuit's cabin fleet and supports: inserting a cabin
 * from a kit, lifting one cabin off at a station, redistributing the fleet in a chosen direction,
 * and removing a station or a cable. Each Begin method checks the player, held item and circuit,
 * prepares a fleet layout or removal plan, and registers a job keyed by circuit id, which also
 * makes IsLocked report the circuit as busy. Without a virtual session a job leases the chunks
 * around the affected cabins; with one it holds a fleet maintenance handle and waits for the fleet
 * to go dormant instead. A shared 100 ms tick listener, registered by the first job and
 * unregistered once both job tables are empty, cancels stale jobs and completes ready ones.
 * Completion commits a new circuit record against the revision read when the job began; the
 * loaded-entity paths stage item drops and cabin moves first and undo them if that commit fails.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed partial class SmallCabinPlacement : IDisposable
{
    private readonly ICoreServerAPI api;
    private readonly SmallCircuitStore store;
    private readonly RouteChunkLeaseManager leases;
    private readonly GondolaCableCarConfig config;
    /// <summary>
    /// Pending insert, lift and repair jobs keyed by circuit id. Dictionary.Add throws on a second
    /// job for the same circuit, and every Begin method checks IsLocked before adding.
    /// </summary>
    private readonly Dictionary<string, Pending> jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending station or cable removals keyed by circuit id; a circuit in this table is locked
    /// against new jobs in either table.
    /// </summary>
    private readonly Dictionary<string, Removal> removals = new(StringComparer.Ordinal);
    /// <summary>
    /// When set, new jobs take a fleet maintenance handle from this session instead of leasing
    /// chunks, and cabins are handled as dormant virtual fleet members.
    /// </summary>
    private VirtualTransportServerSession? virtualSession;
    /// <summary>
    /// listener is the handle of the shared 100 ms tick listener, or 0 when none is registered;
    /// tick counts Tick calls and is the clock that ReadyTick values are compared against.
    /// </summary>
    private long listener, tick;

    internal SmallCabinPlacement(
        ICoreServerAPI api, SmallCircuitStore store, RouteChunkLeaseManager leases,
        GondolaCableCarConfig config)
    {
        this.api = api;
        this.store = store;
        this.leases = leases;
        this.config = config;
    }

    /// <summary>
    /// True while an insert, lift, repair or removal job is pending on the circuit, or while the
    /// virtual transport interaction locks report the route as locked.
    /// </summary>
    internal bool IsLocked(string circuit) =>
        jobs.ContainsKey(circuit) || removals.ContainsKey(circuit) ||
        VirtualTransportInteractionLocks.IsRouteLocked(api.World, true, circuit);

    /// <summary>
    /// Lease owner key for insert, lift and repair jobs alike; Dispose releases every remaining
    /// owner that starts with this prefix.
    /// </summary>
    private static string Owner(string circuit) => "small-insert:" + circuit;

    /// <summary>
    /// Starts a cabin insertion from the held kit at the clicked station lane. The actual insertion
    /// waits for Tick, which calls Complete once the chunks or the dormant fleet are ready.
    /// </summary>
    internal void Begin(IServerPlayer player, BlockSelection? selection)
    {
        // The click must hit a block entity of a small station structure, and the store must
        // accept writes.
        if (selection is null || !store.Writable ||
            api.World.BlockAccessor.GetBlockEntity(selection.Position) is not
                BlockEntitySmallStructure part ||
            part.Structure?.Kind != SmallStructureKind.Station)
        {
            Reject(player, "Place the small cabin at a small gondola station."); return;
        }
        SmallCircuitRecord? circuit = store.FindStructure(part.Structure.Id);
        ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
        // These checks return with no message: a station with no circuit record, a held item that
        // is not a cabin kit, a locked circuit, or a player who already has a pending job on any
        // circuit.
        if (circuit == null || slot.Itemstack?.Collectible is not ItemSmallCabinKit ||
            IsLocked(circuit.CircuitId) || jobs.Values.Any(j => j.Player.PlayerUID == player.PlayerUID))
            return;
        // Only structures in dimension 0 are handled, and the player must reach the clicked block
        // and hold build rights there.
        if (part.Structure.Dimension != 0 || !Access(player, selection.Position))
        {
            Reject(player, "The station must be in reach and within your build permissions."); return;
        }
        if (!SmallCircuitTopology.TryBuild(circuit, out SmallCircuitPath? path, out string? reason, config) ||
            path == null)
        {
            Reject(player, reason); return;
        }
        // HitPosition is relative to the block, so adding the block coordinates gives the world
        // point of the click; with no hit position the block's corner is used.
        Vec3d hit = selection.HitPosition?.AddCopy(selection.Position.X, selection.Position.Y, selection.Position.Z) ??
            selection.Position.ToVec3d();
        // Only internal segments whose two ends both belong to this station count as its lanes.
        SmallOrderedSegment[] local = path.Segments.Where(s =>
            s.Segment.Internal && s.Segment.A.StructureId == part.Structure.Id &&
            s.Segment.B.StructureId == part.Structure.Id).ToArray();
        if (local.Length == 0) { Reject(player, "Connect a station lane before inserting a cabin."); return; }
        // Picks the lane whose midpoint lies closest to the click and turns that midpoint into a
        // distance along the path; for example a lane that starts at 40 with length 6 gives a
        // target of 43.
        double target = local.OrderBy(s => s.Segment.Position(s.Segment.Length / 2, false).SquareDistanceTo(hit))
            .Select(s => s.Start + s.Segment.Length / 2).First();
        // New cabin id as 32 hex digits with no hyphens; the layout reserves an offset under this
        // id.
        string id = Guid.NewGuid().ToString("N");
        // The predicate tells the layout which existing cabins are occupied, by looking up each
        // cabin entity and testing it with Occupied.
        if (!SmallFleetLayout.TryPrepare(circuit, path, target, id, r =>
                api.World.GetEntityById(r.EntityId) is EntitySmallGondolaCabin c && Occupied(c),
            out SmallFleetLayout? layout, out reason) || layout == null)
        { Reject(player, reason); return; }
        // The variant comes from the kit's item code path; Tick later cancels the job if the held
        // kit's variant changes.
        Pending job = new(player, circuit.CircuitId, circuit.Revision, part.Structure.Id, selection.Position.Copy(),
            slot, path, layout, id, api.World.ElapsedMilliseconds, part.Structure.Dimension)
        { Variant = SmallCabinLayout.VariantForItem(slot.Itemstack.Collectible.Code.Path) };
        try
        {
            // Decodes the kit's saved materials before the job is registered, so invalid data is
            // rejected while the kit is still untouched.
            CabinBuildCodec.Read(slot.Itemstack.Attributes!, SmallCabinLayout.ItemCodeFor(job.Variant));
        }
        catch (InvalidDataException)
        {
            Reject(player, "The cabin's saved materials are invalid. Its item has not been used.");
            return;
        }
        // Attribute snapshot of the kit; Complete compares it with the slot's stack and copies the
        // cabin's materials from it.
        job.AssemblyItem = slot.Itemstack.Clone();
        HashSet<ChunkColumn> chunks = [];
        // Collects chunk windows around the current position and the planned position of every
        // cabin; in virtual mode the list is empty because no lease is taken.
        foreach (double offset in (virtualSession == null ?
            circuit.Cabins.Select(c => c.Offset).Concat(layout.Offsets.Values) : []))
        {
            Vec3d center = path.Position(circuit.Progress + offset);
            chunks.UnionWith(OperationalChunkWindow.Around(OperationalChunkWindow.AtBlock(center.X, center.Z)));
        }
        // The job is registered before the lease or handle is acquired, so the catch below can
        // undo both through Cancel.
        jobs.Add(job.Circuit, job);
        try
        {
            if (virtualSession != null)
                job.Maintenance = virtualSession.BeginFleetMaintenance(job.Circuit);
            else leases.SetOwnerChunks(Owner(job.Circuit), chunks);
            // Reuses the shared listener if one is already registered, so two jobs never add two
            // tick callbacks.
            listener = listener == 0 ? api.Event.RegisterGameTickListener(Tick, 100) : listener;
        }
        catch { Cancel(job.Circuit); throw; }
    }

    /// <summary>
    /// Starts lifting one cabin off the circuit at a station; Tick later routes the job to
    /// CompleteLift because RemoveId is set.
    /// </summary>
    internal void BeginLift(IServerPlayer player, EntitySmallGondolaCabin cabin)
    {
        // Sends a localized error from the mod's language keys under the lifting error code.
        void Fail(string key) => player.SendIngameError("small-lifting",
            Lang.GetL(player.LanguageCode, "gondolacablecar:" + key));
        SmallCircuitRecord? circuit = store.Find(cabin.CircuitId);
        // Silent return unless the store is writable, the cabin is alive in dimension 0, the
        // player holds the lifting tool, and the circuit lists this cabin with this entity id.
        if (!store.Writable || circuit == null || !cabin.Alive || cabin.Pos.Dimension != 0 ||
            player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is not ItemGondolaLiftingTool ||
            !circuit.Cabins.Any(c => c.CabinId == cabin.CabinId && c.EntityId == cabin.EntityId))
            return;
        if (IsLocked(circuit.CircuitId) || jobs.Values.Any(j => j.Player.PlayerUID == player.PlayerUID))
            return;
        // Cabins that still hold contents cannot be lifted.
        if (!CabinLiftingContents.Empty(cabin)) { Fail("lifting-modules"); return; }
        // The circuit has to be stopped, as judged by GondolaLiftingRules.Stationary on its speed.
        if (!GondolaLiftingRules.Stationary(circuit.Speed)) { Fail("lifting-stop"); return; }
        if (!SmallCircuitTopology.TryBuild(circuit, out SmallCircuitPath? path, out _, config) || path == null)
        { Fail("lifting-unavailable"); return; }
        // Single throws if the cabin id is listed more than once; the check above already ensured
        // at least one match.
        SmallCabinRecord record = circuit.Cabins.Single(c => c.CabinId == cabin.CabinId);
        // Wraps the cabin's distance into the loop; for example progress 95 plus offset 10 on a
        // path of length 100 gives 5.
        double distance = SmallCircuitRules.Wrap(circuit.Progress + record.Offset, path.Length);
        SmallOrderedSegment segment = path.At(distance);
        SmallStructureRecord? station = circuit.Structures.FirstOrDefault(s =>
            s.Id == segment.Segment.A.StructureId && s.Kind == SmallStructureKind.Station);
        // The cabin must stand on an internal segment starting at a station and lie within 1.25 of
        // that segment's midpoint.
        if (station == null || !segment.Segment.Internal ||
            Math.Abs(distance - segment.Start - segment.Segment.Length / 2) > 1.25)
        { Fail("lifting-station"); return; }
        // Build rights are needed both at the cabin's block and at the station's origin block.
        if (!Access(player, cabin.Pos.AsBlockPos) || !api.World.Claims.TryAccess(player,
            new BlockPos(station.X, station.Y, station.Z, station.Dimension), EnumBlockAccessFlags.BuildOrBreak))
        { Fail("lifting-access"); return; }
        if (Occupied(cabin)) { Fail("lifting-occupied"); return; }
        // Prepares how the lifted cabin will be handed to the player; on failure the returned
        // error is used as a language key.
        if (!CabinPickupDelivery.TryPrepare(player, SmallCabinLayout.ItemCodeFor(cabin.CabinVariant),
            out CabinPickupRequest? pickup, out string? error))
        {
            player.SendIngameError("small-lifting", Lang.GetL(player.LanguageCode, error));
            return;
        }
        // Deep copy by serializing and deserializing, so removing the cabin here leaves the
        // original record unchanged.
        SmallCircuitRecord remaining = SerializerUtil.Deserialize<SmallCircuitRecord>(
            SerializerUtil.Serialize(circuit))!;
        remaining.Cabins.RemoveAll(c => c.CabinId == cabin.CabinId);
        // Lays out the remaining cabins around the lifted cabin's distance. A layout that would
        // leave any cabin in excess is refused, reported with the occupied message.
        if (!SmallFleetLayout.TryPrepare(remaining, path, distance, null,
                c => api.World.GetEntityById(c.EntityId) is EntitySmallGondolaCabin e && Occupied(e),
                out SmallFleetLayout? layout, out _) || layout == null || layout.ExcessCabinIds.Count != 0)
        { Fail("lifting-occupied"); return; }
        // No cabin is added, so NewId is empty; the slot is the one holding the lifting tool,
        // which Tick keeps checking.
        Pending job = new(player, circuit.CircuitId, circuit.Revision, station.Id, cabin.Pos.AsBlockPos.Copy(),
            player.InventoryManager.ActiveHotbarSlot, path, layout, "", api.World.ElapsedMilliseconds,
            station.Dimension)
        { RemoveId = cabin.CabinId, Pickup = pickup };
        // Same chunk collection as in Begin: current and planned positions of every cabin, or
        // nothing in virtual mode.
        HashSet<ChunkColumn> chunks = [];
        foreach (double offset in (virtualSession == null ?
            circuit.Cabins.Select(c => c.Offset).Concat(layout.Offsets.Values) : []))
        {
            Vec3d position = path.Position(circuit.Progress + offset);
            chunks.UnionWith(OperationalChunkWindow.Around(OperationalChunkWindow.AtBlock(position.X, position.Z)));
        }
        jobs.Add(job.Circuit, job);
        try
        {
            if (virtualSession != null)
                job.Maintenance = virtualSession.BeginFleetMaintenance(job.Circuit);
            else leases.SetOwnerChunks(Owner(job.Circuit), chunks);
            listener = listener == 0 ? api.Event.RegisterGameTickListener(Tick, 100) : listener;
        }
        catch { Cancel(job.Circuit); throw; }
    }

    /// <summary>
    /// Reach test from the player's eye to the block centre, with the picking range extended by .87
    /// before squaring; a range of 5 allows a squared distance up to about 34.5. The player must
    /// also be in the block's dimension and hold build rights there.
    /// </summary>
    private bool Access(IServerPlayer player, BlockPos pos) =>
        player.Entity.Pos.Dimension == pos.dimension &&
        player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos)
            .SquareDistanceTo(pos.ToVec3d().Add(.5, .5, .5)) <= Math.Pow(player.WorldData.PickingRange + .87, 2) &&
        api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak);

    /// <summary>
    /// A cabin counts as occupied when a seat has a passenger or a passenger id waiting to mount,
    /// or when any online player in the same dimension stands inside the cabin's volume.
    /// </summary>
    private bool Occupied(EntitySmallGondolaCabin cabin) =>
        (cabin.GetBehavior<EntityBehaviorSeatable>()?.Seats?.Any(s =>
            s.Passenger != null || s.PassengerEntityIdForInit != 0) ?? false) ||
        api.World.AllOnlinePlayers.Any(p => p.Entity.Pos.Dimension == cabin.Pos.Dimension &&
            SmallCabinLayout.ContainsPerson(cabin.Pos.XYZ, cabin.Pos.Yaw, p.Entity.Pos.XYZ));

    /// <summary>
    /// Inserts the kit's cabin: every cabin moves to its new offset, the new cabin is spawned at its
    /// own with the kit's saved materials, and the circuit is committed against the revision read
    /// when the job began. Until the commit, every step is undone; the kit is taken last (never in
    /// Creative).
    /// </summary>
    private void Complete(Pending job, SmallCircuitRecord current)
    {
        // Checks every listed cabin is loaded, alive, matches its record and dimension, and is
        // empty, then records its position so the finally block can move it back.
        List<(EntitySmallGondolaCabin Cabin, EntityPos Position)> old = [];
        foreach (SmallCabinRecord record in current.Cabins)
        {
            if (api.World.GetEntityById(record.EntityId) is not EntitySmallGondolaCabin cabin || !cabin.Alive ||
                cabin.CabinId != record.CabinId || cabin.CircuitId != current.CircuitId ||
                cabin.Pos.Dimension != job.Dimension || Occupied(cabin))
            {
                Reject(job, "All cabins must be loaded and free of players before a cabin is added."); return;
            }
            old.Add((cabin, cabin.Pos.Copy()));
        }
        // Every planned cabin position must lie in a block where the player has build rights.
        foreach (double offset in job.Layout.Offsets.Values)
        {
            Vec3d position = SmallFleetMotion.Pose(job.Path, current.Progress + offset).Position;
            if (!api.World.Claims.TryAccess(job.Player,
                new BlockPos((int)Math.Floor(position.X), (int)Math.Floor(position.Y),
                    (int)Math.Floor(position.Z), job.Dimension), EnumBlockAccessFlags.BuildOrBreak))
            { Reject(job, "A cabin destination is outside your build permissions."); return; }
        }
        // The slot's current stack must still be a cabin kit whose saved materials equal the
        // snapshot taken in Begin.
        ItemStack? expected = job.Slot.Itemstack;
        bool creative = job.Player.WorldData.CurrentGameMode == EnumGameMode.Creative;
        if (job.AssemblyItem is null || expected is null || expected.Collectible is not ItemSmallCabinKit ||
            !CabinBuildCodec.Same(expected.Attributes, job.AssemblyItem.Attributes))
        { Reject(job, "The cabin kit changed before the cabin was added."); return; }
        EntityProperties type = api.World.GetEntityType(new AssetLocation("gondolacablecar", SmallCabinLayout.EntityCodeFor(job.Variant)));
        if (type is null) { Reject(job, "The small cabin is unavailable."); return; }

        EntitySmallGondolaCabin? added = null;
        // These flags drive the finally block: committed skips the rollback, and withdrawn means
        // the kit must be restored.
        bool committed = false, withdrawn = false;
        try
        {
            added = api.World.ClassRegistry.CreateEntity(type) as EntitySmallGondolaCabin
                ?? throw new InvalidOperationException("Unexpected small cabin class.");
            added.CircuitId = current.CircuitId;
            added.CabinId = job.NewId;
            CabinBuildCodec.Copy(job.AssemblyItem.Attributes, added.WatchedAttributes, SmallCabinLayout.ItemCodeFor(job.Variant));
            (Vec3d pose, float yaw) = SmallFleetMotion.Pose(job.Path, current.Progress + job.Layout.Offsets[job.NewId]);
            added.Pos.SetPos(pose); added.Pos.Yaw = yaw; added.Pos.Dimension = job.Dimension;
            added.ServerPos.SetFrom(added.Pos);
            api.World.SpawnEntity(added);
            // A spawn that yields no entity id or a dead entity throws, and the finally block
            // undoes the steps taken so far.
            if (added.EntityId <= 0 || !added.Alive) throw new InvalidOperationException("The small cabin could not be spawned.");

            // Works on a deep copy whose revision is bumped; the commit below only succeeds if the
            // stored record still has the revision read when the job began.
            SmallCircuitRecord next = SerializerUtil.Deserialize<SmallCircuitRecord>(SerializerUtil.Serialize(current))!;
            next.Revision++;
            next.NeedsRedistribution = false;
            // The new cabin's AdditionSequence is one past the highest in the fleet; on an empty
            // fleet DefaultIfEmpty supplies 0, so it becomes 1.
            next.Cabins.Add(new SmallCabinRecord
            {
                CabinId = job.NewId, EntityId = added.EntityId, Variant = job.Variant,
                AdditionSequence = current.Cabins.Select(c => c.AdditionSequence).DefaultIfEmpty().Max() + 1
            });
            // Stores each cabin's new offset and its distance within its segment. On a reversed
            // segment the distance is measured from the far end: with start 30, length 10 and
            // wrapped distance 33, it is 3 forward or 7 reversed.
            foreach (SmallCabinRecord record in next.Cabins)
            {
                record.Offset = job.Layout.Offsets[record.CabinId];
                double wrappedDistance = SmallCircuitRules.Wrap(next.Progress + record.Offset, job.Path.Length);
                SmallOrderedSegment placed = job.Path.At(wrappedDistance);
                record.SegmentId = placed.Segment.Id;
                record.SegmentDistance = placed.Reversed
                    ? placed.Segment.Length - (wrappedDistance - placed.Start)
                    : wrappedDistance - placed.Start;
            }
            // Existing cabins are moved to their new slots before the commit, using the positions
            // saved earlier for rollback.
            foreach ((EntitySmallGondolaCabin cabin, EntityPos _) in old)
            {
                (Vec3d target, float targetYaw) = SmallFleetMotion.Pose(job.Path, current.Progress + job.Layout.Offsets[cabin.CabinId]);
                Move(cabin, target, targetYaw);
            }
            // The kit is taken before the commit so a failed commit can put it back; Creative
            // players keep it.
            if (!creative)
            {
                withdrawn = true;
                if (job.Slot.TakeOut(1)?.StackSize != 1) throw new InvalidOperationException("Cabin kit withdrawal failed.");
            }
            if (!store.TryCommit(next, job.Revision))
                throw new InvalidOperationException("Fleet changed during insertion.");
            committed = true;
            // Registration with the runtime happens only after the commit succeeds.
            GondolaCableCarModSystem.For(api)?.SmallRuntime?.Register(added);
        }
        finally
        {
            // Each cleanup step runs in its own try, so one failure does not stop the others; all
            // failures are reported together afterwards.
            List<Exception> errors = [];
            void Attempt(Action action) { try { action(); } catch (Exception e) { errors.Add(e); } }
            // Without a commit: restore the kit, despawn the new cabin if it was spawned, and move
            // every old cabin back to its saved position.
            if (!committed)
            {
                if (withdrawn) Attempt(() => job.Slot.Itemstack = expected);
                if (added is { EntityId: > 0 }) Attempt(() => added.Die(EnumDespawnReason.Removed));
                foreach ((EntitySmallGondolaCabin Cabin, EntityPos Position) original in old)
                    Attempt(() => Move(original.Cabin, original.Position.XYZ, original.Position.Yaw));
            }
            if (withdrawn) Attempt(() => job.Slot.MarkDirty());
            // The job is cancelled whether the insertion succeeded or not, releasing its lease or
            // maintenance handle.
            Attempt(() => Cancel(job.Circuit));
            if (errors.Count > 0)
                throw new AggregateException("Small cabin insertion cleanup failed.", errors);
        }
    }

    /// <summary>
    /// Finishes lift and repair jobs. Virtual fleets go to the two virtual handlers; otherwise the
    /// loaded cabin entities are moved and removed here.
    /// </summary>
    private void CompleteLift(Pending job, SmallCircuitRecord current)
    {
        // A virtual repair job redistributes the dormant fleet.
        if (job.Maintenance != null && job.RepairDirection != 0)
        {
            CompleteVirtualRedistribution(job, current);
            return;
        }
        // A virtual lift job hands the cabin to the virtual session's return.
        if (job.Maintenance != null && job.RemoveId != null && job.RepairDirection == 0)
        {
            CompleteVirtualLift(job, current);
            return;
        }
        // Same identity, load and occupancy checks as insertion, saving each cabin's position for
        // rollback.
        List<(EntitySmallGondolaCabin Cabin, EntityPos Position)> old = [];
        foreach (SmallCabinRecord record in current.Cabins)
        {
            if (api.World.GetEntityById(record.EntityId) is not EntitySmallGondolaCabin cabin || !cabin.Alive ||
                cabin.CabinId != record.CabinId || cabin.CircuitId != current.CircuitId ||
                cabin.Pos.Dimension != job.Dimension || Occupied(cabin))
            {
                Reject(job, "All cabins must be loaded and free of players before removal."); return;
            }
            old.Add((cabin, cabin.Pos.Copy()));
        }

        foreach (double offset in job.Layout.Offsets.Values)
        {
            Vec3d position = SmallFleetMotion.Pose(job.Path, current.Progress + offset).Position;
            if (!api.World.Claims.TryAccess(job.Player,
                new BlockPos((int)Math.Floor(position.X), (int)Math.Floor(position.Y),
                    (int)Math.Floor(position.Z), job.Dimension), EnumBlockAccessFlags.BuildOrBreak))
            { Reject(job, "A cabin destination is outside your build permissions."); return; }
        }

        // Removed cabins are the lifted cabin plus, for a repair, every cabin the layout marks as
        // excess.
        EntitySmallGondolaCabin[] removed = [.. old.Where(o =>
            o.Cabin.CabinId == job.RemoveId ||
            (job.RepairDirection != 0 &&
                job.Layout.ExcessCabinIds.Contains(o.Cabin.CabinId))).Select(o => o.Cabin)];
        if (job.Pickup != null && removed.Any(e => !CabinLiftingContents.Empty(e)))
        {
            // A held hotbar item cannot express module ownership, so this path
            // must never discard saved accessories.
            Reject(job, Lang.GetL(job.Player.LanguageCode, "gondolacablecar:lifting-modules"));
            return;
        }
        // Delivery to the player needs a free backpack slot.
        if (job.Pickup != null && CabinPickupDelivery.FreeBackpack(job.Player) == null)
        { Reject(job, "A free backpack slot is required."); return; }
        // The Creative flag reaches recovery only when there is no pickup request, so a pickup
        // always goes through normal recovery.
        List<ItemStack> recovered = [..removed.SelectMany(e => SmallCabinRecovery.Prepare(e,
            job.Pickup == null && job.Player.WorldData.CurrentGameMode == EnumGameMode.Creative))];
        // One batch id stamps every recovered stack from this operation.
        string batch = Guid.NewGuid().ToString("N");
        foreach (ItemStack stack in recovered) CabinPickupDelivery.Stamp(stack, job.Pickup, batch);
        SmallCircuitRecord next = SerializerUtil.Deserialize<SmallCircuitRecord>(
            SerializerUtil.Serialize(current))!;
        next.Revision++;
        next.NeedsRedistribution = false;
        // The new record drops the removed cabins; a repair also sets the circuit's direction and
        // last non-neutral direction to the chosen one.
        next.Cabins.RemoveAll(c => removed.Any(e => e.CabinId == c.CabinId));
        if (job.RepairDirection != 0)
        {
            next.Direction = job.RepairDirection;
            next.LastNonNeutralDirection = job.RepairDirection;
        }
        // Same offset and segment-distance bookkeeping as insertion, for the cabins that stay.
        foreach (SmallCabinRecord record in next.Cabins)
        {
            record.Offset = job.Layout.Offsets[record.CabinId];
            double wrappedDistance = SmallCircuitRules.Wrap(next.Progress + record.Offset, job.Path.Length);
            SmallOrderedSegment placed = job.Path.At(wrappedDistance);
            record.SegmentId = placed.Segment.Id;
            record.SegmentDistance = placed.Reversed
                ? placed.Segment.Length - (wrappedDistance - placed.Start)
                : wrappedDistance - placed.Start;
        }

        List<Entity> spawned = [];
        bool committed = false;
        try
        {
            // Stage both the new state and recovered drops before entity
            // mutations, so allocation/commit failures cannot destroy cabins.
            foreach (ItemStack stack in recovered)
            {
                // Recovered items spawn half a block above the player with no velocity; a null
                // result throws so the finally block can clean up.
                spawned.Add(api.World.SpawnItemEntity(stack,
                    job.Player.Entity.Pos.XYZ.AddCopy(0, .5, 0), new Vec3d()) ??
                    throw new InvalidOperationException("Could not prepare recovered item entity."));
            }
            // Only the cabins that stay are moved; removed cabins stay in place until they are
            // despawned after the commit.
            foreach ((EntitySmallGondolaCabin cabin, EntityPos _) in old.Where(o => !removed.Contains(o.Cabin)))
            {
                (Vec3d pose, float yaw) = SmallFleetMotion.Pose(job.Path,
                    current.Progress + job.Layout.Offsets[cabin.CabinId]);
                Move(cabin, pose, yaw);
            }
            // Compares against the revision read when the job began; a mismatch throws and the
            // rollback in finally runs.
            if (!store.TryCommit(next, job.Revision))
                throw new InvalidOperationException("Fleet changed during removal.");
            committed = true;
            // Detach accessory modules before the removed cabins despawn.
            foreach (EntitySmallGondolaCabin cabin in removed)
            {
                InventoryBase inventory = cabin.GetBehavior<EntityBehaviorSmallCabinAccessories>().Inventory;
                for (int i = 0; i < inventory.Count; i++)
                    GondolaCabinModules.DetachSlotForRecovery(inventory[i]);
            }
            List<Exception> cleanupErrors = [];
            // After the commit, despawn errors are collected and rethrown rather than undoing the
            // committed removal.
            foreach (EntitySmallGondolaCabin cabin in removed)
            {
                try { cabin.Die(EnumDespawnReason.Removed); }
                catch (Exception e) { cleanupErrors.Add(e); }
            }
            if (cleanupErrors.Count > 0)
                throw new AggregateException("Recovered cabin despawn failed.", cleanupErrors);
        }
        finally
        {
            List<Exception> errors = [];
            void Attempt(Action action) { try { action(); } catch (Exception e) { errors.Add(e); } }
            // Without a commit the staged drops are despawned and every cabin, removed ones
            // included, is moved back to its saved position.
            if (!committed)
            {
                // Attempt each inverse without masking another restore.
                foreach (Entity drop in spawned) Attempt(() => drop.Die(EnumDespawnReason.Removed));
                foreach ((EntitySmallGondolaCabin Cabin, EntityPos Position) original in old)
                    Attempt(() => Move(original.Cabin, original.Position.XYZ, original.Position.Yaw));
            }
            Attempt(() => Cancel(job.Circuit));
            if (errors.Count > 0)
                throw new AggregateException("Small cabin removal cleanup failed.", errors);
        }
    }

    /// <summary>
    /// Hands a lifted cabin of a dormant virtual fleet to the session, which moves it to the
    /// player.
    /// </summary>
    private void CompleteVirtualLift(Pending job, SmallCircuitRecord current)
    {
        // Throws when the fleet is not dormant; Tick's catch then logs the failure and rejects the
        // job.
        if (!virtualSession!.FleetIsDormant(current))
            throw new InvalidOperationException("Fleet is not safely dormant.");
        foreach (double offset in job.Layout.Offsets.Values)
        {
            Vec3d position = SmallFleetMotion.Pose(job.Path, current.Progress + offset).Position;
            if (!api.World.Claims.TryAccess(job.Player, new BlockPos(
                (int)Math.Floor(position.X), (int)Math.Floor(position.Y), (int)Math.Floor(position.Z),
                job.Dimension), EnumBlockAccessFlags.BuildOrBreak))
            { Reject(job, "A cabin destination is outside your build permissions."); return; }
        }
        // Single throws if the lifted cabin is no longer listed exactly once.
        SmallCabinRecord target = current.Cabins.Single(c => c.CabinId == job.RemoveId);
        if (job.Pickup != null && CabinPickupDelivery.FreeBackpack(job.Player) == null)
        { Reject(job, "A free backpack slot is required."); return; }
        // The destination is half a block above the player, in the job's dimension, and carries
        // the pickup request.
        NativeTransportDestination destination = new(job.Player.Entity.Pos.XYZ.Add(0, .5, 0),
            0, job.Dimension, job.Pickup);
        // On success the session owns the maintenance handle, so the job drops its reference
        // before Cancel and the handle is not disposed here.
        if (!virtualSession!.BeginSmallFleetReturn(current, target.EntityId, job.Path, job.Layout,
            destination, job.Pickup == null && job.Player.WorldData.CurrentGameMode == EnumGameMode.Creative,
            job.Maintenance))
            throw new InvalidOperationException("Small cabin return could not acquire durable ownership.");
        job.Maintenance = null;
        Cancel(job.Circuit);
    }

    /// <summary>
    /// Switches to virtual fleet handling, allowed only while no session is set and no job of
    /// either kind is pending.
    /// </summary>
    internal void UseVirtualTravel(VirtualTransportServerSession session)
    {
        if (virtualSession != null || jobs.Count != 0 || removals.Count != 0)
            throw new InvalidOperationException("Cannot change fleet lifecycle during a construction job.");
        virtualSession = session;
    }

    /// <summary>
    /// Finishes a repair on a dormant virtual fleet, either returning excess cabins or committing
    /// the new layout directly.
    /// </summary>
    private void CompleteVirtualRedistribution(Pending job, SmallCircuitRecord current)
    {
        if (!virtualSession!.FleetIsDormant(current))
            throw new InvalidOperationException("Fleet is not safely dormant.");
        foreach (double offset in job.Layout.Offsets.Values)
        {
            Vec3d position = SmallFleetMotion.Pose(job.Path, current.Progress + offset).Position;
            if (!api.World.Claims.TryAccess(job.Player, new BlockPos(
                (int)Math.Floor(position.X), (int)Math.Floor(position.Y), (int)Math.Floor(position.Z),
                job.Dimension), EnumBlockAccessFlags.BuildOrBreak))
            { Reject(job, "A cabin destination is outside your build permissions."); return; }
        }
        // With excess cabins the session takes over the whole change, including the direction, and
        // keeps the maintenance handle.
        if (job.Layout.ExcessCabinIds.Count != 0)
        {
            // Excess cabins are returned to half a block above the player, with no pickup request.
            NativeTransportDestination destination = new(job.Player.Entity.Pos.XYZ.Add(0, .5, 0),
                0, job.Dimension, null);
            if (!virtualSession!.BeginSmallOverflowReturn(current, job.Path, job.Layout, destination,
                job.Player.WorldData.CurrentGameMode == EnumGameMode.Creative, job.RepairDirection,
                job.Maintenance))
                throw new InvalidOperationException("Excess cabin return could not acquire durable ownership.");
            job.Maintenance = null;
            Cancel(job.Circuit);
            return;
        }
        // Without excess, the new record is built from the layout and direction and committed
        // against the job's revision.
        SmallCircuitRecord next = SmallDormantFleetLayout.Prepare(
            current, job.Path, job.Layout, job.RepairDirection);
        if (!store.TryCommit(next, job.Revision))
            throw new InvalidOperationException("Fleet changed before redistribution.");
        // The session is told about the committed fleet before the job releases its maintenance
        // handle.
        virtualSession!.ObserveRedistributedFleet(store.Find(job.Circuit), job.Path);
        Cancel(job.Circuit);
        // Wake the runtime so it picks up the redistributed fleet.
        GondolaCableCarModSystem.For(api)?.SmallRuntime?.Wake(job.Circuit);
    }

    private static string RemovalOwner(string circuit) => "small-remove:" + circuit;

    /// <summary>
    /// Starts removing a station (cableId null) or a single cable; returns false without a message
    /// when any check fails.
    /// </summary>
    internal bool BeginRemoval(
        IServerPlayer player, BlockPos clicked, SmallStructureRecord structure, string? cableId = null)
    {
        // Station removal needs both utility approval and the drop rules' permission to break the
        // clicked part.
        if (cableId == null && !ConstructionUtilityNative.CanRemoveStation(api.World, structure.Id))
            return false;
        SmallCircuitRecord? circuit = store.FindStructure(structure.Id);
        SmallStructureRecord? part = circuit?.Structures.FirstOrDefault(s => s.Id == structure.Id);
        if (cableId == null && part != null &&
            !ConstructionStructureDrops.CanBreakSmall(api.World, part, player, clicked)) return false;
        // Besides the lock and reach checks, the structure must be in dimension 0 and have a
        // collision map for its kind and heading.
        if (!store.Writable || circuit == null || IsLocked(circuit.CircuitId) ||
            structure.Dimension != 0 || !Access(player, clicked) || !SmallStructureAssets.TryGetMap(api,
            structure.Kind, structure.Heading, out Dictionary<CollisionCell, Cuboidf[]> map,
            structure.CeilingMounted)) return false;
        // Cells to clear: the removal cells from the collision map, the origin, the control block
        // of a floor station, and ceiling addon cells, deduplicated and moved to world
        // coordinates.
        BlockPos[] cells = SmallStructureAssets.RemovalCells(
            api, structure.Kind, structure.Heading, map.Keys, structure.CeilingMounted).Append(new CollisionCell(0, 0, 0))
            .Concat(structure.Kind == SmallStructureKind.Station && !structure.CeilingMounted ?
                [SmallStationControl.Offset(structure.Heading)] : [])
            .Distinct()
            .Select(p => new BlockPos(structure.X + p.X, structure.Y + p.Y, structure.Z + p.Z, structure.Dimension))
            .Concat(SmallCeilingAddons.AddonCells(structure)).Distinct().ToArray();
        if (cableId != null)
        {
            // A cable removal only concerns the two supports it connects.
            SmallCableRecord? cable = circuit.Cables.FirstOrDefault(c => c.Id == cableId);
            if (cable == null) return false;
            // For a cable, the cells are the origin blocks of its two supports; anything other
            // than exactly two found means the cable cannot be removed.
            cells = [.. circuit.Structures.Where(s =>
                    s.Id == cable.StructureA || s.Id == cable.StructureB)
                .Select(s => new BlockPos(s.X, s.Y, s.Z, s.Dimension))];
            if (cells.Length != 2) return false;
        }
        // Every cell needs build rights.
        if (cells.Any(p => !api.World.Claims.TryAccess(player, p, EnumBlockAccessFlags.BuildOrBreak)))
            return false;
        SmallCircuitPath? path = null;
        // The result of TryBuild is ignored; path stays null when the topology cannot be built,
        // and the damage plan is prepared with that.
        SmallCircuitTopology.TryBuild(circuit, out path, out _, config);
        SmallCircuitRemovalPlan plan = cableId == null
            ? SmallCircuitDamage.Prepare(circuit, path, structure.Id)
            : SmallCircuitDamage.PrepareCable(circuit, path, cableId);
        // In virtual mode, a circuit with no path can be removed only if every cabin has a saved
        // position.
        if (virtualSession != null &&
            path == null && circuit.Cabins.Any(c =>
                SmallCircuitDamage.SavedPosition(circuit, c) == null)) return false;
        // Leases cover the cells' chunks and, without a virtual session, windows around each cabin
        // the plan will recover.
        HashSet<ChunkColumn> chunks = new(cells.Select(p => OperationalChunkWindow.AtBlock(p.X, p.Z)));
        // Keep the chunks around each affected cabin loaded while the job waits.
        foreach (SmallCabinRecord cabin in (virtualSession == null ? circuit.Cabins : [])
            .Where(c => plan.CabinIdsToRecover.Contains(c.CabinId)))
        {
            // Cabin position comes from the path, then from its saved position, then from the
            // loaded entity; if none is known the removal is refused.
            Vec3d? saved = path?.Position(circuit.Progress + cabin.Offset) ??
                SmallCircuitDamage.SavedPosition(circuit, cabin) ??
                (api.World.GetEntityById(cabin.EntityId) as EntitySmallGondolaCabin)?.Pos.XYZ;
            if (saved == null) return false;
            chunks.UnionWith(OperationalChunkWindow.Around(OperationalChunkWindow.AtBlock(saved.X, saved.Z)));
        }
        Removal job = new(player, circuit.CircuitId, circuit.Revision, structure, clicked.Copy(),
            cells, plan, api.World.ElapsedMilliseconds) { CableId = cableId };
        removals.Add(job.Circuit, job);
        try
        {
            // In virtual mode the circuit is stopped and paused first, so the Original snapshot
            // records a halted fleet that later checks compare against.
            if (virtualSession != null)
            {
                job.Maintenance = virtualSession.BeginFleetMaintenance(job.Circuit);
                circuit.Speed = 0; circuit.Direction = 0; circuit.MotionPaused = true;
                job.Original = SerializerUtil.Deserialize<SmallCircuitRecord>(SerializerUtil.Serialize(circuit))!;
                job.Path = path;
                GondolaCableCarModSystem.For(api)?.SmallRuntime?.StopForStructureRemoval(circuit);
            }
            else leases.SetOwnerChunks(RemovalOwner(job.Circuit), chunks);
            listener = listener == 0 ? api.Event.RegisterGameTickListener(Tick, 100) : listener;
            return true;
        }
        catch { CancelRemoval(job.Circuit); throw; }
    }

    /// <summary>
    /// Advances every pending removal; the array copy allows jobs to be cancelled while iterating.
    /// </summary>
    private void TickRemovals()
    {
        foreach (Removal job in removals.Values.ToArray())
        {
            try
            {
                if (job.Maintenance != null)
                {
                    // Virtual removals run no more often than NextAttempt allows.
                    if (api.World.ElapsedMilliseconds >= job.NextAttempt) TickVirtualRemoval(job);
                    continue;
                }
                // Non-virtual removals are cancelled after 60 seconds, or when the player leaves
                // reach or goes offline, or when the circuit changed revision.
                if (api.World.ElapsedMilliseconds - job.Started > 60_000 || !Access(job.Player, job.Click) ||
                    !api.World.AllOnlinePlayers.Any(p => p.PlayerUID == job.Player.PlayerUID) ||
                    store.Find(job.Circuit) is not SmallCircuitRecord c || c.Revision != job.Revision)
                { CancelRemoval(job.Circuit); continue; }
                if (!leases.IsOwnerReady(RemovalOwner(job.Circuit)))
                {
                    job.ReadyTick = 0; continue;
                }
                // Completion waits one more tick after the lease is first seen ready; seen at tick
                // 7, the removal completes at tick 8, and losing readiness resets the wait.
                if (job.ReadyTick == 0) { job.ReadyTick = tick; continue; }
                if (tick <= job.ReadyTick) continue;
                CompleteRemoval(job, c);
            }
            catch (Exception e)
            {
                // Once a return has started, retry later instead of cancelling the job.
                if (job.Maintenance != null && job.ReturnStarted && removals.ContainsKey(job.Circuit))
                {
                    // A started return is retried after 1000 ms, and only the first failure is
                    // logged.
                    job.NextAttempt = api.World.ElapsedMilliseconds + 1000;
                    if (!job.Warned)
                    {
                        job.Warned = true;
                        api.Logger.Error("[GondolaCableCar] Confirmed small support return remains pending: {0}", e);
                    }
                    continue;
                }
                // Before a return has started, any failure cancels the removal.
                api.Logger.Error("[GondolaCableCar] Small support recovery failed: {0}", e);
                CancelRemoval(job.Circuit);
            }
        }
    }

    /// <summary>
    /// Drives a virtual removal: returns the affected cabins one at a time, then completes the
    /// removal once none remain.
    /// </summary>
    private void TickVirtualRemoval(Removal job)
    {
        SmallCircuitRecord current = store.Find(job.Circuit) ?? throw new InvalidOperationException(
            "Pending removal lost its circuit.");
        // Timeout, reach and presence only cancel before the first return starts; after that the
        // job keeps going.
        if (!job.ReturnStarted && (api.World.ElapsedMilliseconds - job.Started > 60_000 ||
            !Access(job.Player, job.Click) || !api.World.AllOnlinePlayers.Any(
            p => p.PlayerUID == job.Player.PlayerUID)))
        { CancelRemoval(job.Circuit); return; }
        // Waits while the last returned cabin is still listed or its return is still pending in
        // the session.
        if (job.PendingCabin != 0)
        {
            // Wait until the pending cabin has been returned.
            if (current.Cabins.Any(c => c.EntityId == job.PendingCabin) ||
                virtualSession!.ReturnStillPending(job.PendingCabin)) return;
            job.PendingCabin = 0;
        }
        SmallCabinRecord[] returnable = current.Cabins
            .Where(c => job.Plan.CabinIdsToRecover.Contains(c.CabinId)).ToArray();
        // Each confirmed return commits one revision; with 3 cabins to recover and 1 still listed,
        // the circuit is expected at job revision plus 2 and at the original progress.
        int committedReturns = job.Plan.CabinIdsToRecover.Count - returnable.Length;
        if (current.Revision != job.Revision + committedReturns ||
            current.Progress != job.Original.Progress)
            throw new InvalidOperationException("Circuit changed during support return.");
        if (returnable.Length == 0)
        {
            // With every cabin returned, the plan is adjusted for the returns and the removal
            // completes against the current revision; a station removal waits until all its cells
            // are loaded.
            SmallCircuitRemovalPlan plan = SmallCircuitDamage.AfterConfirmedReturns(job.Original, current, job.Plan);
            if (job.CableId == null && job.Cells.Any(p => api.World.BlockAccessor.GetChunkAtBlockPos(p) == null)) return;
            CompleteRemoval(job with { Revision = current.Revision, Plan = plan }, current);
            return;
        }
        // Dismount any passengers before the return.
        foreach (SmallCabinRecord cabin in returnable)
        {
            if (api.World.GetEntityById(cabin.EntityId) is not EntitySmallGondolaCabin entity) continue;
            foreach (IMountableSeat seat in entity.GetBehavior<EntityBehaviorSeatable>()?.Seats ??
                Array.Empty<IMountableSeat>())
            {
                // Any seat that cannot be emptied leaves the job to try again on a later tick.
                if (seat.Passenger is EntityAgent agent && !agent.TryUnmount()) return;
                if (seat.PassengerEntityIdForInit != 0 || seat.Passenger != null) return;
            }
        }
        // Waits until the session reports the fleet dormant for the cabins being recovered.
        if (!virtualSession!.PrepareDormantFleet(current, job.Path, job.Plan.CabinIdsToRecover)) return;
        if (job.Cells.Any(p => !api.World.Claims.TryAccess(job.Player, p, EnumBlockAccessFlags.BuildOrBreak)))
        { CancelRemoval(job.Circuit); return; }
        // Returns the first remaining cabin to the centre of the clicked block.
        long entityId = returnable[0].EntityId;
        try
        {
            virtualSession.BeginDormantReturn(entityId, new NativeTransportDestination(job.Click.ToVec3d().Add(.5, .5, .5),
                0, job.Structure.Dimension, null), job.Player.WorldData.CurrentGameMode == EnumGameMode.Creative, null);
            job.PendingCabin = entityId;
            job.ReturnStarted = true;
        }
        catch
        {
            // If the session accepted the return despite the exception, the job still records it
            // so the retry path in TickRemovals applies.
            if (virtualSession.ReturnWasAccepted(entityId))
            {
                job.PendingCabin = entityId;
                job.ReturnStarted = true;
            }
            throw;
        }
    }

    /// <summary>
    /// Finishes a removal: checks and empties the affected cabins, stages drops, commits the
    /// damaged circuit, then clears the world.
    /// </summary>
    private void CompleteRemoval(Removal job, SmallCircuitRecord current)
    {
        if (job.Cells.Any(p => !api.World.Claims.TryAccess(job.Player, p, EnumBlockAccessFlags.BuildOrBreak)))
        { CancelRemoval(job.Circuit); return; }
        List<EntitySmallGondolaCabin> cabins = [];
        foreach (SmallCabinRecord record in current.Cabins.Where(c => job.Plan.CabinIdsToRecover.Contains(c.CabinId)))
        {
            // Each recovered cabin must be loaded and match its record; otherwise the removal
            // throws and is cancelled.
            if (api.World.GetEntityById(record.EntityId) is not EntitySmallGondolaCabin cabin || !cabin.Alive ||
                cabin.CabinId != record.CabinId || cabin.CircuitId != job.Circuit ||
                cabin.Pos.Dimension != job.Structure.Dimension)
                throw new InvalidOperationException("Affected cabin could not be recovered by its existing identity.");
            // Dismount passengers explicitly before the cabin is removed.
            foreach (IMountableSeat seat in cabin.GetBehavior<EntityBehaviorSeatable>()?.Seats ??
                Array.Empty<IMountableSeat>())
            {
                if (seat.Passenger is EntityAgent agent && !agent.TryUnmount())
                    throw new InvalidOperationException("Passenger could not dismount removed cabin.");
                if (seat.PassengerEntityIdForInit != 0 || seat.Passenger != null)
                    throw new InvalidOperationException("Unresolved passenger on removed cabin.");
            }
            cabins.Add(cabin);
        }
        bool creative = job.Player.WorldData.CurrentGameMode == EnumGameMode.Creative;
        // Drops are staged before the commit and removed again if it fails,
        // so a failed removal never duplicates an item.
        List<ItemStack> drops = [..cabins.SelectMany(e => SmallCabinRecovery.Prepare(e, creative))];
        if (!creative)
        {
            if (job.CableId == null)
            {
                drops.AddRange(ConstructionStructureDrops.Small(api.World,
                    current.Structures.First(s => s.Id == job.Structure.Id), false));
                // Also return any addons installed on the support.
                drops.AddRange(LegacyUtilityReturns.SmallAddons(
                    api.World, job.Structure, false));
            }
            // Paid cable is refunded only outside Creative and only for cables the plan removes.
            long paidSpools = current.Cables.Where(c => job.Plan.RemovedCableIds.Contains(c.Id))
                .Sum(c => c.PaidSpools);
            if (paidSpools > 0)
            {
                // Return the paid cable as full spool stacks.
                Item spool = api.World.Items.FirstOrDefault(i => i is ItemCableSpool) ??
                    throw new InvalidOperationException("Missing spool item.");
                while (paidSpools > 0)
                {
                    // Splits the refund into stacks of at most MaxStackSize, never below 1; 70
                    // spools at a stack size of 32 give 32, 32 and 6.
                    int quantity = (int)Math.Min(paidSpools, Math.Max(1, spool.MaxStackSize));
                    drops.Add(new ItemStack(spool, quantity));
                    paidSpools -= quantity;
                }
            }
        }
        // A cable removal passes no structure id, so only the plan's changes apply.
        SmallCircuitRecord next = SmallCircuitDamage.Apply(current, job.Plan,
            job.CableId == null ? job.Structure.Id : null);
        List<Entity> spawned = [];
        bool committed = false;
        try
        {
            // Drops are staged at the clicked block's centre before the commit.
            foreach (ItemStack stack in drops) spawned.Add(api.World.SpawnItemEntity(stack,
                job.Click.ToVec3d().Add(.5, .5, .5), new Vec3d()) ??
                throw new InvalidOperationException("Could not stage recovered structure contents."));
            if (!store.TryCommit(next, job.Revision))
                throw new InvalidOperationException("Circuit changed during recovery.");
            committed = true;
            // Hand the structure back to its construction site.
            if (job.CableId == null)
                GondolaCableCarModSystem.For(api)?.ConstructionSites?.ResumeReturn(job.Structure.Id);
            foreach (EntitySmallGondolaCabin cabin in cabins)
            {
                InventoryBase modules = cabin.GetBehavior<EntityBehaviorSmallCabinAccessories>().Inventory;
                for (int i = 0; i < modules.Count; i++)
                    GondolaCabinModules.DetachSlotForRecovery(modules[i]);
            }
            // After the commit, cleanup failures are collected instead of
            // undoing the removal.
            List<Exception> cleanupErrors = [];
            if (job.CableId == null)
            {
                try { SmallCeilingAddons.ClearInstalled(api.World, job.Structure, job.Player); }
                catch (Exception e) { cleanupErrors.Add(e); }
            }
            foreach (EntitySmallGondolaCabin cabin in cabins)
            {
                try { cabin.Die(EnumDespawnReason.Removed); }
                catch (Exception e) { cleanupErrors.Add(e); }
            }
            // Clears to block id 0 only those cells whose block entity still belongs to the
            // removed structure; cable removals clear no cells.
            foreach (BlockPos p in job.CableId == null ? job.Cells : [])
            {
                try
                {
                    if (api.World.BlockAccessor.GetBlockEntity(p) is BlockEntitySmallStructure removedPart &&
                        removedPart.Structure?.Id == job.Structure.Id)
                        api.World.BlockAccessor.SetBlock(0, p);
                }
                catch (Exception e) { cleanupErrors.Add(e); }
            }
            // A circuit left with no structures and no cabins is deleted from the store.
            if (next.Structures.Count == 0 && next.Cabins.Count == 0)
                store.TryRemove(next.CircuitId, next.Revision);
            if (job.CableId == null)
                SmallStructurePlacement.RestorePlanningAfterRemoval(
                    api.World, job.Structure, current);
            // In virtual mode the session is shown the committed circuit, with no path.
            if (job.Maintenance != null && store.Find(next.CircuitId) is SmallCircuitRecord remaining)
                virtualSession!.ObserveRedistributedFleet(remaining, null);
            if (cleanupErrors.Count > 0)
                throw new AggregateException("Small support removed but a world cleanup callback failed.", cleanupErrors);
        }
        finally
        {
            List<Exception> cleanupErrors = [];
            // Staged drops are despawned only when the commit did not happen; the job is cancelled
            // in every case.
            if (!committed)
                foreach (Entity drop in spawned)
                    try { drop.Die(EnumDespawnReason.Removed); } catch (Exception e) { cleanupErrors.Add(e); }
            try { CancelRemoval(job.Circuit); }
            catch (Exception e) { cleanupErrors.Add(e); }
            if (cleanupErrors.Count > 0)
                throw new AggregateException("Small support recovery cleanup failed.", cleanupErrors);
        }
    }

    /// <summary>
    /// Removes the job, disposes any maintenance handle it holds, releases its lease owner, and
    /// unregisters the tick listener once no job of either kind remains.
    /// </summary>
    private void CancelRemoval(string id)
    {
        if (removals.Remove(id, out Removal? job)) job.Maintenance?.Dispose();
        leases.ReleaseOwner(RemovalOwner(id), 20000);
        if (removals.Count == 0 && jobs.Count == 0 && listener != 0)
        {
            api.Event.UnregisterGameTickListener(listener);
            listener = 0;
        }
    }

    /// <summary>
    /// Runs removals first, then insert, lift and repair jobs.
    /// </summary>
    private void Tick(float dt)
    {
        tick++;
        TickRemovals();
        foreach (Pending job in jobs.Values.ToArray())
        {
            try
            {
                // Cancels after 60 seconds, on logout, a changed hotbar slot, a wrong held item,
                // lost reach, a changed revision or a moving circuit. Insertions need a kit of the
                // same variant, lifts need the lifting tool, and repairs have no held-item check.
                if (api.World.ElapsedMilliseconds - job.Started > 60_000 ||
                    !api.World.AllOnlinePlayers.Any(p => p.PlayerUID == job.Player.PlayerUID) ||
                    job.Player.InventoryManager.ActiveHotbarSlot != job.Slot ||
                    (job.RepairDirection == 0 && (job.RemoveId == null ?
                        job.Slot.Itemstack?.Collectible is not ItemSmallCabinKit ||
                        SmallCabinLayout.VariantForItem(job.Slot.Itemstack.Collectible.Code.Path) != job.Variant :
                        job.Slot.Itemstack?.Collectible is not ItemGondolaLiftingTool)) ||
                    !Access(job.Player, job.Click) ||
                    store.Find(job.Circuit) is not SmallCircuitRecord current ||
                    current.Revision != job.Revision || Math.Abs(current.Speed) > .0001)
                { Reject(job, "Cabin change cancelled: position, held item or circuit state changed."); continue; }
                // Virtual jobs wait for a dormant fleet; leased jobs wait for their chunks, and
                // losing readiness resets the wait.
                if (job.Maintenance != null)
                {
                    // Virtual fleets wait until they are dormant instead of a chunk lease.
                    if (!virtualSession!.PrepareDormantFleet(current, job.Path, null)) continue;
                }
                else if (!leases.IsOwnerReady(Owner(job.Circuit))) { job.ReadyTick = 0; continue; }
                // Completion happens one tick after readiness is first seen.
                if (job.ReadyTick == 0) { job.ReadyTick = tick; continue; }
                if (tick <= job.ReadyTick) continue;
                // Lifts and repairs go to CompleteLift; insertions go to Complete.
                if (job.RemoveId != null || job.RepairDirection != 0) CompleteLift(job, current);
                else Complete(job, current);
            }
            catch (Exception e)
            {
                api.Logger.Error("[GondolaCableCar] Small cabin fleet change failed: {0}", e);
                Reject(job, "The cabin change could not be completed. Check the server log before retrying.");
            }
        }
    }

    /// <summary>
    /// Places a cabin with no motion and moves it to the chunk holding the target; dividing by 32
    /// and flooring gives chunk coordinates, so x = -1 maps to chunk -1.
    /// </summary>
    private void Move(EntitySmallGondolaCabin entity, Vec3d target, float yaw)
    {
        entity.Pos.SetPos(target);
        entity.Pos.Yaw = yaw;
        entity.Pos.Motion.Set(0, 0, 0);
        api.World.UpdateEntityChunk(entity, api.WorldManager.ChunkIndex3D(
            (int)Math.Floor(target.X / 32), (int)Math.Floor(target.Y / 32), (int)Math.Floor(target.Z / 32)));
        entity.PositionBeforeFalling?.Set(target);
    }

    private static void Reject(IServerPlayer player, string? reason)
    {
        player.SendIngameError("small-cabin", reason);
    }

    /// <summary>
    /// Cancels the job before telling its player, so a second reject for the same circuit is a
    /// no-op.
    /// </summary>
    private void Reject(Pending job, string reason)
    {
        Cancel(job.Circuit);
        job.Player.SendIngameError("small-cabin", reason);
    }

    /// <summary>
    /// Like CancelRemoval, but for the insert, lift and repair table and its lease owner.
    /// </summary>
    private void Cancel(string circuit)
    {
        if (jobs.Remove(circuit, out Pending? job)) job.Maintenance?.Dispose();
        leases.ReleaseOwner(Owner(circuit), 20000);
        if (jobs.Count == 0 && removals.Count == 0 && listener != 0)
        {
            api.Event.UnregisterGameTickListener(listener);
            listener = 0;
        }
    }

    /// <summary>
    /// Cancels every job, then releases any remaining owners with the insertion prefix.
    /// </summary>
    public void Dispose()
    {
        foreach (string id in removals.Keys.ToArray()) CancelRemoval(id);
        foreach (string id in jobs.Keys.ToArray()) Cancel(id);
        leases.ReleaseOwnersWithPrefix("small-insert:");
    }

    /// <summary>
    /// Starts a fleet redistribution from a station in direction +1 or -1; reason carries the
    /// message when it returns false.
    /// </summary>
    internal bool BeginRepair(IServerPlayer player, string circuitId, string stationId,
        BlockPos clicked, int direction, out string reason)
    {
        // Default message for the early failures of the first check.
        reason = "Stop the circuit and leave all cabins before redistributing them.";
        if (store.Find(circuitId) is not SmallCircuitRecord circuit || !store.Writable ||
            Math.Abs(direction) != 1 || IsLocked(circuitId) ||
            !GondolaLiftingRules.Stationary(circuit.Speed) || !Access(player, clicked))
            return false;
        if (!SmallCircuitTopology.TryBuild(circuit, out SmallCircuitPath? path, out reason, config) ||
            path == null) return false;
        // Uses the first internal segment that starts at the station and has an id beginning with
        // "station:".
        SmallOrderedSegment local = path.Segments.FirstOrDefault(s =>
            s.Segment.Internal && s.Segment.A.StructureId == stationId &&
            s.Segment.Id.StartsWith("station:", StringComparison.Ordinal));
        // A missing lane shows as a null Segment.
        if (local.Segment == null) { reason = "The station has no connected boarding lane."; return false; }
        // Centres the layout on the lane midpoint; start 12 and length 8 give 16.
        double target = local.Start + local.Segment.Length / 2;
        if (!SmallFleetLayout.TryPrepare(circuit, path, target, null,
            c => api.World.GetEntityById(c.EntityId) is EntitySmallGondolaCabin e && Occupied(e),
            out SmallFleetLayout? layout, out reason) || layout == null) return false;
        Pending job = new(player, circuitId, circuit.Revision, stationId, clicked.Copy(),
            player.InventoryManager.ActiveHotbarSlot, path, layout, "",
            api.World.ElapsedMilliseconds, clicked.dimension)
        { RepairDirection = direction };
        // The job's dimension comes from the clicked block, and it is checked before the job is
        // registered.
        if (job.Dimension != 0)
        {
            reason = "Small fleet relocation is only available in the main dimension.";
            return false;
        }
        HashSet<ChunkColumn> chunks = [];
        foreach (double offset in virtualSession == null ?
            circuit.Cabins.Select(c => c.Offset).Concat(layout.Offsets.Values) : [])
        {
            Vec3d position = path.Position(circuit.Progress + offset);
            chunks.UnionWith(OperationalChunkWindow.Around(OperationalChunkWindow.AtBlock(position.X, position.Z)));
        }
        jobs.Add(circuitId, job);
        try
        {
            if (virtualSession != null)
                job.Maintenance = virtualSession.BeginFleetMaintenance(circuitId);
            else leases.SetOwnerChunks(Owner(circuitId), chunks);
            listener = listener == 0 ? api.Event.RegisterGameTickListener(Tick, 100) : listener;
        }
        catch { Cancel(circuitId); throw; }
        // Success clears the reason.
        reason = "";
        return true;
    }

    /// <summary>
    /// State of one insert, lift or repair job: the positional values fixed at Begin plus mutable
    /// fields for readiness, the lifted cabin, repair direction, maintenance handle, variant, kit
    /// snapshot and pickup request.
    /// </summary>
    private sealed record Pending(
        IServerPlayer Player, string Circuit, long Revision, string Station, BlockPos Click,
        ItemSlot Slot, SmallCircuitPath Path, SmallFleetLayout Layout, string NewId,
        long Started, int Dimension) { internal long ReadyTick;
        /// <summary>
        /// Set only for lifts; a non-null value routes the job to CompleteLift.
        /// </summary>
        internal string? RemoveId;
        /// <summary>
        /// 0 for insert and lift jobs, +1 or -1 for a repair.
        /// </summary>
        internal int RepairDirection;
        /// <summary>
        /// Disposed when the job is cancelled, unless it was handed to the virtual session first.
        /// </summary>
        internal IDisposable? Maintenance;
        internal string Variant = "";
        internal ItemStack? AssemblyItem;
        internal CabinPickupRequest? Pickup;
    }
    /// <summary>
    /// State of one station or cable removal, with the virtual-return progress fields kept across
    /// ticks.
    /// </summary>
    private sealed record Removal(
        IServerPlayer Player, string Circuit, long Revision, SmallStructureRecord Structure,
        BlockPos Click, BlockPos[] Cells, SmallCircuitRemovalPlan Plan, long Started)
    { internal long ReadyTick;
        /// <summary>
        /// Null for a station removal, otherwise the cable being removed.
        /// </summary>
        internal string? CableId;
        internal IDisposable? Maintenance;
        /// <summary>
        /// Halted circuit snapshot taken at Begin in virtual mode, used to check progress and
        /// adjust the plan.
        /// </summary>
        internal SmallCircuitRecord? Original;
        internal SmallCircuitPath? Path;
        /// <summary>
        /// Entity id of the cabin whose return is in progress, or 0.
        /// </summary>
        internal long PendingCabin;
        /// <summary>
        /// ReturnStarted stops timeouts from cancelling the job; Warned limits the retry log to one
        /// message.
        /// </summary>
        internal bool ReturnStarted, Warned;
        /// <summary>
        /// Elapsed milliseconds before which a virtual removal is not ticked again.
        /// </summary>
        internal long NextAttempt;
    }
}
