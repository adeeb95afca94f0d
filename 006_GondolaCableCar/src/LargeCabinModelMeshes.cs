/*
 * Loads the large cabin's shape assets, cuts them into separately animated parts (body, captain
 * lever, cable grip pieces, door leaves), and tesselates each part into an opaque and a glass mesh
 * uploaded to the GPU. Acquire builds one Bundle per client API and material key and shares it.
 * Each LargeCabinModelMeshes holds one reference, and Dispose frees the meshes and drops the cache
 * entry once the last holder releases. Meshes cannot be read after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Tesselated, GPU-resident form of the OBJ-equivalent Large cabin model.</summary>
internal sealed class LargeCabinModelMeshes : IDisposable
{
    /// <summary>
    /// The cache is keyed weakly by client API, so entries go away with the API; the inner key is
    /// MaterialKey.
    /// </summary>
    private static readonly ConditionalWeakTable<ICoreClientAPI, Dictionary<string, Bundle>> Shared = new();
    private readonly ICoreClientAPI api;
    private readonly string materialKey;
    private Bundle bundle;
    /// <summary>
    /// Throws once this holder is disposed, since bundle is then null.
    /// </summary>
    internal IReadOnlyList<LargeCabinModelMesh> Meshes =>
        bundle?.Meshes ?? throw new ObjectDisposedException(nameof(LargeCabinModelMeshes));

    private LargeCabinModelMeshes(ICoreClientAPI api, Bundle bundle, string materialKey)
    {
        this.api = api;
        this.bundle = bundle;
        this.materialKey = materialKey;
        // Each holder counts once; Dispose undoes it.
        bundle.References++;
    }

    /// <summary>
    /// Stage order is part of the key, e.g. model huge with stages a:1 and b:2 gives
    /// "huge|a:1;b:2"; the same stages reordered build a separate bundle.
    /// </summary>
    internal static string MaterialKey(CabinBuildRecord materials) => materials == null
        ? "legacy"
        : materials.Model + "|" + string.Join(";", materials.Stages.Select(s => s.StageCode + ":" + s.MaterialVariant));

    internal static LargeCabinModelMeshes Acquire(ICoreClientAPI api, CabinBuildRecord materials = null)
    {
        // Null materials select the legacy look; non-null materials must be valid and of model
        // "huge".
        if (materials is { } m && (!m.Valid() || m.Model != "huge"))
            throw new InvalidOperationException("Invalid Huge cabin material model.");
        var bundles = Shared.GetOrCreateValue(api);
        var key = MaterialKey(materials);
        // Build runs before Add, so a failed build leaves no cache entry and the next Acquire
        // retries.
        if (!bundles.TryGetValue(key, out var value)) bundles.Add(key, value = Build(api, materials));
        return new LargeCabinModelMeshes(api, value, key);
    }

    private static Bundle Build(ICoreClientAPI api, CabinBuildRecord materials)
    {
        var value = new Bundle();
        // On any failure the partly filled bundle releases its uploaded meshes before rethrowing.
        try
        {
            var materialSite = materials?.MaterialSite();
            // Material texture bindings gathered from every prepared shape; later shapes overwrite
            // equal keys.
            var bindings = new Dictionary<string, CabinTextureBinding>(StringComparer.Ordinal);

            var shape = LoadOne("cabin-large-body");
            // Atlas positions come from the body shape's textures plus, at each pass, the material
            // bindings known so far.
            var textures = new Textures(api, shape);
            var (bodyOnly, leverOnly) = SplitCaptainLever(shape);
            var cableSource = bodyOnly.GetElementByName("Large roof suspension and cable grip", StringComparison.Ordinal);
            (LargeCabinModelPart Part, string Prefix)[] cablePieces =
            [
                (LargeCabinModelPart.GripUpright, "Cable grip upright"),
                (LargeCabinModelPart.GripJaws, "Cable clamp "),
            ];
            // Each grip piece becomes its own shape: a clone of the body whose only root is the
            // grip element, keeping only children with the piece's name prefix. This loop reads
            // cableSource.Children, so it must run before the filtering below removes those pieces
            // from the body.
            foreach (var piece in cablePieces)
            {
                var pieceShape = bodyOnly.Clone();
                var pieceRoot = pieceShape.GetElementByName("Large roof suspension and cable grip", StringComparison.Ordinal);
                pieceRoot.Children = [.. cableSource.Children!.Where(e => e.Name.StartsWith(piece.Prefix, StringComparison.Ordinal))];
                pieceShape.Elements = [pieceRoot];
                AddPart(piece.Part, pieceShape);
            }

            // Calculation-only parents are empty, so they add no draw call.
            cableSource.Children = [.. cableSource.Children!.Where(e =>
                !e.Name.StartsWith("Cable grip upright", StringComparison.Ordinal) &&
                !e.Name.StartsWith("Cable clamp ", StringComparison.Ordinal))];

            // The body and lever both come from the body shape, after SplitCaptainLever removed
            // the lever elements from the body copy.
            AddPart(LargeCabinModelPart.Body, bodyOnly);
            AddPart(LargeCabinModelPart.CaptainLever, leverOnly);

            var leftDoorShape = LoadOne("cabin-large-door-left");
            var rightDoorShape = LoadOne("cabin-large-door-right");
            // Door files hold one top-level element per leaf; the group number picks it.
            AddDoorLeaf(LargeCabinModelPart.LeftDoor, leftDoorShape, 0);
            AddDoorLeaf(LargeCabinModelPart.LeftDoorSecond, leftDoorShape, 1);
            AddDoorLeaf(LargeCabinModelPart.RightDoor, rightDoorShape, 0);
            AddDoorLeaf(LargeCabinModelPart.RightDoorSecond, rightDoorShape, 1);
            AddPart(LargeCabinModelPart.CaptainDoor, LoadOne("cabin-large-door-captain"));
            AddPart(LargeCabinModelPart.BalconyDoor, LoadOne("cabin-large-door-balcony"));
            AddPart(LargeCabinModelPart.HatchLeft, LoadOne("cabin-large-door-hatch"));
            AddPart(LargeCabinModelPart.ForeBalconyDoor, LoadOne("cabin-large-door-fore-balcony"));
            AddPart(LargeCabinModelPart.ForeHatch, LoadOne("cabin-large-door-fore-hatch"));
            var atticDoorShape = LoadOne("cabin-large-door-attic");
            // The group index uses the same offset-times-two-plus-leaf formula as AtticPart, so
            // each mesh part and its shape element line up.
            for (var door = (byte)LargeHouseDoor.AtticLeftFore; door <= (byte)LargeHouseDoor.AtticRightRear; door++)
                for (var leaf = 0; leaf < 2; leaf++)
                    AddDoorLeaf(
                        LargeCabinDoorAnimation.AtticPart((LargeHouseDoor)door, leaf),
                        atticDoorShape,
                        ((byte)door - (byte)LargeHouseDoor.AtticLeftFore) * 2 + leaf);
            return value;

            Shape LoadOne(string name)
            {
                var location = new AssetLocation("gondolacablecar", $"shapes/entity/{name}.json");
                // Assets are looked up in the gondolacablecar domain; a missing or unparsable file
                // aborts the whole build.
                var asset = api.Assets.TryGet(location, true) ?? throw new InvalidOperationException($"Missing Large cabin model: {name}");
                var loaded = JsonObject.FromJson(asset.ToText()).AsObject<Shape>(null) ?? throw new InvalidOperationException($"Invalid Large cabin model: {name}");
                loaded.ResolveReferences(api.Logger, location);
                // Without materials the shape is used as loaded; with them,
                // CabinHugeAssembly.Prepare rewrites it and reports the texture bindings it needs.
                if (materialSite != null)
                {
                    loaded = CabinHugeAssembly.Prepare(loaded, materialSite, false, false, out var loadedBindings);
                    foreach (var binding in loadedBindings) bindings[binding.Key] = binding.Value;
                }
                return loaded;
            }

            void AddDoorLeaf(LargeCabinModelPart part, Shape original, int group)
            {
                var shape = original.Clone();
                shape.Elements = [shape.Elements[group]];
                AddPart(part, shape);
            }

            // Tesselates both passes, and a part may end up with either mesh null. If a later step
            // throws, meshes made here are freed because they are not yet in the bundle.
            void AddPart(LargeCabinModelPart part, Shape original)
            {
                MultiTextureMeshRef opaque = null, glass = null;
                try
                {
                    opaque = TesselatePass(part, original, false);
                    glass = TesselatePass(part, original, true);
                    value.Meshes.Add(new LargeCabinModelMesh(part, opaque, glass));
                }
                catch
                {
                    opaque?.Dispose();
                    glass?.Dispose();
                    throw;
                }
            }

            MultiTextureMeshRef TesselatePass(LargeCabinModelPart part, Shape original, bool glass)
            {
                // Registers any material textures not yet in the atlas lookup before tesselation
                // needs them.
                textures.AddMaterials(api, bindings);
                var shape = PassShape(original, glass);
                // Empty passes yield null instead of an upload, e.g. a part with no glass faces
                // gets a null glass mesh.
                if (shape.Elements.Length == 0) return null;
                api.Tesselator.TesselateShape("Large house " + part + (glass ? " glass" : " opaque"), shape, out var meshData, textures);
                return meshData.VerticesCount == 0 ? null : api.Render.UploadMultiTextureMesh(meshData);
            }
        }
        catch
        {
            value.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns two clones: the body with the lever elements removed from the captain console, and a
    /// shape whose only root is that console holding just the lever elements. Throws unless the
    /// console exists with at least two lever children, exactly one of them the neutral stem.
    /// </summary>
    internal static (Shape Body, Shape CaptainLever) SplitCaptainLever(Shape original)
    {
        var body = original.Clone();
        var lever = original.Clone();
        var bodyConsole = body.GetElementByName("Large captain console", StringComparison.Ordinal)
            ?? throw new InvalidOperationException("Missing Large captain console.");
        var leverConsole = lever.GetElementByName("Large captain console", StringComparison.Ordinal);
        leverConsole.Children = [.. (leverConsole.Children ?? throw new InvalidOperationException("Missing Large captain console parts.")).Where(IsCaptainLeverElement)];
        if (leverConsole.Children.Length < 2 || leverConsole.Children.Count(e => e.Name == "Lever stem neutral") != 1)
            throw new InvalidOperationException("Missing Large captain lever parts.");
        bodyConsole.Children = [.. bodyConsole.Children.Where(e => !IsCaptainLeverElement(e))];
        lever.Elements = [leverConsole];
        return (body, lever);
    }

    /// <summary>
    /// Elements with a null name are never lever parts.
    /// </summary>
    internal static bool IsCaptainLeverElement(ShapeElement element) =>
        element.Name is "Lever stem neutral" or "Lever grip" ||
        (element.Name?.StartsWith("Lever grip tile ", StringComparison.Ordinal) ?? false);

    /// <summary>
    /// Returns a clone where only faces of the requested pass stay enabled; elements with no such
    /// face and no retained children are dropped, while empty parents that still have children are
    /// kept.
    /// </summary>
    internal static Shape PassShape(Shape original, bool glass)
    {
        var shape = original.Clone();
        shape.Elements = Filter(shape.Elements);
        return shape;

        ShapeElement[] Filter(ShapeElement[] elements)
        {
            var retained = new List<ShapeElement>();
            foreach (var element in elements)
            {
                // Children are filtered first, so the retain test below sees the already-pruned
                // list.
                if (element.Children != null) element.Children = Filter(element.Children);
                var hasPass = false;
                if (element.FacesResolved != null)
                    for (var index = 0; index < element.FacesResolved.Length; index++)
                    {
                        var face = element.FacesResolved[index];
                        // Each face is swapped for a fresh copy with cloned arrays before Enabled
                        // changes, so the toggle lands on the copy rather than on the face object
                        // it came from.
                        if (face != null) element.FacesResolved[index] = face = new ShapeElementFace
                        {
                            Texture = face.Texture,
                            Uv = face.Uv == null ? null : (float[])face.Uv.Clone(),
                            ReflectiveMode = face.ReflectiveMode,
                            Rotation = face.Rotation,
                            Glow = face.Glow,
                            Enabled = face.Enabled,
                            WindMode = face.WindMode == null ? null : (sbyte[])face.WindMode.Clone(),
                            WindData = face.WindData == null ? null : (sbyte[])face.WindData.Clone(),
                        };
                        // Faces already disabled stay off and don't count toward keeping the
                        // element.
                        if (face?.Enabled != true) continue;
                        var name = face.Texture?.TrimStart('#') ?? string.Empty;
                        // Glass faces use texture "glass" or a cabin-build- texture containing
                        // glass-; e.g. #cabin-build-glass-clear counts and #cabin-build-wood does
                        // not.
                        var isGlass = name == "glass" || (name.StartsWith("cabin-build-", StringComparison.Ordinal) && name.Contains("glass-", StringComparison.Ordinal));
                        face.Enabled = isGlass == glass;
                        hasPass |= face.Enabled;
                    }
                // Both passes are emitted with render pass 0.
                element.RenderPass = 0;
                if (hasPass || (element.Children?.Length ?? 0) > 0) retained.Add(element);
            }
            return retained.ToArray();
        }
    }

    public void Dispose()
    {
        // Exchange makes a second Dispose a no-op and hands the bundle to only one caller.
        var current = Interlocked.Exchange(ref bundle, null);
        if (current == null) return;
        // The last holder removes the cache entry before freeing, so a later Acquire builds fresh
        // meshes instead of getting freed ones.
        if (--current.References == 0)
        {
            Shared.GetOrCreateValue(api).Remove(materialKey);
            current.Dispose();
        }
    }

    /// <summary>
    /// Texture source for tesselation that maps texture codes to block atlas positions.
    /// </summary>
    private sealed class Textures : ITexPositionSource
    {
        private readonly Dictionary<string, TextureAtlasPosition> positions = new(StringComparer.Ordinal);
        internal Textures(ICoreClientAPI api, Shape shape)
        {
            AtlasSize = api.BlockTextureAtlas.Size;
            foreach (var texture in shape.Textures)
            {
                // Shape textures must be in the game domain and insertable into the block atlas;
                // anything else throws.
                if (texture.Value.Domain != "game" ||
                    !api.BlockTextureAtlas.GetOrInsertTexture(texture.Value, out _, out var position) ||
                    position == null)
                    throw new InvalidOperationException("Missing Vanilla Large cabin texture: " + texture.Value);
                positions.Add(texture.Key, position);
            }
        }
        /// <summary>
        /// Codes may carry a leading '#'; unknown codes throw rather than falling back to a
        /// default.
        /// </summary>
        public TextureAtlasPosition this[string code] => positions.TryGetValue(code.TrimStart('#'), out var position) ? position : throw new InvalidOperationException("Unresolved Large cabin texture: " + code);

        internal void AddMaterials(ICoreClientAPI api, Dictionary<string, CabinTextureBinding> materials)
        {
            foreach (var material in materials)
            {
                // Keys already mapped keep their first position, so repeated calls only add new
                // materials.
                if (positions.ContainsKey(material.Key)) continue;
                if (!api.BlockTextureAtlas.GetOrInsertTexture(
                        CabinMaterialTexture.Resolve(api, material.Value),
                        out _,
                        out var position) || position == null)
                    throw new InvalidOperationException("Missing Huge cabin material texture: " + material.Value);
                positions.Add(material.Key, position);
            }
        }
        public Size2i AtlasSize { get; }
    }

    private sealed class Bundle : IDisposable
    {
        internal readonly List<LargeCabinModelMesh> Meshes = [];
        internal int References;
        public void Dispose()
        {
            // Frees every uploaded mesh and empties the list; References is left unchanged.
            foreach (var mesh in Meshes) { mesh.Opaque?.Dispose(); mesh.Glass?.Dispose(); }
            Meshes.Clear();
        }
    }
}
