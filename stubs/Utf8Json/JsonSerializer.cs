// Stand-in for the Utf8Json package, which no registry here serves: only the members that
// Solritro.Updater calls, handing on to Newtonsoft.Json.
namespace Utf8Json
{
    public static class JsonSerializer
    {
        public static T Deserialize<T>(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToJsonString<T>(T value)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(value);
        }
    }
}
