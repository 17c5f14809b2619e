/*
 * Settings read from serviceconfig.tsc: tenant, install folder, and the last deployed application
 * and updater builds.
 */
namespace Solritro.Updater.Models
{
   public class ServiceConfig
    {
        public string Tenant { get; set; }
        public string SolritroPath { get; set; }

        public int Build { get; set; }

        public int UpdaterBuild { get; set; }
    }

    
}
