/*
 * Draws the list of reroll groups into one cached texture and renders that texture each frame.
 * ComposeElements triggers RegenerateBackground. That method paints every group as a rounded card
 * with its name, the reward names and a "needs N" line, then uploads the surface through
 * generateTexture. RenderInteractiveElements then only blits the stored texture at the element's
 * absolute position. Reward names come from GetRewardCodes and GetRewardName, which looks each
 * code up in the action-item registry, then as an item or block, and caches the result per code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using ArcanumLib.Gui.Theme;
using VsQuest.Gui;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace VsQuest.Gui.Reroll
{
    /// <summary>
    /// Custom GuiElement that renders a list of reroll groups as rounded rows.
    /// Each row shows:
    ///   Group name: reward names
    ///   "Needs N trophies"
    /// </summary>
    public class RerollGroupListElement : GuiElement
    {
        // ------------------------------------------------------------------
        //  Layout constants (will be DPI-scaled via GuiElement.scaled())
        // ------------------------------------------------------------------
        private const double RowHeightUnscaled = 56;
        /// <summary>
        /// Space above the first row. Row i starts at PadTop + i * RowHeight, so at scale 1 the
        /// third row (i = 2) starts at 6 + 2 * 56 = 118.
        /// </summary>
        private const double PadTopUnscaled = 6;
        private const double PadBottomUnscaled = 6;

        /// <summary>
        /// These properties call scaled() on every read, so they follow the current GUI scale
        /// whenever the background is regenerated.
        /// </summary>
        private double RowHeight => scaled(RowHeightUnscaled);
        private double PadTop => scaled(PadTopUnscaled);
        private double PadBottom => scaled(PadBottomUnscaled);

        /// <summary>
        /// Kept as the list passed in, not copied. Row order on screen is the list order.
        /// </summary>
        private readonly List<RerollGroupInfo> _groups;
        /// <summary>
        /// Replaced on each regeneration and released in Dispose.
        /// </summary>
        private LoadedTexture? _bgTexture;

        /// <summary>
        /// Maps a reward code to its resolved display name, ignoring case. Empty results are stored
        /// too, so a code that resolves to nothing is not looked up again.
        /// </summary>
        private readonly Dictionary<string, string> _nameCache = new(StringComparer.OrdinalIgnoreCase);

        public RerollGroupListElement(
            ICoreClientAPI capi,
            ElementBounds bounds,
            List<RerollGroupInfo> groups)
            : base(capi, bounds)
        {
            // A null list becomes an empty one, so the count checks in rendering and drawing never
            // see null.
            _groups = groups ?? new();
            _bgTexture = new LoadedTexture(capi);
        }

        /// <summary>
        /// Composes the background card texture.
        /// </summary>
        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            // The supplied context and surface go unused. The element paints onto its own surface,
            // sized from its bounds.
            RegenerateBackground();
        }

        /// <summary>
        /// Draws the pre-rendered background texture.
        /// </summary>
        public override void RenderInteractiveElements(float deltaTime)
        {
            // Nothing is drawn when there are no groups, even if a texture exists.
            if (_bgTexture == null || Bounds?.ParentBounds == null || _groups.Count == 0)
                return;

            // Recomputed each frame so the texture follows the bounds if the parent moves.
            Bounds.CalcWorldBounds();
            api.Render.Render2DLoadedTexture(_bgTexture, (float)Bounds.absX, (float)Bounds.absY, 50f);
        }

        /// <summary>
        /// Collects non-blank reward codes, keeping the first spelling of each code that repeats
        /// with different case. For example, ["game:a", "GAME:A", " "] gives ["game:a"]. When no
        /// codes remain, the group's icon item code stands in as the only entry.
        /// </summary>
        private List<string> GetRewardCodes(RerollGroupInfo group)
        {
            var codes = new List<string>();
            if (group.rewardItemCodes != null)
            {
                foreach (var code in group.rewardItemCodes)
                {
                    if (string.IsNullOrWhiteSpace(code)) continue;
                    if (!codes.Contains(code, StringComparer.OrdinalIgnoreCase))
                        codes.Add(code);
                }
            }
            if (codes.Count == 0 && !string.IsNullOrWhiteSpace(group.iconItemCode))
                codes.Add(group.iconItemCode);
            return codes;
        }

        /// <summary>
        /// Returns an empty string when no code resolves to a non-blank name. The caller then omits
        /// the subtitle entirely.
        /// </summary>
        private string GetRewardNamesText(RerollGroupInfo group)
        {
            var codes = GetRewardCodes(group);
            if (codes.Count == 0)
                return "";
            var names = new List<string>(codes.Count);
            foreach (var code in codes)
            {
                var name = GetRewardName(code);
                if (!string.IsNullOrWhiteSpace(name))
                    names.Add(name);
            }
            if (names.Count == 0)
                return "";
            return string.Join(", ", names);
        }

        // ------------------------------------------------------------------
        //  Text helpers (locale-aware "needs N" with proper plural)
        // ------------------------------------------------------------------

        private string GetRequiredText(int count)
        {
            // Any locale starting with "ru" takes the hand-built Russian branch. All other locales
            // use the translation key.
            bool isRu = string.Equals(Lang.CurrentLocale, "ru", StringComparison.OrdinalIgnoreCase)
                        || (Lang.CurrentLocale?.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ?? false);
            if (!isRu)
            {
                // If the lookup comes back blank or equal to the key itself, the hard-coded
                // English text is used instead.
                var template = LocalizationUtils.GetSafe("brinevan:reroll-required-count", count);
                if (string.IsNullOrWhiteSpace(template) || string.Equals(template, "brinevan:reroll-required-count", StringComparison.OrdinalIgnoreCase))
                    return $"{count} trophies required";
                return template;
            }

            // Russian plural choice from the last digits. 21 gives mod10 = 1, so "трофей". 23
            // gives mod10 = 3, so "трофея". 12 gives mod100 = 12, so the 11–19 rule wins with
            // "трофеев". 25 falls through to "трофеев".
            int mod100 = count % 100;
            int mod10 = count % 10;
            string word;
            if (mod100 >= 11 && mod100 <= 19)
                word = "трофеев";
            else if (mod10 == 1)
                word = "трофей";
            else if (mod10 >= 2 && mod10 <= 4)
                word = "трофея";
            else
                word = "трофеев";
            return $"{count} {word} нужно";
        }

        // ------------------------------------------------------------------
        //  Composition
        // ------------------------------------------------------------------

        private void RegenerateBackground()
        {
            // The old texture is disposed before a new one is made, so repeated composes do not
            // pile up GPU textures.
            _bgTexture?.Dispose();
            _bgTexture = new LoadedTexture(api);

            Bounds.CalcWorldBounds();
            // Clamped to at least 1 pixel, because a surface cannot be created with zero or
            // negative size.
            int surfW = Math.Max(1, (int)Bounds.OuterWidth);
            int surfH = Math.Max(1, (int)Bounds.OuterHeight);

            using (var imgSurface = new ImageSurface(Format.Argb32, surfW, surfH))
            using (var ctx = new Context(imgSurface))
            {
                // Transparent backdrop
                ctx.SetSourceRGBA(0, 0, 0, 0);
                // Clears the surface to fully transparent, so only the cards are visible.
                ctx.Paint();

                double rowH = RowHeight;
                double padTop = PadTop;

                for (int i = 0; i < _groups.Count; i++)
                {
                    var group = _groups[i];
                    // A null entry is skipped but still takes its slot in the layout, because rowY
                    // uses the index i.
                    if (group == null) continue;

                    double rowY = padTop + i * rowH;
                    // Row insets and corner radius
                    double rx = scaled(2);
                    // Cards are inset 2 units on each side and leave a 6-unit gap below. At scale
                    // 1 with width 300, a card is 296 wide and 50 tall.
                    double rw = surfW - scaled(4);
                    double rh = rowH - scaled(6);
                    double radius = scaled(8);

                    // Card gradient background
                    ArcanumGuiTheme.FillRoundedRectVerticalGradient(
                        ctx,
                        rx,
                        rowY,
                        rw,
                        rh,
                        radius,
                        ArcanumGuiTheme.SurfaceCard,
                        ArcanumGuiTheme.SurfaceCard.Lerp(ArcanumGuiTheme.SurfaceBase, 0.35)!);

                    // Outer border
                    ArcanumGuiTheme.StrokeRoundedRect(
                        ctx,
                        rx + 0.5,
                        rowY + 0.5,
                        rw - 1,
                        rh - 1,
                        radius,
                        ArcanumGuiTheme.BorderShadow.WithAlpha(0.6),
                        scaled(1));

                    // Inner border for depth
                    ArcanumGuiTheme.StrokeRoundedRect(
                        ctx,
                        rx + scaled(2),
                        rowY + scaled(2),
                        rw - scaled(4),
                        rh - scaled(4),
                        Math.Max(1, radius - scaled(2)),
                        ArcanumGuiTheme.BorderSilver.WithAlpha(0.45),
                        scaled(1));

                    // ----------------------------------------------------------
                    //  Group name (bold, left)
                    // ----------------------------------------------------------
                    var displayName = !string.IsNullOrWhiteSpace(group.name)
                        ? (LocalizationUtils.GetSafe(group.name) ?? group.id)
                        : group.id;

                    // Reward names text
                    var rewardNames = GetRewardNamesText(group);
                    // The ": " prefix joins the reward list onto the group name as one visual
                    // line.
                    var subtitle = !string.IsNullOrWhiteSpace(rewardNames)
                        ? ": " + rewardNames
                        : "";

                    // Group name
                    ctx.SetSourceRGBA(
                        ArcanumGuiTheme.TextPrimary.R,
                        ArcanumGuiTheme.TextPrimary.G,
                        ArcanumGuiTheme.TextPrimary.B,
                        1);
                    ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetFontSize(scaled(15));
                    // Measured so the subtitle can start right after the name and its free width
                    // can be worked out.
                    var nameExt = ctx.TextExtents(displayName);
                    // Text sits 14 units inside the card, with the baseline 22 units below the row
                    // top.
                    double nameX = rx + scaled(14);
                    double nameY = rowY + scaled(22);
                    ctx.MoveTo(nameX, nameY);
                    ctx.ShowText(displayName);

                    // Subtitle (reward names) -- inline, thinner
                    if (!string.IsNullOrWhiteSpace(subtitle))
                    {
                        ctx.SetSourceRGBA(
                            ArcanumGuiTheme.TextSecondary.R,
                            ArcanumGuiTheme.TextSecondary.G,
                            ArcanumGuiTheme.TextSecondary.B,
                            1);
                        ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                        ctx.SetFontSize(scaled(12));
                        // Free width for the subtitle is the card width minus the left text inset,
                        // the name's width and bearing, and a 24-unit right margin. With rw = 296,
                        // a name 120 wide and no bearing, that is 296 − 14 − 120 − 24 = 138 at
                        // scale 1.
                        double availW = rw - (nameX - rx) - nameExt.Width - nameExt.XBearing - scaled(24);
                        string drawSubtitle = subtitle;
                        var subExt = ctx.TextExtents(subtitle);
                        // Truncation runs only when the full subtitle overflows the free width
                        // measured at the subtitle's font size.
                        if (subExt.Width > availW)
                        {
                            const string ellipsis = "…";
                            // Drops one character at a time from the end and adds an ellipsis
                            // until the text fits. If even one character plus the ellipsis is too
                            // wide, the loop ends and the full subtitle is drawn.
                            for (int cut = subtitle.Length - 1; cut > 0; cut--)
                            {
                                var candidate = subtitle[..cut] + ellipsis;
                                var candExt = ctx.TextExtents(candidate);
                                if (candExt.Width <= availW)
                                {
                                    drawSubtitle = candidate;
                                    subExt = candExt;
                                    break;
                                }
                            }
                        }
                        // A 2-unit gap after the name. The subtitle shares the name's baseline.
                        double subX = nameX + nameExt.Width + nameExt.XBearing + scaled(2);
                        ctx.MoveTo(subX, nameY);
                        ctx.ShowText(drawSubtitle);
                    }

                    // ----------------------------------------------------------
                    //  Needs N integrated in row text (locale-aware plural)
                    // ----------------------------------------------------------
                    var requiredText = GetRequiredText(group.itemsRequired);
                    ctx.SetSourceRGBA(
                        ArcanumGuiTheme.TextSecondary.R,
                        ArcanumGuiTheme.TextSecondary.G,
                        ArcanumGuiTheme.TextSecondary.B,
                        1);
                    ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(scaled(12));
                    // The x value is scaled(14) from the surface edge rather than rx + scaled(14),
                    // so this line starts 2 units left of the name. Its baseline is 40 units below
                    // the row top.
                    ctx.MoveTo(scaled(14), rowY + scaled(40));
                    ctx.ShowText(requiredText);
                }

                try
                {
                    // Uploads the painted surface into _bgTexture. A failure is logged, and the
                    // element keeps whatever the texture holds.
                    base.generateTexture(imgSurface, ref _bgTexture, true);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[RerollGroupListElement] background generation failed: {0}", ex);
                }
            }
        }

        // ------------------------------------------------------------------
        //  Reward name resolution
        // ------------------------------------------------------------------

        private string GetRewardName(string code)
        {
            // Blank codes get an empty name without touching the cache.
            if (string.IsNullOrWhiteSpace(code)) return "";
            if (_nameCache.TryGetValue(code, out var cached)) return cached;

            string name = "";
            try
            {
                // First tries the action-item registry. Its localized name wins, and its itemCode
                // is the fallback.
                var actionItemSystem = api.ModLoader.GetModSystem<ItemSystem>(true);
                if (actionItemSystem?.ActionItemRegistry != null &&
                    actionItemSystem.ActionItemRegistry.TryGetValue(code, out var actionItem))
                {
                    if (!string.IsNullOrWhiteSpace(actionItem?.name))
                    {
                        name = LocalizationUtils.GetSafe(actionItem.name);
                    }

                    // The action item's underlying code is tried as an item first, then as a
                    // block.
                    if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(actionItem?.itemCode))
                    {
                        var assetLoc = new AssetLocation(actionItem.itemCode);
                        var foundItem = api.World.GetItem(assetLoc);
                        if (foundItem != null)
                            name = new ItemStack(foundItem).GetName();
                        else
                        {
                            var foundBlock = api.World.GetBlock(assetLoc);
                            if (foundBlock != null)
                                name = new ItemStack(foundBlock).GetName();
                        }
                    }
                }

                // If nothing has been found yet, the reward code itself is treated as an item or
                // block code, in that order.
                if (string.IsNullOrWhiteSpace(name))
                {
                    var assetLoc = new AssetLocation(code);
                    var item = api.World.GetItem(assetLoc);
                    if (item != null)
                        name = new ItemStack(item).GetName();
                    else
                    {
                        var block = api.World.GetBlock(assetLoc);
                        if (block != null)
                            name = new ItemStack(block).GetName();
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[RerollGroupListElement] reward name lookup failed: {0}", ex);
            }

            // Runs even after a failed lookup, so the cache always receives a tag-free string.
            name = StripHtmlTags(name);
            _nameCache[code] = name ?? "";
            return _nameCache[code];
        }

        /// <summary>
        /// Blank input is returned unchanged. Otherwise each tag is removed by a non-greedy match,
        /// so "&lt;i&gt;Sword&lt;/i&gt; " becomes "Sword".
        /// </summary>
        private static string StripHtmlTags(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;
            return System.Text.RegularExpressions.Regex.Replace(text, "<.*?>", string.Empty).Trim();
        }

        // ------------------------------------------------------------------
        //  Cleanup
        // ------------------------------------------------------------------

        public override void Dispose()
        {
            // Releases the cached texture before the base cleanup. Nulling the field makes
            // RenderInteractiveElements skip drawing afterwards.
            _bgTexture?.Dispose();
            _bgTexture = null;
            base.Dispose();
        }
    }
}
