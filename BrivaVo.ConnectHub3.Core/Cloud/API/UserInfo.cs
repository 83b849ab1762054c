/*
 * Requests the "me/subscription-plan" endpoint through the device-to-cloud invoker and returns the
 * reply's "content" text parsed as a JObject. A null invoker, missing content or null parse result
 * each yield an empty object rather than null.
 */
using Newtonsoft.Json.Linq;
using NLog;
using BrivaVo.Common;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
    public static class UserInfo
    {
        public static async Task<JObject> CheckSubscription(Func<JObject, Task<JObject>> d2cInvoker)
        {
            JObject d2cJObject = new()
            {
                ["endpoint"] = "me/subscription-plan",
                ["method"] = "Get",
                ["param"] = new JObject()
            };

            JObject resultJObject = await (d2cInvoker?.Invoke(d2cJObject) ?? Task.Run(() => { return new JObject(); }));

            string content = JsonParser.ToObject<string>(resultJObject["content"]) ?? "{}";

            return JsonParser.DeserializeObject<JObject>(content) ?? [];
        }
    }
}
