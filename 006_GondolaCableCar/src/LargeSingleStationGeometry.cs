/*
 * Builds and owns the client renderers that draw a large single-structure construction site in its
 * current phase. The constructor checks the state and loads the site model. Depending on phase, it
 * then adds an excavation outline, the built parts, separately rotating wheel groups, gate
 * variants for a finished station, a reserved-cell marker and an outline of the next assembly
 * step. Gate renderers read the gate mask on each visibility check, so SetGateMask changes them
 * after construction. Dispose releases every renderer and the texture source, and also runs when
 * construction fails part way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Per-cell box sets for the built, montage and selection shapes of a stage, plus the cells that
/// hold ladders.
/// </summary>
internal sealed record LargeSingleStageGeometry(
	int CompletedStages,
	IReadOnlyDictionary<CollisionCell, Cuboidf[]> Built,
	IReadOnlyDictionary<CollisionCell, Cuboidf[]> Montage,
	IReadOnlyDictionary<CollisionCell, Cuboidf[]> Selection,
	IReadOnlySet<CollisionCell> Ladders
) {

	/// <summary>
	/// False for cells without montage boxes; otherwise the result comes from
	/// ConstructionInteractionGeometry.Contains on that cell's boxes and the block-local hit point.
	/// </summary>
	internal bool IsMontagePoint(CollisionCell cell,Vec3d blockLocalHit) =>
		Montage.TryGetValue(cell,out var boxes)
		&& ConstructionInteractionGeometry.Contains(boxes,blockLocalHit);
}

internal sealed class LargeSingleSiteVisuals: IDisposable {
	private ConstructionMaterialTextures? materials;
	private ConstructionObstacleOutlineRenderer? excavation;
	/// <summary>
	/// One bit per gate frame, read live by the gate renderers' visibility checks, so a new mask
	/// takes effect without rebuilding meshes.
	/// </summary>
	private int gateMask;
	private readonly List<IDisposable> renderers=new();
	internal void SetGateMask(int mask) {
		if(!LargeStationGates.ValidMask(mask)) {
			throw new ArgumentOutOfRangeException(nameof(mask));
		}
		gateMask=mask;
	}
	/// <summary>
	/// False when no excavation outline was created or after Dispose clears it; this value also
	/// hides the montage outline while digging remains.
	/// </summary>
	internal bool ExcavationPending => excavation is { Clear: false };
	internal LargeSingleSiteVisuals(
		ICoreClientAPI api,
		ConstructionSiteState state,
		int gateMask=0,
		int closedEnds=3) {
		SetGateMask(gateMask);
		if(!LargeSingleConstructionAssembly.TryKind(state.ProfileCode,out var kind)
			|| !ConstructionSiteRegistry.ValidSite(state)) {
			throw new ArgumentException("Invalid Large construction display.",nameof(state));
		}
		var anchor=ConstructionSiteGeometry.Origin(state);
		var controller=ConstructionSiteGeometry.Controller(state);
		var geometry=LargeSingleSiteAssets.Geometry(api,state);
		var model=geometry.Model();
		// Every structure renderer is given this registered block as its source, so the display
		// cannot be built without it.
		var source=api.World.GetBlock(new AssetLocation("gondolacablecar","station-north"))
			?? throw new InvalidOperationException("Registered structure renderer source is unavailable.");
		// Anything created inside this block is released by the catch before the exception is
		// rethrown.
		try {
			if(LargeSinglePlacementSpace.NeedsExcavation(state)) {
		excavation=new ConstructionObstacleOutlineRenderer(
			api,anchor,geometry.ExcavationCells,state.SiteId);
		renderers.Add(excavation);
	}
	var built=LargeSingleConstructionAssembly.Built(
		model,kind,state.Built,out var settings,state.PlanRevision);
	if(state.Phase==ConstructionCompletionPhase.Complete && kind==LargeSingleStructureKind.Station) {
		LargeStationEnds.Apply(built,closedEnds);
	}
			materials=new ConstructionMaterialTextures(api,new VanillaTextures(api,model),settings);
			if(state.Phase==ConstructionCompletionPhase.Complete && kind==LargeSingleStructureKind.Station) {
				var separated=LargeStationGates.Separate(built);
				// Two frames times two bit values give four gate renderers, and for each frame
				// only the one whose value matches that frame's bit in gateMask is visible; mask 2
				// shows frame 0 with value 0 and frame 1 with value 1.
				for(var frame=0;frame<2;frame++) {
					for(var bit=0;bit<2;bit++) {
						// The loop variables are shared across iterations, so the visibility
						// lambda must capture these per-iteration copies.
						var address=frame;
						var value=bit;
						var gateModel=separated.Clone();
						gateModel.Elements=gateModel.Elements.Where(e=>LargeStationGates.Index(e.Name)==address).ToArray();
						// Mask with only this frame's bit set to this variant's value, for example
						// frame 1 with value 1 gives 2.
						LargeStationGates.Apply(gateModel,bit<<frame);
						Add(new LargeStructureRenderer(api,anchor,controller,
							"large-station-gate-"+state.SiteId+"-"+frame+"-"+bit,
							-state.Heading*45,null,null,
							false,LargeSingleSiteGeometry.BlockAnchor(gateModel),source,materials,
							false,()=>((this.gateMask>>address)&1)==value));
					}
				}
			}
		if(state.Phase==ConstructionCompletionPhase.Complete) {
			// Wheel groups leave the static built mesh and get their own rotating renderers, one
			// for each render part.
			var wheelGroups=built.Elements
				.Where(e=>e.Name.StartsWith("wheel-",StringComparison.Ordinal)).ToArray();
			built.Elements=built.Elements.Except(wheelGroups).ToArray();
			var motion=new LargeSingleWheelMotion();
			foreach(var group in wheelGroups) {
				// Takes the number after the prefix, so "wheel-3" gives 3; a non-numeric suffix
				// throws.
				var number=int.Parse(group.Name["wheel-".Length..],
					System.Globalization.CultureInfo.InvariantCulture);
				// Single throws unless exactly one built record has this stage code.
				var roller=state.Built.Single(r=>r.StageCode==group.Name).Roller;
				// Read once here, so a roller that is broken at this point stays still for the
				// life of these renderers.
				var broken=roller?.IsBroken is true;
				var groupModel=built.Clone();
				groupModel.Elements=[group];
				foreach(var part in LargeTowerGuides.RenderParts(
					groupModel,kind,number,state.PlanRevision)) {
					// The angle is recomputed on each render from the shared motion state and
					// elapsed time, then scaled per part; broken rollers hold 0.
					Add(new LargeStructureRenderer(
						api,anchor,controller,
						"large-heavy-wheel-"+state.SiteId+"-"+number+part.Name,
						-state.Heading*45,
						()=>(broken?0:motion.Angle(
							GondolaCableCarModSystem.For(api)?.ClientLargeMotion,
							state.SiteId,
							state.Heading,
							api.World.ElapsedMilliseconds))*part.Scale,
						part.Pivot,
						false,
						LargeSingleSiteGeometry.BlockAnchor(part.Shape),
						source,
						materials,
						false));
				}
			}
		}
			// Skipped when no elements remain, for example when every element was a wheel group.
			if(built.Elements.Length!=0) {
				Add(new LargeStructureRenderer(
					api,anchor,controller,
					"large-construction-built-"+state.SiteId,
					-state.Heading*45,
					null,null,false,LargeSingleSiteGeometry.BlockAnchor(built),source,materials));
			}
		// Unfinished sites show their reserved cells, unrotated and without material textures.
		if(state.Phase!=ConstructionCompletionPhase.Complete) {
			var marker=ConstructionSiteMarkers.Create(
				geometry.ReservedCells,false);
			Add(new LargeStructureRenderer(
				api,anchor,controller,
				"large-construction-marker-"+state.SiteId,
				0,null,null,false,marker,source,null));
		}
		// Outlines the next step only while parts remain and no refund is set; the built count is
		// passed as the number of completed stages.
		if(state.Phase==ConstructionCompletionPhase.Preliminary
		&& state.Refund is null && state.Built.Count<model.Elements.Length) {
			var montage=LargeSingleConstructionAssembly.Montage(
				model,kind,state.Built.Count,state.PlanRevision);
			renderers.Add(new ConstructionAssemblyOutlineRenderer(
				api,anchor,LargeSingleSiteGeometry.BlockAnchor(montage),
				state.Heading*45,()=>!ExcavationPending,0.025f));
		}
	} catch {
			// Excavation is also held in renderers, so this releases everything created so far.
			Dispose();
			throw;
		}
	}
	private void Add(LargeStructureRenderer renderer) {
		// A failed mesh never joins renderers, so it is disposed here, and the throw reaches the
		// constructor's catch.
		if(!renderer.Initialised) {
			renderer.Dispose();
			throw new InvalidOperationException("Large construction mesh could not be initialized.");
		}
		renderers.Add(renderer);
	}
	/// <summary>
	/// A second call finds nothing left to release, and clearing excavation makes ExcavationPending
	/// false.
	/// </summary>
	public void Dispose() {
		foreach(var renderer in renderers) {
			renderer.Dispose();
		}
		renderers.Clear();
		materials?.Dispose();
		materials=null;
		excavation=null;
	}
	/// <summary>
	/// Maps the shape's texture codes to block atlas positions; any texture outside the game
	/// domain, or one that cannot be placed in the atlas, makes construction throw.
	/// </summary>
	private sealed class VanillaTextures: ITexPositionSource {
		private readonly Dictionary<string,TextureAtlasPosition> positions=
			new(StringComparer.Ordinal);
		public Size2i AtlasSize { get; }
		internal VanillaTextures(ICoreClientAPI api,Shape shape) {
			AtlasSize=api.BlockTextureAtlas.Size;
			foreach(var texture in shape.Textures) {
				if(texture.Value.Domain!="game"
					|| !api.BlockTextureAtlas.GetOrInsertTexture(texture.Value,
						out _,out var position)||position is null) {
					throw new InvalidOperationException(
						"Missing Vanilla Large construction texture: "+texture.Value.ToString());
				}
				positions.Add(texture.Key,position);
			}
		}
		/// <summary>
		/// A leading '#' is dropped, so "#plank" and "plank" resolve alike, and unknown codes
		/// throw.
		/// </summary>
		public TextureAtlasPosition this[string code]=>
			positions.TryGetValue(code.TrimStart('#'),out var position)
				? position
				: throw new InvalidOperationException("Unresolved Large construction texture: "+code);
	}
}
