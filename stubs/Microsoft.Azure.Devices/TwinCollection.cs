// Part of the stand-in for the Azure IoT Hub SDKs; the protocol is described in HubProtocol.cs.

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Shared
{
    /// <summary>A set of twin properties, held as a JSON object.</summary>
    public class TwinCollection
    {
        private readonly JObject _properties = new();

        /// <summary>
        /// Set stores the value as JSON (a JToken is copied as it is, null becomes JSON null).
        /// Get gives the plain value for a JSON primitive, the JToken otherwise, null when absent.
        /// </summary>
        public object? this[string propertyName]
        {
            get
            {
                JToken? token = _properties[propertyName];
                return token is JValue value ? value.Value : token;
            }
            set
            {
                _properties[propertyName] = value switch
                {
                    null => JValue.CreateNull(),
                    JToken token => token.DeepClone(),
                    _ => JToken.FromObject(value),
                };
            }
        }

        public bool Contains(string propertyName) => _properties.ContainsKey(propertyName);

        public int Count => _properties.Count;

        public string ToJson(Formatting formatting = Formatting.None) => _properties.ToString(formatting);

        public override string ToString() => ToJson();
    }
}
