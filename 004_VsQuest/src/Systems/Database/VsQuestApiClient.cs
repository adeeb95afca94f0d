/*
 * Holds the result of an API call with a helper to parse its body as JSON, and the database
 * connection settings read from JSON configuration.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Newtonsoft.Json;

namespace VsQuest.Systems.Database
{
    public class VsQuestApiResponse
    {
        public bool IsSuccess { get; init; }
        public int StatusCode { get; init; }
        public string Content { get; init; } = "";
        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Gives null for a failed call, a blank body or any parse exception, so callers cannot
        /// tell those cases apart.
        /// </summary>
        public T? Deserialize<T>() where T : class
        {
            if (!IsSuccess || string.IsNullOrWhiteSpace(Content)) return null;
            try { return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Content); } catch { return null; }
        }
    }

    /// <summary>
    /// The JsonProperty names set the camelCase keys expected in the config file. Any missing key
    /// keeps the default set here.
    /// </summary>
    public class BrineVanDbConfig
    {
        [JsonProperty("baseUrl")]
        public string BaseUrl { get; set; } = "http://localhost:8080";

        [JsonProperty("apiKey")]
        public string ApiKey { get; set; } = "";

        [JsonProperty("timeoutSeconds")]
        public int TimeoutSeconds { get; set; } = 30;

        [JsonProperty("enableSync")]
        public bool EnableSync { get; set; } = true;

        [JsonProperty("debounceSeconds")]
        public int DebounceSeconds { get; set; } = 30;
    }

}
