using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Solritro.Updater.Handler;
using Solritro.Updater.Models;
using Xunit;

namespace Solritro.Updater.Tests
{
    public class UpdateSolritroTests
    {
        /// <summary>
        /// The build the settings API announces. Tests deploy Build - 1 so that a newer build
        /// exists.
        /// </summary>
        private const int Build = 7;

        private static ServiceRun Prepare(int deployedBuild)
        {
            var run = new ServiceRun(Build, 3);
            // UpdaterBuild 3 matches the announced updater build. The tests treat the "No newer
            // updater build" log line as the point by which the Solritro attempt has been made.
            run.Config = new ServiceConfig { Tenant = ServiceRun.Tenant, SolritroPath = run.SiteFolder, Build = deployedBuild, UpdaterBuild = 3 };
            File.WriteAllText(Path.Combine(run.SiteFolder, "Web.config"), WebConfig("site", "false"));
            return run;
        }

        private static string WebConfig(string value, string updateDatabase)
        {
            // Every value in the file, including the providerName-less Log entry, carries the
            // marker. WebConfig("site", "false") gives Theme=site, UpdateDatabase=false and Db and
            // Log both Server=site, so the tests can tell the site's values from the new build's.
            return "<configuration><appSettings>"
                + $"<add key=\"Theme\" value=\"{value}\" /><add key=\"UpdateDatabase\" value=\"{updateDatabase}\" />"
                + $"</appSettings><connectionStrings><add name=\"Db\" connectionString=\"Server={value}\" providerName=\"System.Data.SqlClient\" />"
                + $"<add name=\"Log\" connectionString=\"Server={value}\" /></connectionStrings></configuration>";
        }

        private static void AddArtifact(ServiceRun run)
        {
            var solritroZip = Path.Combine(run.Root, "Solritro.zip");
            ServiceRun.WriteZip(solritroZip,
                ("Web.config", Encoding.UTF8.GetBytes(WebConfig("new", "true"))),
                ("bin/Solritro.dll", Encoding.UTF8.GetBytes("dll")),
                ("bin/Solritro.pdb", Encoding.UTF8.GetBytes("pdb")));
            ServiceRun.WriteZip(Path.Combine(run.DataFolder, "builds", Build.ToString(), "release.zip"), ("drop/Solritro.zip", File.ReadAllBytes(solritroZip)));
        }

        private static string Value(XDocument document, string attribute, string name, string valueAttribute)
        {
            // Single throws unless exactly one add element matches, so a duplicated or missing
            // entry also fails the test.
            return document.Descendants("add").Single(x => (string)x.Attribute(attribute) == name).Attribute(valueAttribute).Value;
        }

        [Fact]
        public void DeploysTheNewBuildKeepingTheSitesOwnValues()
        {
            using (var run = Prepare(Build - 1))
            {
                AddArtifact(run);
                run.Start();
                run.WaitFor(() => run.Log.Contains($"Solritro updated to build {Build}"));

                Assert.Equal(Build, run.Config.Build);
                Assert.True(File.Exists(Path.Combine(run.SiteFolder, "bin", "Solritro.dll")));
                // The new build's dll is deployed but its pdb is not.
                Assert.False(File.Exists(Path.Combine(run.SiteFolder, "bin", "Solritro.pdb")));
                var webConfig = XDocument.Load(Path.Combine(run.SiteFolder, "Web.config"));
                Assert.Equal("site", Value(webConfig, "key", "Theme", "value"));
                // The site's own values survive, except UpdateDatabase, which takes the new
                // build's "true".
                Assert.Equal("true", Value(webConfig, "key", "UpdateDatabase", "value"));
                Assert.Equal("Server=site", Value(webConfig, "name", "Db", "connectionString"));
                Assert.Equal("Server=site", Value(webConfig, "name", "Log", "connectionString"));
                // The backup in configs.tsc holds the site's values, with connection strings in
                // the file's order, Db then Log.
                var saved = ConfigFileHandler.GetConfig(run.AppFolder, "configs.tsc").SavedConfigs.Single();
                Assert.Equal("site", saved.AppSettings.Single(x => x.Key == "Theme").Value);
                Assert.Equal(new[] { "Db=Server=site", "Log=Server=site" }, saved.ConnectionsStrings.Select(x => x.Name + "=" + x.ConnectionString));
            }
        }

        [Fact]
        public void WrongTokenDeploysNothing()
        {
            using (var run = Prepare(Build - 1))
            {
                AddArtifact(run);
                run.Start(run.Settings("wrong-token", Build, 3));
                run.WaitFor(() => run.Log.Contains("No newer updater build"));

                // The site folder still holds only its original Web.config, and the deployed build
                // stays at 6.
                Assert.Equal(new[] { Path.Combine(run.SiteFolder, "Web.config") }, Directory.GetFileSystemEntries(run.SiteFolder));
                Assert.Equal(WebConfig("site", "false"), File.ReadAllText(Path.Combine(run.SiteFolder, "Web.config")));
                Assert.Equal(Build - 1, run.Config.Build);
            }
        }

        [Fact]
        public void MissingArtifactIsLogged()
        {
            using (var run = Prepare(Build - 1))
            {
                run.Start();
                run.WaitFor(() => run.Log.Contains("No newer updater build"));

                Assert.Contains($"Could not find artifact for build {Build}", run.Log);
                Assert.Equal(Build - 1, run.Config.Build);
            }
        }

        [Fact]
        public void MissingServiceConfigIsLoggedAndTheServiceKeepsRunning()
        {
            // Config is never set, so the app folder has no serviceconfig.tsc.
            using (var run = new ServiceRun(Build, 3))
            {
                run.Start();
                run.WaitFor(() => run.Log.Contains("serviceconfig.tsc\" Not Found!"));

                // WaitForExit returning false after 3 seconds means the service is still running.
                Assert.False(run.Service.WaitForExit(3000), "The service stopped after the missing config:\n" + run.Log);
            }
        }
    }
}
