/*
 * Generic list response: an item count and the array of returned items.
 */
namespace Solritro.Updater.Models
{
    public class AzureResponse<T>
    {
        public int count { get; set; }

        public T[] value { get; set; }
    }
}
