using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Solritro.Updater.Models;

namespace Solritro.Updater.Tests
{
    /// <summary>
    /// The built updater in a temporary folder, run under mono-service against the stand-in API server.
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        public const string Tenant = "tenant-1";
        private static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A new GUID per run keeps concurrent or leftover runs out of each other's folders.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "solritro-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public Process Service;
        private Process settingsServer;
        private Process azureServer;

        public ServiceRun(int solritroBuild, int updaterBuild)
        {
            Directory.CreateDirectory(AppFolder);
            Directory.CreateDirectory(SiteFolder);
            Directory.CreateDirectory(DataFolder);
            // Only these six files are copied, so any further file the updater needs must be added
            // to this list to be present in the app folder.
            foreach (var file in new[] { "Solritro.Updater.exe", "Solritro.Updater.exe.config", "NLog.dll", "NLog.config", "Utf8Json.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(BuildFolder, file), Path.Combine(AppFolder, file));
            }
            File.WriteAllText(Path.Combine(DataFolder, "settings.json"), Settings("secret", solritroBuild, updaterBuild));
        }

        public string AppFolder => Path.Combine(Root, "app");
        public string SiteFolder => Path.Combine(Root, "site");
        public string DataFolder => Path.Combine(Root, "data");
        public string ConfigPath => Path.Combine(AppFolder, "serviceconfig.tsc");

        public ServiceConfig Config
        {
            // Each read parses the file again, so asserts made after the service has run see what
            // the service wrote. Tests set the value before Start.
            get { return Utf8Json.JsonSerializer.Deserialize<ServiceConfig>(File.ReadAllText(ConfigPath)); }
            set { File.WriteAllText(ConfigPath, Utf8Json.JsonSerializer.ToJsonString(value)); }
        }

        public string Log
        {
            get
            {
                var path = Path.Combine(AppFolder, "logs", "Solritro.Updater.log");
                if (!File.Exists(path))
                {
                    return "";
                }
                // FileShare.ReadWrite lets the log be read while the running service still has it
                // open for writing.
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Starts the stand-in and the service. With settingsApiSettings, the settings API is a second
        /// stand-in that serves those settings, while Azure DevOps stays on the first.
        /// </summary>
        public void Start(string settingsApiSettings = null)
        {
            azureServer = StartServer(Port, DataFolder);
            int settingsPort = Port;
            if (settingsApiSettings != null)
            {
                var settingsFolder = Path.Combine(Root, "settings");
                Directory.CreateDirectory(settingsFolder);
                File.WriteAllText(Path.Combine(settingsFolder, "settings.json"), settingsApiSettings);
                settingsPort = FreePort();
                settingsServer = StartServer(settingsPort, settingsFolder);
            }

            var exeConfig = Path.Combine(AppFolder, "Solritro.Updater.exe.config");
            // The base URLs in the copied exe.config are swapped as plain text. If the config's
            // URLs change, these Replace calls stop matching and the config keeps its original
            // addresses.
            File.WriteAllText(exeConfig, File.ReadAllText(exeConfig)
                .Replace("https://settings.api.example", $"http://127.0.0.1:{settingsPort}")
                .Replace("https://dev.azure.com", $"http://127.0.0.1:{Port}"));

            // The -l option gives each run its own lock file inside its root, so runs do not block
            // one another.
            Service = StartProcess("mono-service", $"--debug -l:{Path.Combine(Root, "service.lock")} Solritro.Updater.exe", AppFolder);
            // Reading begins with no handler attached, which drains the service's output so that a
            // full pipe cannot stall it.
            Service.BeginOutputReadLine();
        }

        public string Settings(string token, int solritroBuild, int updaterBuild)
        {
            return $"{{\"{Tenant}\": {{\"AzureDevOpsToken\": \"{token}\", \"SolritroBuildVersion\": \"{solritroBuild}\", \"SolritroUpdaterBuildVersion\": \"{updaterBuild}\", \"SolritroUpdaterDownloadPath\": \"http://127.0.0.1:{Port}/updater.zip\"}}}}";
        }

        public void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // WaitFor polls every 200 ms for up to 60 seconds. The timeout carries the log so
                // far, so a failing test shows what the service did.
                if (clock.Elapsed > TimeSpan.FromSeconds(60))
                {
                    throw new TimeoutException("Log so far:\n" + Log);
                }
                Thread.Sleep(200);
            }
        }

        public static void WriteZip(string path, params (string Name, byte[] Data)[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Create overwrites an existing zip. Entry names containing "/", such as
            // "drop/Solritro.zip", become folders inside the archive.
            using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (var stream = archive.CreateEntry(entry.Name).Open())
                    {
                        stream.Write(entry.Data, 0, entry.Data.Length);
                    }
                }
            }
        }

        public void Dispose()
        {
            // Settings server and service stay null when they were never started. Waiting for each
            // exit before the delete lets the processes let go of files under the root.
            foreach (var process in new[] { Service, settingsServer, azureServer })
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            Directory.Delete(Root, true);
        }

        private Process StartServer(int port, string dataFolder)
        {
            var server = StartProcess("mono", $"{Path.Combine(BuildFolder, "Solritro.Updater.ApiServer.exe")} {port} {dataFolder}", Root);
            // The stand-in prints its first line once it listens.
            server.StandardOutput.ReadLine();
            Task.Run(() => server.StandardOutput.ReadToEnd());
            return server;
        }

        private static Process StartProcess(string fileName, string arguments, string folder)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all makes Mono ignore case in file names and accept backslashes in paths.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(startInfo);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
            // that the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
