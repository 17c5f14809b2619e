/*
 * Reads per-tenant values from the settings API. Each call sends a GET to SettingsApiUrl plus
 * /api/Settings/ByName/<name> with a TenantID header, parses the JSON into Setting and returns its
 * value. The build getters convert that value with int.Parse. DownloadUpdater first fetches the
 * download location from one setting, then requests that location with the same tenant header and
 * writes the bytes to disk.
 */
using System.Configuration;
using System.IO;
using System.Net.Http;
using Solritro.Updater.Models;
using NLog;


namespace Solritro.Updater.Services
{
    public static class SolritroCloudService
    {
        /// <summary>
        /// Returns the token that AzureService uses for build server calls.
        /// </summary>
        public static string GetToken(string tenantId)
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, ConfigurationManager.AppSettings["SettingsApiUrl"] + "/api/Settings/ByName/AzureDevOpsToken");
            httpRequestMessage.Headers.Add("TenantID", tenantId);

            var httpClient = new HttpClient();
            return Utf8Json.JsonSerializer.Deserialize<Setting>(httpClient.SendAsync(httpRequestMessage).Result.Content.ReadAsStringAsync().Result).value;
        }

        public static int Getbuild(string tenantId)
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, ConfigurationManager.AppSettings["SettingsApiUrl"] + "/api/Settings/ByName/SolritroBuildVersion");
            httpRequestMessage.Headers.Add("TenantID", tenantId);

            var httpClient = new HttpClient();
            // A value of "1234" yields 1234; non-numeric text throws FormatException and a null
            // value throws ArgumentNullException.
            return int.Parse(Utf8Json.JsonSerializer.Deserialize<Setting>(httpClient.SendAsync(httpRequestMessage).Result.Content.ReadAsStringAsync().Result).value);
        }

        public static int GetUpdaterBuild(string tenantId)
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, ConfigurationManager.AppSettings["SettingsApiUrl"] + "/api/Settings/ByName/SolritroUpdaterBuildVersion");
            httpRequestMessage.Headers.Add("TenantID", tenantId);

            var httpClient = new HttpClient();
            return int.Parse(Utf8Json.JsonSerializer.Deserialize<Setting>(httpClient.SendAsync(httpRequestMessage).Result.Content.ReadAsStringAsync().Result).value);
        }

        public static void DownloadUpdater(string tenantId, string destinationPath)
        {

            string downloadPath = GetUpdaterDownloadPath(tenantId);

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, downloadPath);
            httpRequestMessage.Headers.Add("TenantID", tenantId);

            var httpClient = new HttpClient();
            var response = httpClient.SendAsync(httpRequestMessage).Result;
            // A non-success status throws HttpRequestException before anything is written, so a
            // file already at destinationPath is left as it was.
            response.EnsureSuccessStatusCode();

            var zipData = response.Content.ReadAsByteArrayAsync().Result;
            // The whole body is buffered in memory, then written over any file at the path.
            File.WriteAllBytes(destinationPath, zipData);
        }

        /// <summary>
        /// The returned value is used as the full request URL; with no BaseAddress on the client,
        /// it has to be absolute.
        /// </summary>
        private static string GetUpdaterDownloadPath(string tenantId)
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, ConfigurationManager.AppSettings["SettingsApiUrl"] + "/api/Settings/ByName/SolritroUpdaterDownloadPath");
            httpRequestMessage.Headers.Add("TenantID", tenantId);

            var httpClient = new HttpClient();
            return Utf8Json.JsonSerializer.Deserialize<Setting>(httpClient.SendAsync(httpRequestMessage).Result.Content.ReadAsStringAsync().Result).value;
        }
    }
}
