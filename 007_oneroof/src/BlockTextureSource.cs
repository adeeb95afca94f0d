using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace oneroof.src;

/// <summary>
/// Resolves texture codes for one placed roof block at a fixed position. "fill" maps to the fill
/// block's texture, "trim" to the trim block's, and any other code to the roof block's own
/// textures.
/// </summary>
public class BlockTextureSource : ITexPositionSource {

    public Dictionary<string, CompositeTexture> textures = new Dictionary<string, CompositeTexture>();

    private HashSet<AssetLocation> missingTextures = new HashSet<AssetLocation>();
    private ICoreClientAPI capi;

    private Block block;
    public TextureAtlasPosition firstTexPos;
    private Block fillBlock;
    private Block trim;
    private string filenameForLogging;
    BlockPos pos;




    /// <summary>
    /// Position is needed so alternate textures pick the same variant for this position each time
    /// the mesh is built.
    /// </summary>
    public BlockTextureSource(ICoreClientAPI capi, Block block, Block fillBlock, Block trim, string filenameForLogging, BlockPos pos) {
        this.capi = capi;
        this.block = block;
        this.fillBlock = fillBlock;
        this.trim = trim;
        this.filenameForLogging = filenameForLogging;
        this.pos = pos;
    }

    public TextureAtlasPosition this[string textureCode] {
        get {
            AssetLocation texturePath = null;
            CompositeTexture cTexture = null;
            //If the texture requested is for the fill, and there is a fillBlock
            if (fillBlock != null && textureCode == "fill") {
                //If the fill block does not create a shape (material = none), replace texturepath with transparent texture
                if (fillBlock.Id == 0 || !fillBlock.SideSolid.Any) {
                    texturePath = new AssetLocation("game:block/transparent");
                } else {
                    //if fill block is orientable, regen baseblock for fill block. This makes sure the correct variant is referenced
                    // for stairs, wood posts, and other blocks with optional side variants.
                    if (fillBlock.CodeWithVariant("orientation", "we") != fillBlock.Code) {
                        // Swaps in the "we" orientation variant so every orientable fill block
                        // renders from one fixed side, whatever way the placed fill faces.
                        fillBlock = capi.World.GetBlock(fillBlock.CodeWithVariant("orientation", "we"));
                    }
                    else if (fillBlock.CodeWithVariant("rotation", "ns") != fillBlock.Code) {
                        fillBlock = capi.World.GetBlock(fillBlock.CodeWithVariant("rotation", "ns"));
                    }

                    //if the fill block has textures, use the texture referenced by the 'east' texture, otherwise use the
                    //first texture declared
                    if (fillBlock.Textures.Values.Count > 0) {
                        // If "east" is absent, TryGetValue leaves cTexture null and the first
                        // declared texture is used.
                        fillBlock.Textures.TryGetValue("east", out cTexture);
                        if (cTexture == null) {
                            cTexture = fillBlock.Textures.Values.First();
                        }
                        //if the block has alternates (e.g. marble), use the same alternate in mesh as in inventory
                        if (cTexture.Alternates != null) {
                            // Hashing the position modulo the alternate count gives an index from
                            // 0 to Length minus 1, so the same coordinates always pick the same
                            // alternate.
                            texturePath = cTexture.Baked.BakedVariants[GameMath.MurmurHash3Mod(pos.X, pos.Y, pos.Z, cTexture.Alternates.Length)].BakedName;
                        }
                        else {
                            texturePath = cTexture.Baked.BakedName;
                        }
                    }
                    //if the fill block doesn't provide a texture, but the block does, use the block's texture instead.
                    //Useful for blocks that are not simple cubes (e.g. wood barrels)
                    else if (block.Textures.TryGetValue(textureCode, out cTexture)) {
                        //if the block has alternates (e.g. marble), use the same alternate in mesh as in inventory
                        if (cTexture.Alternates != null) {
                            texturePath = cTexture.Baked.BakedVariants[GameMath.MurmurHash3Mod(pos.X, pos.Y, pos.Z, cTexture.Alternates.Length)].BakedName;
                        }
                        else {
                            texturePath = cTexture.Baked.BakedName;
                        }
                    }
                }
            }
            //if the texture requested is for the trim block
            else if (textureCode == "trim") {
                //if the block has no trim, load a transparent texture
                if (trim == null) {
                    texturePath = new AssetLocation("game:block/transparent");
                }
                else if (trim.Textures.Values.Count > 0) {
                    // Only the trim block's first declared texture is used. A trim with no
                    // textures leaves texturePath null and falls through to the unknown texture.
                    cTexture = trim.Textures.Values.First();
                    //if the block has alternates (e.g. marble), use the same alternate in mesh as in inventory
                    if (cTexture.Alternates != null) {
                        texturePath = cTexture.Baked.BakedVariants[GameMath.MurmurHash3Mod(pos.X, pos.Y, pos.Z, cTexture.Alternates.Length)].BakedName;
                    }
                    else {
                        texturePath = cTexture.Baked.BakedName;
                    }
                }
            }
            //if not fill or trim, search texture in own block; since variants and alternates are accounted for in the events
            //that set texture in entity, this is OK
            else if (block.Textures.TryGetValue(textureCode, out cTexture)) {
                //if the block has alternates (e.g. marble), use the same alternate in mesh as in inventory
                if (cTexture.Alternates != null) {
                    texturePath = cTexture.Baked.BakedVariants[GameMath.MurmurHash3Mod(pos.X, pos.Y, pos.Z, cTexture.Alternates.Length)].BakedName;
                }
                else {
                    texturePath = cTexture.Baked.BakedName;
                }
            }

            // Every miss is keyed on a null path, so only the first missing code on this source is
            // logged and later misses stay silent.
            if (texturePath == null) {
                if (!missingTextures.Contains(texturePath)) {
                    capi.Logger.Warning("Shape {0} has an element using texture code {1}, but no such texture exists", filenameForLogging, textureCode);
                    missingTextures.Add(texturePath);
                }
                return capi.BlockTextureAtlas.UnknownTexturePosition;
            }

            TextureAtlasPosition texPos;

            // A baked CompositeTexture is inserted directly; a bare path occurs only for the
            // transparent placeholder.
            if (cTexture == null) {
                capi.BlockTextureAtlas.GetOrInsertTexture(texturePath, out _, out texPos);
            }
            else {
                capi.BlockTextureAtlas.GetOrInsertTexture(cTexture, out _, out texPos);
            }

            if (texPos == null) return capi.BlockTextureAtlas.UnknownTexturePosition;

            // Records the first texture actually resolved. A code that falls back to the unknown
            // texture never sets it.
            if (firstTexPos == null) {
                firstTexPos = texPos;
            }

            return texPos;
        }
    }

    public Vintagestory.API.MathTools.Size2i AtlasSize { get { return capi.BlockTextureAtlas.Size; } }
}
