/*
 * Holds the client-side meshes for one firepit display: a base mesh with a guard overlay, an
 * optional content mesh for a pot, meal or item, and an optional pot lid. Update compares a string
 * key for the base and a serialized stack key for the contents against those last built, and
 * rebuilds only what changed. Meshes uploaded here are released when replaced and on Dispose, but
 * meal meshes taken from the shared cache are not. Update throws after Dispose.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed class LargeFirepitRenderMesh : IDisposable {
    private readonly ICoreClientAPI api;
    private string? baseKey;
    private byte[]? contentKey;
    private bool ownedContent;
    private bool disposed;
    internal LargeFirepitVisual Visual { get; private set; } = null!;
    internal MultiTextureMeshRef? Base { get; private set; }
    internal MultiTextureMeshRef? Content { get; private set; }
    internal MultiTextureMeshRef? Lid { get; private set; }
    internal bool Pot { get; private set; }
    internal bool SpitItem { get; private set; }
    internal bool Burning => Visual.Block.Code.Path == "firepit-lit";

    internal LargeFirepitRenderMesh(ICoreClientAPI api, LargeFirepitVisual visual) {
        this.api = api;
        Visual = visual;
        // If the first build throws, any meshes already uploaded are released before the exception
        // propagates.
        try { Update(visual); }
        catch { Dispose(); throw; }
    }

    internal void Update(LargeFirepitVisual visual) {
        ObjectDisposedException.ThrowIf(disposed, this);
        Visual = visual;
        Pot = IsPot(visual.Stack);
        InFirePitProps? props = BlockEntityFirepit.GetRenderProps(visual.Stack);
        SpitItem = !Pot && visual.Stack?.Item is not null && props is not null;
        EnumFirepitModel targetModel =
            Pot ? EnumFirepitModel.Wide : props?.UseFirepitModel ?? EnumFirepitModel.Normal;
        const string prefix = "firepit-";
        // Stripping the prefix turns firepit-lit into lit, and a cold pit without fuel is drawn as
        // extinct. This gives keys such as lit-wide or extinct-normal.
        string state = visual.Block.Code.Path[prefix.Length..];
        if (state == "cold" && !visual.Fuel) state = "extinct";
        string key = state + "-" + targetModel.ToString().ToLowerInvariant();
        if (key != baseKey) {
            // Base is cleared before the upload, so it holds null rather than a disposed mesh if
            // the upload throws.
            Base?.Dispose();
            Base = null;
            baseKey = key;
            Base = UploadShape(visual.Block, "block/wood/firepit/" + key);
        }
        byte[]? geometry = GeometryKey(visual);
        // Two null keys count as equal; otherwise the contents rebuild only when the serialized
        // bytes differ.
        if (!(geometry is null
                ? contentKey is null
                : contentKey is not null && geometry.AsSpan().SequenceEqual(contentKey))) {
            ClearContents();
            contentKey = geometry;
            if (visual.Stack is null) return;
            if (Pot) {
                // A finished meal comes from the shared meal mesh cache, which keeps ownership, so
                // ownedContent stays false.
                if (visual.Output && visual.Stack.Block.GetType() == typeof(BlockCookedContainer)) {
                    var cooked = (BlockCookedContainer)visual.Stack.Block;
                    var meals = api.ModLoader.GetModSystem<MealMeshCache>(true);
                    Content = meals?.GetOrCreateMealInContainerMeshRef(cooked,
                        cooked.GetCookingRecipe(api.World, visual.Stack),
                        cooked.GetNonEmptyContents(api.World, visual.Stack),
                        new Vec3f(0f, 5f / 32f, 0f));
                } else if (api.World.GetBlock(visual.Stack.Collectible
                                  .CodeWithVariant("type", "cooked"))
                              is BlockCookedContainer pot) {
                    // Any other pot is drawn as the cooked variant's opened-empty shape plus its
                    // lid.
                    Content = UploadShape(pot, "block/clay/pot-opened-empty");
                    ownedContent = Content is not null;
                    Lid = UploadShape(pot, "block/clay/pot-part-lid");
                }
            } else if (!(props is null
                    || visual.Stack.Collectible.Code.Domain != "game"
                    || visual.Stack.Collectible is IInFirepitRendererSupplier
                        or IInFirepitMeshSupplier)) {
                // Reached only for stacks from the game domain that have firepit render props and
                // whose collectible supplies no firepit renderer or mesh of its own.
                MeshData itemMesh;
                if (visual.Stack.Item is not null) api.Tesselator.TesselateItem(visual.Stack.Item, out itemMesh);
                else api.Tesselator.TesselateBlock(visual.Stack.Block, out itemMesh);
                itemMesh.ModelTransform(props.Transform);
                // Items are lifted 0.6 onto the spit. Blocks sink by 1/16 when the fire is unlit
                // and the model is not the spit, which is why GeometryKey records the burning flag
                // for blocks.
                if (visual.Stack.Item is not null) itemMesh.Translate(0f, 0.6f, 0f);
                if (visual.Stack.Item is null && !Burning && targetModel != EnumFirepitModel.Spit) {
                    itemMesh.Translate(0f, -0.0625f, 0f);
                }
                Content = api.Render.UploadMultiTextureMesh(itemMesh);
                ownedContent = true;
            }
        }
    }

    private MultiTextureMeshRef? UploadShape(Block block, string path) {
        Shape? shape = Shape.TryGet(api, "game:shapes/" + path + ".json")?.Clone();
        if (shape is null) return null;
        api.Tesselator.TesselateShape(block, shape, out MeshData mesh);
        // Only firepit base shapes get the guard overlay merged into the same mesh.
        if (path.StartsWith("block/wood/firepit/", StringComparison.Ordinal)) {
            AssetLocation guardLocation = new("gondolacablecar:shapes/block/large-firepit-guard.json");
            Shape? guardShape = Shape.TryGet(api, guardLocation)?.Clone();
            if (guardShape is not null) {
                api.Tesselator.TesselateShape("mobile hearth guard", guardShape, out MeshData guard,
                    new ShapeTextureSource(api, guardShape, guardLocation.ToString()),
                    null, 0);
                mesh.AddMeshData(guard);
            }
        }
        return api.Render.UploadMultiTextureMesh(mesh);
    }
    internal static bool IsPot(ItemStack? stack) =>
        stack?.Block?.GetType() == typeof(BlockCookingContainer) ||
        stack?.Block?.GetType() == typeof(BlockCookedContainer);
    internal static byte[]? GeometryKey(LargeFirepitVisual visual) {
        if (visual.Stack is null) return null;
        ItemStack keyed = visual.Stack.Clone();
        // Temperature is left out so that heating alone never triggers a rebuild, while the output
        // and burning flags do.
        keyed.Attributes.RemoveAttribute("temperature");
        keyed.Attributes.SetBool("large-display-output", visual.Output);
        if (!IsPot(keyed) && keyed.Block is not null) {
            keyed.Attributes.SetBool("large-display-burning",
                visual.Block.Code.Path == "firepit-lit");
        }
        return keyed.ToBytes();
    }
    internal static void LidMatrix(Matrixf matrix, long elapsed, float temperature) {
        // The lid sits 13/32 up and tilts about a pivot circling its centre at radius 5/16. The
        // tilt amplitude grows from 0 at 50 degrees to 1/60 radian at 100 and above, so 75 degrees
        // gives at most 1/120.
        float phase = elapsed / 300f;
        float shiftX = GameMath.Sin(phase) * 5f / 16f;
        float shiftZ = GameMath.Cos(phase) * 5f / 16f;
        float tilt = GameMath.Clamp((temperature - 50f) / 50f, 0f, 1f) *
            GameMath.Sin(elapsed / 50f) / 60f;
        matrix.Translate(0f, 5f / 16f + 3f / 32f, 0f)
            .Translate(-shiftX, 0f, -shiftZ)
            .RotateX(tilt)
            .RotateZ(tilt)
            .Translate(shiftX, 0f, shiftZ);
    }
    private void ClearContents() {
        // Only content uploaded here is released, while the lid is always released.
        if (ownedContent) Content?.Dispose();
        Content = null;
        ownedContent = false;
        Lid?.Dispose();
        Lid = null;
    }
    public void Dispose() {
        // Repeated Dispose calls do nothing.
        if (disposed) return;
        disposed = true;
        Base?.Dispose();
        Base = null;
        ClearContents();
        baseKey = null;
        contentKey = null;
    }
}
