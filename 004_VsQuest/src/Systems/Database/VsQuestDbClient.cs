/*
 * Sends JSON POST requests to the backend API and wraps each reply's status and body in a response
 * object. One HttpClient, given its timeout and optional key header in the constructor, is reused
 * for every call until the client is disposed.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VsQuest.Systems.Database
{
    /// <summary>Direct requests to the website backend's API (<see cref="BrineVanDbConfig.BaseUrl"/> + "/api").</summary>
    public class VsQuestDbClient : IDisposable
    {
        private readonly BrineVanDbConfig config;
        private readonly HttpClient http;

        public VsQuestDbClient(BrineVanDbConfig config)
        {
            this.config = config ?? new BrineVanDbConfig();
            // The timeout is never below 1 second, so a setting of 0 or less does not make every
            // request fail at once.
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(1, this.config.TimeoutSeconds)) };
            if (!string.IsNullOrWhiteSpace(this.config.ApiKey)) http.DefaultRequestHeaders.Add("X-Api-Key", this.config.ApiKey);
        }

        /// <summary>POSTs body as JSON to the API path and returns the reply.</summary>
        public async Task<VsQuestApiResponse> PostAsync(string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // The path is appended right after "/api", so it must start with "/"; a trailing slash
            // on BaseUrl is trimmed to avoid "//api". Non-success status codes come back as a
            // response rather than an exception.
            using var resp = await http.PostAsync(config.BaseUrl.TrimEnd('/') + "/api" + path, content);
            string text = await resp.Content.ReadAsStringAsync();
            return new VsQuestApiResponse
            {
                IsSuccess = resp.IsSuccessStatusCode,
                StatusCode = (int)resp.StatusCode,
                Content = text,
                ErrorMessage = resp.IsSuccessStatusCode ? null : resp.ReasonPhrase
            };
        }

        public void Dispose() => http.Dispose();
    }
}
