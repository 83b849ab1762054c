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
        /// Stores the value as JSON (a JToken is copied as it is, null becomes JSON null).
        /// </summary>
        public object? this[string propertyName]
        {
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

        public string ToJson() => _properties.ToString(Formatting.None);

        public override string ToString() => ToJson();
    }
}
