/*
 * Copies the appSettings and connectionStrings add entries of a web.config XML file into a
 * SavedConfig, and writes saved values back into such a file. BackupWebConfig merges by key or
 * name, ignoring case: it updates saved entries the file shares and appends those it lacks, so
 * values from the file win. RestoreWebConfig goes the other way but only touches entries present
 * on both sides, never adding or removing elements, then saves the document over the same path.
 * Both read and change the lists inside the SavedConfig passed by ref, so those lists must be set.
 */
using Solritro.Updater.Models;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Solritro.Updater.Handler
{
    public static class WebConfigHandler
    {
        public static void BackupWebConfig(string webConfigPath, ref SavedConfig config)
        {
            // A missing file is only reported on standard error; the saved config is left as it
            // was and nothing throws.
            if (!File.Exists(webConfigPath))
            {
                Console.Error.WriteLine($"We expected the web.config at the following path: \"{webConfigPath}\" but did not find it!!");
                return;
            }
            XDocument xConfig = XDocument.Load(webConfigPath);
            var elementsAppSettings = xConfig.XPathSelectElements("//configuration//appSettings/add");
            if (elementsAppSettings == null)
            {
                Console.Error.WriteLine("No Settings Found!");
            }
            else
            {
                foreach (var item in elementsAppSettings)
                {
                    // An add element without a key attribute throws here, since Attribute returns
                    // null for it.
                    var setting = config.AppSettings.FirstOrDefault(x => x.Key.Equals(item.Attribute("key").Value, StringComparison.InvariantCultureIgnoreCase));
                    if (setting == null)
                    {
                        setting = new AppSetting()
                        {
                            Key = item.Attribute("key").Value
                        };
                        config.AppSettings.Add(setting);
                    }
                    // Runs for new and existing entries alike, so a value already saved is
                    // replaced by the file's current one.
                    setting.Value = item.Attribute("value").Value;
                    Console.WriteLine($"key: [{item.Attribute("key").Value}] value: [{item.Attribute("value").Value}]");
                }
            }

            var elementsConnectionStrings = xConfig.XPathSelectElements("//configuration//connectionStrings/add");
            if (elementsConnectionStrings == null)
            {
                Console.WriteLine("No ConnectionStrings Found!");
                return;
            }
            foreach (var item in elementsConnectionStrings)
            {
                var settings = config.ConnectionsStrings.FirstOrDefault(x => x.Name.Equals(item.Attribute("name").Value, StringComparison.InvariantCultureIgnoreCase));
                if (settings == null)
                {
                    settings = new ConnectionStringNode()
                    {
                        Name = item.Attribute("name").Value,
                        ConnectionString = item.Attribute("connectionString").Value,
                        ProviderName = item.Attribute("providerName")?.Value
                    };
                    config.ConnectionsStrings.Add(settings);
                }

                // For an existing entry this refreshes both fields from the file; an absent
                // providerName becomes null.
                settings.ConnectionString = item.Attribute("connectionString").Value;
                settings.ProviderName = item.Attribute("providerName")?.Value;
                Console.WriteLine($"Name: [{settings.Name}] ProviderName: [{settings.ProviderName}]");
            }
        }


        /// <summary>
        /// Unlike the backup, there is no existence check, so a missing file makes Load throw.
        /// </summary>
        public static void RestoreWebConfig(string webConfigPath, ref SavedConfig config)
        {
            XDocument xConfig = XDocument.Load(webConfigPath);
            var elementsAppSettings = xConfig.XPathSelectElements("//configuration//appSettings/add");
            if (elementsAppSettings == null)
            {
                Console.Error.WriteLine("No Settings Found!");
            }
            else
            {
                foreach (var item in elementsAppSettings)
                {
                    // The UpdateDatabase setting keeps the file's own value; this comparison is
                    // case-sensitive, so a key spelled updatedatabase would still be restored.
                    if (item.Attribute("key").Value != "UpdateDatabase")
                    {
                        // Saved entries with an empty or null key are skipped, so they can never
                        // match.
                        var setting = config.AppSettings.FirstOrDefault(x => !string.IsNullOrEmpty(x.Key) && x.Key.Equals(item.Attribute("key").Value, StringComparison.InvariantCultureIgnoreCase));

                        if (setting != null)
                        {
                            // Saved keys with no element in the file are dropped silently; no add
                            // element is created.
                            item.Attribute("value").Value = setting.Value;
                            Console.WriteLine($"key: [{item.Attribute("key").Value}] value: [{item.Attribute("value").Value}]");
                        }
                    }
                }
            }

            var elementsConnectionStrings = xConfig.XPathSelectElements("//configuration//connectionStrings/add");
            if (elementsConnectionStrings == null)
            {
                Console.Error.WriteLine("No ConnectionStrings Found!");
            }
            else
            {
                foreach (var item in elementsConnectionStrings)
                {
                    var settings = config.ConnectionsStrings.FirstOrDefault(x => !string.IsNullOrEmpty(x.Name) && x.Name.Equals(item.Attribute("name").Value, StringComparison.InvariantCultureIgnoreCase));
                    if (settings != null)
                    {
                        // providerName is written as saved, or left out when the saved entry has none;
                        // the file's element must already carry a connectionString attribute, or
                        // setting it throws.
                        item.SetAttributeValue("providerName", settings.ProviderName);
                        item.Attribute("connectionString").Value = settings.ConnectionString;
                        Console.WriteLine($"Name: [{settings.Name}] ProviderName: [{settings.ProviderName}]");
                    }
                }
            }
            // Saved even when nothing matched, overwriting the file that was loaded.
            xConfig.Save(webConfigPath);
        }


    }
}
