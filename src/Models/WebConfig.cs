/*
 * Holds saved configuration snapshots keyed by file path, each with app settings and connection
 * strings. GetConfig looks up a snapshot by path, ignoring case. When none matches, it creates an
 * empty one and appends it, so callers always get an instance they can fill and store.
 */
using System.Collections.Generic;
using System.Linq;


namespace Solritro.Updater.Models
{
    public class WebConfig
    {
        public WebConfig()
        {
            SavedConfigs = new List<SavedConfig>();
        }
        public List<SavedConfig> SavedConfigs { get; set; }

        /// <summary>
        /// Entries with a null or empty Path never match. A new path grows SavedConfigs by one, and
        /// later calls with the same path, in any letter case, return that same object.
        /// </summary>
        public SavedConfig GetConfig(string Path)
        {
            var result = SavedConfigs.FirstOrDefault(x => !string.IsNullOrEmpty(x.Path) && x.Path.Equals(Path, System.StringComparison.InvariantCultureIgnoreCase));
            if (result == null)
            {
                result = new SavedConfig { Path = Path };
                SavedConfigs.Add(result);
            }

            return result;
        }
    }

   public class ConnectionStringNode
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public string ProviderName { get; set; }
    }

    public class SavedConfig
    {
        public SavedConfig()
        {
            AppSettings = new List<AppSetting>();
            ConnectionsStrings = new List<ConnectionStringNode>();
        }
        public string Path { get; set; }

        public List<AppSetting> AppSettings { get; set; }

        public List<ConnectionStringNode> ConnectionsStrings { get; set; }
    }
}
