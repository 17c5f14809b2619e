/*
 * Loads and saves a WebConfig as JSON in a file found by joining a directory and a file name;
 * loading an absent file gives a new default WebConfig instead of throwing.
 */
using Solritro.Updater.Models;
using System.IO;
using Utf8Json;

namespace Solritro.Updater.Handler
{
    public static class ConfigFileHandler
    {
        public static WebConfig GetConfig(string path, string fileName)
        {
            var configFile = Path.Combine(path, fileName);
            if (!File.Exists(configFile))
            {
                return new WebConfig();
            }
            return JsonSerializer.Deserialize<WebConfig>(File.ReadAllText(configFile));
        }

        public static void StoreConfig(string path, string fileName, WebConfig configs)
        {
            var configFile = Path.Combine(path, fileName);
            // Replaces any existing content of the file.
            File.WriteAllText(configFile, JsonSerializer.ToJsonString(configs));
        }



    }
}
