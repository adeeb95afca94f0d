/*
 * Builds and owns the client renderers that draw a construction site in its current state. The
 * constructor takes one of three paths. A cabin site gets one cabin renderer. A large single
 * assembly gets one site renderer. Any other profile gets a stack of renderers: built static
 * parts, built control stages, power parts, built rollers, the turnaround mount, reserved-cell
 * markers, and outlines of the next stage. Texture sets made for the built shape and the control
 * stages are kept beside the renderers, and Dispose releases both. If any step throws, the
 * constructor calls Dispose before rethrowing.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed class ConstructionSiteVisuals : IDisposable {
  /// <summary>
  /// Textures for the built static shape. This stays null when no built element exists, and Dispose
  /// sets it back to null.
  /// </summary>
  private ConstructionMaterialTextures? materialTextures;
  /// <summary>
  /// Every renderer and outline this site creates. They are released together in Dispose.
  /// </summary>
  private readonly List<IDisposable> renderers = [];
  /// <summary>
  /// One texture set per rendered built control stage, held only so Dispose can release it.
  /// </summary>
  private readonly List<ConstructionMaterialTextures> controlTextures = [];

  /// <summary>
  /// Only large-single site renderers can report a pending excavation, so cabin and profile-based
  /// sites always give false here.
  /// </summary>
  internal bool ExcavationPending => renderers.OfType<LargeSingleSiteVisuals>().Any(v => v.ExcavationPending);

  internal ConstructionSiteVisuals(ICoreClientAPI api, ConstructionSiteState state, GondolaCableCarConfig config) {
    // Cabin and large-single sites return early, so none of the profile geometry, textures or
    // shapes below are loaded for them.
    if (CabinAssemblyAssets.IsCabin(state)) {
      renderers.Add(new CabinAssemblyVisuals(api, state));
      return;
    }
    if (LargeSingleConstructionAssembly.TryKind(state.ProfileCode, out _))
    {
      renderers.Add(new LargeSingleSiteVisuals(api, state, 0, 3));
      return;
    }
    ConstructionProfile profile = ConstructionProfiles.For(state);
    BlockPos origin = ConstructionSiteGeometry.Origin(state);
    BlockPos controller = ConstructionSiteGeometry.Controller(state);
    bool mediumLoop = MediumLoopConstructionProfiles.ByCode.ContainsKey(profile.Code);
    // Each heading step is 45 degrees and is negated for medium-loop and small profiles: a small
    // site with Heading 2 gives -90. Large profiles first halve the heading for the model
    // rotation, then add 45 when MediumStyleValue is 3.
    float rotation = mediumLoop ? -MediumLoopSiteGeometry.VisualHeading(state) * 45
      : profile.Small
        ? -state.Heading * 45
        : LargeStructureRenderer.ModelRotationDegrees(state.Heading / 2) + (state.MediumStyleValue == 3 ? 45 : 0);
    // The texture source block follows the same profile order as the rotation, with utility
    // profiles checked before small ones. Large profiles take the style's master prefix and append
    // "north".
    string texture = mediumLoop
      ? "medium-loop-structure"
      : ConstructionUtilities.IsUtility(profile.Code)
      ? "ceilingstationcontrol-north-neutral"
      : profile.Small
        ? "small-structure"
        : StructureProfile.Resolve(
          ConstructionSiteGeometry.MediumKind(state),
          (GondolaStructureStyle)state.MediumStyleValue,
          config).MasterPrefix + "north";
    // This lookup runs before the try, so a missing block throws while nothing has been allocated
    // yet.
    Block source = api.World.GetBlock(new AssetLocation(GondolaCableCarModSystem.Domain, texture))
      ?? throw new InvalidOperationException("Construction texture source missing: " + texture);
    // Every geometry helper below receives this loader, so any absent shape asset fails the same
    // way and lands in the catch.
    Shape LoadShape(string name) => Shape.TryGet(api, new AssetLocation(GondolaCableCarModSystem.Domain, "shapes/block/" + name + ".json"))
      ?? throw new InvalidOperationException("Construction shape missing: " + name);
    try {
      Shape masterSource = ConstructionUtilityGeometry.Source(state, LoadShape);
      // Only elements whose group has a built receipt are kept. With nothing built the shape is
      // empty, and no built renderer or texture set is made.
      Shape built = ConstructionStageGeometry.BuiltStatic(masterSource, state);
      if (built.Elements.Length > 0) {
        built = ConstructionMaterialShape.Prepare(built, state, out Dictionary<string, ConstructionTextureBinding> bindings);
        materialTextures = new ConstructionMaterialTextures(api, source, bindings);
        renderers.Add(new LargeStructureRenderer(api, origin, controller, "construction-built-" + state.SiteId, rotation, suppliedTextures: materialTextures, suppliedShape: built, suppliedTextureBlock: source));
      }
      ConstructionControlGeometry.Stage(state);
      // Each built control stage gets its own shape, texture source and texture set. Standard-slim
      // sites take their textures from the ceiling station control block.
      foreach (ConstructionStageReceipt receipt in state.Built.Where(b => ConstructionControlGeometry.IsControlStage(state, b.StageCode))) {
        Shape controlShape = ConstructionControlGeometry.Create(state, receipt.StageCode, LoadShape);
        Block controlSource = api.World.GetBlock(new AssetLocation(GondolaCableCarModSystem.Domain, ConstructionControlGeometry.StandardSlim(state) ? "ceilingstationcontrol-north-neutral" : ConstructionControlGeometry.TextureBlock(state.ProfileCode))) ?? throw new InvalidOperationException("Construction control block missing.");
        controlShape = ConstructionMaterialShape.PrepareControl(controlShape, state, out Dictionary<string, ConstructionTextureBinding> controlBindings);
        ConstructionMaterialTextures controlTexture = new(api, controlSource, controlBindings);
        controlTextures.Add(controlTexture);
        renderers.Add(new LargeStructureRenderer(api, origin, controller, "construction-control-" + state.SiteId, rotation, suppliedTextures: controlTexture, suppliedShape: controlShape, suppliedTextureBlock: controlSource));
      }
      // Power parts appear once the power stage has a receipt. They are passed rotation 0 instead
      // of the site rotation.
      if (state.Built.Any(b => b.StageCode == ConstructionControlGeometry.PowerStage(state))) {
        foreach (ConstructionPowerPart part in ConstructionPowerGeometry.Create(state, config, LoadShape)) {
          renderers.Add(new LargeStructureRenderer(api, origin, controller, "construction-power-" + state.SiteId + "-" + part.Code, 0f,
            suppliedShape: part.Shape, suppliedTextureBlock: api.World.GetBlock(new AssetLocation(GondolaCableCarModSystem.Domain, part.TextureBlock))));
        }
      }
      // Only roller stages with a receipt are drawn. The receipt's broken roller flag is forwarded
      // as brokenWheel.
      foreach (ConstructionStage stage in profile.Stages.Where(s => s.RollerCode is not null)) {
        ConstructionStageReceipt? receipt = state.Built.FirstOrDefault(b => b.StageCode == stage.Code);
        if (receipt is null) continue;
        Shape roller = LoadShape(ConstructionStageGeometry.RollerShape(profile, stage));
        // On a split turnaround mount the roller keeps only the part chosen by false. The part
        // chosen by true is drawn separately as the mount once its stage is built.
        if (ConstructionTurnaroundMount.Split(state)) roller = ConstructionTurnaroundMount.Select(roller, false);
        renderers.Add(new LargeStructureRenderer(api, origin, controller, "construction-" + state.SiteId + "-" + stage.Code, rotation,
          brokenWheel: receipt.Roller?.IsBroken == true, suppliedShape: roller, suppliedTextureBlock: source));
      }
      if (ConstructionTurnaroundMount.Split(state) && state.Built.Any(b => b.StageCode == ConstructionTurnaroundMount.Stage(state)))
        renderers.Add(new LargeStructureRenderer(api, origin, controller, "construction-mount-" + state.SiteId, rotation,
          suppliedShape: ConstructionTurnaroundMount.Select(LoadShape(ConstructionTurnaroundMount.Asset(state)), true), suppliedTextureBlock: source));
      // Reserved positions are turned into offsets from the site's X, Y and Z. On a medium deck
      // the markers get a -4 offset, and they are shown only until the site is complete.
      if (state.Phase != ConstructionCompletionPhase.Complete) {
        Shape markers = ConstructionSiteMarkers.Create(
          ConstructionSiteGeometry.ReservedPositions(api, state, config).Select(p => new CollisionCell(p.X - state.X, p.Y - state.Y, p.Z - state.Z)),
          profile.Ceiling, ConstructionUtilityGeometry.OnMediumDeck(state) ? -4 : 0);
        Block station = api.World.GetBlock(new AssetLocation(GondolaCableCarModSystem.Domain, "station-north"));
        renderers.Add(new LargeStructureRenderer(api, origin, controller, "construction-marker-" + state.SiteId, 0, suppliedShape: markers, suppliedTextureBlock: station));
      }
      // The next stage is previewed as outlines drawn with the negated site rotation. When no
      // stage remains, no outline is added.
      ConstructionStage? next = state.NextStage();
      if (next is not null) {
        // A static stage outlines its montage part of the master shape, and a roller stage loads
        // its roller shape. The two checks below can then replace that shape.
        Shape shape = next.RollerCode is null
          ? ConstructionStageGeometry.MontageStatic(masterSource, state)
          : LoadShape(ConstructionStageGeometry.RollerShape(profile, next));
        if (ConstructionTurnaroundMount.Split(state) && (next.Code == ConstructionTurnaroundMount.Stage(state) || next.RollerCode is not null))
          shape = ConstructionTurnaroundMount.Select(LoadShape(ConstructionTurnaroundMount.Asset(state)), next.Code == ConstructionTurnaroundMount.Stage(state));
        if (mediumLoop && next.Code == "control-axle")
          shape = MediumLoopSiteGeometry.Model(state, LoadShape).Assembly(next.Code);
        renderers.Add(new ConstructionAssemblyOutlineRenderer(api, origin, shape, -rotation));
        // A control stage adds its control shape as a second outline alongside the main one.
        if (ConstructionControlGeometry.IsControlStage(state, next.Code))
          renderers.Add(new ConstructionAssemblyOutlineRenderer(api, origin, ConstructionControlGeometry.Create(state, next.Code, LoadShape), -rotation));
        if (next.Code == ConstructionControlGeometry.PowerStage(state)) {
          // During the power stage, a split station or standard-slim site also outlines the
          // control body, and a standard-slim site outlines the control too. Power part outlines
          // follow at rotation 0.
          if (state.ProfileCode == "station" || ConstructionControlGeometry.StandardSlim(state)) {
            if (ConstructionControlGeometry.IsSplit(state)) {
              renderers.Add(new ConstructionAssemblyOutlineRenderer(api, origin, ConstructionControlGeometry.Create(state, "control-body", LoadShape), -rotation));
              if (ConstructionControlGeometry.StandardSlim(state))
                renderers.Add(new ConstructionAssemblyOutlineRenderer(api, origin, ConstructionControlGeometry.Create(state, "control", LoadShape), -rotation));
            }
          }
          foreach (ConstructionPowerPart part in ConstructionPowerGeometry.Create(state, config, LoadShape))
            renderers.Add(new ConstructionAssemblyOutlineRenderer(api, origin, part.Shape, 0f));
        }
      }
    }
    catch {
      // Releases whatever renderers and textures were created before the failure, then rethrows
      // the original exception.
      Dispose();
      throw;
    }
  }

  /// <summary>
  /// The lists are cleared and the field is nulled, so a second call finds nothing left to dispose.
  /// </summary>
  public void Dispose() {
    foreach (IDisposable renderer in renderers) renderer.Dispose();
    renderers.Clear();
    materialTextures?.Dispose();
    materialTextures = null;
    foreach (ConstructionMaterialTextures texture in controlTextures) texture.Dispose();
    controlTextures.Clear();
  }
}
