using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.Common
{
    /// <summary>
    /// A printer's parameters and statuses, kept as one JSON object.
    /// </summary>
    public class PrinterParameter
    {
        private readonly object _lock = new object();
        private JObject _parameters = new JObject();

        /// <summary>
        /// A JObject or a value; null when absent.
        /// </summary>
        public JToken? GetParameter(string name)
        {
            lock (_lock)
            {
                return _parameters.TryGetValue(name, out var value) ? value.DeepClone() : null;
            }
        }

        public void SetParameter(string name, JToken? value)
        {
            lock (_lock)
            {
                _parameters[name] = value ?? JValue.CreateNull();
            }
        }

        /// <summary>
        /// Merges the given object into the parameters; nested objects are merged too.
        /// </summary>
        public void SetParameters(JObject values)
        {
            lock (_lock)
            {
                _parameters.Merge(values, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            }
        }

        public string GetParameterJsonString()
        {
            lock (_lock)
            {
                return _parameters.ToString(Formatting.None);
            }
        }
    }
}
