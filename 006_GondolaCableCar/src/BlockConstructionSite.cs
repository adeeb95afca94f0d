/*
 * Gives a construction-site block its shape, hover text and click handling by reading the block
 * entity at its position and calling the mod system's construction manager. Collision and
 * selection boxes come from that entity, so the block's form follows whatever stages it reports.
 * Hover info and clicks walk a fixed priority: undo with a sneaking empty hand, then a finished
 * cabin, then a completed site, then the next stage to assemble. Changes to world state happen
 * only on the server through the manager; the client checks the same conditions and returns true
 * so the click counts as handled.
 */
namespace GondolaCableCar;

using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

public sealed class BlockConstructionSite : BlockGondolaStructure, ICustomSelectionBoxRender
{
    /// <summary>
    /// Draws only the hovered box, taken from the same Boxes(true) list GetSelectionBoxes returns,
    /// so the selection index lines up; an out-of-range index draws nothing, and the line is 1.6
    /// times the player's wireframe thickness setting.
    /// </summary>
    public void RenderSelectionBoxes(BlockSelection selection, RenderBoxDelegate renderBox)
    {
        if (api is not ICoreClientAPI capi || api.World.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityConstructionSite site) return;
        var boxes = site.Boxes(true);
        var i = selection.SelectionBoxIndex;
        if (i >= 0 && i < boxes.Length) renderBox(boxes[i], 1.6f * capi.Settings.Float["wireframethickness"], GetSelectionColor(capi, selection.Position));
    }
    /// <summary>
    /// Collision uses Boxes() and selection uses Boxes(true); a null result or a missing entity
    /// gives an empty array, so the block has no collision or selection box at all.
    /// </summary>
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor accessor, BlockPos pos) => accessor.GetBlockEntity(pos) is BlockEntityConstructionSite site ? site.Boxes() ?? [] : [];
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor accessor, BlockPos pos) => accessor.GetBlockEntity(pos) is BlockEntityConstructionSite site ? site.Boxes(true) ?? [] : [];
    /// <summary>
    /// Climbable only once the entity reports a built ladder; with no api or no entity this is
    /// false.
    /// </summary>
    public override bool IsClimbable(BlockPos pos) => api?.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityConstructionSite site && site.IsBuiltLadder();
    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => world.BlockAccessor.GetBlockEntity(pos) is BlockEntityConstructionSite site && site.State is { } state ? Lang.Get(StructureNameKey(state)) : base.GetPlacedBlockName(world, pos);
    /// <summary>
    /// Key is chosen in order: a cabin profile's item code, then the station-control profile, then
    /// a large-single kind's design code, then the profile's legacy kit code; for example
    /// "large-single-control" gives "gondolacablecar:item-kit-stationcontrol".
    /// </summary>
    internal static string StructureNameKey(ConstructionSiteState state) =>
        "gondolacablecar:item-" + (CabinConstructionProfiles.ByCode.TryGetValue(state.ProfileCode, out var trip) ? trip.ItemCode :
            state.ProfileCode == "large-single-control" ? "kit-stationcontrol" :
            LargeSingleConstructionAssembly.TryKind(state.ProfileCode, out var kind) ? "kit-" + LargeSingleStructureDesign.For(kind).Code :
            ConstructionProfiles.For(state).LegacyKitCode);
    /// <summary>
    /// The undo hint is tested first, so a sneaking empty-handed player over a finished cabin sees
    /// the undo hint, not the ready hint.
    /// </summary>
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer player)
    {
        // Sneaking with an empty hand offers undo of the last stage.
        if (player.Entity.Controls.Sneak && (player.InventoryManager.ActiveHotbarSlot?.Empty ?? false)
            && world.BlockAccessor.GetBlockEntity(pos) is BlockEntityConstructionSite undoSite && undoSite.State is { } pendingState && ConstructionUndo.Available(pendingState))
            return Lang.Get("gondolacablecar:construction-undo-hint");
        // A cabin with all stages built shows the ready hint instead of the build taskbar.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityConstructionSite completedSite && completedSite.State is { } completedState
            && completedState.Refund == null && CabinAssemblyAssets.IsCabin(completedState) && completedState.NextStage() == null)
            return Lang.Get("gondolacablecar:cabin-assembly-ready");
        // Stage details appear only while a next stage exists and the crosshair hits an assembly
        // point on this very block; otherwise the info is empty.
        if (world.BlockAccessor.GetBlockEntity(pos) is not BlockEntityConstructionSite site || site.State is not { } state
            || state.NextStage() is not { } stage || player.CurrentBlockSelection is not { } sel || sel.HitPosition is not { } hit
            || !sel.Position.Equals(pos) || !site.IsAssemblyPoint(hit)) return string.Empty;
        // While excavation is pending only the dig action is shown.
        if (site.ExcavationPending) return Lang.Get(state.PlanRevision >= 1 ? "gondolacablecar:construction-excavate-foundations" : "gondolacablecar:construction-excavate-pit");
        // "&&" binds tighter than "||", so "frame-control" joins the frame group only from plan
        // revision 1, while "frame-long" and "frame-cross" always do.
        var group = stage.Code == "hub" ? "mount" : stage.Code is "frame-long" or "frame-cross" || state.PlanRevision >= 1 && stage.Code == "frame-control" ? "frame" : stage.Code;
        var strut = "";
        // From revision 4 on, all post stages share the posts label.
        if (state.PlanRevision >= 4 && stage.Code.StartsWith("posts-", StringComparison.Ordinal)) group = "posts";
        var key = "gondolacablecar:construction-stage-" + group;
        // Later assignments win: a cabin label, then a medium-loop label, then a large-single
        // label; the group ordinal from MediumStageLabel is discarded because the total ordinal is
        // appended instead.
        if (CabinAssemblyAssets.IsCabin(state)) key = CabinStageLabel(stage.Code);
        if (MediumLoopConstructionProfiles.ByCode.TryGetValue(state.ProfileCode, out _)) (key, _) = MediumStageLabel(MediumLoopConstructionProfiles.For(state), stage.Code);
        if (LargeSingleConstructionAssembly.TryKind(state.ProfileCode, out var largeKind)) {
            (key, _) = MediumStageLabel(LargeSingleConstructionAssembly.For(state), stage.Code);
            // Large struts name the side they belong to.
            if (stage.Code.Contains("-left-", StringComparison.Ordinal) || stage.Code.Contains("-right-", StringComparison.Ordinal)) strut = " — " + Lang.Get("gondolacablecar:large-build-" + (stage.Code.Contains("-left-", StringComparison.Ordinal) ? "left" : "right"));
            // Stages carrying a roller are labelled with the wheel material, even over the strut's
            // own label.
            if (stage.RollerCode != null) key = "gondolacablecar:construction-material-wheel";
        }
        // A label such as "Posts (2/4)" loses its group ordinal and gains the total one, e.g.
        // "Posts (3/10)" after two of ten stages are built, followed by any strut side.
        var text = new StringBuilder(WithoutGroupOrdinal(Lang.Get(key))).Append(TotalStageOrdinal(state)).Append(strut).AppendLine();
        // One line per ingredient, as quantity, " × ", then its display name.
        foreach (var ingredient in stage.Ingredients) text.Append(ingredient.Quantity).Append(" × ").AppendLine(ConstructionMaterialFeedback.Name(ingredient));
        return text.ToString().TrimEnd();
    }
    // Stages are numbered across the whole profile, not within their group.
    internal static string TotalStageOrdinal(ConstructionSiteState state) => " (" + (state.Built.Count + 1) + "/" + ConstructionProfiles.For(state).Stages.Count + ")";
    // Strips a trailing group ordinal such as "(2/4)" from a localized label.
    internal static string WithoutGroupOrdinal(string label) => Regex.Replace(label, @"\s*\(\d+\s*/\s*\d+\)\s*$", string.Empty);
    /// <summary>
    /// Splits a trailing integer suffix off the stage code to find its group, maps the group to a
    /// phase label key and numbers the stage among that group's profile stages.
    /// </summary>
    internal static (string Title, string Ordinal) MediumStageLabel(ConstructionProfile profile, string code)
    {
        var separator = code.LastIndexOf('-');
        // Only a numeric suffix counts; "bracing-left" keeps its whole code as the group because
        // "left" does not parse.
        var grouped = separator >= 0 && int.TryParse(code[(separator + 1)..], out _);
        var group = grouped ? code[..separator] : code;
        var phase = group switch {
            "post" or "post-pair" => "posts",
            "longitudinal-frame" or "cross-frame" or "upper-frame" or "bearing-frame" or "roof-truss" => "frame",
            "bearing-mount" or "ceiling-mount" or "ceiling-plate" or "roller-mount" => "mount",
            "platform" or "maintenance-platform" => "platform",
            "bracing-left" or "bracing-right" or "bracing" => "braces",
            "ladder-left" or "ladder-right" => "ladder",
            "roof-left" or "roof-right" => "roof",
            "axle" => "control-axle",
            _ => group,
        };
        // In the "medium-loop-entry" profile the unnumbered "braces" stage is labelled as roof.
        var trip = profile.Code == "medium-loop-entry" && code == "braces" ? "roof" : phase;
        // stageKey is only tested for null: "wheel" maps to the wheel material key and
        // "turnaround-wheel" to the big turnaround wheel key.
        var stageKey = group is "wheel" or "turnaround-wheel" ? group is "wheel" ? "wheel" : "turnaround-wheel" : null;
        var key = stageKey != null ? "gondolacablecar:construction-material-" + (group is "wheel" ? "wheel" : "bigturnaroundwheel") : "gondolacablecar:construction-stage-" + trip;
        // Group members are stages named group, a dash and an integer, e.g. "post-pair-1",
        // "post-pair-2", "post-pair-3".
        var stages = profile.Stages.Where(s => s.Code.StartsWith(group + "-", StringComparison.Ordinal)
            && int.TryParse(s.Code[(group.Length + 1)..], out _)).ToArray();
        // For "post-pair-2" as the second of those three listed stages this gives " (2/3)"; an
        // ungrouped code gets no ordinal.
        var ordinal = grouped ? " (" + (Array.FindIndex(stages, s => s.Code == code) + 1) + "/" + stages.Length + ")" : "";
        return (key, ordinal);
    }
    /// <summary>
    /// Prefix tests run top to bottom, so "roof-frame…" is caught by the roof branch and labelled
    /// frame, and "frame-post-" is matched before the general "frame" prefix; any code left
    /// unmatched falls to the walls label.
    /// </summary>
    internal static string CabinStageLabel(string code) =>
        code.StartsWith("glass", StringComparison.Ordinal) || code == "captain-glass" ? "gondolacablecar:construction-material-cabinglass" :
        code.StartsWith("floor", StringComparison.Ordinal) ? "gondolacablecar:construction-stage-floor" :
        code.StartsWith("roof", StringComparison.Ordinal) ? (code.StartsWith("roof-frame", StringComparison.Ordinal) ? "gondolacablecar:construction-stage-frame" : "gondolacablecar:construction-stage-roof") :
        code.StartsWith("frame-post-", StringComparison.Ordinal) ? "gondolacablecar:construction-stage-posts" :
        code.StartsWith("frame", StringComparison.Ordinal) || code == "keel" ? "gondolacablecar:construction-stage-frame" :
        code.StartsWith("ladder", StringComparison.Ordinal) ? "gondolacablecar:construction-stage-ladder" :
        code.StartsWith("control", StringComparison.Ordinal) ? "gondolacablecar:construction-stage-control" :
        code == "gear" ? "gondolacablecar:construction-material-largegear" :
        code == "gears" ? "gondolacablecar:construction-material-spurgear" :
        code == "cloth" ? "gondolacablecar:construction-material-cabincloth" :
        "gondolacablecar:cabin-assembly-" + (code.StartsWith("grip", StringComparison.Ordinal) ? "grip" :
        code.StartsWith("door", StringComparison.Ordinal) || code == "hatches" ? "doors" :
        code.StartsWith("stairs", StringComparison.Ordinal) ? "stairs" :
        code.StartsWith("rail", StringComparison.Ordinal) ? "railing" : "walls");
    /// <summary>
    /// Checks run in the same priority as the hover info; returning true marks the click handled on
    /// both sides.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        // Returning false leaves the click unhandled by this block while the route planner is
        // held.
        if (ItemRoutePlanner.IsHeldBy(player)) return false;
        // Sneak-clicking with an empty hand undoes the last stage.
        if (player.Entity.Controls.Sneak && (player.InventoryManager.ActiveHotbarSlot?.Empty ?? false)
            && world.BlockAccessor.GetBlockEntity(selection.Position) is BlockEntityConstructionSite undoSite && undoSite.State is { } pendingState && ConstructionUndo.Available(pendingState))
        {
            // The client only reports the click handled; the server performs the undo.
            if (world.Side == EnumAppSide.Server) GondolaCableCarModSystem.For(world)?.ConstructionSites?.TryUndo(player, selection);
            return true;
        }
        // A cabin with all stages built is picked up with the lifting tool.
        if (world.BlockAccessor.GetBlockEntity(selection.Position) is BlockEntityConstructionSite assembledSite
            && assembledSite.State is { } assembledState && CabinAssemblyAssets.IsCabin(assembledState)
            && assembledState.NextStage() == null)
        {
            // Without the lifting tool the click is left unhandled.
            if (player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is not ItemGondolaLiftingTool) return false;
            if (world.Side == EnumAppSide.Server && player is IServerPlayer serverPlayer)
            {
                // Report why the cabin could not be picked up.
                var message = "gondolacablecar:cabin-assembly-pickup-unavailable";
                // message starts as a default key that TryPickUpCabin may replace; any result
                // other than true, including a missing system or manager, sends the error to the
                // player.
                if (GondolaCableCarModSystem.For(world)?.ConstructionSites?.TryPickUpCabin(player, selection, out message) != true)
                    serverPlayer.SendIngameError("gondola-assembly", Lang.GetL(serverPlayer.LanguageCode, message));
            }
            return true;
        }
        // A fully built site is completed in place.
        if (world.BlockAccessor.GetBlockEntity(selection.Position) is BlockEntityConstructionSite completedSite
            && completedSite.State is { } completedState && completedState.Refund == null
            && CompletedConstructionData.Valid(completedState))
        {
            if (world.Side == EnumAppSide.Server)
            {
                var system = GondolaCableCarModSystem.For(world);
                // Settle roller wear on the master before completing.
                if (completedSite.Master is { } master) system.RollerWear?.SettleConstruction(master);
                var live = system.ConstructionSites?.Find(completedSite.SiteId);
                // Wear is read from the manager's live site, and completion only runs when the
                // manager knows this site id.
                if (live != null) system.ConstructionSites.TryComplete(player, completedSite.SiteId, selection, ConstructionWear.Read(live));
            }
            return true;
        }
        // Otherwise assemble the next stage; on the server fall back to the stored site state
        // when the entity holds none.
        var entity = world.BlockAccessor.GetBlockEntity(selection.Position) as BlockEntityConstructionSite;
        var site = entity?.State;
        // The stored state only feeds the diagnostic; the next-stage check below still reads the
        // entity's own State.
        if (site == null && world.Side == EnumAppSide.Server && entity != null)
            site = GondolaCableCarModSystem.For(world)?.ConstructionSites?.Find(entity.SiteId);
        // The diagnostic is disposed when the method returns; every call uses "?.", so a null
        // diagnostic is allowed.
        using var diagnostic = FoundationBuildDiagnostic.Begin(api, site, selection);
        if (entity == null || entity.State?.NextStage() is not { } stage) { diagnostic?.Reject("block: construction master or next stage unavailable"); return false; }
        if (selection.HitPosition == null || !entity.IsAssemblyPoint(selection.HitPosition)) { diagnostic?.Reject($"block: hit is not an assembly point; excavationPending={entity.ExcavationPending}"); return false; }
        var held = player.InventoryManager.ActiveHotbarSlot?.Itemstack;
        diagnostic?.Held(held);
        if (held == null) { diagnostic?.Reject("block: empty hand"); return false; }
        // The variant is read from the held stack against the stage's main material and then
        // passed to each ingredient match.
        var variant = ConstructionMaterials.Variant(held, stage.MainMaterial);
        var accepted = stage.Ingredients.Where(i => i.Material == stage.MainMaterial).ToArray();
        // A stage listing no ingredient of its main material accepts one iron unit of it.
        if (accepted.Length == 0) accepted = [new(stage.MainMaterial, 1, ConstructionMetals.Iron)];
        if (!accepted.Any(i => ConstructionMaterials.Matches(held, i, variant))) { diagnostic?.Reject($"block: held material does not match {stage.MainMaterial}; variant={variant ?? "none"}"); return false; }
        // The client accepts the matching click so the server, which repeats the work in
        // TryAssemble, can decide the outcome.
        if (world.Side == EnumAppSide.Server)
        {
            var sites = GondolaCableCarModSystem.For(world)?.ConstructionSites;
            if (sites == null) diagnostic?.Reject("block: construction manager unavailable");
            else sites.TryAssemble(player, selection, diagnostic);
        }
        else diagnostic?.Complete("client-accepted");
        return true;
    }
    /// <summary>
    /// Breaking is forwarded to the manager on the server only, with false as its last argument.
    /// </summary>
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    { if (world.Side == EnumAppSide.Server) GondolaCableCarModSystem.For(world)?.ConstructionSites?.TryBreak(pos, byPlayer, false); }
}
