using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.Common.Utility
{
    /// <summary>
    /// Json.NET helpers that answer null (default) instead of throwing on bad input, so callers
    /// test the result for null.
    /// </summary>
    public static class JsonParser
    {
        /// <summary>
        /// Converts a token to T. A null token or one that does not convert gives default.
        /// </summary>
        public static T? ToObject<T>(JToken? token)
        {
            if (token == null)
            {
                return default;
            }
            try
            {
                return token.ToObject<T>();
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// A string is parsed as JSON text; any other object is converted through Json.NET.
        /// </summary>
        public static T? FromObject<T>(this object? obj)
        {
            if (obj == null)
            {
                return default;
            }
            try
            {
                if (obj is string text)
                {
                    return JsonConvert.DeserializeObject<T>(text);
                }
                if (obj is JToken token)
                {
                    return token.ToObject<T>();
                }
                return JToken.FromObject(obj).ToObject<T>();
            }
            catch
            {
                return default;
            }
        }

        public static T? DeserializeObject<T>(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return default;
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(text);
            }
            catch
            {
                return default;
            }
        }
    }
}
