/*
 * Name and value of one setting returned by the settings API.
 */
namespace Solritro.Updater.Models
{
    public class Setting
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
