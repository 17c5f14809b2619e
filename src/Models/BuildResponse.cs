/*
 * Part of a build record: its id, build number and the definition with its path and type.
 */
namespace Solritro.Updater.Models
{
    public class AzureBuild
    {
        public int id { get; set; }
        public string buildNumber { get; set; }

        public Definition definition { get; set; }

    }

    public class Definition
    {
        public string path { get; set; }
        public string type { get; set; }
    }   
}
