/*
 * Turns the process's command-line arguments into a call to the .NET install utility, so the
 * service can be installed or removed from a console. Try parses the arguments with
 * CLIArgumentsReader and checks any required names. It then rebuilds the parsed entries as slash
 * switches ahead of the executable path and hands them to ManagedInstallerClass. While the
 * installer builds its components, SetServicePropertiesFromArguments re-reads the same command
 * line to fill in the account and service details.
 */
using Solritro.Updater.Helpers;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace Solritro.Updater.Helpers
{
    public static class CLIServiceInstaller
    {
        /// <summary>
        /// Location of the entry assembly, or null when GetEntryAssembly returns none.
        /// </summary>
        public static string ExePath {
            get
            {
                var entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly != null)
                {
                    return entryAssembly.Location;
                }

                return null;
            }
        }
        /// <summary>
        /// Any exception from the install utility is swallowed and reported only as false.
        /// </summary>
        private static bool Process(string[] args)
        {
            try
            {
                ManagedInstallerClass.InstallHelper(args);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }    

        /// <summary>
        /// Username and password come from the command line and are null when absent; the name,
        /// display name, description and automatic start mode are fixed.
        /// </summary>
        public static void SetServicePropertiesFromArguments(ServiceInstaller installer, ServiceProcessInstaller processInstaller)
        {
            var args = new CLIArgumentsReader(Environment.GetCommandLineArgs());
            if (processInstaller != null)
            {
                processInstaller.Username = args["username"];
                processInstaller.Password = args["password"];
            }
            if (installer != null)
            {
                installer.ServiceName = "Solritro.Updater";
                installer.DisplayName = "Solritro.Updater";
                installer.Description = "This service will hourly check if there are updates for Solritro. Restarting the service will not result in Solritro Updating sooner/faster.";
                installer.StartType = ServiceStartMode.Automatic;
            }
        }

        /// <summary>
        /// Returns false without installing when any named parameter is missing; with no names
        /// given, it goes straight to installation.
        /// </summary>
        public static bool Try(params string[] mandatoryParameters)
        {
            var args = new CLIArgumentsReader(Environment.GetCommandLineArgs());

            foreach (var parameter in mandatoryParameters)
            {
                if (args[parameter] == null)
                    return false;
            }

            List<string> cliArgs = new List<string>() { ExePath };
            foreach(System.Collections.DictionaryEntry entry in args.RawParameters)
            {
                // StringDictionary stores keys in lower case, so --Install and --install both
                // match the check below; install and uninstall flags are passed bare because the
                // reader stored "true" as their value.
                string value = "/" + entry.Key?.ToString() + "=" + entry.Value?.ToString();
                var k = entry.Key.ToString();
                if(k == "u" || k == "uninstall" || k=="i" || k == "install")
                {
                    value = "/" + entry.Key?.ToString();
                }
                // Inserting at index 0 keeps the executable path last and puts the switches in
                // reverse enumeration order, e.g. username=x then install gives ["/install",
                // "/username=x", exe].
                cliArgs.Insert(0, value);
            }

            return Process(cliArgs.ToArray());
        }
    }
}
