/*
 * Drives the hourly update cycle: a timer runs Runner, which loads serviceconfig.tsc from the
 * executable's folder, updates the web application, then updates the updater itself. The
 * application step compares the build number from the settings API with the stored one and
 * downloads that build's artifact zip. Unless no build is recorded yet, it backs up Web.config
 * values into configs.tsc. It then unpacks the inner Solritro.zip over the install folder,
 * restores the saved values and records the new build. The updater step downloads a zip, extracts
 * a bootstrapper, starts it and exits the process. Both steps share the config field and write it
 * back after a change.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Solritro.Updater.Handler;
using Microsoft.Win32;
using NLog;
using Solritro.Updater.Models;
using Solritro.Updater.Helpers;
using System.Diagnostics;

namespace Solritro.Updater.Services
{
    internal class UpdateService
    {
        /// <summary>
        /// Created by Start and disposed by Stop, so Stop needs a prior Start.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Replaced on every tick by LoadConfig and changed by both update steps before
        /// UpdateConfig persists it.
        /// </summary>
        private ServiceConfig config;

        /// <summary>
        /// Folder of the running assembly; the downloaded zips, configs.tsc and serviceconfig.tsc
        /// all live here.
        /// </summary>
        private static string updaterPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static string configPath = updaterPath + "\\serviceconfig.tsc";

        /// <summary>
        /// Milliseconds before the first tick when Start is not forced.
        /// </summary>
        private const int startDelay = 2000;


        public UpdateService()
        {
        }

        public void Start(bool force = false)
        {
            int runtimeStart = startDelay;

            if (force)
            {
                runtimeStart = 0;
            }

            // One hour in milliseconds (60 × 60 × 1000); System.Threading.Timer can start a new
            // tick while a long previous one is still running.
            int period = 3600000;
            // Start() first fires after 2 s and Start(true) fires at once; after that, both fire
            // every hour.
            timer = new Timer(Runner, null, runtimeStart, period);
        }

        public void Stop()
        {
            timer.Dispose();
        }

        /// <summary>
        /// An exception from LoadConfig ends this tick before either step. Each update step catches
        /// and logs its own failures, so a failed application update still lets the updater check
        /// run.
        /// </summary>
        private void Runner(object state)
        {
            try
            {
                LoadConfig();

                UpdateSolritro();

                UpdateUpdater();
            }
            catch (Exception ex)
            {
                ex.TraceError(LogManager.GetCurrentClassLogger());
            }

        }

        private void UpdateSolritro()
        {
            try
            {

                // Any difference, not only a higher number, triggers a deployment, so a lower
                // published build is deployed too.
                int lastbuild = SolritroCloudService.Getbuild(config.Tenant);
                if (lastbuild == config.Build)
                {
                    LogMessage($"No newer Solritro build than {config.Build}", LogMessageType.Info);
                    return;
                }

                var service = new AzureService(SolritroCloudService.GetToken(config.Tenant));

                // Only the first artifact listed for the build is used. A null result ends the
                // step with the stored build unchanged, so the next tick tries again.
                var artifact = service.GetArtifact($"example-org/Solritro/_apis/build/builds/{lastbuild}/artifacts");
                if (artifact == null)
                {
                    LogMessage($"Could not find artifact for build {lastbuild}", LogMessageType.Error);
                    return;
                }

                service.GetArtifactZip(artifact.resource.downloadUrl, updaterPath + "\\release.zip");

                var currentConfig = ConfigFileHandler.GetConfig(updaterPath, "configs.tsc");

                var configFilePath = config.SolritroPath + "\\Web.config";
                // Returns the existing snapshot for this Web.config path, or adds an empty one.
                var savedConfig = currentConfig.GetConfig(configFilePath);

                // While Build is 0, no backup is taken or stored, and whatever snapshot
                // configs.tsc already holds is restored after deployment.
                if (config.Build != 0)
                {
                    //get config from website
                    WebConfigHandler.BackupWebConfig(configFilePath, ref savedConfig);

                    ConfigFileHandler.StoreConfig(updaterPath, "configs.tsc", currentConfig);
                }

                // The new build is recorded only after the deployment and the restore both
                // succeed, so a failure leaves Build unchanged for the next tick.
                DeploySolritro(config.SolritroPath);

                WebConfigHandler.RestoreWebConfig(configFilePath, ref savedConfig);
                config.Build = lastbuild;
                UpdateConfig();

                LogMessage($"Solritro updated to build {lastbuild}", LogMessageType.Info);
            }
            catch (Exception ex)
            {
                ex.TraceError(LogManager.GetCurrentClassLogger());

            }
        }

        private void UpdateUpdater()
        {
            try
            {
                // As in the application check, any difference from the stored number counts as an
                // update.
                int latestUpdaterBuild = SolritroCloudService.GetUpdaterBuild(config.Tenant);
                if (latestUpdaterBuild == config.UpdaterBuild)
                {
                    LogMessage($"No newer updater build than {config.UpdaterBuild}", LogMessageType.Info);
                    return;
                }

                LogMessage($"Newer updater build available: {latestUpdaterBuild} (current: {config.UpdaterBuild})", LogMessageType.Info);

                string updateZipPath = updaterPath + "\\updater-release.zip";
                SolritroCloudService.DownloadUpdater(config.Tenant, updateZipPath);
                LogMessage("Updater ZIP downloaded to " + updateZipPath, LogMessageType.Info);

                string bootstrapperPath = Path.Combine(updaterPath, "Solritro.Updater.Bootstrapper.exe");

                // Extract bootstrapper from the update ZIP
                ExtractBootstrapperFromZip(updateZipPath, bootstrapperPath);

                // Extraction logs errors instead of throwing, so this existence check decides what
                // happens next; a file left at that path by an earlier run also passes it.
                if (File.Exists(bootstrapperPath))
                {
                    // Launch bootstrapper to continue the process
                    LogMessage("Launching bootstrapper: " + bootstrapperPath, LogMessageType.Info);
                    // The bootstrapper is given the quoted updater folder and the service name.
                    var psi = new ProcessStartInfo
                    {
                        FileName = bootstrapperPath,
                        Arguments = "--updaterpath \"" + updaterPath + "\" --servicename Solritro.Updater",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    };
                    Process.Start(psi);
                }
                else
                {
                    LogMessage("Bootstrapper not found in update ZIP.", LogMessageType.Error);
                    Environment.Exit(1);
                }

                // Update build version
                config.UpdaterBuild = latestUpdaterBuild;
                // The new updater build is saved before exiting, so after a restart the check
                // finds no difference whether or not the bootstrapper succeeded.
                UpdateConfig();

                // Exit the service
                LogMessage("Exiting service for bootstrapper to apply update.", LogMessageType.Info);
                // Ends the whole service process, not only this thread, so the bootstrapper can
                // replace the running files.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                ex.TraceError(LogManager.GetCurrentClassLogger());
            }
        }

        /// <summary>
        /// Matches by file name at any depth in the archive and extracts the first match over any
        /// existing file; errors are logged, not thrown.
        /// </summary>
        private static void ExtractBootstrapperFromZip(string zipPath, string bootstrapperPath)
        {
            try
            {
                using (FileStream stream = File.Open(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
                {
                    foreach (var entry in archive.Entries)
                    {
                        if (entry.Name == "Solritro.Updater.Bootstrapper.exe")
                        {
                            entry.ExtractToFile(bootstrapperPath, true);
                            LogMessage("Bootstrapper extracted from update ZIP.", LogMessageType.Info);
                            return;
                        }
                    }
                    LogMessage("Bootstrapper not found inside update ZIP.", LogMessageType.Error);
                }
            }
            catch (Exception ex)
            {
                ex.TraceError(LogManager.GetCurrentClassLogger());
            }
        }

        /// <summary>
        /// Extracts the first entry named Solritro.zip from release.zip, unpacks it over path and
        /// deletes both zips. When no such entry exists it throws FileNotFoundException, and
        /// release.zip stays in place.
        /// </summary>
        private static void DeploySolritro(string path)
        {
            using (FileStream stream = File.Open(updaterPath + "\\release.zip", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                foreach (var entry in new ZipArchive(stream, ZipArchiveMode.Read, false).Entries)
                {
                    var extractPath = updaterPath + "/" + entry.FullName;

                    if (entry.Name == "Solritro.zip")
                    {
                        // Removing "drop" turns updaterPath + "/drop/Solritro.zip" into
                        // updaterPath + "//Solritro.zip", the same file UnzipSolritro and
                        // CleanupFiles open.
                        entry.ExtractToFile(extractPath.Replace("drop", ""), true);

                        // The stream is closed first because CleanupFiles deletes release.zip, and
                        // that delete fails while this handle holds the file open.
                        stream.Close();
                        stream.Dispose();

                        UnzipSolritro(path);

                        CleanupFiles();
                        return;
                    }
                }
            }
            throw new FileNotFoundException("Solritro.zip not found in release.zip");
        }

            private static void CleanupFiles()
            {
                // Reached only after UnzipSolritro has finished without throwing.
                File.Delete(updaterPath + "\\Solritro.zip");
                File.Delete(updaterPath + "\\release.zip");
            }

            /// <summary>
            /// Each entry goes under path with its folders created first, e.g. "bin/App.dll"
            /// becomes path/bin/App.dll. Directory entries (empty Name) and .pdb files are skipped,
            /// and existing files are overwritten.
            /// </summary>
            private static void UnzipSolritro(string path)
            {
                using (FileStream stream = File.Open(updaterPath + "\\Solritro.zip", FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    foreach (var entry in new ZipArchive(stream, ZipArchiveMode.Read, false).Entries)
                    {
                        var currentPath = path + "/" + entry.FullName;

                        var directory = Path.GetDirectoryName(currentPath);
                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        if (entry.Name != "" && !entry.Name.EndsWith(".pdb"))
                        {
                            entry.ExtractToFile(currentPath, true);
                        }
                    }
                }
            }


        /// <summary>
        /// A missing file leaves an empty config and throws, so Runner skips the tick; the file is
        /// not created here.
        /// </summary>
        private void LoadConfig()
        {
            if (!File.Exists(configPath))
            {
                config = new ServiceConfig();
                LogMessage($"\"{configPath}\" Not Found!", LogMessageType.Error);
                throw new FileNotFoundException($"\"{configPath}\" Not Found!");
            }

            config = Utf8Json.JsonSerializer.Deserialize<ServiceConfig>(File.ReadAllText(configPath));
        }

        /// <summary>
        /// Serializes the whole config and replaces the file's contents.
        /// </summary>
        private void UpdateConfig()
        {
            File.WriteAllText(configPath, Utf8Json.JsonSerializer.ToJsonString<ServiceConfig>(config));
            LogMessage("Configuratie is bijgewerkt", LogMessageType.Info);
        }

        /// <summary>
        /// Prefixes each message with local time as HH:mm:ss.fff; Verbose is logged at the same
        /// level as Info.
        /// </summary>
        public static void LogMessage(string message, LogMessageType msgType = LogMessageType.Info)
        {
            switch (msgType)
            {
                case LogMessageType.Info:
                    $"{DateTime.Now:HH:mm:ss.fff}: {message}".TraceInformation(LogManager.GetCurrentClassLogger());
                    break;
                case LogMessageType.Error:
                    $"{DateTime.Now:HH:mm:ss.fff}: {message}".TraceError(LogManager.GetCurrentClassLogger());
                    break;
                case LogMessageType.Verbose:
                    $"{DateTime.Now:HH:mm:ss.fff}: {message}".TraceInformation(LogManager.GetCurrentClassLogger());
                    break;
            }
        }

        public enum LogMessageType
        {
            Info,
            Error,
            Verbose
        }

    }
}
