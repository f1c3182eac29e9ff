/*
 * Thin wrappers over Newtonsoft.Json's JsonConvert with its default settings; Serialize without
 * the flag writes compact JSON with no indentation.
 */
using Newtonsoft.Json;

namespace Jalnevia {
    public static class JsonHelper {
        public static T Deserialize<T>(string json) {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string Serialize(object value) {
            return Serialize(value, false);
        }

        public static string Serialize(object value, bool indented) {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }
    }
}
