/*
 * Performs authenticated calls to the build server. GET requests join the AzureDevOpsUrl app
 * setting with a relative path and send no-cache and Basic authorization headers. The JSON body is
 * then deserialized with Utf8Json. File downloads use a separate WebClient with the same
 * authorization header and an absolute URL.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using NLog;
using Solritro.Updater.Helpers;
using Utf8Json;

namespace Solritro.Updater.Services
{
    internal class HttpService
    {
        private readonly HttpClient client;

        private string token = string.Empty;

        private static int TimeOutInSeconds { get; set; } = 300;

        public HttpService(string token)
        {
            this.token = token;
            client = new HttpClient();
        }

        public T DoGetRequest<T>(string url)
        {
            var request = CreateRequest(url, HttpMethod.Get);

            return GetResponse<T>(request);
        }

        public void DownloadFile(string url, string Path)
        {
            using (var client = new WebClient())
            {
                // Same credentials as CreateRequest: an empty user name with the token as
                // password.
                client.Headers.Add("Authorization", $"Basic {Base64Encode(":" + token)}");
                client.DownloadFile(url,Path);
            }
        }

        private HttpRequestMessage CreateRequest(string url, HttpMethod method)
        {
            // The relative url follows a slash, so "org/_apis/x" becomes
            // "<AzureDevOpsUrl>/org/_apis/x".
            var request = new HttpRequestMessage(method, $"{ConfigurationManager.AppSettings["AzureDevOpsUrl"]}/{url}")
            {
                Headers =
                {
                    { "cache-control", "no-cache" },
                    { "Authorization", $"Basic {Base64Encode(":" + token)}" }                    
                }
            };

            return request;
        }

        private T GetResponse<T>(HttpRequestMessage request)
        {
            string response;
            try
            {
                var sw = new Stopwatch();

                sw.Start();

                // Blocks on both async calls, and the body is read whatever the status code is.
                response = client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;

                sw.Stop();
            }
            catch (WebException e)
            {
                $"Error doing {request.Method} request to {request.RequestUri}: {JsonSerializer.ToJsonString(e)}".TraceError(LogManager.GetCurrentClassLogger());

                // Only WebException is logged here and rethrown with its stack intact; other
                // exceptions, including the AggregateException that .Result raises, pass up
                // without this entry.
                throw;
            }

            return JsonSerializer.Deserialize<T>(response);
        }


        /// <summary>
        /// UTF-8 bytes to base64, e.g. ":abc" becomes "OmFiYw==".
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

    }
}
