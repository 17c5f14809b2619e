/*
 * Part of a build artifact response: the id and the resource that holds the download URL.
 */
namespace Solritro.Updater.Models
{
   public class AzureArtifact
    {
        public int id { get; set; }

        public AzureResource resource { get; set; }

    }

   public class AzureResource
   {
        public string downloadUrl { get; set; }
    }
}
