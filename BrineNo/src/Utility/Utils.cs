using Newtonsoft.Json;

namespace BrineNo.Utility
{
    /// <summary>
    /// JSON helpers for values kept in Application.Properties and for copying objects.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Text that is not valid JSON for T gives default(T) (null for classes) instead of
        /// throwing.
        /// </summary>
        public static T DeserializeFromJson<T>(this string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return default(T);
            }
        }

        public static string SerializeToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// A full copy made by a JSON round trip, so only what serialises is copied.
        /// </summary>
        public static T DeepClone<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }
    }
}
