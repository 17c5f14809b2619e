// Stand-in for the vendor's settings API and Azure DevOps' build artifacts API, which can't be
// reached here: one HTTP server on 127.0.0.1 that serves both from a data folder.
// Usage: Solritro.Updater.ApiServer.exe <port> <data folder>
//   settings.json          {"<tenant>": {"<name>": "<value>"}}
//   builds/<id>/*.zip      the artifacts of build <id>
//   any other file         served by its path
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Solritro.Updater.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string dataPath = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Serving {dataPath} on http://127.0.0.1:{port}/");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Serve(context, port, dataPath);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Serve(HttpListenerContext context, int port, string dataPath)
        {
            var request = context.Request;
            var response = context.Response;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            Console.WriteLine($"{request.HttpMethod} {path}");
            // Read on every request, so that a change to the data folder needs no restart.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(dataPath, "settings.json")));

            var setting = Regex.Match(path, "^/api/Settings/ByName/([^/]+)$");
            if (setting.Success)
            {
                var value = settings[request.Headers["TenantID"] ?? ""]?[setting.Groups[1].Value];
                if (value == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                Write(response, JsonConvert.SerializeObject(new { name = setting.Groups[1].Value, value = (string)value }));
                return;
            }

            // Any organization and project in the path are accepted here, and each listed artifact
            // carries only id, name and resource.downloadUrl, while Azure DevOps also returns
            // other fields, such as the artifact's type and the resource's url.
            var artifacts = Regex.Match(path, "^/[^/]+/[^/]+/_apis/build/builds/([^/]+)/artifacts$");
            if ((artifacts.Success || path.StartsWith("/builds/")) && !Authorized(request, settings))
            {
                response.StatusCode = 401;
                return;
            }
            if (artifacts.Success)
            {
                string build = artifacts.Groups[1].Value;
                string folder = Path.Combine(dataPath, "builds", build);
                var zips = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zip").OrderBy(zip => zip).ToArray() : new string[0];
                var value = zips.Select((zip, index) => new
                {
                    id = index + 1,
                    name = Path.GetFileNameWithoutExtension(zip),
                    resource = new { downloadUrl = $"http://127.0.0.1:{port}/builds/{build}/{Path.GetFileName(zip)}" }
                });
                Write(response, JsonConvert.SerializeObject(new { count = zips.Length, value }));
                return;
            }

            string file = Path.Combine(dataPath, path.TrimStart('/'));
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            var bytes = File.ReadAllBytes(file);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // Azure DevOps takes a personal access token as Basic authentication of ":" + token.
        private static bool Authorized(HttpListenerRequest request, JObject settings)
        {
            return settings.Properties()
                .Select(tenant => (string)tenant.Value["AzureDevOpsToken"])
                .Any(token => token != null && request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + token)));
        }

        private static void Write(HttpListenerResponse response, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
