/*
 * Wraps one Vanilla workplace block entity (anvil, forge, firepit, bloomery, quern, oven, mold
 * rack, tool or ingot mold, container or cable extruder) so it can live inside a cabin module with
 * no world position. The constructor checks the block against the requested kind, builds a private
 * subclass that sends MarkDirty to the LargeWorkshopBoundary and refuses tick listeners, then sets
 * private fields through HarmonyLib so the entity works at the module-local origin. Save writes a
 * versioned tree of native state, pending returns and per-kind clocks, and Restore validates that
 * tree, rebuilds through the constructor and loads it back. Processing is driven from outside
 * through the Advance methods, and InventoryProcessingRevision goes up when that processing
 * changes inventory contents.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Native Vanilla behavior bound to a testable mobile workshop boundary.</summary>
internal sealed class LargeNativeWorkplace
{
    /// <summary>
    /// Highest calendar TotalHours seen by RecordFirepitClock; Math.Max keeps it from moving
    /// backward, and Restore rejects negative or non-finite saved values.
    /// </summary>
    internal double FirepitLastHours { get; private set; }
    /// <summary>
    /// Real seconds per game hour at the last record, or 0 when the calendar speed is not finite or
    /// not positive. Example: SpeedOfTime 60 and CalendarSpeedMul 0.5 give speed 30, so 3600/30 =
    /// 120.
    /// </summary>
    internal double FirepitSecondsPerHour { get; private set; }
    /// <summary>
    /// Counter that goes up whenever externally driven processing changes inventory; the checked
    /// additions throw OverflowException instead of wrapping.
    /// </summary>
    internal long InventoryProcessingRevision { get; private set; }
    /// <summary>
    /// Delegate bound once to the non-public OnBurnTick, so a burn step can run with an explicit dt
    /// even though the mobile firepit refuses tick listeners.
    /// </summary>
    private static readonly System.Action<BlockEntityFirepit,float> FirepitStep =
        AccessTools.Method(typeof(BlockEntityFirepit),"OnBurnTick").CreateDelegate<System.Action<BlockEntityFirepit,float>>();
    /// <summary>
    /// Delegate to the non-public SetDialogValues, which fills the given tree with the firepit's
    /// dialog values.
    /// </summary>
    private static readonly System.Action<BlockEntityFirepit,ITreeAttribute> FirepitDialogValues =
        AccessTools.Method(typeof(BlockEntityFirepit),"SetDialogValues").CreateDelegate<System.Action<BlockEntityFirepit,ITreeAttribute>>();
    /// <summary>
    /// Direct reference to the anvil's private returnOnCancelStack; Save reads it and Restore
    /// assigns it.
    /// </summary>
    private static readonly AccessTools.FieldRef<BlockEntityAnvil,ItemStack> AnvilInput =
        AccessTools.FieldRefAccess<BlockEntityAnvil,ItemStack>("returnOnCancelStack");
    public LargeWorkshopBoundary Boundary { get; }
    public BlockEntity Native { get; }
    public LargeHouseModuleKind Kind { get; }

    /// <summary>Preserved molten metal and arbitrary Vanilla mold save state.</summary>
    private TreeAttribute preservedMoldState;

    /// <summary>
    /// Precondition: block must match kind, and for Container kind containerStack must hold that
    /// same block and count as a container; anything else throws ArgumentException before any state
    /// is built.
    /// </summary>
    public LargeNativeWorkplace(ICoreAPI api, Guid cabin, Guid module, LargeHouseModuleKind kind,
        Block block, ItemStack containerStack = null)
    {
        // CableExtruder needs the exact type and canonical code; Container compares block ids.
        // Other kinds need the "game" domain, with Anvil, Forge and Firepit accepting subclasses
        // (is) and the rest requiring the exact type. Any other kind value, such as -1 from a bad
        // save, hits _=>false.
        bool supported = kind == LargeHouseModuleKind.CableExtruder
            ? block.GetType() == typeof(BlockCableExtruder) && block.Code==BlockCableExtruder.CanonicalCode
            : kind==LargeHouseModuleKind.Container
                ? containerStack?.Block?.Id==block.Id&&LargeContainerFurniture.IsContainer(containerStack)
            : block.Code?.Domain=="game"&&(kind switch
            {
                LargeHouseModuleKind.Anvil=>block is BlockAnvil,
                LargeHouseModuleKind.Forge=>block is BlockForge,
                LargeHouseModuleKind.Firepit=>block is BlockFirepit,
                LargeHouseModuleKind.Bloomery=>block.GetType()==typeof(BlockBloomery),
                LargeHouseModuleKind.Quern=>block.GetType()==typeof(BlockQuern),
                LargeHouseModuleKind.Oven=>block.GetType()==typeof(BlockClayOven),
                LargeHouseModuleKind.MoldRack=>block.GetType()==typeof(BlockMoldRack),
                LargeHouseModuleKind.ToolMold=>block.GetType()==typeof(BlockToolMold),
                LargeHouseModuleKind.IngotMold=>block.GetType()==typeof(BlockIngotMold),
                _=>false,
            });
        if(!supported) throw new ArgumentException("Only supported Vanilla workplace blocks are accepted.");
        Kind=kind;
        // Boundary must exist before Native because each mobile subclass stores it for MarkDirty.
        Boundary=new(api,cabin,module,block);
        // Firepit kind reaches the default arm; validation has already rejected every kind not
        // listed in both switches.
        Native=kind switch
        {
            LargeHouseModuleKind.Anvil=>new MobileAnvil(Boundary),
            LargeHouseModuleKind.Forge=>new MobileForge(Boundary),
            LargeHouseModuleKind.Container=>new LargeNativeContainer(Boundary,containerStack),
            LargeHouseModuleKind.Bloomery=>new MobileBloomery(Boundary),
            LargeHouseModuleKind.Quern=>new MobileQuern(Boundary),
            LargeHouseModuleKind.CableExtruder=>new MobileExtruder(Boundary),
            LargeHouseModuleKind.Oven=>new MobileOven(Boundary),
            LargeHouseModuleKind.MoldRack=>new MobileMoldRack(Boundary),
            LargeHouseModuleKind.ToolMold=>new MobileToolMold(Boundary),
            LargeHouseModuleKind.IngotMold=>new MobileIngotMold(Boundary),
            _=>new MobileFirepit(Boundary),
        };
        // Nothing places this entity in a world, so block, origin position and API are set by
        // hand, and the boundary gets a back-reference to its owner.
        Native.Block=block;
        Native.Pos=new(0,0,0);
        Native.Api=Boundary.Api;
        Boundary.Owner=Native;
        if(Native is BlockEntityBloomery bloomery)
        {
            // The bloomery's inventory is reached through LargeBloomeryFurniture and needs the API
            // set the same way as ordinary container inventories.
            LargeBloomeryFurniture.Inventory(bloomery).Api=Boundary.Api;
            AccessTools.Field(typeof(BlockEntityBloomery),"ownFacing").SetValue(bloomery,BlockFacing.NORTH);
        }
        if(Native is BlockEntityContainer container)
        {
            container.Inventory.Api=Boundary.Api;
            // Setting className and instanceID gives the inventory an id unique to this cabin and
            // module; the "N" format writes each Guid as 32 hex digits without hyphens.
            AccessTools.Field(typeof(InventoryBase),"className").SetValue(container.Inventory,"gccworkplace");
            AccessTools.Field(typeof(InventoryBase),"instanceID").SetValue(container.Inventory,
                cabin.ToString("N")+"/"+module.ToString("N"));
        }
        if(Native is BlockEntityFirepit firepit)
        {
            // The smelting inventory's private pos is set to the same origin Pos object as the
            // entity.
            AccessTools.Field(typeof(InventorySmelting),"pos").SetValue(firepit.Inventory,Native.Pos);
            // Seeds the firepit clock from the current calendar; Restore then overwrites it with
            // saved values when they exist.
            RecordFirepitClock();
        }
        // The forge's processing state starts at the current calendar hour.
        if(Native is BlockEntityForge forge) LargeForgeProcessing.Initialize(forge,api.World.Calendar.TotalHours);
        if(Native is BlockEntityOven oven)
        {
            AccessTools.Field(typeof(BlockEntityOven),"rotationDeg").SetValue(oven,90);
            LargeOvenProcessing.Initialize(this);
        }
        // The three mold kinds get extra setup from LargeMoldFurniture; containerStack is null
        // here when called from Restore.
        if(kind is LargeHouseModuleKind.MoldRack or LargeHouseModuleKind.ToolMold or LargeHouseModuleKind.IngotMold)
            LargeMoldFurniture.Prepare(this,containerStack);
    }

    /// <summary>Captures Vanilla occupancy and native state without changing real workplace ownership.</summary>
    public TreeAttribute Save()
    {
        // Restore accepts only version 1, and kind plus block code are what it uses to rebuild the
        // same entity type.
        TreeAttribute tree=new(); tree.SetInt("version",1); tree.SetInt("kind",(int)Kind);
        tree.SetString("block",Boundary.Block.Code.ToString());
        // For tool and ingot molds restored earlier, the saved tree starts from a copy of the
        // loaded state and ToTreeAttributes overwrites it, so keys the entity does not write
        // itself carry over into the next save.
        TreeAttribute native=preservedMoldState==null?new():(TreeAttribute)preservedMoldState.Clone();
        Native.ToTreeAttributes(native); tree["native"]=native;
        // Vanilla keeps the workpiece in this private field until it creates the inventory stack after cancellation.
        if(Native is BlockEntityAnvil anvil && anvil.WorkItemStack!=null && anvil.SelectedRecipeId<0)
            tree.SetItemstack("anvilInput",AnvilInput(anvil)?.Clone());
        // Restore requires this returns subtree and fails the whole load without it.
        tree["returns"]=Boundary.SaveReturns();
        if(Native is BlockEntityForge forge) tree.SetFloat("forgeOxygen",LargeForgeProcessing.Air(forge));
        // The firepit clock is saved only for Firepit kind, matching the only kind Restore reads
        // it for.
        if(Kind==LargeHouseModuleKind.Firepit)
        {
            tree.SetDouble("firepitLastHours",FirepitLastHours);
            tree.SetDouble("firepitSecondsPerHour",FirepitSecondsPerHour);
        }
        if(Native is BlockEntityOven) LargeOvenProcessing.SaveClock(this,tree);
        return tree;
    }

    /// <summary>
    /// Firepit and quern values are written into one fresh tree, while the extruder replaces it
    /// with its own; other kinds return an empty tree.
    /// </summary>
    internal TreeAttribute CaptureDialogValues()
    {
        TreeAttribute values=new();
        if(Native is BlockEntityFirepit firepit) FirepitDialogValues(firepit,values);
        if(Native is BlockEntityQuern quern) LargeQuernFurniture.Dialog(quern,values);
        if(Native is BlockEntityCableExtruder extruder) values=extruder.DialogValues();
        return values;

    }
    /// <summary>Applies consecutive native firepit turns at load without reading the player-visible clock.</summary>
    public void AdvanceLoadedFirepit(float seconds)
    {
        // Rejects non-firepit workplaces and NaN, infinite, zero or negative seconds with
        // ArgumentOutOfRangeException.
        if(Native is not BlockEntityFirepit firepit||!float.IsFinite(seconds)||seconds<=0)
            throw new ArgumentOutOfRangeException(nameof(seconds));
        // Only a change in fuel stack size counts as an inventory change here; changes to other
        // slots during the step do not bump the revision.
        int previous=firepit.fuelSlot.StackSize; FirepitStep(firepit,seconds);
        if(firepit.fuelSlot.StackSize!=previous)InventoryProcessingRevision=checked(InventoryProcessingRevision+1);
        // The clock is recorded after the step, so FirepitLastHours reflects the time at which the
        // step was applied.
        RecordFirepitClock(); Boundary.MarkChanged();
    }
    /// <summary>
    /// Runs one burn step with no input check, revision bump or clock record; a non-firepit Native
    /// throws InvalidCastException at the cast.
    /// </summary>
    internal void AdvanceFirepitEvent(float seconds)=>FirepitStep((BlockEntityFirepit)Native,seconds);
    internal void RecordFirepitClock()
    {
        IGameCalendar calendar=Boundary.World.Calendar;
        FirepitLastHours=Math.Max(FirepitLastHours,calendar.TotalHours);
        // Product of the two calendar multipliers as a double, feeding the seconds-per-hour
        // figure.
        double speed=(double)calendar.SpeedOfTime*(double)calendar.CalendarSpeedMul;
        FirepitSecondsPerHour=double.IsFinite(speed)&&speed>0?3600/speed:0;
    }
    /// <summary>
    /// Forge time advancement is delegated to LargeForgeProcessing, which receives this workplace
    /// and the target hour.
    /// </summary>
    public bool AdvanceForge(double totalHours)=>LargeForgeProcessing.Advance(this,totalHours);
    internal void AdvanceContainerFood()
    {
        // Only the custom container's AdvanceFood result decides whether the revision goes up.
        if(Native is LargeNativeContainer nativeContainer&&nativeContainer.AdvanceFood())
            InventoryProcessingRevision=checked(InventoryProcessingRevision+1);
    }
    internal void AdvanceFirepitFood()
    {
        // Runs only for firepits, ovens and querns that are also BlockEntityContainer; every other
        // workplace returns without work.
        if(Native is not BlockEntityContainer container||Native is not
           (BlockEntityFirepit or BlockEntityOven or BlockEntityQuern)) return;
        bool changed=false;
        foreach(ItemSlot slot in container.Inventory)
        {
            if(slot.Empty) continue;
            ItemStack stack=slot.Itemstack;
            // Count, item code and servings are captured before the update so any change it makes
            // can be detected afterward.
            int count=stack.StackSize; AssetLocation code=stack.Collectible!.Code;
            float servings=stack.Attributes.GetFloat("quantityServings");
            // The transition update can empty the slot or replace its stack, so the check below
            // rereads slot.Itemstack instead of using the old reference.
            stack.Collectible.UpdateAndGetTransitionStates(Boundary.World,slot);
            if(slot.Empty||slot.StackSize!=count||slot.Itemstack.Collectible!.Code!=code||
               slot.Itemstack.Attributes.GetFloat("quantityServings")!=servings)
            {changed=true; slot.MarkDirty();}
        }
        // One bump covers any number of changed slots in a single pass.
        if(changed)InventoryProcessingRevision=checked(InventoryProcessingRevision+1);
    }

    public static LargeNativeWorkplace Restore(ICoreAPI api, Guid cabin, Guid module, TreeAttribute saved)
    {
        // The save must be version 1 and hold both the native and returns subtrees, otherwise it
        // is rejected as incomplete.
        if(saved.GetInt("version",0)!=1||saved.GetTreeAttribute("native") is not TreeAttribute native||
           saved.GetTreeAttribute("returns") is not TreeAttribute returns)
            throw new InvalidOperationException("Incomplete mobile workplace save.");
        string code=saved.GetString("block",""); if(string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Missing workplace block identity.");
        Block block=api.World.GetBlock(new AssetLocation(code))??throw new InvalidOperationException("Workplace block is unavailable.");
        // A missing kind reads as -1, which the constructor rejects with ArgumentException.
        LargeHouseModuleKind kind=(LargeHouseModuleKind)saved.GetInt("kind",-1);
        // A container's item stack is read from the native tree's "bag" entry and must resolve in
        // this world before construction.
        ItemStack containerStack=kind==LargeHouseModuleKind.Container?native.GetItemstack("bag")?.Clone():null;
        if(kind==LargeHouseModuleKind.Container&&(containerStack==null||!containerStack.ResolveBlockOrItem(api.World)))
            throw new InvalidOperationException("Mobile container item is unavailable.");
        LargeNativeWorkplace workplace=new(api,cabin,module,kind,block,containerStack);
        // The saved inventory must have exactly as many slots as the freshly built entity; the
        // custom container is exempt from this check.
        if(workplace.Native is BlockEntityContainer expected&&workplace.Native is not LargeNativeContainer&&VirtualTransportRecoveryPlan.ReadInventory(native.GetTreeAttribute("inventory"),api.World).Count!=expected.Inventory.Count)
            throw new InvalidOperationException("Mobile workplace inventory size differs from its native definition.");
        // The workpiece is resolved on a clone, so the saved tree is left untouched if resolution
        // fails or changes the stack.
        if(workplace.Native is BlockEntityAnvil && native.GetItemstack("workItemStack") is {} workpiece &&
           (workpiece.StackSize<=0||!workpiece.Clone().ResolveBlockOrItem(api.World)))
            throw new InvalidOperationException("Anvil workpiece is unavailable.");
        // The bloomery's slots are read from the native root rather than an inventory subtree, and
        // their count must match.
        if(workplace.Native is BlockEntityBloomery bloomery && VirtualTransportRecoveryPlan.ReadInventory(native,api.World).Count!=LargeBloomeryFurniture.Inventory(bloomery).Count)
            throw new InvalidOperationException("Invalid mobile bloomery inventory.");
        // Mold state is copied before FromTreeAttributes, so Save can later start from it.
        if(kind is LargeHouseModuleKind.ToolMold or LargeHouseModuleKind.IngotMold)
            workplace.preservedMoldState=(TreeAttribute)native.Clone();
        workplace.Native.FromTreeAttributes(native.Clone(),workplace.Boundary.World);
        if(workplace.Native is BlockEntityForge loadedForge)
            LargeForgeProcessing.RestoreAir(loadedForge,saved.GetFloat("forgeOxygen"));
        // The pending anvil input is restored only after FromTreeAttributes, which would otherwise
        // overwrite the private field, and it must resolve or the load fails.
        if(workplace.Native is BlockEntityAnvil anvil && saved.GetItemstack("anvilInput") is {} input)
        {
            ItemStack restored=input.Clone();
            if(!restored.ResolveBlockOrItem(workplace.Boundary.World))
                throw new InvalidOperationException("Anvil input is unavailable.");
            AnvilInput(anvil)=restored;
        }
        // After loading, the position must still be the module origin in dimension 0; any other
        // value rejects the save.
        if(workplace.Native.Pos.X!=0||workplace.Native.Pos.Y!=0||workplace.Native.Pos.Z!=0||workplace.Native.Pos.dimension!=0)
            throw new InvalidOperationException("Saved workplace is not module-local.");
        // AfterBlocksLoaded runs only after the native state is loaded, so it sees the restored
        // stacks.
        if(workplace.Native is BlockEntityContainer containerOwner)
            containerOwner.Inventory.AfterBlocksLoaded(workplace.Boundary.World);
        if(workplace.Native is BlockEntityBloomery restoredBloomery)
            LargeBloomeryFurniture.Inventory(restoredBloomery).AfterBlocksLoaded(workplace.Boundary.World);
        workplace.Boundary.RestoreReturns(returns);
        if(workplace.Kind==LargeHouseModuleKind.Firepit)
        {
            // Missing keys fall back to the values RecordFirepitClock set in the constructor, and
            // both values are then checked for finiteness and sign.
            workplace.FirepitLastHours=saved.GetDouble("firepitLastHours",workplace.FirepitLastHours);
            workplace.FirepitSecondsPerHour=saved.GetDouble("firepitSecondsPerHour",workplace.FirepitSecondsPerHour);
            if(!double.IsFinite(workplace.FirepitLastHours)||workplace.FirepitLastHours<0||
               !double.IsFinite(workplace.FirepitSecondsPerHour)||workplace.FirepitSecondsPerHour<0)
                throw new InvalidOperationException("Invalid mobile firepit processing clock.");
        }
        // The oven's clock is restored last, after its native state has been loaded.
        if(workplace.Native is BlockEntityOven) LargeOvenProcessing.RestoreClock(workplace,saved);
        return workplace;
    }

    /// <summary>
    /// Each mobile subclass sends MarkDirty to the boundary instead of the world and throws on
    /// RegisterGameTickListener, so any code path that would schedule a world tick fails at once
    /// and processing happens only through calls from the cabin.
    /// </summary>
    private sealed class MobileBloomery : BlockEntityBloomery
    {
        private LargeWorkshopBoundary boundary; public MobileBloomery(LargeWorkshopBoundary boundary)=>this.boundary=boundary;
        public override void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) => boundary.MarkChanged();
        public override long RegisterGameTickListener(System.Action<float> tick, int interval, int offset = 0) =>
            throw new InvalidOperationException("Mobile bloomery is scheduled by its cabin.");
    }

    private sealed class MobileQuern : BlockEntityQuern
    {
        private LargeWorkshopBoundary boundary; public MobileQuern(LargeWorkshopBoundary boundary)=>this.boundary=boundary;
        public override void MarkDirty(bool redrawOnClient=false, IPlayer skipPlayer=null)=>boundary.MarkChanged();
        public override long RegisterGameTickListener(System.Action<float> tick,int interval,int offset=0)=>
            throw new InvalidOperationException("Mobile querns are scheduled by their cabin.");
    }

    /// <summary>
    /// The extruder has no listener of its own; its work depends on being driven by the cabin.
    /// </summary>
    private sealed class MobileExtruder : BlockEntityCableExtruder
    {
        private LargeWorkshopBoundary boundary; public MobileExtruder(LargeWorkshopBoundary boundary)=>this.boundary=boundary;
        public override void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) => boundary.MarkChanged();
        public override long RegisterGameTickListener(System.Action<float> tick, int interval, int offset = 0) =>
            throw new InvalidOperationException("Mobile extruders wait for the cabin drivetrain.");
    }

    private sealed class MobileOven : BlockEntityOven
    {
        private LargeWorkshopBoundary boundary; public MobileOven(LargeWorkshopBoundary boundary)=>this.boundary=boundary;
        public override void MarkDirty(bool redrawOnClient=false,IPlayer skipPlayer=null)=>boundary.MarkChanged();
        public override long RegisterGameTickListener(System.Action<float> tick,int interval,int offset=0)=>
            throw new InvalidOperationException("Mobile ovens are scheduled by their cabin.");
    }

    /// <summary>
    /// Mold racks and both mold kinds follow the same pattern: boundary change notification and no
    /// world listeners.
    /// </summary>
    private sealed class MobileMoldRack : BlockEntityMoldRack
    {
        private LargeWorkshopBoundary boundary;
        public MobileMoldRack(LargeWorkshopBoundary boundary)=>this.boundary=boundary;
        public override void MarkDirty(bool redrawOnClient=false,IPlayer skipPlayer=null)=>boundary.MarkChanged();
        public override long RegisterGameTickListener(System.Action<float> tick,int interval,int offset=0)=>
            throw new InvalidOperationException("Mobile mold racks do not own world listeners.");
    }

    private sealed class MobileToolMold : BlockEntityToolMold
    {
        private LargeWorkshopBoundary boundary;
        public MobileToolMold(LargeWorkshopBoundary boundary)=>this.boundary=boundary;
        public override void MarkDirty(bool redrawOnClient=false,IPlayer skipPlayer=null)=>boundary.MarkChanged();
        public override long RegisterGameTickListener(System.Action<float> tick,int interval,int offset=0)=>
            throw new InvalidOperationException("Mobile molds do not own world listeners.");
    }

    private sealed class MobileIngotMold : BlockEntityIngotMold
    {
        private LargeWorkshopBoundary boundary;
        public MobileIngotMold(LargeWorkshopBoundary boundary)=>this.boundary=boundary;
        public override void MarkDirty(bool redrawOnClient=false,IPlayer skipPlayer=null)=>boundary.MarkChanged();
        public override long RegisterGameTickListener(System.Action<float> tick,int interval,int offset=0)=>
            throw new InvalidOperationException("Mobile molds do not own world listeners.");
    }

    private sealed class MobileAnvil:BlockEntityAnvil
    {
        private LargeWorkshopBoundary boundary;
        public MobileAnvil(LargeWorkshopBoundary boundary)=>this.boundary=boundary;
        public override void MarkDirty(bool redrawOnClient=false,IPlayer skipPlayer=null)=>boundary.MarkChanged();
        public override long RegisterGameTickListener(System.Action<float> onGameTick,int interval,
            int initialDelayOffsetMs=0)=>throw new InvalidOperationException("Mobile workplaces are scheduled by their cabin.");
    }
    /// <summary>
    /// The forge's time passes only through AdvanceForge, since listener registration throws.
    /// </summary>
    private sealed class MobileForge:BlockEntityForge
    {
        private LargeWorkshopBoundary boundary;
        public MobileForge(LargeWorkshopBoundary boundary)=>this.boundary=boundary;
        public override void MarkDirty(bool redrawOnClient=false,IPlayer skipPlayer=null)=>boundary.MarkChanged();
        public override long RegisterGameTickListener(System.Action<float> onGameTick,int interval,
            int initialDelayOffsetMs=0)=>throw new InvalidOperationException("Mobile workplaces are scheduled by their cabin.");
    }
    /// <summary>
    /// The firepit burns only through the OnBurnTick delegate in AdvanceLoadedFirepit and
    /// AdvanceFirepitEvent.
    /// </summary>
    private sealed class MobileFirepit:BlockEntityFirepit
    {
        private LargeWorkshopBoundary boundary;
        public MobileFirepit(LargeWorkshopBoundary boundary)=>this.boundary=boundary;
        public override void MarkDirty(bool redrawOnClient=false,IPlayer skipPlayer=null)=>boundary.MarkChanged();
        public override long RegisterGameTickListener(System.Action<float> onGameTick,int interval,
            int initialDelayOffsetMs=0)=>throw new InvalidOperationException("Mobile workplaces are scheduled by their cabin.");
    }
}
