/*
 * Postfix on the client nametag renderer lookup that wraps the renderer returned for player
 * entities. On every render the wrapper picks a top line: first a non-playtime equipped title from
 * the quest TitleSystem, then a staff role label, then a playtime title. If none applies, or the
 * display name is blank, it calls the original delegate. The chosen line and the localized name
 * are drawn into one Cairo texture by GenCombinedTexture, which sizes the panel from the wider
 * text. It draws the background, divider and text in that order. The TitleSystem is kept in a
 * static field once a lookup returns one.
 */
using HarmonyLib;
using System;
using System.Linq;
using VsQuest;
using VsQuest.Systems.Titles;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace zenvonix.HarmonyPatches.Players
{
    /// <summary>
    /// Wraps the nametag renderer for player entities so that an equipped title or a staff
    /// role label is drawn above the player name, in its own color.
    /// </summary>
    [HarmonyPatch(typeof(EntityNameTagRendererRegistry), "GetNameTagRenderer")]
    public static class PlayerNameTagTitlePatch
    {
        /// <summary>
        /// Stays null until GetModSystem returns a system; after that the same instance is reused.
        /// </summary>
        static TitleSystem titleSystem;

        /// <summary>
        /// Runs after the original method has chosen a renderer. Each early return leaves that
        /// choice untouched: the switch is off, the entity is not a player, or no renderer exists.
        /// </summary>
        public static void Postfix(Entity entity, ref NameTagRendererDelegate __result)
        {
            if (!HarmonyPatchSwitches.PlayerEnabled(HarmonyPatchSwitches.Player_PlayerNameTagTitle)) return;
            if (!(entity is EntityPlayer)) return;
            if (__result == null) return;

            // Copied to a local because __result is replaced next; without the copy the wrapper
            // would call itself.
            var original = __result;
            // Uses the entity passed at render time. Each call builds a new texture, so titles and
            // role changes show up on the next render.
            __result = delegate (ICoreClientAPI capi, Entity e)
            {
                var behavior = e.GetBehavior<EntityBehaviorNameTag>();
                string name = behavior?.DisplayName;
                // A missing behavior or a blank name falls back to vanilla rendering entirely.
                if (string.IsNullOrWhiteSpace(name))
                {
                    return original(capi, e);
                }

                // Lowercases the name for the language key: a display name "Ash" looks up
                // "nametag-ash". If no entry exists, the raw name is kept.
                name = Lang.GetIfExists("nametag-" + name.ToLowerInvariant()) ?? name;
                double[] nameColor = ResolveNameColor(e);

                // Check for equipped title
                var ts = GetTitleSystem(capi);
                // Stays null when no TitleSystem is found, which skips the title branch below.
                string equippedTitleId = ts?.GetEquippedTitleIdFromEntity(e);
                string titleText = null;
                string titleColorHex = null;
                string titleCategory = null;

                if (ts != null && !string.IsNullOrWhiteSpace(equippedTitleId))
                {
                    titleText = ts.GetTitleText(equippedTitleId);
                    titleColorHex = ts.GetTitleColor(equippedTitleId);
                    // A missing definition leaves the category null, so that title is treated as
                    // non-playtime and wins over a staff label.
                    var titleDef = ts.GetTitle(equippedTitleId);
                    titleCategory = titleDef?.Category;
                }

                // Playtime-milestone titles yield to a staff role label
                bool isPlaytimeTitle = string.Equals(titleCategory, "playtime", StringComparison.OrdinalIgnoreCase);

                // 1) A non-playtime title takes precedence
                if (!string.IsNullOrWhiteSpace(titleText) && !isPlaytimeTitle)
                {
                    // Falls back to white when the stored color is missing or is not six or eight
                    // hex digits.
                    double[] titleColor = TryHexToRgbaDouble(titleColorHex, out var customTitleColor) ? customTitleColor : ColorUtil.WhiteArgbDouble;
                    return GenCombinedTexture(capi, titleText, titleColor, name, nameColor);
                }

                // 2) Staff role label (Admin / CRMod) above the name, colored by the role's color.
                if (TryGetStaffRoleLabel(e, out string staffText, out double[] staffColor))
                {
                    // Reached only when there is no title text or the title is a playtime one.
                    return GenCombinedTexture(capi, staffText, staffColor, name, nameColor);
                }

                // Only a playtime title with no staff label gets here.
                if (!string.IsNullOrWhiteSpace(titleText))
                {
                    double[] titleColor = TryHexToRgbaDouble(titleColorHex, out var customTitleColor) ? customTitleColor : ColorUtil.WhiteArgbDouble;
                    return GenCombinedTexture(capi, titleText, titleColor, name, nameColor);
                }

                // No title: let vanilla draw the standard nametag unchanged
                return original(capi, e);
            };
        }

        static TitleSystem GetTitleSystem(ICoreClientAPI capi)
        {
            if (titleSystem != null) return titleSystem;
            // A null result is not cached, so the next render asks the mod loader again.
            titleSystem = capi.ModLoader.GetModSystem<TitleSystem>();
            return titleSystem;
        }

        static double[] ResolveNameColor(Entity entity)
        {
            var player = (entity as EntityPlayer)?.Player;
            // Only the first entitlement is checked; a code missing from the table gives white.
            if (player?.Entitlements?.Count > 0)
            {
                var entl = player.Entitlements[0];
                if (GlobalConstants.playerColorByEntitlement.TryGetValue(entl.Code, out var col))
                {
                    return col;
                }
            }
            return ColorUtil.WhiteArgbDouble;
        }

        /// <summary>
        /// Resolves a staff role label for a player: returns true with "Admin"/"CRMod" text
        /// for roles containing "admin", "crmod", "builder" or "creative". Uses the role code
        /// stored in the "rolecode" value of the "zenvonix" watched attribute tree;
        /// falls back to the locally known player role when that is empty.
        /// </summary>
        static bool TryGetStaffRoleLabel(Entity entity, out string labelText, out double[] labelColor)
        {
            labelText = null;
            labelColor = null;

            // Reads the synced role code and lowercases it; any missing step in the chain gives an
            // empty string.
            string code = (entity.WatchedAttributes
                ?.GetTreeAttribute("zenvonix")
                ?.GetString("rolecode", null))?.ToLowerInvariant() ?? "";

            IPlayerRole role = null;
            // The player's own role is used only when no synced code exists. When a synced code
            // was found, role stays null for the color choice below.
            if (string.IsNullOrEmpty(code))
            {
                var player = (entity as EntityPlayer)?.Player;
                // An ArgumentNullException from the Role getter is treated as having no role.
                try { role = player?.Role; }
                catch (ArgumentNullException) { return false; }
                if (role == null) return false;
                code = role.Code?.ToLowerInvariant() ?? "";
            }

            // Matching is by substring, so a code such as "superadmin" also counts as admin.
            if (!(code.Contains("admin") || code.Contains("crmod") || code.Contains("builder") || code.Contains("creative"))) return false;

            // A code containing both admin and crmod, such as "admin-crmod", becomes "Admin"
            // because admin is tested first.
            labelText = ResolveStaffRoleName(code);
            if (string.IsNullOrWhiteSpace(labelText)) return false;
            // Admin is red and crmod is blue. "builder" or "creative" codes take the role's own
            // color only when the role came from the player fallback. A synced code "builder" has
            // a null role here and ends up white.
            labelColor = ResolveStaffRoleColor(code, role);
            return true;
        }

        /// <summary>Display label for a staff role code, using localised names for known staff ranks.</summary>
        static string ResolveStaffRoleName(string code)
        {
            // Localized labels are used when present, otherwise the English defaults.
            if (code.Contains("admin")) return Lang.GetIfExists("zenvonix:playerlisttab-role-admin") ?? "Admin";
            if (code.Contains("crmod") || code.Contains("builder") || code.Contains("creative")) return Lang.GetIfExists("zenvonix:playerlisttab-role-crmod") ?? "CRMod";
            return "";
        }

        /// <summary>Admin red / crmod blue; otherwise the role color when present.</summary>
        static double[] ResolveStaffRoleColor(string code, IPlayerRole role)
        {
            // Colors are RGBA with components from 0 to 1.
            if (code.Contains("admin")) return new double[] { 0.92, 0.2, 0.2, 1 };
            if (code.Contains("crmod")) return new double[] { 0.2, 0.55, 0.92, 1 };
            // Converts the role's 0–255 channel bytes to 0–1 and forces full opacity.
            if (role != null) return new double[] { role.Color.R / 255.0, role.Color.G / 255.0, role.Color.B / 255.0, 1.0 };
            return ColorUtil.WhiteArgbDouble;
        }

        /// <summary>
        /// RGBA fractions, shared by every texture: the dark top fill, the divider accent and the
        /// title's drop shadow.
        /// </summary>
        static readonly double[] titleBgDark = new double[] { 18.0 / 255.0, 20.0 / 255.0, 28.0 / 255.0, 0.92 };
        static readonly double[] accentColor = new double[] { 180.0 / 255.0, 150.0 / 255.0, 90.0 / 255.0, 0.85 };
        static readonly double[] titleShadow = new double[] { 0.0, 0.0, 0.0, 0.6 };

        /// <summary>
        /// Framed nametag texture: gradient background with a blurred light border and a dark
        /// outline, title (in its color) on top and player name below, separated by an accent
        /// divider. The panel width is derived from the wider of the two texts.
        /// </summary>
        static LoadedTexture GenCombinedTexture(ICoreClientAPI capi, string titleText, double[] titleColor, string nameText, double[] nameColor)
        {
            var titleFont = CairoFont.WhiteMediumText().WithColor(titleColor);
            var nameFont = CairoFont.WhiteMediumText().WithColor(nameColor);

            // Each text is measured with its own font, and the panel fits the wider of the two.
            double titleWidth = titleFont.GetTextExtents(titleText).Width;
            double nameWidth = nameFont.GetTextExtents(nameText).Width;
            double maxTextWidth = Math.Max(titleWidth, nameWidth);
            var fextents = nameFont.GetFontExtents();

            int padding = 4;
            int dividerGap = 6;
            // With a maximum text width of 100.6 and padding 4, the width is 100 + 1 + 8 = 109 px.
            // With a font height of 20.3, the height below is 20×2 + 1 + 8 + 6 = 55 px.
            int width = (int)maxTextWidth + 1 + 2 * padding;
            int height = (int)fextents.Height * 2 + 1 + 2 * padding + dividerGap;
            double radius = GuiStyle.ElementBGRadius;

            var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, width, height);
            var ctx = new Cairo.Context(surface);

            // Both fonts come from WhiteMediumText and differ only in color, so the name font's
            // extents serve both lines.
            double titleLineH = fextents.Height;
            // The divider sits in the middle of the gap under the title line: 4 + 20.3 + 3 = 27.3
            // for the example above.
            double dividerY = padding + titleLineH + dividerGap / 2.0;

            // Order matters. DrawBackground blurs the whole surface, so the divider and text must
            // be drawn afterwards to stay sharp.
            DrawBackground(ctx, surface, width, height, radius, padding + titleLineH, dividerY);
            DrawAccentDivider(ctx, width, dividerY, padding);
            // The horizontal center of the text area plus the left padding. For a width of 100.6
            // this gives (100.6 + 1) / 2 + 4 = 54.8.
            DrawText(ctx, titleFont, titleText, nameFont, nameText, (maxTextWidth + 1) / 2.0 + padding, padding, titleLineH, dividerGap, fextents);

            // The Cairo surface is uploaded as a GL texture; after that the surface and context
            // are no longer needed and are disposed.
            int tex = capi.Gui.LoadCairoTexture(surface, true);
            surface.Dispose();
            ctx.Dispose();

            return new LoadedTexture(capi)
            {
                TextureId = tex,
                Width = width,
                Height = height
            };
        }

        static void DrawBackground(Cairo.Context ctx, Cairo.ImageSurface surface, int width, int height, double radius, double titleBottom, double dividerY)
        {
            // Vertical gradient: dark at the top, with its alpha dropping to 70% by 45%. From 55%
            // down the light dialog color is solid, and the band between 45% and 55% blends the
            // two.
            using (var fillGrad = new Cairo.LinearGradient(0, 0, 0, height))
            {
                fillGrad.AddColorStop(0, new Cairo.Color(titleBgDark[0], titleBgDark[1], titleBgDark[2], titleBgDark[3]));
                fillGrad.AddColorStop(0.45, new Cairo.Color(titleBgDark[0], titleBgDark[1], titleBgDark[2], titleBgDark[3] * 0.7));
                fillGrad.AddColorStop(0.55, new Cairo.Color(GuiStyle.DialogLightBgColor[0], GuiStyle.DialogLightBgColor[1], GuiStyle.DialogLightBgColor[2], GuiStyle.DialogLightBgColor[3]));
                fillGrad.AddColorStop(1.0, new Cairo.Color(GuiStyle.DialogLightBgColor[0], GuiStyle.DialogLightBgColor[1], GuiStyle.DialogLightBgColor[2], GuiStyle.DialogLightBgColor[3]));
                ctx.SetSource(fillGrad);
                GuiElement.RoundRectangle(ctx, 0, 0, width, height, radius);
                ctx.Fill();

                // Channels scaled by 1.4 can exceed 1; Cairo clamps source color components to the
                // 0–1 range.
                ctx.SetSourceRGBA(GuiStyle.DialogLightBgColor[0] * 1.4, GuiStyle.DialogStrongBgColor[1] * 1.4, GuiStyle.DialogStrongBgColor[2] * 1.4, 1);
                ctx.LineWidth = 5;
                GuiElement.RoundRectangle(ctx, 0, 0, width, height, radius);
                ctx.StrokePreserve();
                // StrokePreserve keeps the path for later use. BlurFull then blurs everything
                // drawn so far, fill included, which turns the wide stroke into a soft glow.
                Cairo.SurfaceTransformBlur.BlurFull(surface, 6.2);

                // The thin dark outline is stroked after the blur, so it stays crisp on top of the
                // glow.
                ctx.SetSourceRGBA(45.0 / 255.0, 35.0 / 255.0, 33.0 / 255.0, 1.0);
                ctx.LineWidth = 3;
                GuiElement.RoundRectangle(ctx, 0, 0, width, height, radius);
                ctx.Stroke();
            }
        }

        static void DrawAccentDivider(Cairo.Context ctx, int width, double dividerY, int padding)
        {
            // Horizontal gradient that is transparent at both ends and at full accent alpha in the
            // middle, so the line fades out toward the edges.
            using (var dividerGrad = new Cairo.LinearGradient(0, dividerY, width, dividerY))
            {
                dividerGrad.AddColorStop(0, new Cairo.Color(accentColor[0], accentColor[1], accentColor[2], 0.0));
                dividerGrad.AddColorStop(0.5, new Cairo.Color(accentColor[0], accentColor[1], accentColor[2], accentColor[3]));
                dividerGrad.AddColorStop(1.0, new Cairo.Color(accentColor[0], accentColor[1], accentColor[2], 0.0));
                ctx.SetSource(dividerGrad);
                ctx.LineWidth = 1.5;
                ctx.MoveTo(padding, dividerY);
                ctx.LineTo(width - padding, dividerY);
                ctx.Stroke();
            }
        }

        static void DrawText(Cairo.Context ctx, CairoFont titleFont, string titleText, CairoFont nameFont, string nameText, double centerX, int padding, double titleLineH, int dividerGap, Cairo.FontExtents fextents)
        {
            titleFont.SetupContext(ctx);
            // Each line is centered on centerX using its own measured width.
            double titleX = centerX - titleFont.GetTextExtents(titleText).Width / 2;
            // The baseline is the top padding plus the ascent of the font that SetupContext just
            // applied.
            double titleY = padding + ctx.FontExtents.Ascent;
            // The shadow is drawn one pixel down and right, then the title is drawn over it. The
            // name line gets no shadow.
            ctx.SetSourceRGBA(titleShadow);
            ctx.MoveTo(titleX + 1, titleY + 1);
            ctx.ShowText(titleText);
            ctx.SetSourceRGBA(titleFont.Color);
            ctx.MoveTo(titleX, titleY);
            ctx.ShowText(titleText);

            nameFont.SetupContext(ctx);
            double nameX = centerX - nameFont.GetTextExtents(nameText).Width / 2;
            // The name baseline lies one line height plus the divider gap below the title
            // baseline.
            ctx.MoveTo(nameX, padding + ctx.FontExtents.Ascent + fextents.Height + dividerGap);
            ctx.ShowText(nameText);
        }

        // Hex helpers: accepts #RRGGBB or #RRGGBBAA
        static bool TryHexToRgbaDouble(string hex, out double[] rgba)
        {
            // rgba stays null whenever false is returned.
            rgba = null;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            string h = hex.Trim();
            // Surrounding whitespace and one optional leading # are removed; other lengths are
            // rejected.
            if (h.StartsWith("#")) h = h.Substring(1);
            if (h.Length == 6)
            {
                if (!int.TryParse(h.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out int r)) return false;
                if (!int.TryParse(h.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out int g)) return false;
                if (!int.TryParse(h.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out int b)) return false;
                // For example, "#FFAA00" gives {1.0, 0.667, 0.0, 1.0}.
                rgba = new double[] { r / 255.0, g / 255.0, b / 255.0, 1.0 };
                return true;
            }
            // The alpha pair comes last: "#FFAA0080" has the same color with alpha 128/255 ≈
            // 0.502.
            if (h.Length == 8)
            {
                if (!int.TryParse(h.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out int r)) return false;
                if (!int.TryParse(h.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out int g)) return false;
                if (!int.TryParse(h.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out int b)) return false;
                if (!int.TryParse(h.Substring(6, 2), System.Globalization.NumberStyles.HexNumber, null, out int a)) return false;
                rgba = new double[] { r / 255.0, g / 255.0, b / 255.0, a / 255.0 };
                return true;
            }
            // Short forms such as "#FA0" end here, so the caller uses white.
            return false;
        }
    }
}
