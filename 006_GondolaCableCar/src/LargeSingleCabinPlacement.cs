/*
 * Places a Huge gondola cabin on a route when a player uses the cabin kit on a completed roofed
 * station. Begin runs a chain of checks, each answering with an in-game error and returning. It
 * then spawns a cabin entity and captures it into an insertion checkpoint holding the route record
 * before and after. It withdraws the kit unless the player is in creative mode, records the
 * payment, hands the checkpoint to the transport session and removes the spawned entity. The busy
 * flag, candidate id and route locks stay held from the spawn attempt until Release, and a failure
 * after the payment callback fires sets blocked and keeps them.
 */
#nullable enable

using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    internal sealed class LargeSingleCabinPlacement : IDisposable
    {
        internal const string CandidateKey = "largeInsertionCandidate";
        internal const string UnavailableMessage = "Huge gondola placement is not ready. Check the server log for startup or recovery errors.";
        internal const string StationMessage = "Place the Huge gondola at a completed Huge station within reach.";
        internal const string BusyMessage = "Wait for the current Huge route operation to finish, then try placing the gondola again.";
        internal const string RecoveryMessage = "A Huge cabin payment needs recovery after world reload. See the server log.";

        /// <summary>
        /// Precedence is disposed, then blocked, then busy; null means none applies and placement
        /// may go ahead.
        /// </summary>
        internal static string StateError(bool disposed, bool busy, bool blocked) =>
            disposed ? UnavailableMessage : blocked ? RecoveryMessage : busy ? BusyMessage : null;

        /// <summary>
        /// True only while an insertion runs and the id equals the current candidate in its
        /// 32-digit "N" form; after Release the candidate is Guid.Empty and busy is false.
        /// </summary>
        internal bool KeepsCandidate(string id) => busy && candidate.ToString("N") == id;
        private readonly ICoreServerAPI api;
        private readonly LargeSingleWorld owner;
        private readonly GondolaCableCarConfig config;
        private readonly VirtualTransportServerSession travel;
        private readonly ConstructionPaymentPersistence persistence;
        private bool busy;
        /// <summary>
        /// Set only when a failed insertion had already reached the retained payment state; Begin
        /// never clears it and reports RecoveryMessage while it holds.
        /// </summary>
        private bool blocked;
        private bool disposed;
        private Guid candidate;
        private IDisposable heldLease;
        private VirtualTransportLockTable.Maintenance heldMaintenance;

        internal LargeSingleCabinPlacement
        (
            ICoreServerAPI api,
            LargeSingleWorld owner,
            GondolaCableCarConfig config,
            VirtualTransportServerSession travel
        )
        {
            this.api = api;
            this.owner = owner;
            this.config = config;
            this.travel = travel;
            persistence = new(api);
        }

        internal void Begin(IServerPlayer player, BlockSelection selection)
        {
            string reason = StateError(disposed, busy, blocked);
            if (reason != null)
            {
                player.SendIngameError("large-cabin", reason);
                return;
            }
            if (!owner.Writable) { player.SendIngameError("large-cabin", UnavailableMessage); return; }

            // The selected block must be a structure part whose site is a roofed station with
            // completed construction and no refund, found in a stored route, and the part must own
            // that construction state.
            if (api.World.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityLargeSingleStructure
                { Owner: { } part }
                || owner.Store.FindNode(part.SiteId) is not { } route
                || route.Nodes.Single(n => n.Id == part.SiteId) is not
                {
                    Kind: LargeSingleStructureKind.RoofedStation,
                    Construction: { Phase: ConstructionCompletionPhase.Complete, Refund: null } construction
                } station
                || !part.Owns(construction))
            { player.SendIngameError("large-cabin", StationMessage); return; }
            if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, route.Id))
            { player.SendIngameError("large-cabin", BusyMessage); return; }
            if (owner.Returning(route))
            { player.SendIngameError("large-cabin", "Wait for the Huge structure's saved material return before placing its gondola."); return; }
            if (player.InventoryManager.ActiveHotbarSlot is not { Itemstack.Collectible: ItemLargeCabinKit } slot)
            { player.SendIngameError("large-cabin", "Hold the Huge gondola in your active hotbar slot."); return; }
            // Reach compares the squared eye-to-block-centre distance with (range + 1)²: a range
            // of 5 allows 36, that is 6 blocks. A non-finite or non-positive range is refused
            // outright.
            double range = player.WorldData.PickingRange;
            Vec3d target = LargeWorldCoordinates.Internal(selection.Position).Add(0.5, 0.5, 0.5);
            if (player.Entity.Pos.Dimension != station.Dimension || !double.IsFinite(range) || range <= 0
                || player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos).SquareDistanceTo(target)
                    > Math.Pow(range + 1, 2)
                || !api.World.Claims.TryAccess(player, selection.Position,
                    EnumBlockAccessFlags.BuildOrBreak))
            { player.SendIngameError("large-cabin", "The Huge station must be in reach and within your build permissions."); return; }
            // A nonzero entity id counts as an existing cabin even when Exists is false.
            if (route.Cabin.Exists || route.Cabin.EntityId != 0)
            { player.SendIngameError("large-cabin", "This Huge route already has its gondola."); return; }
            if (!LargeSingleTopology.TryPath(route, config, out OrderedRoutePath? path,
                out LargeSinglePathFailure _, out string pathError, true, station.Id))
            { player.SendIngameError("large-cabin", pathError); return; }
            int index = path!.OrderedNodes.FindIndex(n => n.NodeId == station.Id);
            if (index < 0)
            { player.SendIngameError("large-cabin", "Connect this station to the completed Huge line before placing its gondola."); return; }
            // The house pose is taken at the station's cumulative distance along the path, then
            // shifted vertically by the path's cable datum minus this node's insertion datum.
            double datum = LargeSingleDrive.InsertionDatum(path.OrderedNodes[index]);
            (Vec3d pose, float yaw) = LargeSingleDrive.HousePose(path, path.CumulativeNodeDistances[index]);
            pose.Y += LargeSingleDrive.CableDatum(path) - datum;
            bool facingReversed = LargeSingleInsertionFacing
                .Reversed(station, yaw, player.Entity.Pos.GetViewVector());
            // A reversed facing turns the cabin half a turn (π radians), and the flag is stored on
            // the new route record below.
            if (facingReversed)
            {
                yaw += (float)Math.PI;
            }
            if (!NativeTransportFootprint.ReadyHouse(api.World.BlockAccessor, pose, yaw,
                    station.Dimension))
            {
                player.SendIngameError("large-cabin",
                    "The Huge gondola's full boarding area has not loaded yet.");
                return;
            }
            EntityProperties? type = api.World
                .GetEntityType(LargeSingleRegistration.CabinCode);
            if (type == null)
            {
                player.SendIngameError("large-cabin",
                    "The Huge gondola entity is unavailable in this build.");
                return;
            }
            // The claim check uses the block containing the pose, floored on each axis, which can
            // differ from the selected station block.
            BlockPos destination = new((int)Math.Floor(pose.X), (int)Math.Floor(pose.Y),
                (int)Math.Floor(pose.Z), station.Dimension);
            if (!api.World.Claims.TryAccess(player, destination, EnumBlockAccessFlags.BuildOrBreak))
            {
                player.SendIngameError("large-cabin", "The Huge gondola destination is outside your build permissions.");
                return;
            }
            // The kit is cloned before any withdrawal so finally can put it back if insertion
            // fails.
            ItemStack kit = slot.Itemstack.Clone();
            EntityLargeGondolaCabin? cabin = null;
            bool removed = false, done = false;
            bool retain = false;
            // From here KeepsCandidate reports true for this id until Release; the same id is
            // written into the entity's attributes.
            busy = true;
            candidate = Guid.NewGuid();
            try
            {
                // The maintenance hold is taken before spawning and passed to Acquire, so the
                // route stays locked for the whole insertion; both are disposed together in
                // Release.
                heldMaintenance = VirtualTransportInteractionLocks.HoldMaintenance(
                    api.World, false, route.Id);
                cabin = api.World.ClassRegistry.CreateEntity(type)
                    as EntityLargeGondolaCabin
                    ?? throw new InvalidOperationException("Unexpected Large cabin class.");
                cabin.WatchedAttributes.SetString("largeCabinId", candidate.ToString("N"));
                CabinBuildCodec.Copy(kit.Attributes, cabin.WatchedAttributes,
                    "large-gondola-cabin");
                cabin.WatchedAttributes.SetString(CandidateKey, candidate.ToString("N"));
                // The grip extension is the insertion datum less 10.75; a datum of 12 gives 1.25.
                cabin.WatchedAttributes.SetDouble("largeGripExtension",
                    datum - 10.75);
                cabin.Pos.SetPos(pose);
                cabin.Pos.Yaw = yaw;
                cabin.Pos.Dimension = station.Dimension;
                cabin.Pos.Motion.Set(0, 0, 0);
                cabin.WatchedAttributes.SetBool("largeLeftDoorOpen", true);
                cabin.WatchedAttributes.SetBool("largeRightDoorOpen", true);
                api.World.SpawnEntity(cabin);
                // The spawn is rejected unless it produced a live entity with a positive id, a
                // house and the candidate identity.
                if (cabin.EntityId <= 0 || !cabin.Alive || cabin.House == null
                    || cabin.CabinIdentity != candidate)
                {
                    throw new InvalidOperationException("New Large house did not initialize its own native furnishing store.");
                }
                heldLease = VirtualTransportInteractionLocks.Acquire(api.World, false, route.Id,
                    [cabin.EntityId], heldMaintenance);

                // The new record is a copy with its revision bumped and the cabin docked at this
                // station; the untouched original goes into the checkpoint as Before.
                LargeSingleRouteRecord after = route.Copy();
                after.Revision++;
                after.HouseFacingReversed = facingReversed;
                after.CabinSuspensionDatum = datum;
                after.CabinIdentity = candidate;
                after.Cabin = new CabinRouteState
                {
                    Exists = true,
                    EntityId = cabin.EntityId,
                    DistanceAlongRoute = path.CumulativeNodeDistances[index],
                    LastDockedNodeId = station.Id
                };
                LargeSingleInsertionCheckpoint checkpoint = new()
                {
                    WorldId = api.WorldManager.SaveGame.SavegameIdentifier,
                    OperationId = Guid.NewGuid().ToString("N"),
                    PlayerUid = player.PlayerUID,
                    Before = route,
                    After = after,
                    Creative = player.WorldData.CurrentGameMode == EnumGameMode.Creative,
                    TransportGeneration = travel.ReserveInsertionGeneration(),
                    NewCabin = VirtualCabinSnapshotCodec.CaptureEntity(cabin, "", api.World.ClassRegistry.GetEntityClassName(cabin.GetType()))
                };
                if (!checkpoint.Creative)
                {
                    // removed is set before TakeOut so the kit is restored even if withdrawal
                    // throws; anything other than exactly one item taken counts as failure.
                    removed = true;
                    if (slot.TakeOut(1)?.StackSize != 1) throw new InvalidOperationException("Large cabin withdrawal failed.");
                }
                // The callback sets retain; if a later step throws, the catch turns that into
                // blocked and finally leaves the kit, entity and locks as they are.
                persistence.PayHouseInsertion(player, checkpoint, owner.Store, () => retain = true);
                travel.AcceptHouseInsertion(checkpoint);
                // The spawned entity is removed once the session accepts the checkpoint, which
                // carries the entity's captured snapshot.
                cabin.Die(EnumDespawnReason.Removed);
                done = true;
                // Clearing retain on success lets finally release the locks.
                retain = false;
            }
            catch (Exception error)
            {
                blocked = retain;
                api.Logger.Error("[GondolaCableCar] Huge cabin insertion retained its native payment/owner state: {0}",
                    error);
                player.SendIngameError("large-cabin", retain
                    ? "The Huge cabin payment needs recovery after world reload. Its saved contents remain protected."
                    : "The Large cabin was not inserted. Check the server log before retrying.");
            }
            finally
            {
                // Rollback runs only when insertion neither finished nor retained payment: the
                // cloned kit returns if one was withdrawn, and a spawned entity is removed.
                if (!done && !retain)
                {
                    if (removed) slot.Itemstack = kit;
                    if (cabin is { EntityId: > 0 }) cabin.Die(EnumDespawnReason.Removed);
                }
                // The slot is marked dirty whenever the kit was taken, whether it was restored or
                // consumed.
                if (removed) slot.MarkDirty();
                if (!retain) Release();
            }
        }

        private void Release()
        {
            heldLease?.Dispose(); heldLease = null;
            heldMaintenance?.Dispose(); heldMaintenance = null;
            busy = false; candidate = Guid.Empty;
        }
        /// <summary>
        /// Dispose runs once and releases the locks and busy state even when a retained failure
        /// left them held.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Release();
        }
    }
}
