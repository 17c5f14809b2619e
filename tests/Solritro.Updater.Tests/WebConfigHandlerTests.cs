/*
 * Unit tests of WebConfigHandler's backup and restore and of ConfigFileHandler.GetConfig, each
 * working on a Web.config in its own temporary folder. xunit creates a new instance per test and
 * disposes it afterwards, which deletes the folder. Backup reads the site's values into a
 * SavedConfig, and restore writes saved values into the file. The tests pin down that keys and
 * names match regardless of case, which entries are added or kept, and that UpdateDatabase keeps
 * the file's value. The class shares the Console collection because one test redirects
 * Console.Error.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Solritro.Updater.Handler;
using Solritro.Updater.Models;
using Xunit;

namespace Solritro.Updater.Tests
{
    [Collection("Console")]
    public class WebConfigHandlerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "solritro-" + Guid.NewGuid().ToString("N"));
        private readonly string webConfigPath;

        public WebConfigHandlerTests()
        {
            Directory.CreateDirectory(folder);
            webConfigPath = Path.Combine(folder, "Web.config");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private void WriteWebConfig(string appSettings, string connectionStrings)
        {
            File.WriteAllText(webConfigPath, $"<configuration><appSettings>{appSettings}</appSettings><connectionStrings>{connectionStrings}</connectionStrings></configuration>");
        }

        private static SavedConfig Saved(params AppSetting[] appSettings)
        {
            var saved = new SavedConfig();
            saved.AppSettings.AddRange(appSettings);
            // Every saved config gets a lower-case "db" entry with Server=saved, so it is matched
            // against the file's "Db" regardless of case.
            saved.ConnectionsStrings.Add(new ConnectionStringNode { Name = "db", ConnectionString = "Server=saved", ProviderName = "Saved" });
            return saved;
        }

        [Fact]
        public void BackupUpdatesMatchingEntriesAddsNewOnesAndKeepsTheRest()
        {
            WriteWebConfig("<add key=\"Theme\" value=\"site\" /><add key=\"NewKey\" value=\"added\" />",
                "<add name=\"Db\" connectionString=\"Server=site\" providerName=\"Site\" />");
            var saved = Saved(new AppSetting { Key = "theme", Value = "old" }, new AppSetting { Key = "OnlySaved", Value = "kept" });

            WebConfigHandler.BackupWebConfig(webConfigPath, ref saved);

            // Saved "theme" takes the file's value but keeps its own spelling. OnlySaved, absent
            // from the file, is kept, and the file's NewKey is appended at the end.
            Assert.Equal(new[] { "theme=site", "OnlySaved=kept", "NewKey=added" }, saved.AppSettings.Select(x => x.Key + "=" + x.Value));
            var connection = saved.ConnectionsStrings.Single();
            // No second connection string is added: "db" is updated in place, provider included.
            Assert.Equal("Server=site", connection.ConnectionString);
            Assert.Equal("Site", connection.ProviderName);
        }

        [Fact]
        public void BackupOfAMissingFileLeavesTheConfigUnchanged()
        {
            var saved = Saved(new AppSetting { Key = "Theme", Value = "old" });
            var error = new StringWriter();
            var standardError = Console.Error;
            // A missing file is reported on Console.Error with its path instead of throwing, and
            // the saved values stay as they were.
            Console.SetError(error);
            try
            {
                WebConfigHandler.BackupWebConfig(webConfigPath, ref saved);
            }
            finally
            {
                Console.SetError(standardError);
            }

            Assert.Contains(webConfigPath, error.ToString());
            Assert.Equal("Theme=old", saved.AppSettings.Select(x => x.Key + "=" + x.Value).Single());
            Assert.Equal("Server=saved", saved.ConnectionsStrings.Single().ConnectionString);
        }

        [Fact]
        public void RestoreChangesOnlyEntriesInTheFileAndKeepsUpdateDatabase()
        {
            WriteWebConfig("<add key=\"Theme\" value=\"new\" /><add key=\"UpdateDatabase\" value=\"true\" /><add key=\"Other\" value=\"new\" />",
                "<add name=\"Db\" connectionString=\"Server=new\" providerName=\"New\" />");
            var saved = Saved(new AppSetting { Key = "theme", Value = "site" }, new AppSetting { Key = "UpdateDatabase", Value = "false" },
                new AppSetting { Key = "OnlySaved", Value = "saved" });

            WebConfigHandler.RestoreWebConfig(webConfigPath, ref saved);

            var adds = XDocument.Load(webConfigPath).Descendants("add").ToList();
            // Saved "theme" is written into the file's "Theme" under the file's spelling.
            // UpdateDatabase keeps the file's "true" despite the saved "false", Other is
            // untouched, and OnlySaved is not added.
            Assert.Equal(new[] { "Theme=site", "UpdateDatabase=true", "Other=new" },
                adds.Where(x => x.Attribute("key") != null).Select(x => x.Attribute("key").Value + "=" + x.Attribute("value").Value));
            var connection = adds.Single(x => x.Attribute("name") != null);
            // Both connectionString and providerName come from the saved "db" entry.
            Assert.Equal("Server=saved", connection.Attribute("connectionString").Value);
            Assert.Equal("Saved", connection.Attribute("providerName").Value);
        }

        [Fact]
        public void GetConfigOfAMissingFileIsEmpty()
        {
            // A folder without configs.tsc gives an empty list of saved configs rather than an
            // error.
            Assert.Empty(ConfigFileHandler.GetConfig(folder, "configs.tsc").SavedConfigs);
        }
    }
}
