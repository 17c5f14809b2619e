/*
 * Thin wrapper over HttpService for the build API. The two list queries return the first item of
 * the response array, or null when the array is empty. GetArtifactZip saves a file from an
 * absolute download URL.
 */
using System.Linq;
using Solritro.Updater.Models;

namespace Solritro.Updater.Services
{
    internal class AzureService
    {
        public readonly HttpService _httpService;

        public AzureService(string token)
        {
            _httpService = new HttpService(token);
        }

        public AzureBuild GetLastBuild(string url)
        {
            return _httpService.DoGetRequest<AzureResponse<AzureBuild>>(url).value.FirstOrDefault();
        }

        public AzureArtifact GetArtifact(string url)
        {
            return _httpService.DoGetRequest<AzureResponse<AzureArtifact>>(url).value.FirstOrDefault();
        }

        public void GetArtifactZip(string url, string path)
        {
            _httpService.DownloadFile(url, path);
        }
    }
}
