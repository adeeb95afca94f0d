using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>Site API data client. Requests run on a background task; responses are
    /// parsed and cached there. All callbacks are delivered on the main thread.</summary>
    public static class SiteApiClient
    {
        private static readonly ConcurrentDictionary<string, CacheEntry> Cache = new ConcurrentDictionary<string, CacheEntry>();
        private static readonly TimeSpan Freshness = TimeSpan.FromSeconds(30);
        private static ICoreClientAPI capi;

        private sealed class CacheEntry
        {
            public string Etag;
            public JObject Json;
            public DateTimeOffset FetchedUtc;
        }

        /// <summary>"ru" or "en" based on the game client UI language.</summary>
        public static string CurrentLang
        {
            get
            {
                string loc = Lang.CurrentLocale;
                // Any locale beginning with "ru" maps to Russian, e.g. "ru-RU"; null or anything
                // else falls back to English.
                return loc != null && loc.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
            }
        }

        /// <summary>Site base URL from config (trailing slash removed).</summary>
        public static string BaseUrl
        {
            // A missing config or blank SiteBaseUrl yields "", which makes Available false.
            get { return (ZenvoNix.Config?.SiteBaseUrl ?? "").Trim().TrimEnd('/'); }
        }

        /// <summary>True when Initialize has run and the base URL is configured.</summary>
        public static bool Available
        {
            get { return capi != null && http != null && BaseUrl.Length > 0; }
        }

        /// <summary>Resolves an API payload path against the base URL; passes absolute
        /// URLs through unchanged. No leading slash &rarr; prepend "/".</summary>
        public static string AbsUrl(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return path;
            // Exactly one slash joins the parts, e.g. "//img/a.png" becomes BaseUrl +
            // "/img/a.png".
            return BaseUrl + "/" + path.TrimStart('/');
        }

        private static HttpClient http;

        /// <summary>Must be called once at client start (before any GET); stores the API
        /// reference and creates the shared HTTP client.</summary>
        public static void Initialize(ICoreClientAPI api)
        {
            capi = api;
            // Repeat calls only replace capi; the HTTP client is created once and shared, with
            // pooled connections recycled every 10 minutes.
            if (http == null)
            {
                var handler = new SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                    ConnectTimeout = TimeSpan.FromSeconds(8)
                };
                // The 15-second overall timeout surfaces as an exception in Get and is logged like
                // any network failure.
                var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
                client.DefaultRequestHeaders.UserAgent.ParseAdd("zenvonix-sitecontent/1.0");
                client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                http = client;
            }
        }

        /// <summary>
        /// Download a JSON response and pass the parsed object to the callback. Null when
        /// unavailable or ok==false; on network errors the last cached response is passed.
        /// Served from cache (ETag revalidate). Callback runs on the main thread.
        /// </summary>
        public static void Get(string pathAndQuery, Action<JObject> onDone, bool force = false)
        {
            // Every failure path still invokes onDone, here synchronously on the calling thread
            // rather than queued.
            if (!SiteContentState.Enabled || !Available || capi == null || http == null)
            {
                onDone(null);
                return;
            }

            // pathAndQuery is appended raw and must start with "/"; the language is always added,
            // e.g. "/wiki/api/index" becomes "/wiki/api/index?lang=en".
            string url = BaseUrl + pathAndQuery
                + (pathAndQuery.Contains('?') ? "&" : "?") + "lang=" + CurrentLang;
            // Copied to locals so the background task uses the references current at call time.
            HttpClient client = http;
            ICoreClientAPI api = capi;
            Task.Run(async () =>
            {
                // The cache key is the full URL including the lang parameter, so each language and
                // query string is cached separately.
                CacheEntry entry = Cache.TryGetValue(url, out var e) ? e : null;
                // Within 30 seconds of the last fetch or revalidation the cached JSON is returned
                // without any request; force skips this and always goes to the network.
                if (!force && entry?.Json != null && DateTimeOffset.UtcNow - entry.FetchedUtc < Freshness)
                {
                    api.Event.EnqueueMainThreadTask(() => onDone(entry.Json), "zenvonix-siteapi");
                    return;
                }
                // Seeding with the cached JSON means a thrown exception (timeout, DNS, bad JSON)
                // still delivers the last good response instead of null.
                JObject result = entry?.Json;
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // The ETag is sent only when one was stored; a 304 then refreshes
                        // FetchedUtc and reuses the cached object instead of downloading the body
                        // again.
                        if (entry?.Etag != null) req.Headers.TryAddWithoutValidation("If-None-Match", entry.Etag);
                        using (HttpResponseMessage resp = await client.SendAsync(req).ConfigureAwait(false))
                        {
                            // A 304 with no cached JSON, like any other non-success status, leaves
                            // result unchanged, so the callback gets whatever was cached, or null.
                            if (resp.StatusCode == HttpStatusCode.NotModified && entry?.Json != null)
                            {
                                entry.FetchedUtc = DateTimeOffset.UtcNow;
                                result = entry.Json;
                            }
                            else if (resp.IsSuccessStatusCode)
                            {
                                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                JObject json = JObject.Parse(body);
                                // Only payloads with ok == true are cached; ok false or missing
                                // clears result to null, yet the older cache entry stays for later
                                // requests.
                                if (json["ok"]?.Value<bool>() == true)
                                {
                                    // A new entry replaces the old one whole, so a response
                                    // without an ETag drops the stored tag and the next request is
                                    // unconditional.
                                    Cache[url] = new CacheEntry
                                    {
                                        Etag = resp.Headers.ETag?.Tag,
                                        Json = json,
                                        FetchedUtc = DateTimeOffset.UtcNow
                                    };
                                    result = json;
                                }
                                else
                                {
                                    result = null;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    api.Logger.Warning("[SiteContent] Fetch failed for {0}: {1}", url, ex.Message);
                }
                // Copied into a local so the queued main-thread lambda captures a single final
                // value.
                JObject finalResult = result;
                api.Event.EnqueueMainThreadTask(() => onDone(finalResult), "zenvonix-siteapi");
            });
        }

        /// <summary>GET .../articles/api/list?n=N</summary>
        public static void GetNews(Action<JObject> onDone, int count = 3, bool force = false)
            => Get($"/articles/api/list?n={count}", onDone, force);

        /// <summary>GET .../articles/api/view?id=N</summary>
        public static void GetArticle(int id, Action<JObject> onDone)
            => Get($"/articles/api/view?id={id}", onDone);

        // ---- Wiki (knowledge base) ----

        /// <summary>GET /wiki/api/index</summary>
        public static void GetWikiIndex(Action<JObject> onDone, bool force = false)
            => Get("/wiki/api/index", onDone, force);

        /// <summary>GET /wiki/api/page?p=path/slug</summary>
        public static void GetWikiPage(string slug, Action<JObject> onDone)
            => Get("/wiki/api/page?p=" + Uri.EscapeDataString(slug), onDone);
    }

    /// <summary>In-client content created from an API card.</summary>
    public sealed class SiteCardData
    {
        public string Kind = "";
        public int BadgeKind = 0;
        public string Title = "";
        public string TitleHref = "";
        public string Badge = "";
        public string ImageUrl = "";
        public string Desc = "";
        public List<(string, int)> Attrs = new List<(string, int)>();
        public List<(string, string)> Rows = new List<(string, string)>();
        public List<(string icon, string tip)> Craft = new List<(string icon, string tip)>();
        public string CraftOut = "";
        public string Meta = "";
        public string MetaHref = "";
        public string ExtraRight = "";
        public string SealGlyph = "";
        public string QuizNum = "";
        public string WholeHref = "";
        public List<string[]> Table = new List<string[]>();
    }
}
