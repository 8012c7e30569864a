/*
 * Sends GET and JSON POST requests to paths under the portal's base URL and deserializes the reply
 * body to the requested type, throwing on a non-success status. A single shared client with a
 * 30-second timeout serves all calls.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Valvavan.SDK.Web
{
    /// <summary> JSON calls to the web portal at IEnvironment.WebApiUrl. </summary>
    internal static class WebApiClient
    {
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static async Task<T> GetAsync<T>(string path)
        {
            using (var response = await Http.GetAsync(GetUrl(path)))
            {
                return await ReadAsync<T>(response);
            }
        }

        public static async Task<T> PostAsync<T>(string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await Http.PostAsync(GetUrl(path), content))
            {
                return await ReadAsync<T>(response);
            }
        }

        static Uri GetUrl(string path)
        {
            string baseUrl = ValvavanCore.Environment.WebApiUrl;
            // Without a trailing slash, relative resolution would replace the base's last path
            // segment with path instead of appending path after it.
            if (!baseUrl.EndsWith("/"))
                baseUrl += "/";
            return new Uri(new Uri(baseUrl), path);
        }

        static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            // An empty body deserializes to the default of T.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }
}
