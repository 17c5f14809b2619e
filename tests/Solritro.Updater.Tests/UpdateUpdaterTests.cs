using System.IO;
using System.Text;
using Solritro.Updater.Models;
using Xunit;

namespace Solritro.Updater.Tests
{
    public class UpdateUpdaterTests
    {
        private static ServiceRun Prepare(params (string Name, byte[] Data)[] updaterZip)
        {
            // The Solritro build is 5 in both settings and config, so only the updater has a newer
            // build.
            var run = new ServiceRun(5, 4);
            run.Config = new ServiceConfig { Tenant = ServiceRun.Tenant, SolritroPath = run.SiteFolder, Build = 5, UpdaterBuild = 3 };
            ServiceRun.WriteZip(Path.Combine(run.DataFolder, "updater.zip"), updaterZip);
            run.Start();
            return run;
        }

        [Theory]
        [InlineData("Solritro.Updater.Bootstrapper.exe")]
        [InlineData("updater/Solritro.Updater.Bootstrapper.exe")]
        public void StartsTheBootstrapperAndExits(string entryName)
        {
            var bootstrapper = File.ReadAllBytes(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Solritro.Updater.Bootstrapper.exe"));
            using (var run = Prepare((entryName, bootstrapper)))
            {
                Assert.True(run.Service.WaitForExit(60000), run.Log);
                var log = Path.Combine(run.AppFolder, "bootstrapper.log");
                // The bootstrapper stub writes bootstrapper.log beside itself, so a log in the app
                // folder shows where it ran. The log is polled because the stub may still be
                // running after the service exits.
                run.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Length > 0);

                Assert.Equal(0, run.Service.ExitCode);
                Assert.Equal($"--updaterpath {run.AppFolder} --servicename Solritro.Updater", File.ReadAllText(log).Trim());
                Assert.Equal(4, run.Config.UpdaterBuild);
            }
        }

        [Fact]
        public void ZipWithoutBootstrapperExitsAndKeepsTheBuild()
        {
            using (var run = Prepare(("readme.txt", Encoding.UTF8.GetBytes("no bootstrapper"))))
            {
                Assert.True(run.Service.WaitForExit(60000), run.Log);
                Assert.Contains("Bootstrapper not found", run.Log);
                Assert.NotEqual(0, run.Service.ExitCode);
                Assert.Equal(3, run.Config.UpdaterBuild);
            }
        }
    }
}
