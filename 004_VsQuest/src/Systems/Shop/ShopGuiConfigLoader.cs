/*
 * Builds one set of shop GUI text overrides by going through every loaded mod, reading its
 * shop.json, and laying each file's non-blank string values over the values merged so far. Each
 * file is read from the mod's asset domain first, and from the same relative path under the mod's
 * source folder if that gives no text. Precedence follows the order of the mod list, so a later
 * mod replaces any key an earlier one set. The result is assigned to ShopGui.Localization only
 * when at least one file parsed into a JSON object. If no file parsed, the existing localization
 * object is left exactly as it was.
 */
using System;
using ArcanumLib.Services;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace VsQuest.Systems.Shop;

/// <summary>
/// Loads optional GUI text overrides from <c>assets/&lt;mod&gt;/config/gui/shop.json</c>.
/// </summary>
public static class ShopGuiConfigLoader
{
    /// <summary>
    /// The same relative path is used in two ways: as the asset path inside each mod's domain, and
    /// as a relative path under the mod's source folder on disk.
    /// </summary>
    private const string ConfigPath = "config/gui/shop.json";

    /// <summary>
    /// Safe to call when nothing is available. An early return or a run that finds no files does
    /// not change ShopGui.Localization.
    /// </summary>
    public static void LoadFromMods(ICoreAPI api)
    {
        // A missing API, mod loader or mod list ends the call before any work is done.
        if (api?.ModLoader?.Mods == null) return;

        // Returns without reading anything until LocalizationUtils.AssetsAreReady reports that the
        // asset manager is ready, so a call made too early has no effect.
        if (!LocalizationUtils.AssetsAreReady(api.Assets))
        {
            return;
        }

        // Stays null until the first file parses. That is how the end of the method tells "no
        // overrides found" apart from "overrides found".
        ShopLocalizationConfig merged = null;

        // Mods are visited in list order, and later values overwrite earlier ones. For example,
        // mod A sets shopTitle to "X" and mod B sets shopTitle to "Y" with currencyName set to "
        // ". The result has shopTitle "Y", and currencyName keeps whatever A or the new config
        // object held.
        foreach (var mod in api.ModLoader.Mods)
        {
            // A mod without Info has no mod ID to build a domain from, so it is skipped.
            if (mod?.Info == null) continue;

            string jsonText = null;
            try
            {
                // The domain is the mod ID, giving "<modid>:config/gui/shop.json". Each mod is
                // therefore looked up only in its own domain.
                var loc  = new AssetLocation($"{mod.Info.ModID}:{ConfigPath}");
                var asset = api.Assets.TryGet(loc, true);
                if (asset != null) jsonText = asset.ToText();
            }
            catch (Exception _ex1)
            {
                // A failed asset lookup is only logged. jsonText stays null, so the disk fallback
                // below is still tried.
                QuestLog.Warning("system/errors", "[ShopGuiConfigLoader] non-critical GUI operation failed: {0}", _ex1);
            }

            // The disk read happens only when the asset lookup gave no text, and only when the mod
            // reports a source path.
            if (jsonText == null && !string.IsNullOrWhiteSpace(mod.SourcePath))
            {
                try
                {
                    string diskPath = System.IO.Path.Combine(mod.SourcePath, ConfigPath);
                    // A path that does not exist as a file on disk is skipped without any error.
                    if (System.IO.File.Exists(diskPath))
                        jsonText = System.IO.File.ReadAllText(diskPath);
                }
                catch (Exception _ex2)
                {
                    QuestLog.Warning("system/errors", "[ShopGuiConfigLoader] non-critical GUI operation failed: {0}", _ex2);
                }
            }

            // Missing, empty or whitespace-only content moves on to the next mod before merged is
            // created. Such a mod cannot cause an assignment at the end.
            if (string.IsNullOrWhiteSpace(jsonText)) continue;

            try
            {
                var obj = JsonObject.FromJson(jsonText);
                if (obj == null) continue;

                // Created once and then shared across the remaining mods, so each later file adds
                // to or overwrites the same object.
                merged ??= new ShopLocalizationConfig();

                // Each key is copied only when it is present and holds a non-blank string. Absent
                // or blank keys leave the earlier value in place, so a mod can override a single
                // string.
                string v;
                if ((v = obj["shopTitle"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.shopTitle = v;
                if ((v = obj["reputationLabel"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.reputationLabel = v;
                if ((v = obj["currencyName"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.currencyName = v;
                if ((v = obj["nextRankText"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.nextRankText = v;
                if ((v = obj["confirmBody"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.confirmBody = v;
                if ((v = obj["purchased"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.purchased = v;
                if ((v = obj["notEnoughShards"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.notEnoughShards = v;
                if ((v = obj["locked"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.locked = v;
                if ((v = obj["caseOpeningTitle"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.caseOpeningTitle = v;
                if ((v = obj["caseOpeningDefaultTitle"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.caseOpeningDefaultTitle = v;
                if ((v = obj["caseOpeningHint"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.caseOpeningHint = v;
                if ((v = obj["caseTierLabelPrefix"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.caseTierLabelPrefix = v;
                if ((v = obj["tabShop"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tabShop = v;
                if ((v = obj["tabStats"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tabStats = v;
                if ((v = obj["masteryText"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.masteryText = v;
                if ((v = obj["trialsCompletedText"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.trialsCompletedText = v;
                if ((v = obj["statsTitle"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.statsTitle = v;
                if ((v = obj["statsEmpty"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.statsEmpty = v;
                if ((v = obj["statsColBoss"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.statsColBoss = v;
                if ((v = obj["statsColTier"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.statsColTier = v;
                if ((v = obj["statsColKills"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.statsColKills = v;
                if ((v = obj["statsColTime"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.statsColTime = v;
                if ((v = obj["statsColDeathless"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.statsColDeathless = v;
                if ((v = obj["statsTimeMin"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.statsTimeMin = v;
                if ((v = obj["tooltipContents"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tooltipContents = v;
                if ((v = obj["tooltipChances"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tooltipChances = v;
                if ((v = obj["tooltipOpened"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tooltipOpened = v;
                if ((v = obj["tooltipShimmering"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tooltipShimmering = v;
                if ((v = obj["tooltipRadiant"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tooltipRadiant = v;
                if ((v = obj["tooltipAbyssal"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tooltipAbyssal = v;
                if ((v = obj["tooltipGuarantee"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tooltipGuarantee = v;
                if ((v = obj["tooltipRadiantLabel"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tooltipRadiantLabel = v;
                if ((v = obj["tooltipAbyssalLabel"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.tooltipAbyssalLabel = v;
                if ((v = obj["currencyShort"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.currencyShort = v;
                if ((v = obj["itemLocked"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.itemLocked = v;
                if ((v = obj["itemPurchased"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.itemPurchased = v;
                if ((v = obj["itemRepLocked"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.itemRepLocked = v;
                if ((v = obj["itemRepRequired"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.itemRepRequired = v;
                if ((v = obj["buyButton"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.buyButton = v;
                if ((v = obj["confirmTitle"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.confirmTitle = v;
                if ((v = obj["confirmBuy"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.confirmBuy = v;
                if ((v = obj["confirmCancel"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.confirmCancel = v;
                if ((v = obj["challengesHeader"]?.AsString(null)) != null && !string.IsNullOrWhiteSpace(v))
                    merged.challengesHeader = v;
            }
            catch (Exception ex)
            {
                // A parse or read failure is logged with the mod ID, and the loop continues with
                // the next mod.
                QuestLog.Warning("system/errors", "[ShopGuiConfigLoader] Failed to load {0} from mod '{1}': {2}",
                    ConfigPath, mod.Info?.ModID, ex);
            }
        }

        // The merged object replaces the shared ShopGui.Localization as a whole. It is not merged
        // field by field into what was already there.
        if (merged != null)
            ShopGui.Localization = merged;
    }
}
