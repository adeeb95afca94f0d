/*
 * Loads talvovex.json on the server, fills in missing keys, clamps multipliers and upgrades old
 * versions, then publishes the result through AttireConfigService.Current. With that config it
 * rewrites two kinds of asset in memory. The mod's loot patch has its placeholder fields turned
 * into chance values, and the game's clothing and luxuries trade lists get items appended. These
 * items are drawn at random from the mod's catalog, weighted by tier. Only the tailoring settings
 * cross the network: the server sends them as JSON to each joining player, and the client swaps in
 * a config built from them. The message type is registered in Start on both sides, which must
 * happen before the side-specific starts fetch the channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Client;


namespace TalvoVex;

public class AttireWorldConfig : ModSystem
{
    const string File = "talvovex.json";
    const string Channel = "talvovex";
    /// <summary>
    /// The blocks of this patch carry _kind, _tier, _tries and _sumw fields that RewriteJson
    /// replaces; the catalog holds "clothes" and "patterns" arrays of objects with code and tier.
    /// </summary>
    static readonly AssetLocation PatchAsset = new("talvovex", "patches/loot-and-trade.json");
    static readonly AssetLocation CatalogAsset = new("talvovex", "config/catalog/loot-items.json");
    /// <summary>
    /// Set in StartServerSide and used by the PlayerJoin handler there.
    /// </summary>
    IServerNetworkChannel _serverChannel;

    /// <summary>
    /// A low order value makes this system run ahead of systems with higher values, which matters
    /// because it edits asset bytes in place.
    /// </summary>
    public override double ExecuteOrder() => 0.01;

    public override void Start(ICoreAPI api)
        => api.Network.RegisterChannel(Channel).RegisterMessageType<AttireConfigPacket>();

    public override void AssetsLoaded(ICoreAPI api)
    {
        // Only the server reads the file and edits assets; clients get tailoring settings later
        // through the packet.
        if (api.Side != EnumAppSide.Server) return;
        var c = LoadOrCreate(api);
        AttireConfigService.Current = c;
        // Each edit has its own try, so a failure in one still lets the other run. The asset bytes
        // are assigned only after the new text is built, so an exception leaves that asset as
        // shipped.
        try { RewritePatch(api, c.Loot); }
        catch (Exception e) { api.Logger.Warning("[TalvoVex] could not apply loot settings, defaults stay: {0}", e.Message); }
        try { PatchTraders(api, c.Loot); }
        catch (Exception e) { api.Logger.Warning("[TalvoVex] could not add wares to traders: {0}", e.Message); }
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        if (api.Side != EnumAppSide.Server) return;
        int vessels = 0, withUs = 0;
        foreach (var b in api.World.Blocks)
        {
            // Diagnostic only: vessels are blocks whose code path starts with "lootvessel-", and a
            // vessel counts as ours when its lootList text contains "talvovex:".
            if (b?.Code == null || !b.Code.Path.StartsWith("lootvessel-")) continue;
            vessels++;
            if (b.Attributes?["lootList"]?.ToString()?.Contains("talvovex:") == true) withUs++;
        }
        api.Logger.Notification("[TalvoVex] loot vessels carrying our clothes/patterns: {0} of {1}", withUs, vessels);
    }

    public override void StartServerSide(ICoreServerAPI sapi)
    {
        _serverChannel = sapi.Network.GetChannel(Channel);
        sapi.Event.PlayerJoin += p =>
        {
            // Only Tailoring is serialized, so loot and trader settings never leave the server.
            _serverChannel.SendPacket(new AttireConfigPacket { Json = JsonConvert.SerializeObject(AttireConfigService.Current.Tailoring) }, p);
        };
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        capi.Network.GetChannel(Channel).SetMessageHandler<AttireConfigPacket>(pk =>
        {
            // The client builds a fresh AttireConfig, so its Loot and Version stay at defaults;
            // JSON that yields null falls back to default tailoring, and malformed JSON keeps the
            // previous config.
            try { AttireConfigService.Current = new AttireConfig { Tailoring = JsonConvert.DeserializeObject<TailoringSettings>(pk.Json) ?? new() }; }
            catch (Exception e) { capi.Logger.Warning("[TalvoVex] bad config packet: {0}", e.Message); }
        });
    }

    static AttireConfig LoadOrCreate(ICoreAPI api)
    {
        AttireConfig c = null;
        try { c = api.LoadModConfig<AttireConfig>(File); }
        catch (Exception e) { api.Logger.Warning("[TalvoVex] {0} is broken ({1}); defaults are used", File, e.Message); }
        // A missing or unreadable file ends here with defaults written back under the same name; a
        // fresh config needs neither Normalize nor the version upgrade.
        if (c == null)
        {
            c = new AttireConfig();
            api.StoreModConfig(c, File);
            return c;
        }
        // Normalize runs on every load, but the file is only rewritten when the version is below
        // 2.
        Normalize(c);
        if (c.Version < 2)
        {
            //v1 shipped with a larger repair cost share; reset it to the current default.
            c.Tailoring.RepairCostShare = new TailoringSettings().RepairCostShare;
            c.Version = 2;
            api.StoreModConfig(c, File);
        }
        return c;
    }

    /// <summary>
    /// Adds each default key missing from the dictionaries and keeps any extra keys the user added.
    /// A price array shorter than two is replaced, so PriceClothes "fine": [15] becomes [12, 4].
    /// </summary>
    static void Normalize(AttireConfig c)
    {
        var d = new AttireConfig();
        foreach (var (k, v) in d.Tailoring.PatternUses) if (!c.Tailoring.PatternUses.ContainsKey(k)) c.Tailoring.PatternUses[k] = v;
        foreach (var (k, v) in d.Loot.VesselClothes) if (!c.Loot.VesselClothes.ContainsKey(k)) c.Loot.VesselClothes[k] = v;
        foreach (var (k, v) in d.Loot.VesselPatterns) if (!c.Loot.VesselPatterns.ContainsKey(k)) c.Loot.VesselPatterns[k] = v;
        foreach (var (k, v) in d.Loot.PriceClothes) if (!c.Loot.PriceClothes.TryGetValue(k, out var p) || p.Length < 2) c.Loot.PriceClothes[k] = v;
        foreach (var (k, v) in d.Loot.PricePatterns) if (!c.Loot.PricePatterns.TryGetValue(k, out var p) || p.Length < 2) c.Loot.PricePatterns[k] = v;
        //Keep the speed and wear multipliers in a sane range.
        c.Tailoring.SewSpeed = Math.Clamp(c.Tailoring.SewSpeed, 0.05f, 100f);
        // For example, SewSpeed 0 becomes 0.05 and a wear multiplier of 2 becomes 1.
        c.Tailoring.MasterworkWearMult = Math.Clamp(c.Tailoring.MasterworkWearMult, 0.1f, 1f);
    }

    static void RewritePatch(ICoreAPI api, LootSettings L)
    {
        // Replace the shipped patch's _kind/_tier metadata with chances computed from config.
        var pa = api.Assets.TryGet(PatchAsset, true);
        if (pa == null) return;
        var ca = api.Assets.TryGet(CatalogAsset, true);
        // Only the in-memory asset bytes change; the file on disk is left as is.
        pa.Data = System.Text.Encoding.UTF8.GetBytes(RewriteJson(System.Text.Encoding.UTF8.GetString(pa.Data),
            ca == null ? null : System.Text.Encoding.UTF8.GetString(ca.Data), L, new Random()));
    }

    static void PatchTraders(ICoreAPI api, LootSettings L)
    {
        // When traders are disabled, the trade lists stay exactly as shipped.
        if (!L.TradersEnabled) return;
        var ca = api.Assets.TryGet(CatalogAsset, true);
        if (ca == null) { api.Logger.Warning("[TalvoVex] loot catalog missing, traders get nothing"); return; }
        var cat = System.Text.Encoding.UTF8.GetString(ca.Data);
        foreach (var trader in new[] { "clothing", "luxuries" })
        {
            var ta = api.Assets.TryGet(new AssetLocation("game", "config/tradelists/trader-" + trader + ".json"), true);
            if (ta == null) { api.Logger.Warning("[TalvoVex] trade list {0} not found", trader); continue; }
            // Each trader gets its own Random, so the two lists are drawn independently.
            ta.Data = System.Text.Encoding.UTF8.GetBytes(AddWares(System.Text.Encoding.UTF8.GetString(ta.Data), cat, L, new Random(), trader));
            ta.IsPatched = true;
            api.Logger.Notification("[TalvoVex] added wares to trader-{0}", trader);
        }
    }

    public static string AddWares(string tradeListJson, string catalogJson, LootSettings L, Random rnd, string trader)
    {
        var tl = JObject.Parse(tradeListJson);
        var catalog = JObject.Parse(catalogJson);
        // Clothing trader: clothes from simple and fine at weights 7:3, and patterns only from
        // simple. Any other trader string takes the luxuries branch, which uses grand clothes and
        // fine or grand patterns at equal weight.
        var wares = trader == "clothing"
            ? Wares(catalog, L, rnd, L.ClothingTraderClothes, new[] { ("simple", 7), ("fine", 3) }, L.ClothingTraderPatterns, new[] { ("simple", 1) })
            : Wares(catalog, L, rnd, L.LuxuryTraderClothes, new[] { ("grand", 1) }, L.LuxuryTraderPatterns, new[] { ("fine", 1), ("grand", 1) });
        // Creates selling and list if they are absent; existing entries are kept and the wares are
        // appended after them.
        var selling = tl["selling"] as JObject ?? (JObject)(tl["selling"] = new JObject());
        var list = selling["list"] as JArray ?? (JArray)(selling["list"] = new JArray());
        foreach (var w in wares.ToList()) list.Add(w.DeepClone());
        return tl.ToString(Formatting.None);
    }

    /// <summary>
    /// Turns each entry's target chance p into a weight. With tries 1 the weight w gives w/(sumw+w)
    /// = p; for a fine clothes entry, p = 0.12 and sumw = 1 give 0.12/0.88 = 0.13636, and
    /// 0.13636/1.13636 = 0.12.
    /// </summary>
    public static string RewriteJson(string patchJson, string catalogJson, LootSettings L, Random rnd)
    {
        var root = JArray.Parse(patchJson);
        var catalog = catalogJson == null ? null : JObject.Parse(catalogJson);
        var outp = new JArray();
        foreach (var block in root.OfType<JObject>())
        {
            // With loot disabled the result is an empty array; entries that are not objects are
            // dropped as well.
            if (!L.Enabled) continue;                       // loot disabled: drop every block
            var val = block["value"] as JObject;
            if (val == null) { outp.Add(block); continue; }  // no value object: pass through
            // A missing _kind means clothes, and any kind other than "clothes" reads the pattern
            // table; an unknown tier reads as 0 and the entry is dropped below.
            var kind = (string)val["_kind"] ?? "clothes";
            var tier = (string)val["_tier"] ?? "simple";
            double tries = (double?)val["_tries"] ?? 1, sumw = (double?)val["_sumw"] ?? 1;
            L.VesselClothes.TryGetValue(tier, out var vc);
            L.VesselPatterns.TryGetValue(tier, out var vp);
            // The cap of 0.9 per try keeps tries − p at least a tenth of tries, so the weight
            // stays finite.
            var p = Math.Min(kind == "clothes" ? vc : vp, tries * 0.9);
            if (p <= 0) continue; // no chance: drop
            val["chance"] = Math.Round(p * sumw / Math.Max(0.001, tries - p), 5);
            // The placeholder fields are stripped, so the patch keeps only the fields the game
            // reads.
            foreach (var k in new[] { "_kind", "_tier", "_tries", "_sumw" }) val.Remove(k);
            outp.Add(block);
        }
        return outp.ToString(Formatting.None);
    }

    /// <summary>
    /// Draws items by weight without replacement. For each pick, total is the sum of the weights
    /// still in the pool and r falls in [0, total), and the loop walks down subtracting weights
    /// until r goes negative. With two simple items (7 each) and one fine (3), total is 17 and r =
    /// 15 gives 8, then 1, so the fine item is picked. Catalog items whose tier is not listed are
    /// filtered out, and a missing section or a small pool ends the draws early.
    /// </summary>
    static JArray Wares(JObject catalog, LootSettings L, Random rnd, int nClothes, (string, int)[] clothTiers, int nPatterns, (string, int)[] patTiers)
    {
        var res = new JArray();
        void section(string sec, int n, (string tier, int weight)[] tiers, Dictionary<string, int[]> prices, double stock)
        {
            var pool = (catalog[sec] as JArray)?.OfType<JObject>().Where(i => tiers.Any(t => t.tier == (string)i["tier"])).ToList()
                       ?? new List<JObject>();
            for (int i = 0; i < n && pool.Count > 0; i++)
            {
                int total = pool.Sum(it => tiers.First(t => t.tier == (string)it["tier"]).weight), r = rnd.Next(Math.Max(1, total));
                int idx = 0; while (idx < pool.Count - 1) { r -= tiers.First(t => t.tier == (string)pool[idx]["tier"]).weight; if (r < 0) break; idx++; }
                var pick = pool[idx]; pool.RemoveAt(idx);
                // A tier with no price entry falls back to [10, 3], and a one-element array gives
                // price var 0.
                prices.TryGetValue((string)pick["tier"] ?? "simple", out var pr);
                pr ??= new[] { 10, 3 };
                res.Add(new JObject
                {
                    ["code"] = pick["code"], ["type"] = "item", ["stacksize"] = 1,
                    ["stock"] = new JObject { ["avg"] = stock, ["var"] = stock > 1 ? 0.5 : 0 },
                    ["price"] = new JObject { ["avg"] = pr[0], ["var"] = pr.Length > 1 ? pr[1] : 0 }
                });
            }
        }
        // Clothes are listed first and then patterns; they share one Random, so the pattern picks
        // depend on how many clothes were drawn. Clothes stock averages 1.5 with var 0.5, and
        // patterns average 1 with var 0.
        section("clothes", nClothes, clothTiers, L.PriceClothes, 1.5);
        section("patterns", nPatterns, patTiers, L.PricePatterns, 1.0);
        return res;
    }
}
