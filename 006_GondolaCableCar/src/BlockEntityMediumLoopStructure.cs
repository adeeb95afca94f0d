/*
 * Represents one cell of a completed medium loop structure. Each cell stores the circuit id and
 * the serialized structure record, and only the cell at the structure's origin (the master) builds
 * client visuals. Configure or a tree load fills the record, RefreshWear takes roller wear from
 * the server's circuit record, and Rebuild creates renderers for the frame, each roller part and,
 * for integrated controls, a lever. Roller renderers call WheelAngle every frame, which caches
 * per-wheel directions for each circuit revision.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
namespace GondolaCableCar;
public class BlockEntityMediumLoopStructure:BlockEntity
{
    /// <summary>
    /// savedRecord holds the exact bytes that are saved and synced, while Structure is the
    /// validated copy, so invalid bytes can be kept while Structure stays null.
    /// </summary>
    private byte[]? savedRecord; private bool loadedFromTree; internal MediumLoopStructureRecord? Structure { get; private set; } internal bool HasSavedRecord=>savedRecord is not null;
    private ConstructionMaterialTextures? materials; private ClientMediumCircuitCache? clientCircuits; private LargeStructureRenderer? lever;
    /// <summary>
    /// Only the cell whose position and dimension equal the record's origin counts as master, so
    /// visuals and wear refresh run once per structure rather than once per cell.
    /// </summary>
    internal bool IsMaster=>Structure is {} s&&Pos.X==s.X&&Pos.Y==s.Y&&Pos.Z==s.Z&&Pos.dimension==s.Dimension;
    internal string CircuitId {get;private set;}=string.Empty;
    private readonly List<LargeStructureRenderer> renderers=[];
    /// <summary>
    /// int.MinValue never matches a real direction, so the first RefreshLever after a dispose
    /// always builds the lever.
    /// </summary>
    private int leverDirection=int.MinValue;
    private MediumWheelMotion wheelMotion=new();
    /// <summary>
    /// One direction per wheel index; six slots fit station kinds, the largest count WheelAngle
    /// fills.
    /// </summary>
    private readonly int[] wheelDirections=new int[6];
    private (string Circuit,long Revision)? wheelRevision;
    /// <summary>
    /// Stores a deep copy so later changes to the caller's wear state do not leak in, then
    /// re-serializes so saved and synced bytes carry the new wear; it does not mark the entity
    /// dirty.
    /// </summary>
    internal void SetWear(RollerWearState? wear)
    {
        if(Structure is null)return;
        Structure.RollerWear=wear?.DeepClone();
        savedRecord=SerializerUtil.Serialize(Structure);
    }
    private void RefreshWear()
    {
        if(Api is null||!IsMaster)return;
        if(Api.Side==EnumAppSide.Server)
        {
            MediumCircuitRecord? c=GondolaCableCarModSystem.For(Api)?.MediumCircuits?.FindStructure(Structure!.Id);
            // Adopts the circuit's id and its copy of this structure's wear, falling back to the
            // wear in the construction data; Single throws unless the circuit lists this structure
            // exactly once.
            if(c is not null){CircuitId=c.CircuitId;SetWear(c.Structures.Single(s=>s.Id==Structure!.Id).RollerWear??ConstructionWear.Read(Structure!.Construction));}
        }
        GondolaCableCarModSystem.For(Api)?.RollerWear?.RefreshMedium(this);
    }
    internal void Configure(string circuitId,MediumLoopStructureRecord record)
    {
        // Empty ids and records that do not match their construction site are rejected before any
        // state changes.
        if(string.IsNullOrEmpty(circuitId)||!Valid(record))throw new ArgumentException("Invalid completed medium loop block owner.");
        // Structure is a deep clone, so later edits to the passed record do not alter this entity;
        // Rebuild runs after RefreshWear because it reads the wear that call sets.
        CircuitId=circuitId;savedRecord=SerializerUtil.Serialize(record);Structure=Serializer.DeepClone(record);RefreshWear();Rebuild();MarkDirty(true);
    }
    /// <summary>
    /// A record is valid only when it matches its completed site: the kind follows from the profile
    /// code, and id, origin, dimension and heading equal the site's. The site must also be at least
    /// Phase3 and have a completion operation id.
    /// </summary>
    internal static bool Valid(MediumLoopStructureRecord? record)=>record?.Construction is {} site&&CompletedConstructionData.Valid(site)&&MediumLoopConstructionProfiles.TryKind(site.ProfileCode,out MediumLoopStructureKind kind)&&record.Kind==kind&&record.Id==site.SiteId&&record.X==site.X&&record.Y==site.Y&&record.Z==site.Z&&record.Dimension==site.Dimension&&record.Heading==site.Heading&&(int)site.Phase>=(int)ConstructionCompletionPhase.Phase3&&!string.IsNullOrEmpty(site.CompletionOperationId);
    /// <summary>
    /// Looks up this cell's offset from the site origin, e.g. position (105,64,20) with origin
    /// (100,64,20) gives (5,0,0); unmapped cells or a missing structure get no boxes.
    /// </summary>
    internal Cuboidf[] Boxes()=>Api is not null&&Structure?.Construction is {} site&&MediumLoopStructureAssets.Map(Api,site).TryGetValue(new(Pos.X-site.X,Pos.Y-site.Y,Pos.Z-site.Z),out Cuboidf[]? boxes)?boxes:[];
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        ConstructionConversionIntent.Loaded(this,loadedFromTree);
        if(api.Side==EnumAppSide.Server&&Structure is not null)GondolaCableCarModSystem.For(api)?.ConstructionSites?.ResumeReturn(Structure.Id);
        RefreshWear();Rebuild();
    }
    private void Rebuild()
    {
        // Disposing first means non-master cells and the server end up with no renderers.
        DisposeVisuals();
        if(!IsMaster||Api is not ICoreClientAPI client||Structure?.Construction is not {} site)return;
        Block sourceBlock=client.World.GetBlock(new("gondolacablecar","medium-loop-structure"))??throw new InvalidOperationException("Missing medium loop texture source.");
        BlockPos blockPosition=new(site.X,site.Y,site.Z,site.Dimension);
        try
        {
            ConstructionProfile profile=ConstructionProfiles.For(site);
            Shape shape=MediumLoopStructureAssets.Model(client,site).Built(profile.Stages.Select(s=>s.Code).ToHashSet(StringComparer.Ordinal));
            // With an integrated control, the static control groups are dropped because
            // RefreshLever draws a separate lever.
            if(MediumLoopControl.HasIntegrated(Structure))shape.Elements=shape.Elements.Where(e=>ConstructionShapeGroups.Group(site,e.Name) is not ("control" or "control-axle")).ToArray();
            shape=ConstructionMaterialShape.Prepare(shape,site,out Dictionary<string,ConstructionTextureBinding> material);
            materials=new(client,sourceBlock,material);
            // Rotation is minus heading times 45 degrees, so each heading step is an eighth turn.
            renderers.Add(new(client,blockPosition,blockPosition,"medium-loop-"+site.SiteId,-MediumLoopSiteGeometry.VisualHeading(site)*45,null,null,false,shape,sourceBlock,materials));
            foreach(ConstructionStage stage in profile.Stages.Where(s=>s.RollerCode is not null))
            {
                bool turnaround=MediumLoopGeometry.IsTurnaround(Structure.Kind);
                // Turnaround kinds use wheel 0; others take the number after the prefix, so
                // roller-3 gives index 3.
                int index=turnaround?0:int.Parse(stage.RollerCode!.AsSpan("roller-".Length),NumberStyles.Integer,CultureInfo.InvariantCulture);
                string rollerName=ConstructionStageGeometry.RollerShape(profile,stage);
                Shape rollerShape=Shape.TryGet(client,new AssetLocation("gondolacablecar","shapes/block/"+rollerName+".json"))??throw new InvalidOperationException("Missing medium roller mesh.");
                // A roller shows as broken only when the wear system exists and the record marks
                // that part broken.
                bool broken=GondolaCableCarModSystem.For(Api)?.RollerWear is not null&&Structure.RollerWear?.IsBroken(RollerWearCodec.PartCode(index))==true;
                using IEnumerator<MediumTowerGuides.RenderPart>parts=MediumTowerGuides.RenderParts(Structure,index,rollerShape).GetEnumerator();
                while(parts.MoveNext())
                {
                    MediumTowerGuides.RenderPart part=parts.Current;
                    // Broken rollers stay at angle 0, and turnaround parts get no pivot.
                    renderers.Add(new(client,blockPosition,blockPosition,rollerName+part.Name,-site.Heading*45,()=>broken?0:WheelAngle(index)*part.AngleScale,turnaround?null:part.Pivot,broken,part.Shape,sourceBlock,null));
                }
            }
            if(MediumLoopControl.HasIntegrated(Structure))
            {
                // Subscribes once, so circuit changes update the lever without a full rebuild.
                if(clientCircuits is null){clientCircuits=GondolaCableCarModSystem.For(client)?.ClientMediumCircuits;if(clientCircuits is not null)clientCircuits.Changed+=RefreshLever;}
                RefreshLever();
            }
        }
        catch{DisposeVisuals();throw;}
    }
    private float WheelAngle(int index)
    {
        if(Structure is null)return 0;
        ClientMediumCircuitCache? cache=GondolaCableCarModSystem.For(Api)?.ClientMediumCircuits;
        MediumCircuitRecord? circuit=cache?.FindStructure(Structure.Id);
        if(circuit is null)return 0;
        // Directions are recomputed only when the circuit id or revision changes: one wheel for
        // turnarounds, six for stations, two otherwise. Without a visual path all stay 0 and the
        // wheels stand still.
        if(wheelRevision!=(circuit.CircuitId,circuit.Revision)){wheelRevision=(circuit.CircuitId,circuit.Revision);Array.Clear(wheelDirections);SmallCircuitPath? path=cache!.VisualPath(circuit);if(path is not null)for(int i=0;i<(MediumLoopGeometry.IsTurnaround(Structure.Kind)?1:MediumLoopGeometry.IsStation(Structure.Kind)?6:2);i++)wheelDirections[i]=MediumWheelMotion.Direction(path,Structure,i);}
        double time=wheelMotion.Advance(Api!.World.ElapsedMilliseconds,circuit.Speed,circuit.MotionPaused);
        double pitch=MediumLoopGeometry.IsTurnaround(Structure.Kind)?4:0.375;
        // The angle is motion time times direction over pitch, e.g. time 1.5 with direction 1 and
        // pitch 0.375 gives 4; turnarounds use pitch 4 and turn more slowly.
        return (float)(time*wheelDirections[index]/pitch);
    }
    private void RefreshLever()
    {
        if(!IsMaster||Structure is null||!MediumLoopControl.HasIntegrated(Structure)||Api is not ICoreClientAPI client)return;
        // Without a matching circuit the direction is 0; an unchanged direction with an existing
        // lever needs no work.
        int direction=clientCircuits?.FindStructure(Structure.Id)?.Direction??0;if(leverDirection==direction&&lever is not null)return;
        Shape shape=MediumLoopControl.LeverShape(direction,name=>Shape.TryGet(client,new("gondolacablecar","shapes/block/"+name+".json"))??throw new InvalidOperationException("Missing standard control shape."));
        Block texture=client.World.GetBlock(new("gondolacablecar","ceilingstationcontrol-north-neutral"))??throw new InvalidOperationException("Missing standard control textures.");
        lever?.Dispose();lever=new(client,Pos,Pos,"medium-loop-lever-"+Structure.Id,-Structure.Heading*45,null,null,false,shape,texture,null);leverDirection=direction;
    }
    public override void ToTreeAttributes(ITreeAttribute tree){base.ToTreeAttributes(tree);WriteOwnership(tree);}
    /// <summary>
    /// Writes a copy of the bytes, so the tree does not share the array this entity keeps.
    /// </summary>
    internal void WriteOwnership(ITreeAttribute tree){tree.SetString("mediumCircuitId",CircuitId);if(savedRecord is not null)tree.SetBytes("mediumLoopStructure",(byte[])savedRecord.Clone());}
    public override void FromTreeAttributes(ITreeAttribute tree,IWorldAccessor worldAccessForResolve)
    {
        // The key is taken before loading, so visuals rebuild only when something they show has
        // changed.
        string key=WearVisualKey();
        loadedFromTree=true;
        base.FromTreeAttributes(tree,worldAccessForResolve);
        string circuit=tree.GetString("mediumCircuitId",string.Empty);
        byte[]? data=tree.GetBytes("mediumLoopStructure");
        // The same circuit with identical bytes, or no bytes on both sides, leaves nothing to
        // reload, so a resync does not touch wear or visuals.
        if(circuit==CircuitId&&(data is null&&savedRecord is null||data is not null&&savedRecord is not null&&data.AsSpan().SequenceEqual(savedRecord)))return;
        CircuitId=circuit;savedRecord=data is null?null:(byte[])data.Clone();Structure=null;
        // Bad or unreadable data stays in savedRecord and is written back on save, but Structure
        // stays null and the error is logged.
        if(data is not null)try{MediumLoopStructureRecord? r=SerializerUtil.Deserialize<MediumLoopStructureRecord>(data);if(Valid(r))Structure=r;else Api?.Logger.Error("[GondolaCableCar] Invalid medium loop block receipt retained at {0}.",Pos);}catch(Exception exception){Api?.Logger.Error("[GondolaCableCar] Medium loop block data retained at {0}: {1}",Pos,exception.Message);}
        RefreshWear();if(key!=WearVisualKey())Rebuild();
    }
    /// <summary>
    /// Combines construction wear visuals, origin, dimension, circuit id and the broken roller
    /// mask; it is empty without a structure.
    /// </summary>
    private string WearVisualKey()=>Structure?.Construction is {} site?ConstructionWear.VisualKey(site)+"|"+site.X+"|"+site.Y+"|"+site.Z+"|"+site.Dimension+"|"+CircuitId+"|"+GondolaRollerWear.BrokenMask(Structure.RollerWear):string.Empty;
    /// <summary>
    /// Returning true keeps the default block mesh out of the chunk, leaving drawing to the
    /// renderers.
    /// </summary>
    public override bool OnTesselation(ITerrainMeshPool mesher,ITesselatorAPI tesselator)=>true;
    /// <summary>
    /// Also resets wheel motion and the revision cache, so the next WheelAngle starts fresh.
    /// </summary>
    private void DisposeVisuals(){foreach(LargeStructureRenderer renderer in renderers)renderer.Dispose();renderers.Clear();materials?.Dispose();materials=null;lever?.Dispose();lever=null;leverDirection=int.MinValue;wheelMotion=new();wheelRevision=default;}
    private void Unsubscribe(){if(clientCircuits is not null)clientCircuits.Changed-=RefreshLever;clientCircuits=null;}
    /// <summary>
    /// Unsubscribing first stops circuit change events from recreating a lever after unload.
    /// </summary>
    public override void OnBlockUnloaded(){Unsubscribe();DisposeVisuals();base.OnBlockUnloaded();GondolaCableCarModSystem.For(Api)?.RollerWear?.Detach(this);}
    public override void OnBlockRemoved(){Unsubscribe();DisposeVisuals();base.OnBlockRemoved();GondolaCableCarModSystem.For(Api)?.RollerWear?.Detach(this);}
}
