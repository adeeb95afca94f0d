/*
 * Builds the construction-stage tables for each medium-loop structure kind at each plan revision,
 * and drives the control lever built into older roofed stations. Create makes the revision-two
 * base table, and the current, revision-one and legacy tables are each derived from it by
 * dropping, inserting or re-costing stages. Because of that, the static initializers must run in
 * their written order. For picks the table for a site from its profile code and PlanRevision.
 * MediumLoopControl shows the lever only on roofed stations below revision 3, the same stations
 * whose profile keeps the control stages. A click cycles the circuit's direction and commits it to
 * the circuit store with a revision check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class MediumLoopConstructionProfiles
{
    /// <summary>
    /// Base table from Create, and every other table copies from it, so it must be the first static
    /// initializer. If revisionOne were moved below legacy, CreateLegacy would read a null table.
    /// </summary>
    private static readonly IReadOnlyDictionary<MediumLoopStructureKind, ConstructionProfile>
        revisionTwo = Create();

    /// <summary>
    /// Profiles for new sites, derived from revisionTwo. Codes are kept unchanged, so a kind found
    /// here by code also indexes revisionTwo.
    /// </summary>
    internal static IReadOnlyDictionary<MediumLoopStructureKind, ConstructionProfile> All { get; } =
        CreateCurrent();

    /// <summary>
    /// ToDictionary throws if two profiles share a code. The ordinal comparer makes lookups
    /// case-sensitive.
    /// </summary>
    internal static IReadOnlyDictionary<string, ConstructionProfile> ByCode { get; } =
        new ReadOnlyDictionary<string, ConstructionProfile>(All.Values.ToDictionary(
            p => p.Code,
            StringComparer.Ordinal));

    /// <summary>
    /// Holds only the entry and both towers. It reads All and revisionTwo, so it must initialize
    /// after them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ConstructionProfile> revisionOne =
        CreateRevisionOne();

    /// <summary>
    /// Holds both towers, the ground turnaround and the entry. It reads revisionOne, so it must
    /// initialize last.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ConstructionProfile> legacy =
        CreateLegacy();

    /// <summary>
    /// Stations below revision 3, and plate-mount kinds below revision 4, use revisionTwo; the
    /// exception is a revision-0 ground turnaround, which falls through to legacy. Otherwise
    /// revisions 0 and 1 use their own tables when those hold the code, revision 2 uses
    /// revisionTwo, and anything else uses the current profile. Example: a medium-loop-tower at
    /// revision 1 gets the revisionOne tower, while at revision 3 it misses every branch and gets
    /// ByCode's. An unknown code throws from the ByCode indexer.
    /// </summary>
    internal static ConstructionProfile For(ConstructionSiteState site)
    {
        if (site.ProfileCode == "medium-loop-station" && site.PlanRevision < 3)
            return revisionTwo[MediumLoopStructureKind.RoofedStation];
        if (site.PlanRevision < 4 && UsesPlateMounts(site.ProfileCode) &&
            (site.ProfileCode != "medium-loop-turnaround" || site.PlanRevision != 0) &&
            TryKind(site.ProfileCode, out MediumLoopStructureKind kind))
            return revisionTwo[kind];
        return site.PlanRevision == 0 && legacy.TryGetValue(site.ProfileCode, out var legacyProfile) ? legacyProfile :
            site.PlanRevision == 1 && revisionOne.TryGetValue(site.ProfileCode, out var one) ? one :
            site.PlanRevision == 2 && TryKind(site.ProfileCode, out var revisionKind) ?
                revisionTwo[revisionKind] :
            ByCode[site.ProfileCode];
    }

    /// <summary>
    /// The four codes whose current profiles CreateCurrent rebuilds around plates. For sends their
    /// sites below revision 4 to revisionTwo.
    /// </summary>
    internal static bool UsesPlateMounts(string code) =>
        code == "medium-loop-ceiling-station" || code == "medium-loop-ceiling-support" ||
        code == "medium-loop-ceiling-turnaround" || code == "medium-loop-turnaround";

    /// <summary>
    /// Replaces the station, both towers and the four plate-mount kinds. The entry keeps its
    /// revision-two profile.
    /// </summary>
    private static IReadOnlyDictionary<MediumLoopStructureKind, ConstructionProfile> CreateCurrent()
    {
        var result = revisionTwo.ToDictionary(p => p.Key, p => p.Value);
        var station = result[MediumLoopStructureKind.RoofedStation];
        // The current station drops the three control stages and carries 3, the revision from
        // which HasIntegrated no longer shows the lever.
        result[MediumLoopStructureKind.RoofedStation] = new ConstructionProfile(
            station.Code,
            false,
            false,
            string.Empty,
            station.KitMaterial,
            station.Stages.Where(s => s.Code is not ("control" or "control-body" or "control-axle")),
            true,
            3);
        // Towers lose the single ladder and the maintenance platform, and a six-ladder stage
        // follows each braces stage instead. A high tower (braces-0..2) ends with 18 ladders in
        // place of 20, and a standard tower still gets 12.
        foreach (var kind in new[] { MediumLoopStructureKind.DoubleTower, MediumLoopStructureKind.HighDoubleTower })
        {
                var current = result[kind];
                var im = new List<ConstructionStage>();
                foreach (var s in current.Stages)
                    if (s.Code is not ("ladder" or "maintenance-platform"))
                    {
                        im.Add(s);
                        if (s.Code.StartsWith("braces-", StringComparison.Ordinal))
                            im.Add(Group("ladder-" + s.Code[7..], ConstructionMaterial.Ladder, 6));
                    }
                result[kind] = new ConstructionProfile(
                    current.Code, false, current.Ceiling, string.Empty,
                    current.KitMaterial, im, true, 3);
        }
        foreach (var kind in new[]
        {
            MediumLoopStructureKind.CeilingStation,
            MediumLoopStructureKind.DoubleCeilingSupport,
            MediumLoopStructureKind.CeilingTurnaround,
            MediumLoopStructureKind.Turnaround
        })
        {
            var current = result[kind];
            var next = new List<ConstructionStage>();
            // The ceiling station and ceiling support are rebuilt from nothing, and their old
            // ceiling-mount and frame stages are not carried over. The station gets 2 plates, 6
            // roller mounts and 6 wheels; the support gets 1, 2 and 2.
            if (kind is MediumLoopStructureKind.CeilingStation or
                    MediumLoopStructureKind.DoubleCeilingSupport)
            {
                Repeat(next, "ceiling-plate", kind == MediumLoopStructureKind.CeilingStation ? 2 : 1,
                    ConstructionMaterial.Plate);
                Repeat(next, "roller-mount", kind == MediumLoopStructureKind.CeilingStation ? 6 : 2,
                    ConstructionMaterial.Rod);
                Wheels(next, kind == MediumLoopStructureKind.CeilingStation ? 6 : 2);
            }
            else
            {
                // Turnarounds keep their posts, braces and ladder but lose the four-plate ceiling
                // mount. The bearing mount is re-added at one plate instead of two, followed by
                // the axle.
                next.AddRange(current.Stages.Where(s => s.Code is not ("ceiling-mount" or "bearing-mount" or
                    "axle" or "turnaround-wheel")));
                next.Add(Group("bearing-mount", ConstructionMaterial.Plate, 1));
                next.Add(Group("axle", ConstructionMaterial.Axle, 1));
                // Last() is the turnaround-wheel stage, which Create adds last, so the big wheel
                // remains the final step.
                next.Add(current.Stages.Last());
            }
            // Plate-mount kinds carry 4, the revision below which For still sends them to
            // revisionTwo.
            result[kind] = new ConstructionProfile(
                current.Code, false, current.Ceiling, string.Empty,
                current.KitMaterial, next, true, 4);
        }
        return new ReadOnlyDictionary<MediumLoopStructureKind, ConstructionProfile>(result);
    }

    /// <summary>
    /// The revision-one entry has no bearing frame. Revision-one towers stop at upper-frame-1, with
    /// both of those frames costing 14 debarked logs instead of 8 and 12.
    /// </summary>
    private static IReadOnlyDictionary<string, ConstructionProfile> CreateRevisionOne()
    {
        var entry = All[MediumLoopStructureKind.Entry];
        var result = new Dictionary<string, ConstructionProfile>
        {
            [entry.Code] = new(entry.Code, false, entry.Ceiling, string.Empty, entry.KitMaterial,
                entry.Stages.Where(s => s.Code != "bearing-frame"), true, 1)
        };
        foreach (var kind in new[] { MediumLoopStructureKind.DoubleTower, MediumLoopStructureKind.HighDoubleTower })
        {
            var current = revisionTwo[kind];
            result[current.Code] = new(current.Code, false, current.Ceiling, string.Empty,
                current.KitMaterial, current.Stages.Where(s => !s.Code.StartsWith("upper-frame-", StringComparison.Ordinal) ||
                    s.Code is "upper-frame-0" or "upper-frame-1")
                    .Select(s => s.Code.StartsWith("upper-frame-", StringComparison.Ordinal) ?
                        Group(s.Code, ConstructionMaterial.DebarkedLogs, 14) : s), true, 1);
        }
        return result;
    }

    /// <summary>
    /// Starts from the revision-one variant where one exists, otherwise from revisionTwo; only the
    /// ground turnaround takes the second path.
    /// </summary>
    private static IReadOnlyDictionary<string, ConstructionProfile> CreateLegacy()
    {
        var result = new Dictionary<string, ConstructionProfile>();
        foreach (var kind in new[]
        {
            MediumLoopStructureKind.DoubleTower,
            MediumLoopStructureKind.HighDoubleTower,
            MediumLoopStructureKind.Turnaround,
            MediumLoopStructureKind.Entry
        })
        {
            var current = revisionTwo[kind];
            var previous = revisionOne.TryGetValue(current.Code, out var one) ? one : current;
            var stages = previous.Stages.ToList();
            var high = kind == MediumLoopStructureKind.HighDoubleTower;
            if (kind is MediumLoopStructureKind.DoubleTower or MediumLoopStructureKind.HighDoubleTower)
            {
                // Moves the ladder to just before upper-frame-0, which on a high tower is after
                // the maintenance platform; a standard tower's ladder costs 13 here. FindIndex
                // gives -1 if upper-frame-0 is absent, and Insert rejects that, so the
                // revision-one tower must keep this stage.
                stages.RemoveAll(s => s.Code == "ladder");
                stages.Insert(stages.FindIndex(s => s.Code == "upper-frame-0"),
                    Group("ladder", ConstructionMaterial.Ladder, high ? 20 : 13));
                // Each debarked-log stage becomes a plain-log stage of the same quantity. Single
                // requires exactly one ingredient, which every stage built by Group has.
                stages = stages.Select(s => s.MainMaterial == ConstructionMaterial.DebarkedLogs
                    ? Group(s.Code, ConstructionMaterial.Logs, s.Ingredients.Single().Quantity)
                    : s
                ).ToList();
            }
            if (kind == MediumLoopStructureKind.Turnaround)
            {
                // The legacy ground turnaround has no ladder, and its posts and braces cost 4 and
                // 8 debarked logs instead of 6 and 12.
                stages.RemoveAll(s => s.Code == "ladder");
                stages = stages.Select(s => s.Code.StartsWith("post-", StringComparison.Ordinal)
                    ? Group(s.Code, ConstructionMaterial.DebarkedLogs, 4)
                    : s.Code == "braces" ? Group(s.Code, ConstructionMaterial.DebarkedLogs, 8) : s
                ).ToList();
            }
            if (kind == MediumLoopStructureKind.Entry)
            {
                stages.RemoveAll(s => s.Code == "bearing-frame");
                // Braces on the legacy entry cost 4 debarked logs instead of 24 planks.
                stages = stages.Select(s => s.Code == "braces"
                    ? Group(s.Code, ConstructionMaterial.DebarkedLogs, 4) : s).ToList();
            }
            result[current.Code] = new(current.Code, false, current.Ceiling, string.Empty,
                current.KitMaterial, stages, true, 0);
        }
        return result;
    }

    /// <summary>
    /// Linear search of All by code. On a miss, the kind is the enum default and the method returns
    /// false.
    /// </summary>
    internal static bool TryKind(string code, out MediumLoopStructureKind kind)
    {
        foreach (var entry in All)
            if (entry.Value.Code == code)
            {
                kind = entry.Key;
                return true;
            }
        kind = default;
        return false;
    }

    /// <summary>
    /// Makes a single-ingredient stage of the stage's own material, iron by default. Wheel stages
    /// use the trailing argument, which is null here, for a roller name.
    /// </summary>
    private static ConstructionStage Group(string code, ConstructionMaterial material, int amount,
        ConstructionMetals metal = ConstructionMetals.Iron) => new(
        code, material, new[] { new ConstructionIngredient(material, amount, metal) }, null);

    /// <summary>
    /// Appends prefix-0 through prefix-(count-1), each needing amount of material; for example,
    /// count 4 with "post" adds post-0 to post-3.
    /// </summary>
    private static void Repeat(List<ConstructionStage> stages, string prefix, int count,
        ConstructionMaterial material, int amount = 1)
    {
        for (var i = 0; i < count; i++)
            stages.Add(Group(prefix + "-" + i, material, amount));
    }

    /// <summary>
    /// Passes roller-i as the fourth argument, so wheel i and roller-mount i share an index.
    /// </summary>
    private static void Wheels(List<ConstructionStage> stages, int count)
    {
        for (var i = 0; i < count; i++)
            stages.Add(new ConstructionStage("wheel-" + i, ConstructionMaterial.Wheel,
                new[] { new ConstructionIngredient(ConstructionMaterial.Wheel, 1) }, "roller-" + i));
    }

    /// <summary>
    /// Stage order in each list is build order, and later tables depend on it: ladders go after
    /// braces, the legacy ladder goes before upper-frame-0, and each turnaround ends with its
    /// wheel.
    /// </summary>
    private static IReadOnlyDictionary<MediumLoopStructureKind, ConstructionProfile> Create()
    {
        var result = new Dictionary<MediumLoopStructureKind, ConstructionProfile>();
        var station = new List<ConstructionStage>();
        Repeat(station, "floor", 9, ConstructionMaterial.FloorBlock, 32);
        Repeat(station, "post-pair", 6, ConstructionMaterial.DebarkedLogs, 12);
        Repeat(station, "roof-truss", 6, ConstructionMaterial.DebarkedLogs, 12);
        Repeat(station, "longitudinal-frame", 2, ConstructionMaterial.DebarkedLogs, 16);
        Repeat(station, "roof", 6, ConstructionMaterial.RoofBlock, 24);
        Repeat(station, "roller-mount", 6, ConstructionMaterial.Rod);
        Wheels(station, 6);
        station.Add(Group("control-axle", ConstructionMaterial.Axle, 1));
        station.Add(Group("control-body", ConstructionMaterial.Planks, 1));
        station.Add(Group("control", ConstructionMaterial.Rod, 1, ConstructionMetals.Copper));
        Put(MediumLoopStructureKind.RoofedStation, "medium-loop-station", station);

        var entry = new List<ConstructionStage>();
        Repeat(entry, "post-pair", 2, ConstructionMaterial.DebarkedLogs, 12);
        Repeat(entry, "cross-frame", 2, ConstructionMaterial.DebarkedLogs, 12);
        entry.Add(Group("bearing-frame", ConstructionMaterial.DebarkedLogs, 4));
        entry.Add(Group("braces", ConstructionMaterial.Planks, 24));
        Repeat(entry, "roller-mount", 2, ConstructionMaterial.Rod);
        Wheels(entry, 2);
        Put(MediumLoopStructureKind.Entry, "medium-loop-entry", entry);

        // Both tower heights share one layout. The high tower has 18-log posts, a 20-ladder stage,
        // a third braces stage and a maintenance platform.
        foreach (var high in new[] { false, true })
        {
            var tower = new List<ConstructionStage>();
            Repeat(tower, "post", 4, ConstructionMaterial.DebarkedLogs, high ? 18 : 12);
            tower.Add(Group("braces-0", ConstructionMaterial.DebarkedLogs, 16));
            tower.Add(Group("ladder", ConstructionMaterial.Ladder, high ? 20 : 12));
            for (var i = 1; i < (high ? 3 : 2); i++)
                tower.Add(Group("braces-" + i, ConstructionMaterial.DebarkedLogs, 16));
            if (high)
                tower.Add(Group("maintenance-platform", ConstructionMaterial.Planks, 12));
            tower.Add(Group("upper-frame-0", ConstructionMaterial.DebarkedLogs, 8));
            for (var i = 1; i <= 4; i++)
                tower.Add(Group("upper-frame-" + i, ConstructionMaterial.DebarkedLogs, 12));
            Repeat(tower, "roller-mount", 2, ConstructionMaterial.Rod);
            Wheels(tower, 2);
            Put(high ? MediumLoopStructureKind.HighDoubleTower : MediumLoopStructureKind.DoubleTower,
                high ? "medium-loop-high-tower" : "medium-loop-tower", tower);
        }

        var ceilingStation = new List<ConstructionStage>();
        Repeat(ceilingStation, "ceiling-mount", 6, ConstructionMaterial.Rod);
        Repeat(ceilingStation, "longitudinal-frame", 2, ConstructionMaterial.Rod, 2);
        Wheels(ceilingStation, 6);
        Put(MediumLoopStructureKind.CeilingStation, "medium-loop-ceiling-station", ceilingStation);

        var ceilingSupport = new List<ConstructionStage>();
        Repeat(ceilingSupport, "ceiling-mount", 2, ConstructionMaterial.Rod);
        ceilingSupport.Add(Group("cross-frame", ConstructionMaterial.Rod, 2));
        Wheels(ceilingSupport, 2);
        Put(MediumLoopStructureKind.DoubleCeilingSupport, "medium-loop-ceiling-support", ceilingSupport);

        // Turnarounds differ only in their support: a four-plate ceiling mount, or four posts,
        // braces and a ladder. Both then get the bearing mount, axle and big wheel.
        foreach (var ceiling in new[] { false, true })
        {
            var turnaround = new List<ConstructionStage>();
            if (ceiling)
                turnaround.Add(Group("ceiling-mount", ConstructionMaterial.Plate, 4));
            else
            {
                Repeat(turnaround, "post", 4, ConstructionMaterial.DebarkedLogs, 6);
                turnaround.Add(Group("braces", ConstructionMaterial.DebarkedLogs, 12));
                turnaround.Add(Group("ladder", ConstructionMaterial.Ladder, 6));
            }
            turnaround.Add(Group("bearing-mount", ConstructionMaterial.Plate, 2));
            turnaround.Add(Group("axle", ConstructionMaterial.Axle, 1));
            turnaround.Add(new ConstructionStage("turnaround-wheel", ConstructionMaterial.BigTurnaroundWheel,
                new[] { new ConstructionIngredient(ConstructionMaterial.BigTurnaroundWheel, 1) }, "turnaround"));
            Put(ceiling ? MediumLoopStructureKind.CeilingTurnaround : MediumLoopStructureKind.Turnaround,
                ceiling ? "medium-loop-ceiling-turnaround" : "medium-loop-turnaround", turnaround);
        }
        return new ReadOnlyDictionary<MediumLoopStructureKind, ConstructionProfile>(result);

        // Add throws if a kind is put twice. Each base profile gets a Rod kit ingredient of
        // quantity 0 and a trailing number: 2 for towers and the entry, 1 for the station and the
        // ground turnaround, and 0 otherwise.
        void Put(MediumLoopStructureKind kind, string code, List<ConstructionStage> stages) =>
            result.Add(kind, new ConstructionProfile(
            code, false, MediumLoopGeometry.IsCeiling(kind), string.Empty,
            new ConstructionIngredient(ConstructionMaterial.Rod, 0),
            stages, true, kind switch
            {
                MediumLoopStructureKind.DoubleTower or MediumLoopStructureKind.HighDoubleTower or
                    MediumLoopStructureKind.Entry => 2,
                MediumLoopStructureKind.RoofedStation or MediumLoopStructureKind.Turnaround => 1,
                _ => 0
            }));
    }
}

internal static class MediumLoopControl
{
    /// <summary>
    /// A record with no construction counts as revision 0, so a roofed station without one still
    /// has the lever.
    /// </summary>
    internal static bool HasIntegrated(MediumLoopStructureRecord? record) =>
        record is { Kind: MediumLoopStructureKind.RoofedStation } &&
        (record.Construction?.PlanRevision ?? 0) < 3;

    /// <summary>
    /// Loads the shape for the direction's sign, drops elements whose names contain "Oak control",
    /// and raises the rest by 12 shape units. That is three quarters of a block at 16 units per
    /// block, matching the .75 lower bound in Selection and Hit.
    /// </summary>
    internal static Shape LeverShape(int direction, Func<string, Shape> load)
    {
        var result = load("ceilingstationcontrol-" + (direction > 0 ? "forward" : direction < 0 ? "reverse" : "neutral")).Clone();
        result.Elements = (result.Elements ?? Array.Empty<ShapeElement>())
            .Where(e => e.Name?.Contains("Oak control", StringComparison.Ordinal) != true).ToArray();
        foreach (var element in result.Elements ?? Array.Empty<ShapeElement>())
        {
            // Coordinates are copied with ToArray before shifting, so only this result's arrays
            // change. A missing From or To throws, while a missing rotation origin is left null.
            element.From = element.From?.ToArray() ?? throw new InvalidOperationException("Control element has no origin.");
            element.From[1] += 12;
            element.To = element.To?.ToArray() ?? throw new InvalidOperationException("Control element has no extent.");
            element.To[1] += 12;
            if (element.RotationOrigin != null)
            {
                element.RotationOrigin = element.RotationOrigin.ToArray();
                element.RotationOrigin[1] += 12;
            }
        }
        return result;
    }

    /// <summary>
    /// The lever column is the structure's own X and Z, covering the base block and the block above
    /// it.
    /// </summary>
    internal static bool Cell(MediumLoopStructureRecord record, BlockPos pos) => HasIntegrated(record) &&
        pos.dimension == record.Dimension && pos.X == record.X && pos.Z == record.Z &&
        pos.Y >= record.Y && pos.Y <= record.Y + 1;

    internal static Cuboidf[] Selection(MediumLoopStructureRecord record, BlockPos pos, Cuboidf[] original)
    {
        if (!Cell(record, pos)) return original;
        // cellY is 0 in the base block and 1 above it. The box spans .75 to 1.95 above the base,
        // clipped per cell: cellY 0 gives .75..1 and cellY 1 gives 0..0.95.
        float cellY = pos.Y - record.Y;
        return original.Append(new Cuboidf(0.1f, Math.Max(0, .75f - cellY), .1f, .9f,
            Math.Min(1, 1.95f - cellY), .9f)).ToArray();
    }

    internal static bool Hit(MediumLoopStructureRecord record, BlockSelection selection)
    {
        if (!Cell(record, selection.Position) || selection.HitPosition == null) return false;
        // The small tolerance admits hits lying exactly on a face. Height uses the same .75..1.95
        // band as Selection, but x and z accept the full 0..1 width.
        const double e = .001;
        var h = selection.HitPosition;
        var y = selection.Position.Y - record.Y + h.Y;
        return h.X >= -e && h.X <= 1 + e && h.Z >= -e && h.Z <= 1 + e &&
            y >= .75 - e && y <= 1.95 + e;
    }

    /// <summary>
    /// Returns true when the click is consumed. A held cabin kit always consumes it, and on the
    /// server it also starts medium placement.
    /// </summary>
    internal static bool Interact(IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        if (player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is ItemCabinKit)
        {
            if (player is IServerPlayer buildPlayer)
                GondolaCableCarModSystem.For(world)?.MediumPlacement?.Begin(buildPlayer, selection);
            return true;
        }
        if (world.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityMediumLoopStructure
                blockEntity || blockEntity.Structure is not { } record || !Hit(record, selection))
            return false;
        if (ItemRoutePlanner.IsHeldBy(player) || ItemCableSpool.IsHeldBy(player))
            return false;
        if (!world.Claims.TryAccess(player, selection.Position, EnumBlockAccessFlags.Use))
            return false;
        // Clients consume the click after the claim check, and direction changes happen only on
        // the server.
        if (player is not IServerPlayer serverPlayer)
            return true;
        var hit = selection.Position.ToVec3d().Add(selection.HitPosition);
        // Reach is measured from eye to hit point with a quarter-block slack; a picking range of 5
        // allows a squared distance up to 27.5625. An out-of-reach click is still consumed.
        if (player.Entity.Pos.Dimension != record.Dimension ||
            player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos).SquareDistanceTo(hit) >
            Math.Pow(player.WorldData.PickingRange + .25, 2))
            return true;
        var system = GondolaCableCarModSystem.For(world);
        var store = system?.MediumCircuits;
        if (store?.FindStructure(record.Id) is not { } circuit || store == null || system == null)
            return true;
        if (VirtualTransportInteractionLocks.IsRouteLocked(world, false, circuit.CircuitId))
            return true;
        // If redistribution is needed but fails to start, TryChange still runs and refuses a start
        // with the spacing message, while stopping stays allowed.
        if (circuit.NeedsRedistribution &&
            (system.MediumMaintenance?.BeginRedistribution(serverPlayer, circuit,
                new BlockPos(record.X, record.Y, record.Z, record.Dimension)) ?? false))
            return true;
        if (!TryChange(store, circuit, system.Config, out var reason))
            serverPlayer.SendIngameError("medium-loop-control", reason);
        else
            world.PlaySoundAt(new("gondolacablecar", "sounds/gondola/lever-detent_1"),
                selection.Position.X + .5, selection.Position.Y + .5, selection.Position.Z + .5,
                null, false, 16, .45f);
        return true;
    }

    /// <summary>
    /// A running circuit stops, and a stopped one starts opposite to its last run: forward,
    /// neutral, reverse, neutral, forward. Starting requires a buildable topology, no pending
    /// redistribution and no broken wheel; stopping skips these checks.
    /// </summary>
    internal static bool TryChange(MediumCircuitStore store, MediumCircuitRecord circuit,
        GondolaCableCarConfig config, out string reason)
    {
        if (store.Find(circuit.CircuitId) is not { } current)
        {
            reason = "The medium loop is unavailable."; return false;
        }
        // Works from the store's latest record rather than the caller's copy, so the revision
        // check compares against current data.
        circuit = current;
        // A last direction of 1 gives -1, and -1 or 0 gives 1; the 0 (never started) case is then
        // replaced below.
        var next = circuit.Direction == 0
            ? circuit.LastNonNeutralDirection > 0 ? -1 : 1
            : 0;
        if (next != 0 && (!MediumCircuitTopology.TryBuild(circuit, out _, out reason, config) ||
            circuit.NeedsRedistribution))
        {
            reason = circuit.NeedsRedistribution
                ? "Cabin spacing must be updated. Leave all cabins and operate a station control again."
                : reason;
            return false;
        }
        // Any structure with a nonzero broken-roller mask blocks a start.
        if (next != 0 &&
            circuit.Structures.Any(s => GondolaRollerWear.BrokenMask(s.RollerWear) != 0))
        {
            reason = "A cable wheel is broken. Replace the damaged wheel before starting the route.";
            return false;
        }
        if (next != 0 && circuit.LastNonNeutralDirection == 0 &&
            MediumCircuitTopology.TryBuild(circuit, out var path, out _, config))
            // Layout is created at neutral, but the first circulation direction
            // is the same RHD/LHD semantic used by a new small circuit.
            next = path.RightHandDirection;
        // TryReplace gets the revision seen before the increment, keyed by circuit id, as the
        // expected stored revision, and its reason is returned when it fails.
        var expected = circuit.Revision;
        circuit.Direction = next;
        if (next != 0)
            circuit.LastNonNeutralDirection = next;
        circuit.Revision++;
        return store.TryReplace(new Dictionary<string, long> { [circuit.CircuitId] = expected },
            new[] { circuit }, out reason);
    }

    /// <summary>
    /// Reads the server store on the server and the client copy on clients. A missing circuit makes
    /// both comparisons false, which selects the neutral name.
    /// </summary>
    internal static string Name(IWorldAccessor world, MediumLoopStructureRecord record)
    {
        var system = GondolaCableCarModSystem.For(world);
        var circuit = world.Side != EnumAppSide.Client
            ? system?.MediumCircuits?.FindStructure(record.Id)
            : system?.ClientMediumCircuits?.FindStructure(record.Id);
        return Lang.Get("gondolacablecar:block-stationcontrollever-north-" +
            (circuit?.Direction > 0 ? "forward" : circuit?.Direction < 0 ? "reverse" : "neutral"));
    }
}
