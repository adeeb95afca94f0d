/*
 * Works out where a gondola construction site sits in the world and what its collision looks like.
 * It does this for cabins, large single structures, medium loop profiles, utilities, medium
 * stations, guides and towers, and small structures. Each public method checks the site's profile
 * code in a fixed order and hands the site to the matching geometry helper. Reserved positions,
 * the controller block, the collision of built stages and the collision of the next stage to
 * assemble all follow that same order. Stage collision is built from shape elements and then
 * turned into per-cell cuboid maps by Collision, with power parts merged in afterwards.
 */
namespace GondolaCableCar;

internal static class ConstructionSiteGeometry
{
    /// <summary>
    /// Maps medium profile codes, including their underground and ceiling variants, to a node kind.
    /// Any other code throws, so callers must rule out small, utility, loop and large profiles
    /// first.
    /// </summary>
    internal static GondolaNodeKind MediumKind(ConstructionSiteState site) => site.ProfileCode switch
    {
        "station" or "station-underground" or "station-ceiling" => GondolaNodeKind.Station,
        "stationguide" or "stationguide-underground" => GondolaNodeKind.StationGuide,
        "tower" or "tower-ceiling" => GondolaNodeKind.Tower,
        _ => throw new ArgumentException("Not a medium construction profile.")
    };
    internal static SmallStructureRecord SmallRecord(ConstructionSiteState site)
    {
        var profile = ConstructionProfiles.For(site);
        // "small-ceiling-support" depends on the site: it is a Turnaround when a StationId is set
        // and a SingleTower when StationId is null or empty.
        var kind = site.ProfileCode switch
        {
            "small-station" or "small-ceiling-station" => SmallStructureKind.Station,
            "small-entry" => SmallStructureKind.Entry,
            "small-double-tower" => SmallStructureKind.DoubleTower,
            "small-ceiling-support" => string.IsNullOrEmpty(site.StationId) ? SmallStructureKind.SingleTower : SmallStructureKind.Turnaround,
            "small-single-tower" or "small-ceiling-single-support" => SmallStructureKind.SingleTower,
            "small-turnaround" or "small-ceiling-turnaround" => SmallStructureKind.Turnaround,
            _ => throw new ArgumentException("Not a small construction profile.")
        };
        return new SmallStructureRecord
        {
            Id = site.SiteId,
            Kind = kind,
            CeilingMounted = profile.Ceiling,
            X = site.X,
            Y = site.Y,
            Z = site.Z,
            Dimension = site.Dimension,
            Heading = site.Heading,
            StationId = site.StationId,
            StationSide = site.StationSide,
            PlannedPreviousStructureId = site.PlannedPreviousId
        };
    }
    internal static Vintagestory.API.MathTools.BlockPos Origin(ConstructionSiteState site) =>
        new(site.X, site.Y, site.Z, site.Dimension);
    /// <summary>
    /// Cabins, medium loop profiles, utilities and small profiles use the origin as the controller.
    /// Large single structures rotate their design's controller cell by the heading and translate
    /// it to the origin. Medium structures ask StructureDefinition, passing Heading / 2 and the
    /// style cast from MediumStyleValue.
    /// </summary>
    internal static Vintagestory.API.MathTools.BlockPos Controller(ConstructionSiteState site) => CabinAssemblyAssets.IsCabin(site) ? Origin(site) :
        LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out var single)
            ? LargeSingleSiteGeometry.World(LargeSingleSiteGeometry.Rotate(Convert(LargeSingleStructureDesign.For(single, -1).ControllerCell), site.Heading),
                Origin(site))
            : MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode) ||
               ConstructionUtilities.IsUtility(site.ProfileCode) ||
               ConstructionProfiles.For(site).Small
        ? Origin(site)
        : StructureDefinition.GetControllerPosition(Origin(site), MediumKind(site), site.Heading / 2, (GondolaStructureStyle)site.MediumStyleValue);
    private static CollisionCell Convert((int X, int Y, int Z) cell) => new(cell.X, cell.Y, cell.Z);
    /// <summary>
    /// An explicit Placement on the site overrides every profile-based rule. Otherwise the checks
    /// run in the same order as in Controller.
    /// </summary>
    internal static Vintagestory.API.MathTools.BlockPos[] ReservedPositions(Vintagestory.API.Common.ICoreAPI api, ConstructionSiteState site, GondolaCableCarConfig config)
    {
        if (site.Placement != null) return site.Placement.Positions(site);
        if (CabinAssemblyAssets.IsCabin(site)) return CabinAssemblyAssets.Reserved(api, site);
        if (LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out var single))
            return LargeSingleSiteAssets.Geometry(api, site).ReservedCells.Select(c => LargeSingleSiteGeometry.World(c, Origin(site))).ToArray();
        if (MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode))
            return MediumLoopSiteGeometry.Reserved(site, n => Vintagestory.API.Common.Shape.TryGet(api, new Vintagestory.API.Common.AssetLocation("gondolacablecar", "shapes/block/" + n + ".json"))
                ?? throw new InvalidOperationException("Missing medium-loop structure model: " + n));
        if (ConstructionUtilities.IsUtility(site.ProfileCode)) return ConstructionUtilityPlacement.Layout(site).Select(c => c.Position).ToArray();
        if (!ConstructionProfiles.All[site.ProfileCode].Small)
        {
            var kind = MediumKind(site);
            var style = (GondolaStructureStyle)site.MediumStyleValue;
            // Drops offsets where TowerFeatures keeps the ground untouched, moves the rest to the
            // origin, and adds the controller position. Distinct then removes the controller if it
            // was already among the offsets.
            return StructureDefinition.GetReservedOffsets(kind, site.Heading / 2, config, 3, style, 6)
                .Where(offset => !TowerFeatures.PreserveGround(kind, style, offset, site.Heading / 2))
                .Select(offset => GondolaUtil.AddOffset(Origin(site), offset)).Append(Controller(site)).Distinct().ToArray();
        }
        var record = SmallRecord(site);
        // The small-structure map comes from loaded assets. If it is not available yet, the method
        // throws instead of returning a partial footprint.
        if (!SmallStructureAssets.TryGetMap(api, record.Kind, record.Heading, out var map, record.CeilingMounted))
            throw new InvalidOperationException("Construction geometry has not loaded.");
        // The origin cell is always reserved, even when the model's collision map leaves it empty.
        var offsets = map.Keys.Append(new CollisionCell(0, 0, 0));
        // Only floor-mounted small stations also reserve their control and power cells. Both cells
        // are found from the heading.
        if (record.Kind == SmallStructureKind.Station && !record.CeilingMounted)
            offsets = offsets.Concat([SmallStationControl.Offset(record.Heading), SmallStationControl.PowerOffset(record.Heading)]);
        return offsets.Distinct().Select(c => new Vintagestory.API.MathTools.BlockPos(site.X + c.X, site.Y + c.Y, site.Z + c.Z, site.Dimension)).ToArray();
    }
    /// <summary>
    /// Collision of everything built so far. Large single structures take their Built step at the
    /// index equal to the number of built records. Loop profiles use their own geometry, and all
    /// other profiles go to the private overload below.
    /// </summary>
    internal static Dictionary<CollisionCell, Vintagestory.API.MathTools.Cuboidf[]> BuiltCollision(ConstructionSiteState site, Func<string, Vintagestory.API.Common.Shape> loadShape, GondolaCableCarConfig? config = null) =>
        LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out var single)
            ? new LargeSingleSiteGeometry(loadShape(LargeSingleSiteAssets.ModelCode(site)), single, site.Heading, site.PlanRevision).At(site.Built.Count).Built
                .ToDictionary(p => p.Key, p => p.Value)
            : MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode) ? MediumLoopSiteGeometry.Built(site, loadShape)
            : BuiltCollision(site, loadShape, ConstructionProfiles.For(site), config);
    private static Dictionary<CollisionCell, Vintagestory.API.MathTools.Cuboidf[]> BuiltCollision(ConstructionSiteState site, Func<string, Vintagestory.API.Common.Shape> loadShape, ConstructionProfile profile, GondolaCableCarConfig? config)
    {
        // The static geometry of the built stages comes first. Roller shapes, the turnaround
        // mount, control parts and power are then added on top of it.
        var elements = new List<Vintagestory.API.Common.ShapeElement>(ConstructionStageGeometry.BuiltStatic(ConstructionUtilityGeometry.Source(site, loadShape), site).Elements);
        foreach (var stage in profile.Stages.Where(s => s.RollerCode != null && site.Built.Any(b => b.StageCode == s.Code)))
        {
            var shape = loadShape(ConstructionStageGeometry.RollerShape(profile, stage));
            // When the turnaround mount is split, only the roller half of the shape (flag false)
            // is kept here. The mount half (flag true) is added further down, and only once its
            // own stage is built.
            if (ConstructionTurnaroundMount.Split(site)) shape = ConstructionTurnaroundMount.Select(shape, false);
            elements.AddRange(shape.Elements);
        }
        if (ConstructionTurnaroundMount.Split(site) && site.Built.Any(b => b.StageCode == ConstructionTurnaroundMount.Stage(site)))
            elements.AddRange(ConstructionTurnaroundMount.Select(loadShape(ConstructionTurnaroundMount.Asset(site)), true).Elements);
        foreach (var record in site.Built.Where(b => ConstructionControlGeometry.IsControlStage(site, b.StageCode)))
            elements.AddRange(ConstructionControlGeometry.Create(site, record.StageCode, loadShape).Elements);
        var result = Collision(site, [.. elements]);
        // Power collision is built separately because AddPower turns its parts into a cell map of
        // their own. It is added only after the power stage appears in Built.
        if (ConstructionControlGeometry.PowerStage(site) is string powerStage && site.Built.Any(b => b.StageCode == powerStage))
            AddPower(result, site, config, loadShape);
        return result;
    }
    internal static Dictionary<CollisionCell, Vintagestory.API.MathTools.Cuboidf[]> NextAssembly(ConstructionSiteState site, Func<string, Vintagestory.API.Common.Shape> loadShape, GondolaCableCarConfig? config = null) =>
        LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out var single)
            ? new LargeSingleSiteGeometry(loadShape(LargeSingleSiteAssets.ModelCode(site)), single, site.Heading, site.PlanRevision).At(site.Built.Count).Montage
                .ToDictionary(p => p.Key, p => p.Value)
            : MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode) ? MediumLoopSiteGeometry.Assembly(site, loadShape)
            : NextAssembly(site, loadShape, ConstructionProfiles.For(site), config);
    /// <summary>
    /// Collision preview of the single next stage. It returns an empty map once no stage remains.
    /// </summary>
    private static Dictionary<CollisionCell, Vintagestory.API.MathTools.Cuboidf[]> NextAssembly(ConstructionSiteState site, Func<string, Vintagestory.API.Common.Shape> loadShape, ConstructionProfile profile, GondolaCableCarConfig? config)
    {
        var next = site.NextStage();
        if (next == null) return new();
        var shape = next.RollerCode == null
            ? ConstructionStageGeometry.MontageStatic(ConstructionUtilityGeometry.Source(site, loadShape), site)
            : loadShape(ConstructionStageGeometry.RollerShape(profile, next));
        // When the turnaround mount is split, the shape is replaced for the mount stage and for
        // any roller stage. It selects the mount half only when the next stage is the mount stage
        // itself.
        if (ConstructionTurnaroundMount.Split(site) && (next.Code == ConstructionTurnaroundMount.Stage(site) || next.RollerCode != null))
            shape = ConstructionTurnaroundMount.Select(loadShape(ConstructionTurnaroundMount.Asset(site)), next.Code == ConstructionTurnaroundMount.Stage(site));
        var elements = shape.Elements;
        if (ConstructionControlGeometry.IsControlStage(site, next.Code))
            elements = [.. elements, .. ConstructionControlGeometry.Create(site, next.Code, loadShape).Elements];
        var result = Collision(site, elements);
        if (next.Code == ConstructionControlGeometry.PowerStage(site))
            AddPower(result, site, config, loadShape);
        return result;
    }
    /// <summary>
    /// Cuboids for a cell that already has collision are appended to the existing array, not
    /// written over it, so power parts and structure parts can share a cell. A null config falls
    /// back to a newly constructed default config.
    /// </summary>
    private static void AddPower(Dictionary<CollisionCell, Vintagestory.API.MathTools.Cuboidf[]> result, ConstructionSiteState site, GondolaCableCarConfig? config, Func<string, Vintagestory.API.Common.Shape> load)
    {
        foreach (var part in ConstructionPowerGeometry.Create(site, config ?? new(), load))
            foreach (var cell in LargeStructureCollision.BuildShapeCollisionMap(part.Shape.Elements))
                result[cell.Key] = result.TryGetValue(cell.Key, out var existing) ? [.. existing, .. cell.Value] : cell.Value;
    }

    /// <summary>
    /// Small profiles rotate their collision by the full heading. Other profiles use Heading / 2,
    /// plus a 45 angle argument when MediumStyleValue is 3 and 0 otherwise.
    /// </summary>
    private static Dictionary<CollisionCell, Vintagestory.API.MathTools.Cuboidf[]> Collision(ConstructionSiteState site, Vintagestory.API.Common.ShapeElement[] elements) =>
        ConstructionProfiles.For(site).Small
            ? SmallStructureAssets.BuildMap(elements, site.Heading)
            : LargeStructureCollision.BuildShapeCollisionMap(elements, site.Heading / 2,
                site.MediumStyleValue == 3 ? 45 : 0);
}
