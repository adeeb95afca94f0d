/*
 * Connects the cable car's roller wheels to an external part-wear mod. Create patches that mod's
 * registry, decay, decal and block-info methods. Attach then gives each qualifying block entity
 * one native part behavior per roller location from Locations. The cable car keeps its own copy of
 * the wear in a RollerWearState on each owner type: Restore pushes that state into the native
 * behaviors, and Capture reads them back after every native decay update on the server, stores the
 * result with SetState and passes it on through Publish. Write, Read and the kit methods carry the
 * state through saves and dropped items, and Exchange swaps a worn wheel for the one in the
 * player's hand.
 */
namespace GondolaCableCar;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Datastructures;

internal sealed class GondolaRollerWear
{
    /// <summary>
    /// Attribute key used in block entity trees and also in kit stack attributes.
    /// </summary>
    internal const string SaveKey = "gondolaRollerWear";
    private readonly NativeRollerWear native;
    private readonly ICoreAPI api;
    /// <summary>
    /// Maps each bound block entity to its native behaviors. The table is weak, so an entry never
    /// keeps an unloaded block entity alive.
    /// </summary>
    private readonly ConditionalWeakTable<BlockEntity, Binding> bindings = new();
    /// <summary>
    /// Set after the first capture failure so later failures are not logged again.
    /// </summary>
    private bool warned;
    /// <summary>
    /// The info view that Info is rendering on this thread right now; AllowInfo lets this behavior
    /// through even on cable car owners.
    /// </summary>
    [ThreadStatic] private static BlockEntityBehavior? activeInfoView;
    private GondolaRollerWear(ICoreAPI api, NativeRollerWear native)
    {
        this.api = api;
        this.native = native;
    }
    /// <summary>
    /// Returns null if the wear mod is disabled, its part type cannot be resolved, or any lifecycle
    /// method is missing. Every check comes before the first Patch call, so a null result leaves
    /// the mod unpatched.
    /// </summary>
    internal static GondolaRollerWear? Create(ICoreAPI api, Harmony harmony)
    {
        if (!api.ModLoader.IsModEnabled("wearandtear")) return null;
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "wearandtear");
        if (assembly is null || !NativeRollerWear.TryResolve(assembly, out var type, out _))
        {
            api.Logger.Error("[GondolaCableCar] Wear and Tear roller integration unavailable: incompatible native part API.");
            return null;
        }
        var register = AccessTools.Method(assembly.GetType("WearAndTear.Code.AutoRegistry.AutoPartRegistry"), "Register");
        var controller = assembly.GetType("WearAndTear.Code.Behaviours.PartController")!;
        var decay = AccessTools.Method(controller, "UpdateDecay");
        var queue = AccessTools.Method(controller, "QueueDecalUpdate");
        if (register is null || decay is null || queue is null)
        {
            api.Logger.Error("[GondolaCableCar] Wear and Tear roller integration unavailable: native lifecycle API changed.");
            return null;
        }
        harmony.Patch(register, prefix: new HarmonyMethod(typeof(GondolaRollerWear), nameof(AutoRegister)));
        harmony.Patch(decay, postfix: new HarmonyMethod(typeof(GondolaRollerWear), nameof(AfterDecay)));
        harmony.Patch(queue, prefix: new HarmonyMethod(typeof(GondolaRollerWear), nameof(QueueDecals)));
        // GetBlockInfo is patched on both the controller and the part type, but only where the
        // method found is declared in the mod's own assembly; a method inherited from another
        // assembly is left alone.
        foreach (var declared in new[] { controller, assembly.GetType("WearAndTear.Code.Behaviours.Part")! })
        {
            var info = AccessTools.Method(declared, "GetBlockInfo");
            if (info?.DeclaringType?.Assembly == assembly)
                harmony.Patch(info, prefix: new HarmonyMethod(typeof(GondolaRollerWear), nameof(AllowInfo)));
        }
        return new(api, type);
    }
    /// <summary>
    /// Harmony prefix: returning false skips automatic part registration for blocks in this mod's
    /// domain, whose parts are added by Attach instead.
    /// </summary>
    internal static bool AutoRegister(Block __0) => __0.Code?.Domain != "gondolacablecar";
    /// <summary>
    /// Returns false for the five cable car block entity types, which skips the native decal update
    /// for them; every other owner keeps the native behavior.
    /// </summary>
    private static bool QueueDecals(BlockEntityBehavior __instance) => !(__instance.Blockentity is BlockEntityCableNode or BlockEntitySmallStructure
        or BlockEntityConstructionSite or BlockEntityMediumLoopStructure or BlockEntityLargeSingleStructure);
    /// <summary>
    /// Lets GetBlockInfo run for non-cable-car owners, or for the single info view that Info is
    /// rendering; on cable car owners the native block info is otherwise suppressed.
    /// </summary>
    private static bool AllowInfo(BlockEntityBehavior __instance) => ReferenceEquals(__instance, activeInfoView) || QueueDecals(__instance);
    /// <summary>
    /// Postfix on the native decay update. On the server it copies the freshly decayed part state
    /// back into the owner's RollerWearState.
    /// </summary>
    private static void AfterDecay(BlockEntityBehavior __instance)
    {
        if (__instance.Blockentity.Api?.Side == EnumAppSide.Server)
            GondolaCableCarModSystem.For(__instance.Blockentity.Api)?.RollerWear?.Capture(__instance.Blockentity);
    }
    /// <summary>
    /// Medium loop structures keep their wear on the Structure record, so a missing Structure
    /// yields null.
    /// </summary>
    internal static RollerWearState? State(BlockEntity owner) => owner switch
    {
        BlockEntityCableNode node => node.WheelWear,
        BlockEntitySmallStructure small => small.WheelWear,
        BlockEntityConstructionSite site => site.WheelWear,
        BlockEntityMediumLoopStructure medium => medium.Structure?.RollerWear,
        BlockEntityLargeSingleStructure large => large.WheelWear,
        _ => null
    };
    /// <summary>
    /// For a large single structure a null state is ignored, so its wear is never cleared here.
    /// </summary>
    private static void SetState(BlockEntity owner, RollerWearState? state)
    {
        if (owner is BlockEntityCableNode node) node.WheelWear = state;
        if (owner is BlockEntitySmallStructure small) small.WheelWear = state;
        if (owner is BlockEntityConstructionSite site) site.WheelWear = state;
        if (owner is BlockEntityMediumLoopStructure medium) medium.SetWear(state);
        if (owner is BlockEntityLargeSingleStructure large && state is not null) large.SetWear(state);
    }
    /// <summary>
    /// Packs the broken flags of the first six part codes into bits. With parts 0 and 2 broken the
    /// mask is 1 | 4 = 5; a null state gives 0.
    /// </summary>
    internal static int BrokenMask(RollerWearState? state)
    {
        var mask = 0;
        for (var part = 0; part < 6; part++)
            if (state?.IsBroken(RollerWearCodec.PartCode(part)) == true) mask |= 1 << part;
        return mask;
    }
    internal static void Write(BlockEntity owner, ITreeAttribute tree)
    {
        if (State(owner) is { } state) tree.SetBytes(SaveKey, SerializerUtil.Serialize(state));
    }
    /// <summary>
    /// A missing key sets the state to null. Once loaded, the bound native behaviors are reloaded
    /// from the new state, but only if the owner already has an API.
    /// </summary>
    internal static void Read(BlockEntity owner, ITreeAttribute tree)
    {
        var bytes = tree.GetBytes(SaveKey);
        SetState(owner, bytes is null ? null : SerializerUtil.Deserialize<RollerWearState>(bytes));
        if (owner.Api is not null)
            GondolaCableCarModSystem.For(owner.Api)?.RollerWear?.Restore(owner);
    }
    /// <summary>
    /// LastDecayUpdate is cleared, so SettleConstruction and Exchange fall back to the current day
    /// and count no decay for the time spent as an item.
    /// </summary>
    internal static RollerWearState? ReadKit(ItemStack? stack)
    {
        var bytes = stack?.Attributes.GetBytes(SaveKey);
        var state = bytes is null ? null : SerializerUtil.Deserialize<RollerWearState>(bytes);
        if (state is not null) state.LastDecayUpdate = null;
        return state;
    }
    /// <summary>
    /// Stores a deep copy, so clearing LastDecayUpdate does not touch the owner's live state. A
    /// null state leaves the stack unchanged.
    /// </summary>
    internal static ItemStack WriteKit(ItemStack stack, RollerWearState? state)
    {
        if (state is not null)
        {
            var fresh = state.DeepClone();
            fresh.LastDecayUpdate = null;
            stack.Attributes.SetBytes(SaveKey, SerializerUtil.Serialize(fresh));
        }
        return stack;
    }
    /// <summary>
    /// Copies the owner's wear onto each dropped item in this mod's domain whose path starts with
    /// kit-; other drops pass through untouched.
    /// </summary>
    internal static ItemStack[] PreserveDrops(ItemStack[] drops, BlockEntity? owner)
    {
        if (owner is null) return drops;
        foreach (var stack in drops)
            if (stack.Collectible.Code?.Domain == "gondolacablecar" && stack.Collectible.Code.Path.StartsWith("kit-", StringComparison.Ordinal))
                WriteKit(stack, State(owner));
        return drops;
    }
    /// <summary>
    /// Only master, controller or controller-site owners get roller locations. The array length
    /// sets how many native parts Attach creates, and an empty array means none. Construction sites
    /// test their profile code in order: large single kind, then utility (no rollers), then medium
    /// loop, then small or medium by profile.
    /// </summary>
    internal static RollerWearLocation[] Locations(BlockEntity owner) => owner switch
    {
        BlockEntityCableNode node => RollerWearLayout.Medium(StructureProfile.Resolve(node.Kind, node.StructureStyle, GondolaCableCarModSystem.For(node.Api)?.Config ?? new()).ShapeName),
        BlockEntitySmallStructure small when small.IsMaster => RollerWearLayout.Small(small.Structure),
        BlockEntityMediumLoopStructure medium when medium.IsMaster => RollerWearLayout.MediumLoop(medium.Structure),
        BlockEntityLargeSingleStructure large when large.IsController && large.Owner is { } held => RollerWearLayout.LargeSingle(LargeSingleConstructionAssembly.Kinds[held.Profile]),
        BlockEntityConstructionSite { IsController: true, State: { } state } when LargeSingleConstructionAssembly.TryKind(state.ProfileCode, out var kind) => RollerWearLayout.LargeSingle(kind),
        BlockEntityConstructionSite { IsController: true, State: { } state } when ConstructionUtilities.IsUtility(state.ProfileCode) => [],
        BlockEntityConstructionSite { IsController: true, State: { } state } when MediumLoopConstructionProfiles.ByCode.ContainsKey(state.ProfileCode) => RollerWearLayout.MediumLoop(MediumLoopSiteGeometry.Record(state)),
        BlockEntityConstructionSite { IsController: true, State: { } state } => ConstructionProfiles.All[state.ProfileCode].Small ? RollerWearLayout.Small(ConstructionSiteGeometry.SmallRecord(state)) : RollerWearLayout.Medium(StructureProfile.Resolve(ConstructionSiteGeometry.MediumKind(state), (GondolaStructureStyle)state.MediumStyleValue, GondolaCableCarModSystem.For(owner.Api)?.Config ?? new()).ShapeName),
        _ => []
    };
    /// <summary>
    /// Large single structures and their sites use the site origin; any other owner uses its own
    /// position.
    /// </summary>
    internal static BlockPos Origin(BlockEntity owner) => owner switch
    {
        BlockEntityCableNode node => node.StructureOrigin,
        BlockEntityLargeSingleStructure { Owner: { } owned } => ConstructionSiteGeometry.Origin(owned.SiteView()),
        BlockEntityConstructionSite { State: { } state } when LargeSingleConstructionAssembly.TryKind(state.ProfileCode, out _) => ConstructionSiteGeometry.Origin(state),
        _ => owner.Pos
    };
    /// <summary>
    /// Headings counted in eighth turns become negated degrees, so a Heading of 3 gives -135. Cable
    /// nodes use their model rotation plus 45 for the diagonal style.
    /// </summary>
    internal static float Heading(BlockEntity owner) => owner switch
    {
        BlockEntityCableNode node => LargeStructureRenderer.ModelRotationDegrees(node.QuarterTurns) + (node.StructureStyle == GondolaStructureStyle.Diagonal ? 45 : 0),
        BlockEntitySmallStructure small => -small.Structure.Heading * 45,
        BlockEntityMediumLoopStructure medium => -medium.Structure.Heading * 45,
        BlockEntityLargeSingleStructure { Owner: { } held } => -held.Heading * 45,
        BlockEntityConstructionSite { State: { } state } when LargeSingleConstructionAssembly.TryKind(state.ProfileCode, out _) => -state.Heading * 45,
        _ => 0
    };
    /// <summary>
    /// Binds native parts to an owner at most once, and skips nodes without an id. On the server, a
    /// node adopted by a medium circuit first takes that circuit's wear. A construction site is
    /// bound only if it is a controller with no pending refund and already carries wear parts.
    /// </summary>
    internal void Attach(BlockEntity owner)
    {
        if (bindings.TryGetValue(owner, out _)) return;
        if (owner is BlockEntityCableNode { NodeId: null or "" }) return;
        if (api.Side == EnumAppSide.Server && owner is BlockEntityCableNode node
            && GondolaCableCarModSystem.For(api)?.MediumCircuits is { } actual && actual.AdoptedOwner(node.NodeId) is not null)
            node.WheelWear = actual.AdoptedWear(node.NodeId);
        if (owner is BlockEntityConstructionSite site && !(site.IsController && site.State?.Refund is null && (site.WheelWear?.Parts.Count ?? 0) > 0)) return;
        var locations = Locations(owner);
        if (locations.Length == 0) return;
        // Restore runs before Initialize, so the behaviors start from the saved wear. The server
        // then captures once, so the stored state matches the native parts.
        var behaviors = native.Prepare(owner, locations.Length);
        bindings.Add(owner, new(behaviors, locations.Length));
        owner.Behaviors.AddRange(behaviors);
        Restore(owner);
        foreach (var behavior in behaviors) behavior.Initialize(api, behavior.properties);
        if (api.Side == EnumAppSide.Server) Capture(owner);
    }
    internal void RefreshConstruction(BlockEntityConstructionSite owner)
    {
        // Binds the owner if it is unbound; otherwise only reloads its native parts from the
        // stored state.
        if (!bindings.TryGetValue(owner, out var binding)) { Attach(owner); return; }
        Restore(owner);
    }
    internal void RefreshMedium(BlockEntityMediumLoopStructure owner)
    {
        // Only the master segment of a loop is ever bound.
        if (!owner.IsMaster) return;
        if (!bindings.TryGetValue(owner, out _)) { Attach(owner); return; }
        Restore(owner);
    }
    internal void RefreshLarge(BlockEntityLargeSingleStructure owner)
    {
        // Needs a controller that already has wear; otherwise nothing is bound.
        if (!owner.IsController || owner.WheelWear is null) return;
        if (!bindings.TryGetValue(owner, out _)) { Attach(owner); return; }
        Restore(owner);
    }
    /// <summary>
    /// Brings native decay up to the current day, then captures; runs only on the server and skips
    /// refunding or unbound sites. With LastDecayUpdate at 10.0 and the calendar at 12.5,
    /// UpdateDecay receives 2.5 days. A missing time gives 0, and a negative gap is clamped to 0.
    /// </summary>
    internal void SettleConstruction(BlockEntityConstructionSite owner)
    {
        if (api.Side != EnumAppSide.Server || owner.State?.Refund is not null || !bindings.TryGetValue(owner, out var binding)) return;
        var last = State(owner)?.LastDecayUpdate ?? api.World.Calendar.TotalDays;
        // UpdateDecay is called by reflection on the last behavior, the same one that Restore and
        // Capture use for LastDecayUpdate.
        binding.Parts[^1].GetType().GetMethod("UpdateDecay")!.Invoke(binding.Parts[^1], [Math.Max(0, api.World.Calendar.TotalDays - last), true]);
        Capture(owner);
    }
    internal string Info(BlockEntity owner, int index, IPlayer player)
    {
        // Returns an empty string if the owner is unbound or the index is out of range.
        if (!bindings.TryGetValue(owner, out var binding) || index < 0 || index >= binding.Count) return string.Empty;
        // Info views are created on first use for each index and then reused; shelter data is
        // copied from the last part on every call.
        binding.InfoViews[index] ??= native.CreateInfoView(owner, binding.Parts[index]);
        native.CopyShelter(binding.Parts[^1], binding.InfoViews[index]!);
        var text = new StringBuilder();
        // The previous view is put back in finally, so a nested or failing call leaves AllowInfo's
        // gate as it was.
        var previous = activeInfoView;
        try { activeInfoView = binding.InfoViews[index]; binding.InfoViews[index]!.GetBlockInfo(player, text); }
        finally { activeInfoView = previous; }
        return text.ToString();
    }
    internal void Detach(BlockEntity owner)
    {
        // Removes the native behaviors from the owner and forgets the binding; an unbound owner is
        // ignored.
        if (!bindings.TryGetValue(owner, out var binding)) return;
        foreach (var behavior in binding.Parts) owner.Behaviors.Remove(behavior);
        bindings.Remove(owner);
    }
    private void Restore(BlockEntity owner)
    {
        // A part with no stored entry loads as a fresh default part. The decay time goes into the
        // last behavior only when present; a null time loads an empty tree.
        if (!bindings.TryGetValue(owner, out var binding)) return;
        var state = State(owner);
        for (var i = 0; i < binding.Count; i++)
        {
            var tree = new TreeAttribute();
            var part = RollerWearCodec.PartCode(i);
            RollerWearCodec.WritePart(tree, part, state?.Parts.GetValueOrDefault(part) ?? new());
            binding.Parts[i].FromTreeAttributes(tree, api.World);
        }
        var devices = new TreeAttribute();
        if (state?.LastDecayUpdate is { } last) devices.SetDouble("LastDecayUpdate", last);
        binding.Parts[^1].FromTreeAttributes(devices, api.World);
    }
    private bool Frozen(BlockEntity owner)
    {
        // Wear is frozen while the owning route is locked, or while the owner's construction site
        // has a pending refund. Capture and Exchange do nothing in that case.
        if (owner is BlockEntityCableNode node)
        {
            var circuit = GondolaCableCarModSystem.For(api)?.MediumCircuits?.AdoptedOwner(node.NodeId);
            if (circuit is not null && VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, circuit)) return true;
        }
        if (owner is BlockEntityMediumLoopStructure medium)
        {
            var circuit = GondolaCableCarModSystem.For(api)?.MediumCircuits?.OwningCircuitId(medium.Structure.Id) ?? medium.CircuitId;
            if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, circuit)) return true;
        }
        if (owner is BlockEntityConstructionSite site && site.State?.Refund is not null) return true;
        if (owner is BlockEntityLargeSingleStructure { Owner: { } held }
            && GondolaCableCarModSystem.For(api)?.ConstructionSites?.Find(held.SiteId)?.Refund is not null) return true;
        return false;
    }
    private void Capture(BlockEntity owner)
    {
        // Rebuilds the whole state from the native behaviors: first the decay time from the last
        // one, then one entry per part code. Any exception is logged only once; a failure before
        // SetState leaves the stored state as it was.
        if (Frozen(owner)) return;
        if (!bindings.TryGetValue(owner, out var binding)) return;
        try
        {
            var devices = new TreeAttribute(); binding.Parts[^1].ToTreeAttributes(devices);
            var state = new RollerWearState { LastDecayUpdate = devices.TryGetDouble("LastDecayUpdate") };
            for (var i = 0; i < binding.Count; i++)
            {
                var tree = new TreeAttribute(); binding.Parts[i].ToTreeAttributes(tree);
                var part = RollerWearCodec.PartCode(i);
                state.Parts.Add(part, RollerWearCodec.ReadPart(tree, part));
            }
            SetState(owner, state);
            Publish(owner);
        }
        catch (Exception ex) { if (!warned) { warned = true; api.Logger.Error("[GondolaCableCar] Could not synchronize roller wear: {0}", ex); } }
    }
    private void Publish(BlockEntity owner)
    {
        // Sends the captured state to the record that owns it. A node goes to its adopting medium
        // circuit or else to the route manager; a small structure to its circuit record; a site to
        // the site registry; a loop master to its medium circuit; a large controller to the large
        // world record.
        var mod = GondolaCableCarModSystem.For(api);
        var state = State(owner);
        if (owner is BlockEntityCableNode node)
        {
            if (mod?.MediumCircuits?.AdoptedOwner(node.NodeId) is not null)
            {
                // The node is marked dirty only when SampleWear reports a change.
                if (mod.MediumCircuits.SampleWear(node.NodeId, state)) node.MarkDirty();
                return;
            }
            mod?.RouteManager?.UpdateRollerWear(node, state);
            return;
        }
        if (owner is BlockEntitySmallStructure small && mod?.SmallCircuits?.FindStructure(small.Structure.Id) is { } circuit)
        {
            // A locked small circuit keeps its recorded wear. Otherwise the runtime is told only
            // when the broken mask changes, for example from 0 to 1 when part 0 breaks.
            if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, true, circuit.CircuitId)) return;
            var record = circuit.Structures.First(item => item.Id == small.Structure.Id);
            var changed = BrokenMask(record.RollerWear) != BrokenMask(state);
            // A clone is stored, so the circuit record never shares the owner's instance.
            record.RollerWear = state.DeepClone();
            if (changed) mod.SmallRuntime?.RollerStateChanged(circuit);
            return;
        }
        if (owner is BlockEntityConstructionSite site)
        {
            mod?.ConstructionSites?.UpdateWear(site.SiteId, state);
            return;
        }
        if (owner is BlockEntityMediumLoopStructure { IsMaster: true, Structure: { } conduction } medium)
        {
            if (mod is not null && mod.MediumCircuits?.SampleWear(conduction.Id, state) == true) medium.MarkDirty();
            return;
        }
        if (owner is BlockEntityLargeSingleStructure { IsController: true, Owner: { } large } && mod is not null
            && mod.LargeWorld?.UpdateWear(large.SiteId, state) == true) owner.MarkDirty();
    }
    /// <summary>
    /// Swaps the wheel at index for the one in the active hotbar slot and returns true on success.
    /// The held item must reduce, through CanonicalPath, to the expected wheel path, and wear must
    /// not be frozen.
    /// </summary>
    internal bool Exchange(BlockEntity owner, int index, IPlayer player)
    {
        if (!bindings.TryGetValue(owner, out var binding) || index < 0 || index >= binding.Count) return false;
        var locations = Locations(owner);
        var expected = WheelItem(owner, locations[index]);
        var slot = player.InventoryManager.ActiveHotbarSlot;
        var stack = slot?.Itemstack;
        if (stack is null) return false;
        var code = stack.Collectible.Code;
        if (code?.Domain != "gondolacablecar"
            || HugeWheelCompatibility.CanonicalPath(code.Path) != expected) return false;
        var wheel = api.World.GetItem(new AssetLocation("gondolacablecar", expected));
        if (wheel is null || slot!.Itemstack!.StackSize < 1) return false;
        // Wheels cannot be swapped while wear is frozen, since the swap could not be captured.
        if (Frozen(owner)) return false;
        // Decay is brought up to now and captured first, so the removed wheel carries its wear as
        // of this moment.
        var devices = binding.Parts[^1];
        var previous = State(owner)?.LastDecayUpdate ?? api.World.Calendar.TotalDays;
        devices.GetType().GetMethod("UpdateDecay")!.Invoke(devices, [Math.Max(0, api.World.Calendar.TotalDays - previous), true]);
        Capture(owner);
        // The capture above fills every part code, so the indexed part exists unless capture
        // failed.
        var captured = State(owner)?.Parts;
        if (captured is null || !captured.TryGetValue(RollerWearCodec.PartCode(index), out var current) || current is null) return false;
        // The removed part's wear goes onto a new wheel stack, and the held wheel's wear is loaded
        // into the part.
        var worn = current.DeepClone();
        var installed = RollerWearCodec.ReadItem(stack);
        var returned = new ItemStack(wheel);
        RollerWearCodec.WriteItem(returned, worn);
        var tree = new TreeAttribute();
        RollerWearCodec.WritePart(tree, RollerWearCodec.PartCode(index), installed);
        binding.Parts[index].FromTreeAttributes(tree, api.World);
        // In creative mode the held wheel is not used up and the removed wheel is not handed out.
        var creative = player.WorldData.CurrentGameMode == EnumGameMode.Creative;
        if (!creative) slot.TakeOut(1);
        slot.MarkDirty();
        Capture(owner);
        owner.MarkDirty(true);
        // If the returned wheel does not fit in the inventory, it is dropped at the player's
        // position.
        if (!creative && !player.InventoryManager.TryGiveItemstack(returned, true))
            api.World.SpawnItemEntity(returned, player.Entity.Pos.XYZ);
        return true;
    }

    /// <summary>
    /// Large single owners and large single sites always use metalwheel. Elsewhere, turnaround
    /// locations use big-turnaround-wheel on medium loops and turnaround-wheel otherwise, and every
    /// other location uses metalwheel.
    /// </summary>
    internal static string WheelItem(BlockEntity owner, RollerWearLocation location) =>
        owner is BlockEntityLargeSingleStructure
        || owner is BlockEntityConstructionSite { State: { } state } && LargeSingleConstructionAssembly.TryKind(state.ProfileCode, out _) ? "metalwheel" : location.Turnaround ? owner is BlockEntityMediumLoopStructure ? "big-turnaround-wheel" : "turnaround-wheel" : "metalwheel";

    /// <summary>
    /// Count is the number of roller locations; InfoViews holds one info view per location, each
    /// created on first use.
    /// </summary>
    private sealed record Binding(IReadOnlyList<BlockEntityBehavior> Parts, int Count) { internal BlockEntityBehavior?[] InfoViews { get; } = new BlockEntityBehavior[Count]; }
}
