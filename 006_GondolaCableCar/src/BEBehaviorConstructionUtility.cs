/*
 * Attaches completed construction data to a utility platform block entity. It persists that data
 * through tree attributes and resumes pending site work on the server when the entity initializes.
 * It decides removal based on whether construction data exists, and builds the platform mesh from
 * the stored state on the client. FromTreeAttributes runs before Initialize when loading, which is
 * how loadedFromTree reaches the conversion intent. Install and a successful client-side read both
 * mark the entity dirty with a redraw.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace GondolaCableCar;

// Holds the completed construction data of a utility platform. The same data
// object is used for saving, marking dirty, resuming completion and rendering.
public sealed class BEBehaviorConstructionUtility : BlockEntityBehavior
{
    /// <summary>
    /// Set only in FromTreeAttributes and never reset. Initialize passes it to
    /// ConstructionConversionIntent.Loaded.
    /// </summary>
    bool loadedFromTree;

    internal CompletedConstructionData Construction { get; } = new();

    public BEBehaviorConstructionUtility(BlockEntity entity) : base(entity)
    {
    }

    internal static BEBehaviorConstructionUtility? Of(BlockEntity? entity) =>
        entity?.GetBehavior<BEBehaviorConstructionUtility>();

    /// <summary>
    /// Copies the site state into the shared data object, then marks the entity dirty with a client
    /// redraw so the new platform is saved and remeshed.
    /// </summary>
    internal void Install(ConstructionSiteState state)
    {
        Construction.Set(state);
        Blockentity.MarkDirty(true);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        Construction.Write(tree);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
    {
        loadedFromTree = true;
        base.FromTreeAttributes(tree, world);
        // Only a client read that reports new data forces a remesh; the server just keeps the
        // data.
        if (Construction.Read(tree, world.Logger) && Blockentity.Api?.Side == EnumAppSide.Client)
            Blockentity.MarkDirty(true);
    }

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        ConstructionConversionIntent.Loaded(Blockentity, loadedFromTree);

        // Resumption is server-only and needs a stored state. Returning a site is resumed for
        // every stored state, while completion is resumed only when the phase has not reached
        // Complete.
        if (api.Side != EnumAppSide.Server ||
            Construction.State is not { } state)
            return;
        var mod = GondolaCableCarModSystem.For(api);
        var sites = mod?.ConstructionSites;
        sites?.ResumeReturn(state.SiteId);
        if (state.Phase != ConstructionCompletionPhase.Complete)
            sites?.ResumeCompletion(state.SiteId);
    }

    /// <summary>
    /// Returns false only when no construction data exists. With data it always returns true. A
    /// medium-loop utility whose owning circuit route is locked returns true without preparing
    /// anything, and the lookup falls back to an empty circuit id when the mod system or circuits
    /// are missing. A finished return is prepared only for a Complete phase.
    /// </summary>
    internal static bool TryRemove(BlockEntity entity, IPlayer? player)
    {
        var data = Of(entity)?.Construction;
        if (data is not { HasData: true })
            return false;
        var state = data.State;
        if (state?.UtilityMediumLoop == true &&
            VirtualTransportInteractionLocks.IsRouteLocked(entity.Api.World, false,
                GondolaCableCarModSystem.For(entity.Api)?.MediumCircuits?.OwningCircuitId(state.StationId) ?? ""))
            return true;
        var sites = state?.Phase == ConstructionCompletionPhase.Complete
            ? GondolaCableCarModSystem.For(entity.Api)?.ConstructionSites
            : null;
        sites?.PrepareFinishedReturn(state!, null, player, entity.Pos);
        return true;
    }

    /// <summary>
    /// Returns false on a server, when there is no stored state, or when the block's shape asset
    /// cannot be loaded, so the caller can fall back to other meshing. Otherwise the shape path is
    /// normalised to "shapes/….json", its floor is fitted to the state, and materials are applied.
    /// It is then tessellated with the block's rotation and added to the chunk mesh.
    /// </summary>
    internal static bool Tessellate(
        BlockEntity entity,
        Block block,
        ITerrainMeshPool mesher,
        ITesselatorAPI tessellator)
    {
        if (entity.Api is not ICoreClientAPI api ||
            Of(entity)?.Construction.State is not { } state)
            return false;

        var source = block.Shape.Base.Clone()
            .WithPathPrefixOnce("shapes/")
            .WithPathAppendixOnce(".json");
        var shape = Shape.TryGet(api, source);
        if (shape == null)
            return false;
        shape = ConstructionMaterialShape.Prepare(
            ConstructionUtilityGeometry.FitFloor(shape, state),
            state,
            out var textures);

        // The texture source lives only for the single TesselateShape call and is disposed at the
        // end of the method.
        using var source0 = new ConstructionMaterialTextures(api, block, textures);
        tessellator.TesselateShape(
            "gondola-utility-platform",
            shape,
            out var mesh,
            source0,
            new(block.Shape.rotateX, block.Shape.rotateY, block.Shape.rotateZ));
        mesher.AddMeshData(mesh);
        return true;
    }
}
