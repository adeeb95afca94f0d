/*
 * Builds a breaking decal from the structure model elements that cover the broken block. Apply
 * works out which structure owns the block (a construction site, a medium loop, a small structure
 * or a cable node) and gets its shape, origin and rotation. Select then trims the shape to the
 * elements covering this block, and the result is cached per client. Finally the shape is
 * tesselated and shifted to the block, the model copy's UVs are flattened, and the decal faces are
 * pushed out along their normals.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Replaces Vintage Story's generic block-breaking crack cube with the
/// construction's own model faces, preserving authored cell and rotation exactly.</summary>
internal static class StructureBreakDecal
{
	/// <summary>
	/// Holds the last resolved selection. It is reused only when the same owner object is broken
	/// again at the same position, so repeated decal calls skip assembling the shape.
	/// </summary>
	private sealed class Cache
	{
		internal BlockPos Position;
		internal object Owner;
		internal Shape Shape;
		internal BlockPos Origin;
		internal float Rotation;
	}

	/// <summary>
	/// Keyed weakly by client API, so each client gets its own cache without keeping the API alive.
	/// </summary>
	private static readonly ConditionalWeakTable<ICoreClientAPI,Cache> caches = new();

	internal static void Apply(ICoreClientAPI api, BlockPos pos, ITexPositionSource textures, ref MeshData decal, ref MeshData model)
	{
		// Owner identity for the cache is the construction site's State object, otherwise the
		// block entity itself, or null when there is none.
		var site = api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityConstructionSite entity ? entity.State : (object)api.World.BlockAccessor.GetBlockEntity(pos);
		var cache = caches.GetOrCreateValue(api);
		var config = GondolaCableCarModSystem.For(api)?.Config ?? new GondolaCableCarConfig();
		Shape source = null;
		var origin = pos;
		var rotation = 0f;
		// A null owner never hits the cache. The cached shape is cloned before keepTexture
		// rewrites its element faces.
		if (site is not null && site == cache.Owner && pos.Equals(cache.Position) && cache.Shape is not null) { source = cache.Shape.Clone(); origin = cache.Origin; rotation = cache.Rotation; }
		else
		{
			ConstructionSiteState ConstructionSite = null;
			if (api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityConstructionSite blockEntity && blockEntity.State is not null)
			{
				ConstructionSite = blockEntity.State;
				origin = ConstructionSiteGeometry.Origin(ConstructionSite);
				var profile = ConstructionProfiles.For(ConstructionSite);
				bool medium = MediumLoopConstructionProfiles.ByCode.ContainsKey(ConstructionSite.ProfileCode);
				// Medium loop sites and small profiles both use the heading negated, in 45° steps.
				// Any other site uses the quarter-turn rotation for Heading/2, plus 45° when the
				// style value is 3. For example, a small site with Heading 2 gives -90°.
				rotation = medium ? -MediumLoopSiteGeometry.VisualHeading(ConstructionSite) * 45f : profile.Small ? -ConstructionSite.Heading * 45f : LargeStructureRenderer.ModelRotationDegrees(ConstructionSite.Heading / 2) + (ConstructionSite.MediumStyleValue == 3 ? 45f : 0f);
				source = medium ? MediumLoopSiteGeometry.Model(ConstructionSite, name => assetShape(api, name)).Built(ConstructionSite.Built.Select(b => b.StageCode).ToHashSet(), false)
					: ConstructionStageGeometry.BuiltStatic(ConstructionUtilityGeometry.Source(ConstructionSite, name => assetShape(api, name)), ConstructionSite);
				// For non-medium sites, roller and control shapes for built stages are appended to
				// the static model, so their faces crack too.
				if (!medium)
				{
					var shownRollers = profile.Stages.Where(s => s.RollerCode is not null && ConstructionSite.Built.Any(b => b.StageCode == s.Code));
					var elements = source.Elements.ToList();
					foreach (var stage in shownRollers) elements.AddRange(assetShape(api, ConstructionStageGeometry.RollerShape(profile, stage)).Clone().Elements);
					foreach (var receipt in ConstructionSite.Built.Where(b => ConstructionControlGeometry.IsControlStage(ConstructionSite, b.StageCode)))
						elements.AddRange(ConstructionControlGeometry.Create(ConstructionSite, receipt.StageCode, name => assetShape(api, name)).Elements);
					source.Elements = elements.ToArray();
				}
				source = Select(source, pos, origin, rotation);
				// When no model element covers this block, the code falls back to unrotated
				// reservation markers built from reserved positions relative to the site corner.
				if (source.Elements.Length == 0)
				{
					source = Select(ConstructionSiteMarkers.Create(ConstructionSiteGeometry.ReservedPositions(api, ConstructionSite, config).Select(p => new CollisionCell(p.X - ConstructionSite.X, p.Y - ConstructionSite.Y, p.Z - ConstructionSite.Z)), profile.Ceiling, 0), pos, origin, 0f);
					rotation = 0f;
				}
			}
			else if (api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityMediumLoopStructure medium && medium.Structure is { } loopRecord && loopRecord.Construction is { } loopSite)
			{
				origin = ConstructionSiteGeometry.Origin(loopSite);
				rotation = -MediumLoopSiteGeometry.VisualHeading(loopSite) * 45f;
				source = MediumLoopStructureAssets.Model(api, loopSite).Built(loopSite.Built.Select(b => b.StageCode).ToHashSet(), false);
			}
			else if (api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntitySmallStructure small && small.Structure is { } smallRecord)
			{
				origin = new BlockPos(smallRecord.X, smallRecord.Y, smallRecord.Z, smallRecord.Dimension);
				rotation = -smallRecord.Heading * 45f;
				source = assetShape(api,SmallStructureAssets.ShapeName(smallRecord.Kind, smallRecord.CeilingMounted));
			}
			else if (GondolaUtil.ResolveCableNode(api.World, pos) is { } node)
			{
				origin = node.StructureOrigin;
				rotation = LargeStructureRenderer.ModelRotationDegrees(node.QuarterTurns) + (node.StructureStyle == GondolaStructureStyle.Diagonal ? 45f : 0f);
				var profile = StructureProfile.Resolve(node.Kind, node.StructureStyle, config);
				source = assetShape(api,profile.ShapeName);
			}
			// With no recognised owner, the base decal stays unchanged. An empty selection also
			// returns before caching, so it is resolved again on the next call.
			if (source is null) return;
			source = Select(source, pos, origin, rotation);
			if (source.Elements.Length == 0) return;
			cache.Owner = site;
			cache.Position = pos.Copy();
			cache.Shape = source.Clone();
			cache.Origin = origin.Copy();
			cache.Rotation = rotation;
		}
		source.TextureHeight = source.TextureWidth = 16; foreach (var element in source.Elements) keepTexture(element);
		api.Tesselator.TesselateShape("gondola-native-break", source, out var result, textures, new Vec3f(0f, rotation, 0f));
		// The translation moves the mesh from the structure origin to the broken block: an origin
		// of (10,64,10) and a pos of (12,64,11) shift the mesh by (-2,0,-1).
		result.Translate(origin.X - pos.X, origin.Y - pos.Y, origin.Z - pos.Z);
		model = result.Clone();
		var uv = api.BlockTextureAtlas.UnknownTexturePosition;
		// Every UV of the model copy points at the centre of the unknown texture, so it samples
		// one point instead of the authored textures.
		for (var i = 0; i < model.VerticesCount; i++) { model.Uv[i * 2] = (uv.x1 + uv.x2) * .5f; model.Uv[i * 2 + 1] = (uv.y1 + uv.y2) * .5f; }
		// Raise the break-highlight overlay slightly above the model's own faces,
		// by a fixed offset along each face's normal.
		for (var v = 0; v + 3 < result.VerticesCount; v += 4)
		{
			// Each quad's normal comes from the cross product of its first two edges. Quads with
			// near-zero area are skipped and left unshifted.
			int a = v * 3, b = a + 3, c = a + 6;
			var e1 = new Vec3f(result.xyz[b] - result.xyz[a], result.xyz[b + 1] - result.xyz[a + 1], result.xyz[b + 2] - result.xyz[a + 2]);
			var e2 = new Vec3f(result.xyz[c] - result.xyz[a], result.xyz[c + 1] - result.xyz[a + 1], result.xyz[c + 2] - result.xyz[a + 2]);
			var n = e1.Cross(e2);
			if (n.Length() < 1e-6f) continue;
			n.Normalize().Mul(.002f);
			for (var k = 0; k < 4; k++)
			{
				var i = (v + k) * 3;
				result.xyz[i] += n.X; result.xyz[i + 1] += n.Y; result.xyz[i + 2] += n.Z;
			}
		}
		decal = result;
	}

	private static Shape assetShape(ICoreAPI api, string name) => Shape.TryGet(api, new AssetLocation("gondolacablecar", "shapes/block/" + name + ".json"));

	// Give every face the full 16x16 uv so the break texture covers each face whole.
	private static void keepTexture(ShapeElement e)
	{
		// Each face is rebuilt with the same properties but a full uv, with copies of its wind
		// arrays. Null faces stay null, and children are handled recursively.
		if (e.FacesResolved is not null)
			e.FacesResolved = e.FacesResolved.Select(face => face is null ? null : new ShapeElementFace { Texture = face.Texture, Uv = new float[] { 0, 0, 16, 16 }, Rotation = face.Rotation, Glow = face.Glow, Enabled = face.Enabled, ReflectiveMode = face.ReflectiveMode, WindMode = face.WindMode?.ToArray(), WindData = face.WindData?.ToArray() }).ToArray();
		if (e.Children is not null) foreach (var child in e.Children) keepTexture(child);
	}

	private static Shape Select(Shape source, BlockPos pos, BlockPos origin, float rotation)
	{
		var selected = source.Clone();
		// Turns the rotation back into a heading from 0 to 7: -90° gives 2, while +45° gives -1,
		// which wraps to 7.
		var heading = ((int)System.Math.Round(-rotation / 45f) % 8 + 8) % 8;
		var cell = new CollisionCell(pos.X - origin.X, pos.Y - origin.Y, pos.Z - origin.Z);
		// Each element is mapped on its own. An element is kept when any cell it maps to at this
		// heading equals the block's offset from the origin.
		selected.Elements = selected.Elements.Where(e => SmallStructureAssets.BuildMap(new[] { e }, heading).ContainsKey(cell)).ToArray();
		return selected;
	}
}
