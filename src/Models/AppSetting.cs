/*
 * A key and value pair kept in a saved configuration's app settings.
 */
namespace Solritro.Updater.Models
{
    public class AppSetting
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
