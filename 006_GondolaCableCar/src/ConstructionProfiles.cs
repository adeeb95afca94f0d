/*
 * Builds the cable-car construction catalogue and resolves which profile a construction site or
 * planner entry uses. Create builds the base catalogue All with revision 0. PlannerV1 copies it
 * with planner flags set. Each later PlannerV table copies the one before and replaces a few
 * profiles, stamping them with the next revision number, ending in Planner at revision 9. For,
 * TryFor and TryPlanner check the cabin, large-single, medium-loop and utility catalogues in a
 * fixed order before they fall back to these tables. TryFor also requires the site's stored
 * revision to equal the revision of the profile it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

/// <summary>
/// Static property initializers run in textual order, so each planner table below can read the
/// table declared just before it.
/// </summary>
static class ConstructionProfiles {
    /// <summary>
    /// Produces the revision-9 table. The station-underground stages are kept as they are in
    /// PlannerV9; only the revision stamp moves from 8 to 9, so that sites saved at revision 9
    /// still find a matching profile.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> CreateRelocatedSlimPlanner(){
        var profiles=PlannerV9
            .ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        var old=profiles["station-underground"];
        profiles[old.Code]=new(old.Code,old.Small,old.Ceiling,old.Recipe,old.KitMaterial,old.Stages,true,9,ConstructionOutput.Structure);
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(profiles);
    }
    /// <summary>
    /// Produces the revision-8 table. The single control stage of station-underground is filtered
    /// out and three stages are appended at the end, not at its old position: an iron axle, an iron
    /// plank body, then a copper rod control.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> CreateSlimControlPlanner(){
        var profiles=PlannerV8
            .ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        var old=profiles["station-underground"];
        profiles[old.Code]=new(old.Code,old.Small,old.Ceiling,old.Recipe,old.KitMaterial,old.Stages.Where(s=>s.Code!="control")
            .Concat(new[]{Group("control-axle",ConstructionMaterial.Axle,1,ConstructionMetals.Iron),
                Group("control-body",ConstructionMaterial.Planks,1,ConstructionMetals.Iron),
                Group("control",ConstructionMaterial.Rod,1,ConstructionMetals.Copper)}),
            true,8,ConstructionOutput.Structure);
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(profiles);
    }
    /// <summary>
    /// Produces the revision-7 table, with small-ceiling-single-support reduced to one iron rod
    /// mount and roller 0.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> CreateIronSupportPlanner(){
        var profiles=PlannerV7
            .ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        var old=profiles["small-ceiling-single-support"];
        profiles[old.Code]=new(old.Code,old.Small,old.Ceiling,old.Recipe,old.KitMaterial,
            new[]{Group("mount",ConstructionMaterial.Rod,1,ConstructionMetals.Iron),Wheel(0)},
            true,7,ConstructionOutput.Structure);
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(profiles);
    }
    /// <summary>
    /// Produces the revision-6 table by rewriting three station profiles in one loop. A missing
    /// code throws KeyNotFoundException.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> CreateEntryPlanner(){
        var profiles=PlannerV6
            .ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        foreach(var code in new[]{"station","small-station","stationguide"}){
            var old=profiles[code];
            // For stationguide, five fixed stages are built and the previous table's last stage is
            // kept as the final step. For station and small-station, only a stage coded
            // control-body is replaced, by one iron-tagged plank; the other stages pass through
            // unchanged.
            var stages=code=="stationguide"
                ? new[]{Group("posts-0",ConstructionMaterial.Logs,12),Group("posts-1",ConstructionMaterial.Logs,12),
                    Group("frame",ConstructionMaterial.Planks,12),Group("roof",ConstructionMaterial.Planks,18),
                    Group("mount",ConstructionMaterial.Rod,1),old.Stages.Last()}
                : old.Stages.Select(s=>s.Code=="control-body"
                    ? Group(s.Code,ConstructionMaterial.Planks,1,ConstructionMetals.Iron) : s);
            profiles[code]=new(code,old.Small,old.Ceiling,old.Recipe,old.KitMaterial,stages,true,6,ConstructionOutput.Structure);
        }
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(profiles);
    }
    /// <summary>
    /// Produces the revision-5 table. Only the station-underground control stage changes, becoming
    /// one copper rod in the same position.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> CreatePairedSlimPlanner(){
        var profiles=PlannerV5
            .ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        var old=profiles["station-underground"];
        var stages=old.Stages.Select(s=>s.Code=="control"
            ? Group("control",ConstructionMaterial.Rod,1,ConstructionMetals.Copper) : s);
        profiles[old.Code]=new(old.Code,old.Small,old.Ceiling,old.Recipe,old.KitMaterial,stages,true,5,ConstructionOutput.Structure);
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(profiles);
    }
    /// <summary>
    /// Produces the revision-4 table. Several profiles are rebuilt with LogOrStone in place of
    /// fixed log or stone materials.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> CreateMediumPlanner(){
        var profiles=PlannerV4.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        var masonry=ConstructionMaterial.LogOrStone;
        // Local helper that keeps an entry's size, ceiling, recipe and kit, and replaces only its
        // stages and revision. It throws if the code is not already in the copied table.
        void Set(string code,ConstructionStage[] stages){
            var old=profiles[code];
            profiles[code]=new(code,old.Small,old.Ceiling,old.Recipe,old.KitMaterial,stages,true,4,ConstructionOutput.Structure);
        }
        // The control stage is taken from PlannerV4 through Single, which throws if that profile
        // has no control stage or has more than one.
        Set("station-underground",new[]{Group("posts-0",masonry,14),Group("posts-1",masonry,14),
            Group("frame-long",masonry,14),Group("frame-cross",masonry,21),Group("mount-0",ConstructionMaterial.Rod,1),
            Group("mount-1",ConstructionMaterial.Rod,1),Group("mount-2",ConstructionMaterial.Rod,1),
            Wheel(0),Wheel(1),Wheel(2),PlannerV4["station-underground"].Stages.Single(s=>s.Code=="control")});
        Set("stationguide-underground",new[]{Group("posts",masonry,14),Group("frame",masonry,7),
            Group("mount",ConstructionMaterial.Rod,1),Wheel(0)});
        Set("station-ceiling",new[]{Group("mount",ConstructionMaterial.Plate,2,ConstructionMetals.Iron),
            Group("frame",ConstructionMaterial.Rod,1),Wheel(0)});
        Set("tower-ceiling",new[]{Group("mount",ConstructionMaterial.Rod,2),Wheel(0)});
        Set("tower",new[]{Group("posts-0",ConstructionMaterial.Logs,12),Group("posts-1",ConstructionMaterial.Logs,12),
            Group("posts-2",ConstructionMaterial.Logs,12),Group("posts-3",ConstructionMaterial.Logs,12),
            Group("braces",ConstructionMaterial.Logs,32),Group("ladder",ConstructionMaterial.Ladder,13),
            Group("frame",ConstructionMaterial.Logs,14),Group("mount",ConstructionMaterial.Rod,1),Wheel(0)});
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(profiles);
    }
    /// <summary>
    /// Produces the revision-3 table, which rebuilds the small station profiles; several of them
    /// gain a ladder or rod frame stage.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> CreateRevisedPlanner(){
        var profiles=PlannerV3.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        void Set(string code,ConstructionStage[] stages){
            var old=profiles[code];
            profiles[code]=new(code,old.Small,old.Ceiling,old.Recipe,old.KitMaterial,stages,true,3,ConstructionOutput.Structure);
        }
        Set("small-double-tower",new[]{Stone("posts",10),Group("ladder",ConstructionMaterial.Ladder,10),
            Group("frame",ConstructionMaterial.Rod,1),Wheel(0),Wheel(1)});
        Set("small-single-tower",new[]{Stone("posts",10),Group("ladder",ConstructionMaterial.Ladder,10),
            Group("frame",ConstructionMaterial.Rod,1),Wheel(0)});
        Set("small-entry",new[]{Stone("posts",5),Group("frame",ConstructionMaterial.Rod,1),Wheel(0),Wheel(1)});
        Set("small-ceiling-station",new[]{Group("mount",ConstructionMaterial.Rod,2),
            Group("frame",ConstructionMaterial.Rod,2),Wheel(0),Wheel(1),Wheel(2),Wheel(3)});
        Set("small-ceiling-support",new[]{Group("mount",ConstructionMaterial.Rod,1),Wheel(0),Wheel(1)});
        // Turnaround profiles use the turnaround wheel part for their roller (Wheel with true) and
        // add a separate wheel-material stage as a mount or hub.
        Set("small-turnaround",new[]{Stone("posts",4),Group("mount",ConstructionMaterial.Wheel,1),Wheel(0,true)});
        Set("small-ceiling-turnaround",new[]{Group("mount",ConstructionMaterial.Rod,1),
            Group("hub",ConstructionMaterial.Wheel,1),Wheel(0,true)});
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(profiles);
    }
    /// <summary>
    /// Produces the revision-2 table by walking the stages of station and small-station one by one
    /// and rewriting matches in place, so the stage order is kept.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> CreateCurrentPlanner(){
        var profiles=PlannerV2.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        foreach(var code in new[]{"station","small-station"}){
            var old=profiles[code];
            var stages=new List<ConstructionStage>();
            foreach(var stage in old.Stages){
                // Each floor stage of station becomes 32 floor blocks, whatever its previous
                // material.
                if(code=="station"&&stage.Code.StartsWith("floor-",StringComparison.Ordinal)){
                    stages.Add(Group(stage.Code,ConstructionMaterial.FloorBlock,32));
                }else if(code=="station"&&stage.Code=="bearers"){
                    stages.Add(Group(stage.Code,ConstructionMaterial.Planks,22));
                }else if(code=="small-station"&&stage.Code=="platform"){
                    // The small-station platform is built directly instead of through Stone, so it
                    // needs 35 floor blocks plus 35 mortar.
                    stages.Add(new(stage.Code,ConstructionMaterial.FloorBlock,
                        new[]{new ConstructionIngredient(ConstructionMaterial.FloorBlock,35),new ConstructionIngredient(ConstructionMaterial.Mortar,35)},null));
                }else if(code=="small-station"&&stage.Code=="frame-control"){
                    stages.Add(Group("frame-front",ConstructionMaterial.Rod,1));
                    stages.Add(Group("frame-rear",ConstructionMaterial.Rod,1));
                }else if(stage.Code=="control"){
                    stages.Add(Group("control-axle",ConstructionMaterial.Axle,1));
                    stages.Add(Group("control-body",ConstructionMaterial.FloorBlock,1));
                    stages.Add(stage);
                }else stages.Add(stage);
            }
            profiles[code]=new(code,old.Small,old.Ceiling,old.Recipe,old.KitMaterial,stages,true,2,
                ConstructionOutput.Structure);
        }
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(profiles);
    }
    /// <summary>
    /// Produces the revision-1 table. It rebuilds small-station and station from scratch and sets
    /// their size and ceiling flags explicitly, not copying them.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> CreatePlanner(){
        var profiles=PlannerV1.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        var old=profiles["small-station"];
        profiles[old.Code]=new(old.Code,true,false,old.Recipe,old.KitMaterial,new[]{Stone("platform",30),Stone("posts",8),
            Group("frame-control",ConstructionMaterial.Rod,1), Wheel(0), Wheel(1), Wheel(2), Wheel(3),Group("control",ConstructionMaterial.Rod,1,ConstructionMetals.Copper)},true,1,ConstructionOutput.Structure);
        old=profiles["station"];
        // The station stage list has 21 entries: 3 floors, 4 posts, 3 frame parts, 3 roofs,
        // bearers, 3 mounts, rollers 0 to 2, and control.
        var stages=new List<ConstructionStage>();
        for(int i=0;i<3;i++)stages.Add(Group("floor-"+i,ConstructionMaterial.Planks,32));
        for(int i=0;i<4;i++)stages.Add(Group("posts-"+i,ConstructionMaterial.Logs,10));
        stages.Add(Group("frame-front",ConstructionMaterial.Logs,8));
        stages.Add(Group("frame-rear",ConstructionMaterial.Logs,8));
        stages.Add(Group("frame-center",ConstructionMaterial.Planks,32));
        for(int i=0;i<3;i++)stages.Add(Group("roof-"+i,ConstructionMaterial.RoofBlock,24));
        stages.Add(Group("bearers",ConstructionMaterial.Boards,24));
        for(int i=0;i<3;i++)stages.Add(Group("mount-"+i,ConstructionMaterial.Rod,1));
        for(int i=0;i<3;i++)stages.Add(Wheel(i));
        stages.Add(Group("control",ConstructionMaterial.Rod,1,ConstructionMetals.Copper));
        profiles[old.Code]=new(old.Code,false,false,old.Recipe,old.KitMaterial,stages,true,1,ConstructionOutput.Structure);
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(profiles);
    }
    /// <summary>
    /// Returns the profile for a site without checking its revision. The catalogues are tried in
    /// this order: cabin, large-single control, large-single kinds, medium loop, utilities, then
    /// the structure tables.
    /// </summary>
    internal static ConstructionProfile For(ConstructionSiteState site){
        if(CabinConstructionProfiles.ByCode.ContainsKey(site.ProfileCode))
            return CabinConstructionProfiles.For(site).Construction;
        if(site.ProfileCode=="large-single-control")return LargeSingleControls.Profile;
        if(LargeSingleConstructionAssembly.TryKind(site.ProfileCode,out var largeKind))
            return LargeSingleConstructionAssembly.For(site);
        if(MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode))
            return MediumLoopConstructionProfiles.For(site);
        if(ConstructionUtilities.For(site).TryGetValue(site.ProfileCode,out var utility))return utility;
        // Indexing here throws KeyNotFoundException when the code matches none of the catalogues;
        // TryFor is the non-throwing check.
        return Map(site)[site.ProfileCode];
    }
    /// <summary>
    /// Sites without the full material cost always use the base catalogue. Otherwise the stored
    /// revision r selects PlannerV(r+1); for example, revision 3 reads PlannerV4. Any value outside
    /// 0 to 8, including negatives, falls to Planner.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> Map(ConstructionSiteState site)
        => !site.FullMaterialCost?All:site.PlanRevision switch{0=>PlannerV1,1=>PlannerV2,2=>PlannerV3,
            3=>PlannerV4,4=>PlannerV5,5=>PlannerV6,6=>PlannerV7,7=>PlannerV8,8=>PlannerV9,_=>Planner};
    /// <summary>
    /// Builds the base catalogue with revision 0 and the planner flag off. Each profile gets a kit
    /// of material, count and metal class, and an ordered list of stages.
    /// </summary>
    static IReadOnlyDictionary<string,ConstructionProfile> Create(){
        var profiles=new Dictionary<string,ConstructionProfile>(StringComparer.Ordinal);
        // Dictionary.Add throws on a repeated code, so every code can be defined only once.
        void Add(string code,bool small,bool ceiling,string recipe,ConstructionMaterial kitMaterial,int kitCount,
                ConstructionMetals kitMetals,ConstructionStage[] stages)
            {profiles.Add(code,new(code,small,ceiling,recipe,new(kitMaterial,kitCount,kitMetals),stages,false,0,ConstructionOutput.Structure));}
        // Short aliases for the metal classes and materials that recur in the entries below.
        const ConstructionMetals q0=ConstructionMetals.Iron, q1=ConstructionMetals.Structural, q2=ConstructionMetals.Any;
        const ConstructionMaterial m0=ConstructionMaterial.Logs, m1=ConstructionMaterial.Rod, m2=ConstructionMaterial.CleanStone;
        Add("station",false,false,"_P_/HHH",ConstructionMaterial.Planks,3,q0,new[]{
            Group("floor",ConstructionMaterial.Planks,32),Group("posts",m0,16),Group("frame",m0,16),
            Group("roof",ConstructionMaterial.Planks,32),Wheel(0),Wheel(1),Wheel(2),
            new("control",m1,new[]{new ConstructionIngredient(m1,4,q0),new ConstructionIngredient(m1,1,q2)},null)});
        Add("station-underground",false,false,"_P_/L_L",m0,2,q0,new[]{
            Group("posts",m0,8),Group("frame",m0,8),Wheel(0),Wheel(1),Wheel(2),Group("control",m1,1,q2)});
        Add("station-ceiling",false,true,"_P_/RRR",m1,3,q0,new[]{Group("mount",m1,4),Wheel(0)});
        Add("stationguide",false,false,"_P_/L_L/LLL",m0,5,q0,new[]{
            Group("posts",m0,32),Group("frame",m0,32),Group("mount",m1,2),Wheel(0)});
        Add("stationguide-underground",false,false,"_P_/LLL/L_L",m0,5,q0,new[]{
            Group("posts",m0,8),Group("frame",m0,8),Group("mount",m1,1),Wheel(0)});
        Add("tower",false,false,"_P_/L_L/L_L",m0,4,q0,new[]{
            Group("posts",m0,64),Group("braces",m0,32),Group("frame",m0,16),Group("mount",m1,1),
            Group("ladder",ConstructionMaterial.Ladder,13),Wheel(0)});
        Add("tower-ceiling",false,true,"_P_/R_R",m1,2,q0,new[]{Group("mount",m1,2),Wheel(0)});
        Add("small-station",true,false,"_P_/SSS/SSS",m2,6,q0,new[]{
            Stone("platform",36),Stone("posts",8),Group("frame-control",m1,1,q2),Wheel(0),Wheel(1),Wheel(2),Wheel(3)});
        Add("small-ceiling-station",true,true,"RPR/_R_",m1,3,q1,new[]{
            Group("mount",m1,3,q1),Wheel(0),Wheel(1),Wheel(2),Wheel(3)});
        Add("small-double-tower",true,false,"SPS/_S_",m2,3,q0,new[]{
            Stone("posts",10),Group("frame",m1,1,q1),Group("ladder",ConstructionMaterial.Ladder,10),Wheel(0),Wheel(1)});
        Add("small-single-tower",true,false,"PS/_S",m2,2,q0,new[]{
            Stone("posts",10),Group("frame",m1,1,q1),Group("ladder",ConstructionMaterial.Ladder,10),Wheel(0)});
        Add("small-entry",true,false,"_P_/S_S",m2,2,q0,new[]{Stone("posts",5),Group("frame",m1,1,q1),Wheel(0),Wheel(1)});
        Add("small-ceiling-support",true,true,"RPR",m1,2,q1,new[]{Group("mount",m1,2,q1),Wheel(0),Wheel(1)});
        Add("small-ceiling-single-support",true,true,"P/R",m1,1,q1,new[]{Group("mount",m1,1,q1),Wheel(0)});
        Add("small-turnaround",true,false,"_P_/_S_/SSS",m2,4,q0,new[]{Stone("posts",4),Group("mount",m1,1,q1),Wheel(0,true)});
        Add("small-ceiling-turnaround",true,true,"_P_/_R_/RRR",m1,4,q1,new[]{Group("mount",m1,4,q1),Wheel(0,true)});
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(profiles);
    }
    /// <summary>
    /// Builds a one-ingredient stage where the stage material and the ingredient material are the
    /// same; the metal class defaults to iron.
    /// </summary>
    static ConstructionStage Group(string code,ConstructionMaterial material,int quantity,
            ConstructionMetals metals=ConstructionMetals.Iron)
        => new(code,material,new[]{new ConstructionIngredient(material,quantity,metals)},null);
    /// <summary>
    /// Builds a stone stage that needs clean stone and mortar in equal counts; for example,
    /// Stone("posts",10) needs 10 of each.
    /// </summary>
    static ConstructionStage Stone(string code,int count)=>new(code,ConstructionMaterial.CleanStone,
        new[]{new ConstructionIngredient(ConstructionMaterial.CleanStone,count),new ConstructionIngredient(ConstructionMaterial.Mortar,count)},null);
    /// <summary>
    /// Builds roller stage roller-N with one wheel part, or one turnaround wheel part when
    /// turnaround is set, and passes RollerWearCodec.PartCode(index) as the last constructor
    /// argument.
    /// </summary>
    static ConstructionStage Wheel(int index,bool turnaround=false){
        var m=turnaround?ConstructionMaterial.TurnaroundWheelPart:ConstructionMaterial.WheelPart;return new("roller-"+index,m,
            new[]{new ConstructionIngredient(m,1)},RollerWearCodec.PartCode(index));}
    /// <summary>
    /// All must be declared first, because PlannerV1 reads it during static initialization.
    /// </summary>
    internal static IReadOnlyDictionary<string,ConstructionProfile> All{get;} = Create();
    /// <summary>
    /// Rebuilds each base profile from its GrossStages with the planner flag on, keeping revision
    /// 0, so PlannerV1 covers every code in All.
    /// </summary>
    internal static IReadOnlyDictionary<string,ConstructionProfile> PlannerV1{get;}=new System.Collections.ObjectModel.ReadOnlyDictionary<string,ConstructionProfile>(All.ToDictionary(pair=>pair.Key,pair=>new ConstructionProfile(pair.Value.Code,pair.Value.Small,pair.Value.Ceiling,pair.Value.Recipe,pair.Value.KitMaterial,pair.Value.GrossStages,true,0,ConstructionOutput.Structure),StringComparer.Ordinal));
    internal static IReadOnlyDictionary<string,ConstructionProfile> PlannerV2 {get;} = CreatePlanner();
    internal static IReadOnlyDictionary<string,ConstructionProfile> PlannerV3 {get;} = CreateCurrentPlanner();
    internal static IReadOnlyDictionary<string,ConstructionProfile> PlannerV4 {get;} = CreateRevisedPlanner();
    internal static IReadOnlyDictionary<string,ConstructionProfile> PlannerV5 {get;} = CreateMediumPlanner();
    internal static IReadOnlyDictionary<string,ConstructionProfile> PlannerV6 {get;} = CreatePairedSlimPlanner();
    internal static IReadOnlyDictionary<string,ConstructionProfile> PlannerV7 {get;} = CreateEntryPlanner();
    internal static IReadOnlyDictionary<string,ConstructionProfile> PlannerV8 {get;} = CreateIronSupportPlanner();
    internal static IReadOnlyDictionary<string,ConstructionProfile> PlannerV9 {get;} = CreateSlimControlPlanner();
    internal static IReadOnlyDictionary<string,ConstructionProfile> Planner {get;} = CreateRelocatedSlimPlanner();
    /// <summary>
    /// Looks up a planner profile in this order: the current Planner, utility profiles, medium-loop
    /// profiles (only when that feature is available), large-single profiles, and last the cabin
    /// profiles. When two catalogues share a code, the earlier one wins.
    /// </summary>
    internal static bool TryPlanner(string code, out ConstructionProfile profile) {
        if(!Planner.TryGetValue(code, out profile) &&
            !ConstructionUtilities.Profiles.TryGetValue(code, out profile) &&
                !(MediumLoopAvailability.Planner && MediumLoopConstructionProfiles.ByCode
                    .TryGetValue(code, out profile)) && !TryLargePlanner(code, out profile)) return TryCabinPlanner(code, out profile);
        return true;
    }
    /// <summary>
    /// Returns false if cabin planning is off, if the code is not a cabin, or if the cabin is Huge
    /// while large-single planning is off; because &amp;&amp; binds tighter than ||, the Huge check
    /// is one clause.
    /// </summary>
    static bool TryCabinPlanner(string code, out ConstructionProfile profile) {
        profile = null;
        if(!CabinConstructionAvailability.Planner || !CabinConstructionProfiles.ByCode
                .TryGetValue(code, out var item) || item.Size == CabinConstructionSize.Huge &&
                !LargeSingleAvailability.Planner) return false;
        profile = item.Construction;
        return true;
    }

    /// <summary>
    /// The large-single control code is checked separately from the kinds that TryKind recognises.
    /// Both lookups need large-single planning to be available.
    /// </summary>
    static bool TryLargePlanner(string code,out ConstructionProfile profile){
        profile=null;
        if(LargeSingleAvailability.Planner&&code=="large-single-control"){
            profile=LargeSingleControls.Profile;
            return true;
        }
        if(!LargeSingleAvailability.Planner||!LargeSingleConstructionAssembly.TryKind(code,out var kind))return false;
        profile=LargeSingleConstructionAssembly.Profiles[kind];
        return true;
    }

    /// <summary>
    /// Resolves the profile and reports whether the site's saved state is acceptable for it. On a
    /// false result, profile may still hold a value.
    /// </summary>
    internal static bool TryFor(ConstructionSiteState site, out ConstructionProfile profile) {
        profile=null;
        if(CabinConstructionProfiles.ByCode.ContainsKey(site.ProfileCode)){
            // Cabin sites are accepted only with the full material cost, a revision equal to the
            // cabin profile's, and no legacy refund version.
            if(!CabinConstructionProfiles.TryFor(site.ProfileCode,site.PlanRevision,out var item))return false;
            profile=item.Construction;
            return site.FullMaterialCost&&site.PlanRevision==profile.PlanRevision
                &&site.LegacyRefundRecipeVersion==0;
        }
        // A legacy refund version other than 0 stops all later checks. Only version 1 is accepted,
        // and only for a completed tower or tower-ceiling site saved at revision 0 with the full
        // material cost; its profile comes from LegacyStructureMaterials.
        if(site.LegacyRefundRecipeVersion!=0)
            return site.LegacyRefundRecipeVersion==1
                &&site.Phase==ConstructionCompletionPhase.Complete
                &&site.FullMaterialCost&&site.PlanRevision==0
                &&(site.ProfileCode is "tower" or "tower-ceiling")
                &&LegacyStructureMaterials.Profiles
                    .TryGetValue(site.ProfileCode,out profile);
        if(site.ProfileCode=="large-single-control"){
            profile=LargeSingleControls.Profile;
            return site.FullMaterialCost
                &&site.PlanRevision==profile.PlanRevision;
        }
        // Large-single sites may hold any revision from 0 up to the newest one for their kind. The
        // profile is assigned before the full-cost check, so it is set even when the result is
        // false.
        if(LargeSingleConstructionAssembly.TryKind(site.ProfileCode,out var largeKind)){
            if(site.PlanRevision<0
                ||site.PlanRevision>LargeSingleConstructionAssembly.Profiles[largeKind].PlanRevision)return false;
            profile=LargeSingleConstructionAssembly.For(site);
            return site.FullMaterialCost;
        }
        // Medium-loop sites likewise accept revisions from 0 up to the template's revision, but
        // only with the full material cost.
        if(MediumLoopConstructionProfiles.ByCode.TryGetValue(site.ProfileCode,out var mediumTemplate)){
            if(!site.FullMaterialCost
                ||site.PlanRevision<0
                ||site.PlanRevision>mediumTemplate.PlanRevision)return false;
            profile=MediumLoopConstructionProfiles.For(site);
            return true;
        }
        // Utility sites accept only revision 0 or 1, and the found profile must carry that same
        // revision.
        if(ConstructionUtilities.IsUtility(site.ProfileCode))
            return site.FullMaterialCost&&(site.PlanRevision==0||site.PlanRevision==1)
                &&ConstructionUtilities.For(site).TryGetValue(site.ProfileCode,out profile)
                &&profile.PlanRevision==site.PlanRevision;
        // Structure sites need a revision of 0 to 9 and an exact match with the profile's
        // revision. A site saved at revision 5 therefore succeeds only for codes that PlannerV6
        // re-stamps, such as station-underground. Without the full cost, Map returns All, so only
        // revision 0 can match.
        return site.PlanRevision >= 0 && site.PlanRevision <= 9
                && Map(site).TryGetValue(site.ProfileCode, out profile)
                && profile.PlanRevision == site.PlanRevision;
    }

    /// <summary>
    /// Strips the five-character "plan-" prefix and looks the rest up in the base catalogue; for
    /// example, "plan-tower" finds "tower". Paths without the prefix return false.
    /// </summary>
    internal static bool TryPlanningKit(string path,out ConstructionProfile profile){
        profile=null;
        return path.StartsWith("plan-",StringComparison.Ordinal)&&All.TryGetValue(path[5..],out profile);
    }
}
