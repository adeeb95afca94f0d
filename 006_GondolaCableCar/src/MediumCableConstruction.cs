/*
 * Runs server-side Medium cable installation sessions, at most one per player, keyed by player
 * UID. Begin either hands a click on an already built cable to dismantling, or prepares a plan and
 * wraps it with an installation and a world probe in a Job that must pass Authorized before it is
 * stored. A single 100 ms tick listener, registered with the first job and dropped with the last,
 * validates up to four jobs per tick, refreshes their obstacles, sends previews when they change
 * and installs once no work is left. Block place and break events are forwarded to every job's
 * installation.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

/// <summary>Server session for one resumable two-roller Medium 1D cable corridor.</summary>
internal sealed class MediumCableConstruction : IDisposable
{
    private readonly ICoreServerAPI api;
    private readonly MediumCircuitStore store;
    private readonly GondolaCableCarConfig config;
    /// <summary>
    /// Id of the shared tick listener; 0 means none is registered.
    /// </summary>
    private long listener;
    /// <summary>
    /// Rotating start index into the per-tick job snapshot, so more than four jobs all get turns.
    /// </summary>
    private int cursor;
    private readonly Dictionary<string, Job> jobs = new(StringComparer.Ordinal);

    /// <summary>
    /// Subscribes to three server events; Dispose must unsubscribe the same handlers.
    /// </summary>
    internal MediumCableConstruction(
        ICoreServerAPI api,
        MediumCircuitStore store,
        GondolaCableCarConfig config
    )
    {
        this.api = api;
        this.store = store;
        this.config = config;
        api.Event.PlayerDisconnect += Disconnected;
        api.Event.DidPlaceBlock += Placed;
        api.Event.DidBreakBlock += Broken;
    }

    private void Disconnected(IServerPlayer player) => Cancel(player.PlayerUID);

    private void Placed(
        IServerPlayer player,
        int old,
        BlockSelection selection,
        ItemStack stack
    ) => Changed(selection.Position);

    private void Broken(IServerPlayer player, int old, BlockSelection selection) =>
        Changed(selection.Position);

    /// <summary>
    /// Each active installation receives every placed or broken position and decides itself whether
    /// it matters.
    /// </summary>
    private void Changed(BlockPos pos)
    {
        foreach (Job job in jobs.Values)
            job.Install.Changed(pos);
    }

    /// <summary>
    /// Removing an unknown uid changes nothing; the listener is dropped only when the last job is
    /// gone.
    /// </summary>
    internal void Cancel(string uid)
    {
        jobs.Remove(uid);
        if (jobs.Count == 0 && listener != 0)
        {
            api.Event.UnregisterGameTickListener(listener);
            listener = 0;
        }
    }

    internal void Begin(
        IServerPlayer player,
        SmallPortId first,
        SmallPortId second
    )
    {
        // Any previous session of this player is discarded, so a new click replaces it.
        Cancel(player.PlayerUID);
        // A cable on the first structure that already matches this port pair turns the click into
        // a removal request instead of an install.
        MediumLoopCableRecord? existing = store
            .FindStructure(first.StructureId)
            ?.Cables.FirstOrDefault(c => MediumStructureDismantling.Matches(c, first, second));
        if (existing is not null)
        {
            if (existing.BuiltIn)
            {
                player.SendIngameError(
                    "medium-loop-cable",
                    "This cable belongs to the station support and cannot be removed separately."
                );
                return;
            }
            // Compared with true so a missing mod system or dismantling service counts as a
            // refusal.
            if (
                GondolaCableCarModSystem
                    .For(api)
                    ?.MediumDismantling
                    ?.BeginCable(player, first, second, existing.Id)
                == true
            )
                GondolaUtil.ClearSpoolSelection(player.Entity);
            else
                player.SendIngameError(
                    "medium-loop-cable",
                    "The cable cannot be removed yet. Leave the cabins and keep its roller in reach."
                );
            return;
        }
        if (
            !MediumCablePlanning.TryPrepare(
                store,
                first,
                second,
                config,
                out MediumCablePlan? plan,
                out string? error
            )
        )
        {
            player.SendIngameError("medium-loop-cable", error!);
            return;
        }
        try
        {
            // The job expires 60000 ms of world time after creation.
            Job job = new(
                player,
                first,
                second,
                new MediumCableInstallation(store, plan!, config),
                new MediumCableWorldProbe(api, player, plan!),
                plan!,
                api.World.ElapsedMilliseconds + 60000L
            );
            // Checked before storing, so a refused job leaves neither a job entry nor a listener
            // behind.
            if (!Authorized(job))
            {
                player.SendIngameError(
                    "medium-loop-cable",
                    "Keep the second roller in reach and check your build permissions."
                );
                return;
            }
            jobs.Add(player.PlayerUID, job);
            if (listener == 0)
                listener = api.Event.RegisterGameTickListener(Tick, 100);
        }
        catch (Exception exception)
        {
            api.Logger.Error("[GondolaCableCar] Medium cable preparation failed: {0}", exception);
            player.SendIngameError(
                "medium-loop-cable",
                "The cable could not be prepared; no material was consumed."
            );
        }
    }

    private bool Authorized(Job job)
    {
        // The spool must be held only while an install is still requested.
        if (job.InstallRequested && !ItemCableSpool.IsHeldBy(job.Player))
            return false;
        CableSpoolSelection selected = GondolaUtil.ReadSpoolSelection(job.Player.Entity);
        ITreeAttribute? remembered = job
            .Player.Entity.WatchedAttributes
            .GetTreeAttribute("gondolacablecarSpool");
        // The stored spool selection must name the first structure, and the remembered tree must
        // exist with system 2 and the first port's code; otherwise the session is no longer the
        // one the player started.
        if (
            selected.NodeId != job.First.StructureId
            || remembered is null
            || remembered.GetInt("system", 0) != 2
            || remembered.GetString("port", null) != job.First.Code
        )
            return false;
        // Both endpoints need the player's dimension and build-or-break access at the block below
        // the port point lowered by 0.25, e.g. port Y 64.1 gives 63.85, floored to block Y 63.
        foreach (SmallPortId port in new[] { job.First, job.Second })
        {
            MediumLoopStructureRecord source = job.Plan.Circuit.Structures.Single(s =>
                s.Id == port.StructureId
            );
            Vec3d center = MediumLoopGeometry.Port(source, port.Code).AddCopy(0, -0.25, 0);
            if (
                source.Dimension != job.Player.Entity.Pos.Dimension
                || !api.World.Claims.TryAccess(
                    job.Player,
                    new BlockPos(
                        (int)Math.Floor(center.X),
                        (int)Math.Floor(center.Y),
                        (int)Math.Floor(center.Z),
                        source.Dimension
                    ),
                    EnumBlockAccessFlags.BuildOrBreak
                )
            )
                return false;
            // Only the second roller is reach-checked: the squared eye distance to its nearest
            // roller center must not exceed (picking range + 1)², e.g. range 4.5 allows 30.25.
            if (
                job.InstallRequested
                && port == job.Second
                && MediumCableInteraction
                    .RollerCenters(source, port.Code)
                    .Min(p =>
                        job.Player.Entity.Pos.XYZ.Add(job.Player.Entity.LocalEyePos).SquareDistanceTo(
                            p
                        )
                    )
                    > Math.Pow(job.Player.WorldData.PickingRange + 1f, 2.0)
            )
                return false;
        }
        return !job.Probe.Denied;
    }

    private void Tick(float dt)
    {
        // A snapshot is iterated because Fail and Cancel remove entries from jobs during the loop.
        Job[] active = jobs.Values.ToArray();
        // At most four jobs per tick; with six jobs and cursor 0 this tick handles 0 to 3, the
        // next handles 4, 5, 0 and 1.
        for (int attempt = 0; attempt < Math.Min(4, active.Length); attempt++)
        {
            Job job = active[(cursor + attempt) % active.Length];
            try
            {
                // Expiry applies only while an install is requested; any expected structure whose
                // stored revision differs from the plan's invalidates the job.
                if (
                    !Authorized(job)
                    || job.InstallRequested && job.Expires < api.World.ElapsedMilliseconds
                    || job.Plan.Expected.Any(p => store.Find(p.Key)?.Revision != p.Value)
                )
                {
                    Fail(job, "Cable validation expired or its second roller is no longer in reach.");
                    continue;
                }
                // Refresh probes the corridor with a limit of 2048 and returns the blocking
                // positions found so far.
                IReadOnlyList<BlockPos> obstacles = job.Install.Refresh(job.Probe.Probe, 2048);
                if (job.Probe.Denied)
                {
                    Fail(job, "The cable corridor is outside your build permissions.");
                    continue;
                }
                // Status 3 means obstacles, 0 means more checking remains, 1 means the corridor is
                // ready.
                int status = obstacles.Count > 0 ? 3 : job.Install.HasMoreWork ? 0 : 1;
                // The signature encodes status and obstacle coordinates, so an unchanged result
                // sends no new preview.
                string signature =
                    $"{status}:{string.Join(";", obstacles.Select(p => $"{p.X},{p.Y},{p.Z}"))}";
                if (signature != job.LastPreview)
                {
                    job.LastPreview = signature;
                    GondolaCableCarModSystem
                        .For(api)
                        ?.MediumNetwork.SendPreview(
                            job.Player,
                            new SmallCablePreviewMessage
                            {
                                First = job.First.StructureId,
                                FirstPort = job.First.Code,
                                Second = job.Second.StructureId,
                                SecondPort = job.Second.Code,
                                Sag = job.Plan.Cable.Sag,
                                Status = status,
                                Obstacles = obstacles
                                    .Select(p => new ObstacleBlockMessage
                                    {
                                        X = p.X,
                                        Y = p.Y,
                                        Z = p.Z,
                                        Dimension = p.dimension,
                                    })
                                    .ToList(),
                            }
                        );
                }
                // Obstacles withdraw the install request but keep the job, so the preview keeps
                // updating while the player clears the corridor.
                if (obstacles.Count > 0 && job.InstallRequested)
                {
                    job.InstallRequested = false;
                    job.Player.SendIngameError(
                        "medium-loop-cable",
                        "Clear the highlighted corridor, then click the second roller again."
                    );
                }
                if (!job.InstallRequested)
                    continue;
                // Installation waits until the corridor check has no work left.
                if (job.Install.HasMoreWork)
                    continue;
                // TryInstall gets the player's slots for payment, creative mode, a callback that
                // reruns Authorized and a predicate reporting locked routes.
                if (
                    !job.Install.TryInstall(
                        SmallSpoolPayment.PlayerSlots(job.Player),
                        job.Player.WorldData.CurrentGameMode == EnumGameMode.Creative,
                        () => Authorized(job),
                        id =>
                            VirtualTransportInteractionLocks.IsRouteLocked(
                                api.World,
                                false,
                                id
                            ),
                        out string? reason
                    )
                )
                {
                    Fail(job, reason!);
                    continue;
                }
                // After success the spool selection is cleared and the session ends.
                GondolaUtil.ClearSpoolSelection(job.Player.Entity);
                Cancel(job.Player.PlayerUID);
            }
            catch (Exception exception)
            {
                // Completed tells whether the cable was already installed when the exception hit,
                // which picks the message.
                api.Logger.Error("[GondolaCableCar] Medium cable validation failed: {0}", exception);
                Fail(
                    job,
                    job.Install.Completed
                        ? "Cable installed, but inventory synchronization failed. Reopen your inventory."
                        : "The cable could not be installed."
                );
            }
        }
        // The cursor advances by the number of jobs handled, modulo the snapshot length; it is
        // reduced again at use against the next snapshot.
        if (active.Length != 0)
            cursor = (cursor + Math.Min(4, active.Length)) % active.Length;
    }

    private void Fail(Job job, string reason)
    {
        Cancel(job.Player.PlayerUID);
        job.Player.SendIngameError("medium-loop-cable", reason);
    }

    /// <summary>
    /// Unhooks the events added in the constructor and cancels every job, which also unregisters
    /// the listener.
    /// </summary>
    public void Dispose()
    {
        api.Event.PlayerDisconnect -= Disconnected;
        api.Event.DidPlaceBlock -= Placed;
        api.Event.DidBreakBlock -= Broken;
        foreach (string uid in jobs.Keys.ToArray())
            Cancel(uid);
    }

    /// <summary>
    /// Per-player session state; Expires is in world elapsed milliseconds.
    /// </summary>
    private sealed record Job(
        IServerPlayer Player,
        SmallPortId First,
        SmallPortId Second,
        MediumCableInstallation Install,
        MediumCableWorldProbe Probe,
        MediumCablePlan Plan,
        long Expires
    )
    {
        /// <summary>
        /// Starts true because the Begin click itself is the install request.
        /// </summary>
        internal bool InstallRequested = true;
        /// <summary>
        /// Empty at start, so the first tick always sends a preview.
        /// </summary>
        internal string LastPreview = string.Empty;
    }
}
