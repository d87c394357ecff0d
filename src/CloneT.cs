/*
 * Deep-copies any object by serializing it to JSON with Newtonsoft.Json and reading it back as the
 * same static type.
 */
using Newtonsoft.Json;

namespace Hmi_Bridge
{
    public static class CloneT
    {
        // Deep clone of an object via JSON (Newtonsoft.Json)
        public static T CloneJson<T>(this T source)
        {
            if (source == null)
            {
                return default;
            }

            string result = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<T>(result);
        }
    }
}
