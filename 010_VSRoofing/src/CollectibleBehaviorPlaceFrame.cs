/*
 * Lets a held item place roof frames, and lets the player choose in a paged tool-mode dialog the
 * roof shape, slope, placement and facing of the next frame. Each choice is stored as an int
 * attribute on the held stack. SetToolMode writes these attributes, GetToolMode reads back the
 * index for the current page, and OnHeldInteractStart passes the stack to RoofBlock.CreateFrame
 * together with an offhand requirement stashed in its TempAttributes. Placement and the dialog
 * both first resolve a frame recipe from the main-hand item and the offhand tool or stack, and do
 * nothing without a matching recipe. Icons and dialog entries are built once per client through
 * ObjectCacheUtil and re-tinted each time the dialog is requested to mark the current choice.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace VSRoofing
{
    /// <summary>
    /// One instance exists per collectible that lists this behavior, but the client icon and dialog
    /// arrays it holds come from a cache keyed on the api, so every instance ends up with the same
    /// arrays.
    /// </summary>
    public class CollectibleBehaviorPlaceFrame(CollectibleObject collObj) : CollectibleBehavior(collObj)
    {
        /// <summary>
        /// Stack attribute keys that hold the tool-mode state. OnLoaded adds each key to the
        /// engine's list of attributes ignored when stacks are compared, so stacks that differ only
        /// in these settings still count as the same item.
        /// </summary>
        private static readonly string[] RoofAttributes =
        [
            "vsroofing.roofMode",
            "vsroofing.page",
            "vsroofing.roofType",
            "vsroofing.eaveVariant",
            "vsroofing.slope",
            "vsroofing.placement",
            "vsroofing.advancedToolMode",
            "vsroofing.advancedSlopesToolMode",
            "vsroofing.orientation"
        ];

        /// <summary>
        /// Main dialog page with 14 entries in four rows. Indices 0-2 are the standard shapes and 3
        /// is the advanced-standard link. Indices 4-6 are the eave shapes and 7 is the
        /// advanced-eave link. Index 8 is the ridge and 9 the advanced-ridge link. Indices 10-13
        /// are the facings north, east, south and west. SetToolMode and GetToolModes hard-code
        /// these indices.
        /// </summary>
        private SkillItem[] toolModes;
        /// <summary>
        /// Advanced standard page with 16 entries in a three-wide grid. The index is (slope - 1) *
        /// 3 + placement; 4, 6, 8 and 10 are icon-less fillers and 15 is the back entry.
        /// </summary>
        private SkillItem[] advancedToolModes;
        /// <summary>
        /// Eave and ridge slope pages (this field and the next): indices 0-4 pick slopes 1-5 and
        /// index 5 goes back.
        /// </summary>
        private SkillItem[] advancedEaveToolModes;
        private SkillItem[] advancedRidgeToolModes;
        /// <summary>
        /// Each icon array (this one and the next three) holds the grey-tinted copies first and the
        /// white (colour -1) copies after them. The highlighted copy of entry i therefore sits at i
        /// plus the number of variants: +3 for standard and eave, +1 for ridge, +4 for orientation.
        /// </summary>
        private LoadedTexture[] standardTextures;
        private LoadedTexture[] eaveTextures;
        private LoadedTexture[] ridgetextures;
        private LoadedTexture[] orientationTextures;

        /// <summary>
        /// Kept so that placement and GetToolModes can check which side they run on.
        /// </summary>
        private ICoreAPI Api;

        public override void OnLoaded(ICoreAPI api)
        {
            // Runs once per collectible. It registers the attribute keys and then, on the client
            // only, builds or fetches the shared icons and dialog entries.
            base.OnLoaded(api);
            Api = api;

            // The Contains check keeps the global list free of duplicates when several
            // collectibles carry this behavior and each one runs OnLoaded.
            foreach (string attribute in RoofAttributes)
            {
                if (!GlobalConstants.IgnoredStackAttributes.Contains(attribute))
                {
                    // Append returns a new array, so the global field is reassigned rather than
                    // changed in place.
                    GlobalConstants.IgnoredStackAttributes = GlobalConstants.IgnoredStackAttributes.Append(attribute);
                }
            }

            // Icons and dialog entries exist only on the client; on the server these fields stay
            // null.
            if (api is ICoreClientAPI capi)
            {
                // GetOrCreate keys the result on the api, so the first collectible loads the SVGs
                // and later ones reuse the same arrays. All four texture arrays must be filled
                // before the toolModes factory below runs, because that factory indexes them.
                standardTextures = ObjectCacheUtil.GetOrCreate(api, "standard-icons", () =>
                {
                    return new LoadedTexture[]
                    {
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // Standard
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-l.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // Standard left,
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-r.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // Standard right
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard.svg"), 48, 48, 5, -1), // Standard selected
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-l.svg"), 48, 48, 5, -1), // Standard left selected,
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-r.svg"), 48, 48, 5, -1), // Standard right selected
                    };
                });
                eaveTextures = ObjectCacheUtil.GetOrCreate(api, "eave-icons", () =>
                {
                    return new LoadedTexture[]
                    {
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // Eave
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave-l.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // Eave left
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave-r.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // Eave right
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave.svg"), 48, 48, 5, -1), // Eave selected
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave-l.svg"), 48, 48, 5, -1), // Eave left selected
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave-r.svg"), 48, 48, 5, -1), // Eave right selected
                    };
                });
                ridgetextures = ObjectCacheUtil.GetOrCreate(api, "ridge-icons", () =>
                {
                    return new LoadedTexture[]
                    {
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/ridge.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // Ridge
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/ridge.svg"), 48, 48, 5, -1), // Ridge selected
                    };
                });
                orientationTextures = ObjectCacheUtil.GetOrCreate(api, "orientation-icons", () =>
                {
                    return new LoadedTexture[]
                    {
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/north.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // North
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/east.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // East
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/south.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // South
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/west.svg"), 48, 48, 5, ColorUtil.ToRgba(255, 120, 120, 120)), // West
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/north.svg"), 48, 48, 5, -1), // North selected
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/east.svg"), 48, 48, 5, -1), // East selected
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/south.svg"), 48, 48, 5, -1), // South selected
                        capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/west.svg"), 48, 48, 5, -1), // West selected
                    };
                });
                // Entries with Linebreak start a new row, which gives the row sizes 4, 4, 2, 4.
                // Entry 0 starts with the white icon, but GetToolModes re-picks every standard,
                // eave, ridge and facing icon on each call anyway.
                toolModes = ObjectCacheUtil.GetOrCreate(api, "roofToolModes",
                    () =>
                    {
                        return new SkillItem[]
                        {
                            // Row 1
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard"), TexturePremultipliedAlpha = false }.WithIcon(capi, standardTextures[3]),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-left"), TexturePremultipliedAlpha = false }.WithIcon(capi, standardTextures[1]),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-right"), TexturePremultipliedAlpha = false }.WithIcon(capi, standardTextures[2]),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-adv-standard"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/configure-2.svg"), 48, 48, 6, -1)),

                            // Row 2
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-eave"), Linebreak = true, TexturePremultipliedAlpha = false }.WithIcon(capi, eaveTextures[0]),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-eave-left"), TexturePremultipliedAlpha = false }.WithIcon(capi, eaveTextures[1]),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-eave-right"), TexturePremultipliedAlpha = false }.WithIcon(capi, eaveTextures[2]),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-adv-eave"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/configure-2.svg"), 48, 48, 6, -1)),

                            // Row 3
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-ridge"), Linebreak = true, TexturePremultipliedAlpha = false }.WithIcon(capi, ridgetextures[0]),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-adv-ridge"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/configure-2.svg"), 48, 48, 6, -1)),

                            // Row 4
                            new SkillItem { Name = Lang.Get("game:facing-north"), Linebreak = true, TexturePremultipliedAlpha = false }.WithIcon(capi, orientationTextures[0]),
                            new SkillItem { Name = Lang.Get("game:facing-east"), TexturePremultipliedAlpha = false }.WithIcon(capi, orientationTextures[1]),
                            new SkillItem { Name = Lang.Get("game:facing-south"), TexturePremultipliedAlpha = false }.WithIcon(capi, orientationTextures[2]),
                            new SkillItem { Name = Lang.Get("game:facing-west"), TexturePremultipliedAlpha = false }.WithIcon(capi, orientationTextures[3])
                        };
                    });
                // The filler entries keep the slope grid three columns wide. SetToolMode stores
                // nothing for them and only keeps the dialog open.
                advancedToolModes = ObjectCacheUtil.GetOrCreate(api, "advancedRoofToolModes",
                    () =>
                    {
                        return new SkillItem[]
                        {
                            // Row 1
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope1-lower"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope1-lower.svg"), 48, 48, 5, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope1-middle"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope1-middle.svg"), 48, 48, 5, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope1-upper"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope1-upper.svg"), 48, 48, 5, -1)),

                            // Row 2
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope2-lower"), Linebreak = true, TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope2-lower.svg"), 48, 48, 5, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-none"), TexturePremultipliedAlpha = false },
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope2-upper"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope2-upper.svg"), 48, 48, 5, -1)),

                            // Row 3
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-none"), Linebreak = true, TexturePremultipliedAlpha = false },
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope3-middle"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope3-middle.svg"), 48, 48, 5, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-none"), TexturePremultipliedAlpha = false },

                            // Row 4
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope4-lower"), Linebreak = true, TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope4-lower.svg"), 48, 48, 5, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-none"), TexturePremultipliedAlpha = false },
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope4-upper"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope4-upper.svg"), 48, 48, 5, -1)),

                            // Row 5
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope5-lower"), Linebreak = true, TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope5-lower.svg"), 48, 48, 5, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope5-middle"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope5-middle.svg"), 48, 48, 5, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-standard-slope5-upper"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/standard-slope5-upper.svg"), 48, 48, 5, -1)),

                            // Row 6
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-back"), Linebreak = true, TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/back.svg"), 48, 48, 8, -1))
                        };
                    });
                // The eave and ridge pages differ only in names and icons, and SetToolMode handles
                // both through the AdvancedSlopes case.
                advancedEaveToolModes = ObjectCacheUtil.GetOrCreate(api, "advancedEaveRoofToolModes",
                    () =>
                    {
                        return new SkillItem[]
                        {
                            // Row 1
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-eave-slope1"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave-slope1.svg"), 48, 48, 8, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-eave-slope2"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave-slope2.svg"), 48, 48, 8, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-eave-slope3"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave-slope3.svg"), 48, 48, 8, -1)),

                            // Row 2
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-eave-slope4"), Linebreak = true, TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave-slope4.svg"), 48, 48, 8, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-eave-slope5"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/eave-slope5.svg"), 48, 48, 8, -1)),

                            // Row 3
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-back"), Linebreak = true, TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/back.svg"), 48, 48, 8, -1))
                        };
                    });
                advancedRidgeToolModes = ObjectCacheUtil.GetOrCreate(api, "advancedRidgeRoofToolModes",
                    () =>
                    {
                        return new SkillItem[]
                        {
                            // Row 1
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-ridge-slope1"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/ridge-slope1.svg"), 48, 48, 8, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-ridge-slope2"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/ridge-slope2.svg"), 48, 48, 8, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-ridge-slope3"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/ridge-slope3.svg"), 48, 48, 8, -1)),

                            // Row 2
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-ridge-slope4"), Linebreak = true,TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/ridge-slope4.svg"), 48, 48, 8, -1)),
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-ridge-slope5"), TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/ridge-slope5.svg"), 48, 48, 8, -1)),

                            // Row 3
                            new SkillItem { Name = Lang.Get("vsroofing:place-frame-back"), Linebreak = true, TexturePremultipliedAlpha = false }.WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("vsroofing:textures/icons/back.svg"), 48, 48, 8, -1))
                        };
                    });
            }
        }

        /// <summary>
        /// Disposes the dialog entries and the icon arrays. On the server these fields were never
        /// set, so the null checks in the loop conditions end each loop at once.
        /// </summary>
        public override void OnUnloaded(ICoreAPI api)
        {
            for (int i = 0; toolModes != null && i < toolModes.Length; i++) toolModes[i]?.Dispose();
            for (int i = 0; advancedToolModes != null && i < advancedToolModes.Length; i++) advancedToolModes[i]?.Dispose();
            for (int i = 0; advancedEaveToolModes != null && i < advancedEaveToolModes.Length; i++) advancedEaveToolModes[i]?.Dispose();
            for (int i = 0; advancedRidgeToolModes != null && i < advancedRidgeToolModes.Length; i++) advancedRidgeToolModes[i]?.Dispose();
            for (int i = 0; standardTextures != null && i < standardTextures.Length; i++) standardTextures[i].Dispose();
            for (int i = 0; eaveTextures != null && i < eaveTextures.Length; i++) eaveTextures[i].Dispose();
            for (int i = 0; ridgetextures != null && i < ridgetextures.Length; i++) ridgetextures[i].Dispose();
            for (int i = 0; orientationTextures != null && i < orientationTextures.Length; i++) orientationTextures[i].Dispose();
        }

        /// <summary>
        /// Places one frame on right-click. The order of steps matters: validate the player,
        /// selection and offhand; resolve the frame recipe; check that both hands hold enough;
        /// stash the offhand requirement on the main stack; call CreateFrame; and only on success
        /// consume materials and claim the event.
        /// </summary>
        public override void OnHeldInteractStart(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            // Shift or Ctrl clicks are left to other handlers by setting handling to PassThrough
            // before anything else is checked.
            if (byEntity.Controls.ShiftKey || byEntity.Controls.CtrlKey)
            {
                handling = EnumHandling.PassThrough;
                return;
            }

            IWorldAccessor world = byEntity?.World;
            // CreateFrame is called on this fixed roof variant. If that block is missing or is not
            // a RoofBlock, nothing is placed.
            if (world.GetBlock(new AssetLocation("vsroofing:roof-bare-north")) is not RoofBlock block)
            {
                return;
            }

            IPlayer player = null;
            if (byEntity is EntityPlayer)
            {
                player = world.PlayerByUid(((EntityPlayer)byEntity).PlayerUID);
            }

            if (player == null)
            {
                return;
            }

            if (blockSel == null)
            {
                return;
            }

            if (player.InventoryManager.OffhandHotbarSlot == null)
            {
                return;
            }

            if (player.InventoryManager.OffhandHotbarSlot.Itemstack?.Collectible == null)
            {
                return;
            }

            if (itemslot?.Itemstack?.Item == null)
            {
                return;
            }

            // Splits the offhand into a tool kind or, for a non-tool, the whole stack, so that
            // FrameVariant can key the recipe either way. Exactly one of the two properties ends
            // up non-null.
            FrameOffhand frameOffhand = new()
            {
                Tool = player.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Tool != null
                    ? player.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Tool
                    : null,
                Collectible = player.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Tool == null
                    ? player.InventoryManager.OffhandHotbarSlot.Itemstack
                    : null
            };
                    
            // The variant string looks up the recipe in RoofBlock.Frames; an unknown combination
            // returns without placing anything.
            string variant = RoofBlock.FrameVariant(itemslot.Itemstack.Item, frameOffhand);
            if (!RoofBlock.Frames.TryGetValue(variant, out AutoRoofFrame frame))
            {
                return;
            }

            // The main hand must hold at least the recipe quantity; with a quantity of 4, a stack
            // of 3 is refused. This check also runs in non-survival modes, although only survival
            // consumes the items.
            if (itemslot.Itemstack.StackSize < frame.Material.Quantity)
            {
                return;
            }

            // A tool recipe is satisfied only by the same tool kind in the offhand. Otherwise one
            // of the recipe's material codes must match and the offhand must hold enough items. A
            // recipe that names neither a tool nor a material never sets this flag, so it cannot
            // be placed.
            bool hasOffhandMaterial = false;
            if (frame.Offhand.Tool != null)
            {
                hasOffhandMaterial = frame.Offhand.Tool == player.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Tool;
            }
            else
            {
                if (frame.Offhand.Material != null)
                {
                    foreach (AssetLocation material in frame.Offhand.Material.Code)
                    {
                        // The flag is overwritten for each code and the loop stops at the first
                        // hit, so it ends true only when some code matches and the offhand holds
                        // enough items.
                        hasOffhandMaterial = player.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible != null &&
                            material.Match(player.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Code) &&
                            player.InventoryManager.OffhandHotbarSlot.Itemstack.StackSize >= frame.Offhand.Material.Quantity;
                        if (hasOffhandMaterial)
                        {
                            break;
                        }
                    }
                }
            }

            if (!hasOffhandMaterial)
            {
                return;
            }

            // CreateFrame receives only the main stack, so the offhand requirement travels in its
            // temporary attributes. A tool recipe stores the tool kind as an int; a material
            // recipe stores a new stack of the offhand collectible sized to the recipe quantity
            // rather than the whole offhand stack.
            if (frame.Offhand.Tool != null)
            {
                itemslot.Itemstack.TempAttributes.SetInt("tool", (int)frame.Offhand.Tool);
            }
            else
            {
                itemslot.Itemstack.TempAttributes.SetItemstack("offhand", new ItemStack(player.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible, frame.Offhand.Material.Quantity));
            }
            
            // On success, framePosition is where the frame went, and the client sends that
            // position to the server in a check packet.
            if (block.CreateFrame(byEntity.World, blockSel, player, itemslot.Itemstack, out BlockPos framePosition))
            {
                if (Api is ICoreClientAPI capi)
                {
                    SendFramePlacementCheck(capi, framePosition);
                }

                // Only survival consumes materials: the recipe quantity from the main hand, and
                // offhand items only when the recipe's offhand Material has a positive quantity. A
                // tool recipe without a Material leaves the tool in place.
                if (player.WorldData.CurrentGameMode == EnumGameMode.Survival)
                {
                    if (frame.Material.Quantity > 0 && itemslot != null)
                    {
                        itemslot.TakeOut(frame.Material.Quantity);
                    }

                    if (hasOffhandMaterial)
                    {
                        if (frame.Offhand.Material?.Quantity > 0)
                        {
                            player.InventoryManager.OffhandHotbarSlot?.TakeOut(frame.Offhand.Material.Quantity);
                            player.InventoryManager.OffhandHotbarSlot?.MarkDirty();
                        }
                    }
                }

                // The event is claimed only on success, so a failed placement leaves handling as
                // it was and falls through to other handlers.
                handHandling = EnumHandHandling.PreventDefaultAction;
                handling = EnumHandling.PreventSubsequent;
                itemslot.MarkDirty();
            }

            // Runs whether or not a frame was placed, and marks the clicked block dirty on the
            // client.
            if (Api?.Side == EnumAppSide.Client)
            {
                byEntity.World.BlockAccessor.MarkBlockDirty(blockSel.Position);
            }
        }

        /// <summary>
        /// Builds the packet right away but queues the send with EnqueueMainThreadTask, so the
        /// network call runs on the client main thread under the given task code.
        /// </summary>
        private static void SendFramePlacementCheck(ICoreClientAPI capi, BlockPos framePosition)
        {
            FramePlacementCheck check = new()
            {
                Position = framePosition
            };

            capi.Event.EnqueueMainThreadTask(() =>
            {
                capi.Network.GetChannel(VSRoofingModSystem.ChannelName).SendPacket(check);
            }, "vsroofing.frameplacementcheck");
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling)
        {
            // PassThrough lets other behaviors add their own hints next to this right-click
            // place-frame hint.
            handling = EnumHandling.PassThrough;
            return
            [
                new WorldInteraction
                {
                    ActionLangCode = "vsroofing:place-frame",
                    MouseButton = EnumMouseButton.Right
                }
            ];
        }

        public override int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Returns the stored selection index for the current page. A missing attribute reads
            // as 0, and a page value outside the three handled ones also returns 0.
            switch ((ToolModePage)slot.Itemstack.Attributes.GetAsInt("vsroofing.page"))
            {
                case ToolModePage.Standard:
                    return slot.Itemstack.Attributes.GetInt("vsroofing.roofMode", 0);
                case ToolModePage.AdvancedFull:
                    return slot.Itemstack.Attributes.GetInt("vsroofing.advancedToolMode", 0);
                case ToolModePage.AdvancedSlopes:
                    return slot.Itemstack.Attributes.GetInt("vsroofing.advancedSlopesToolMode", 0);
                default:
                    return 0;
            }
        }

        public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel, int roofMode)
        {
            // Maps a dialog index to stack attributes. Link entries switch only the page and roof
            // type and leave roofMode untouched, so the back entries can restore it later.
            // Ordinary picks store their derived values.
            ToolModePage page = (ToolModePage)slot.Itemstack.Attributes.GetAsInt("vsroofing.page");
            switch (page)
            {
                case ToolModePage.Standard:
                    // Index 3 is the advanced-standard link, and 7 and 9 open the slope page for
                    // eave or ridge. GetToolModes reads the roofType stored here to choose between
                    // the eave and ridge lists.
                    if (roofMode == 3)
                    {
                        // Advanced selected
                        slot.Itemstack.Attributes.SetInt("vsroofing.page", (int)ToolModePage.AdvancedFull);
                        slot.Itemstack.Attributes.SetInt("vsroofing.roofType", (int)AutoRoofType.Standard);
                        byPlayer.Entity.World.Api.Event.PushEvent("keepopentoolmodedlg");
                    }
                    else if (roofMode == 7)
                    {
                        slot.Itemstack.Attributes.SetInt("vsroofing.page", (int)ToolModePage.AdvancedSlopes);
                        slot.Itemstack.Attributes.SetInt("vsroofing.roofType", (int)AutoRoofType.Eave);
                        byPlayer.Entity.World.Api.Event.PushEvent("keepopentoolmodedlg");
                    }
                    else if (roofMode == 9)
                    {
                        slot.Itemstack.Attributes.SetInt("vsroofing.page", (int)ToolModePage.AdvancedSlopes);
                        slot.Itemstack.Attributes.SetInt("vsroofing.roofType", (int)AutoRoofType.Ridge);
                        byPlayer.Entity.World.Api.Event.PushEvent("keepopentoolmodedlg");
                    }
                    else if (roofMode < 10)
                    {
                        SelectStandardRoofMode(slot, roofMode);
                    }
                    else
                    {
                        // Indices 10-13 map to orientations 0-3. Choosing the facing that is
                        // already stored removes it: a second click on index 10 while orientation
                        // is 0 clears the attribute, which then reads as -1.
                        int orientation = slot.Itemstack.Attributes.GetInt("vsroofing.orientation", -1);
                        if (orientation == roofMode - 10)
                        {
                            slot.Itemstack.Attributes.RemoveAttribute("vsroofing.orientation");
                        }
                        else
                        {
                            slot.Itemstack.Attributes.SetInt("vsroofing.orientation", roofMode - 10);
                        }
                        byPlayer.Entity.World.Api.Event.PushEvent("keepopentoolmodedlg");
                    }
                    break;
                case ToolModePage.AdvancedFull:
                    if (roofMode == 15)
                    {
                        // Standard selected
                        slot.Itemstack.Attributes.SetInt("vsroofing.page", (int)ToolModePage.Standard);
                        // Running SelectStandardRoofMode again with the saved roofMode restores
                        // the roofType that the link entry overwrote. For example, a saved 5
                        // restores row 1 and column 1.
                        SelectStandardRoofMode(slot, slot.Itemstack.Attributes.GetInt("vsroofing.roofMode"));
                        byPlayer.Entity.World.Api.Event.PushEvent("keepopentoolmodedlg");
                    }
                    else if (roofMode is 4 or 6 or 8 or 10)
                    {
                        // Filler cells of the grid store nothing and only keep the dialog open.
                        byPlayer.Entity.World.Api.Event.PushEvent("keepopentoolmodedlg");
                    }
                    else
                    {
                        // Grid index to slope and placement. Index 11 gives slope 11 / 3 + 1 = 4
                        // and placement 11 % 3 = 2; index 7 gives slope 3 and placement 1. The raw
                        // index is stored as well so that GetToolMode can report it.
                        int slope = roofMode / 3 + 1;
                        AutoSlopePlacement placement = (AutoSlopePlacement)(roofMode % 3);
                        slot.Itemstack.Attributes.SetInt("vsroofing.slope", slope);
                        slot.Itemstack.Attributes.SetInt("vsroofing.placement", (int)placement);
                        slot.Itemstack.Attributes.SetInt("vsroofing.advancedToolMode", roofMode);
                    }
                    break;
                case ToolModePage.AdvancedSlopes:
                    // Index 5 is the back entry on both the eave and ridge pages.
                    if (roofMode == 5)
                    {
                        slot.Itemstack.Attributes.SetInt("vsroofing.page", (int)ToolModePage.Standard);
                        SelectStandardRoofMode(slot, slot.Itemstack.Attributes.GetInt("vsroofing.roofMode"));
                        byPlayer.Entity.World.Api.Event.PushEvent("keepopentoolmodedlg");
                    }
                    else
                    {
                        // Index i picks slope i + 1, so index 2 stores slope 3; the placement
                        // attribute keeps its previous value.
                        slot.Itemstack.Attributes.SetInt("vsroofing.advancedSlopesToolMode", roofMode);
                        slot.Itemstack.Attributes.SetInt("vsroofing.slope", roofMode + 1);
                    }
                    break;
                default:
                    break;
            }
        }

        private static void SelectStandardRoofMode(ItemSlot slot, int roofMode)
        {
            // Standard page rows are four entries wide, so roofMode / 4 is the row, cast to a roof
            // type, and roofMode % 4 is the column, cast to an eave variant. roofMode 6 gives row
            // 1, column 2; roofMode 8 gives row 2, column 0.
            AutoRoofType roofType = (AutoRoofType)(roofMode / 4);
            EaveVariant eaveVariant = (EaveVariant)(roofMode % 4);
            slot.Itemstack.Attributes.SetInt("vsroofing.roofType", (int)roofType);
            slot.Itemstack.Attributes.SetInt("vsroofing.eaveVariant", (int)eaveVariant);
            slot.Itemstack.Attributes.SetInt("vsroofing.roofMode", roofMode);
        }

        public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        {
            // Supplies the dialog entries. It returns null, so no tool modes are offered, when the
            // held item, the offhand stack or a matching recipe is missing, or when the offhand
            // lacks the recipe's tool or material.
            if (slot?.Itemstack?.Item == null)
            {
                return null;
            }

            if (forPlayer.InventoryManager == null)
            {
                return null;
            }

            if (forPlayer.InventoryManager.OffhandHotbarSlot == null)
            {
                return null;
            }

            if (forPlayer.InventoryManager.OffhandHotbarSlot.Itemstack == null)
            {
                return null;
            }

            if (forPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible == null)
            {
                return null;
            }

            // Resolves the recipe and offhand requirement the same way OnHeldInteractStart does,
            // but without the main-hand quantity check.
            FrameOffhand frameOffhand = new()
            {
                Tool = forPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Tool != null
                    ? forPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Tool
                    : null,
                Collectible = forPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Tool == null
                    ? forPlayer.InventoryManager.OffhandHotbarSlot.Itemstack
                    : null
            };

            string variant = RoofBlock.FrameVariant(slot.Itemstack.Item, frameOffhand);
            if (!RoofBlock.Frames.TryGetValue(variant, out AutoRoofFrame frame))
            {
                return null;
            }

            bool hasOffhandMaterial = false;
            if (frame.Offhand.Tool != null)
            {
                hasOffhandMaterial = frame.Offhand.Tool == forPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Tool;
            }
            else
            {
                if (frame.Offhand.Material != null)
                {
                    foreach (AssetLocation material in frame.Offhand.Material.Code)
                    {
                        hasOffhandMaterial = material.Match(forPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Code) &&
                            forPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.StackSize >= frame.Offhand.Material.Quantity;
                        if (hasOffhandMaterial)
                        {
                            break;
                        }
                    }
                }
            }

            // This local shadows the field, hence this.toolModes below. On the slope page, a
            // stored roofType other than eave or ridge leaves it null.
            SkillItem[] toolModes = null;
            ToolModePage page = (ToolModePage)slot.Itemstack.Attributes.GetAsInt("vsroofing.page");

            switch (page)
            {
                case ToolModePage.Standard:
                    toolModes = this.toolModes;
                    break;
                case ToolModePage.AdvancedFull:
                    toolModes = advancedToolModes;
                    break;
                case ToolModePage.AdvancedSlopes:
                    switch ((AutoRoofType)slot.Itemstack.Attributes.GetInt("vsroofing.roofType"))
                    {
                        case AutoRoofType.Eave:
                            toolModes = advancedEaveToolModes;
                            break;
                        case AutoRoofType.Ridge:
                            toolModes = advancedRidgeToolModes;
                            break;
                    }
                    break;
            }

            // Re-tints the shared main-page entries in place. Standard and eave shapes (0-2 and
            // 4-6) get their white copy when their index equals the stored roofMode. The ridge
            // entry gets it when roofMode / 4 casts to the ridge type. Facings 10-13 get it when
            // their index minus 10 equals the stored orientation, so an unset orientation (-1)
            // highlights none.
            if (Api.Side == EnumAppSide.Client)
            {
                int selectedRoofMode = slot.Itemstack.Attributes.GetInt("vsroofing.roofMode");
                int selectedOrientation = slot.Itemstack.Attributes.GetInt("vsroofing.orientation", -1);
                AutoRoofType selectedRoofType = (AutoRoofType)(selectedRoofMode / 4);
                for (int i = 0; i < 3; i++)
                {
                    // Standard icons
                    this.toolModes[i].Texture = i == selectedRoofMode ? standardTextures[i + 3] : standardTextures[i];
                    // Eave icons
                    this.toolModes[i + 4].Texture = i + 4 == selectedRoofMode ? eaveTextures[i + 3] : eaveTextures[i];
                }
                // Ridge icons
                this.toolModes[8].Texture = selectedRoofType == AutoRoofType.Ridge ? ridgetextures[1] : ridgetextures[0];
                for (int i = 0; i < 4; i++)
                {
                    // Orientation icons
                    this.toolModes[i + 10].Texture = i == selectedOrientation ? orientationTextures[i + 4] : orientationTextures[i];
                }
            }

            // The offhand check comes after the re-tint, so the icons are updated even on calls
            // that return null.
            if (!hasOffhandMaterial)
            {
                return null;
            }

            return toolModes;
        }
    }
}
