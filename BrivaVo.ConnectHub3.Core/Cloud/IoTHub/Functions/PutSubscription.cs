/*
 * Handles a direct method announcing a subscription change. Run fetches the current plan over HTTP
 * and passes it to each loaded module that exposes NotifySubscription. It then stores the plan on
 * the account manager and logs it. The reply's result is the number of modules notified.
 */
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Utility;
using System.Reflection;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    /// <summary>
    /// サブスプリクション更新通知です
    /// </summary>
    public class PutSubscription : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public PutSubscription(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        /// <summary>
        /// リクエストの実行
        /// </summary>
        /// <param name="methodRequest"></param>
        /// <param name="userContext"></param>
        /// <returns>MethodResponse</returns>
        public async Task<MethodResponse> Run(MethodRequest methodRequest, object userContext)
        {
            int result = 0;
            //Json形式のリクエストボディ取得
            string requestJsonstr = methodRequest.DataAsJson;

            // Starts as an empty object, so when the fetch returns nothing or has no content
            // field, an empty plan is still broadcast and stored.
            JObject? subsc = new JObject();

            // プランが変更された場合に、変更後のプランを取得
            // IoTHUB からの通知には変更後のプラン情報が入っていないため HTTP 通信による取得が必要
            var body = await ConnectHubInfo.GetSubscription((this._initializer.GetD2CInvokeFunction()));
            if (body != null && body.ContainsKey("content"))
            {
                // content holds the plan as a JSON string. An empty string parses to null and ends
                // the call below.
                subsc = JsonConvert.DeserializeObject<JObject>(JsonParser.ToObject<string>(body["content"]) ?? string.Empty);
            }
            if (subsc == null)
            {
                return C2dResponse(JsonConvert.SerializeObject(new JObject()));
            }

            foreach (var module in _initializer.GetDLLManagerInstance().moduleList)
            {
                if (module == null)
                {
                    continue;
                }
                // Modules are reached by reflection through a public method named
                // NotifySubscription; a module without it is skipped and not counted.
                MethodInfo? subscMethod = module.GetType().GetMethod("NotifySubscription");
                if (subscMethod == null)
                {
                    continue;
                }
                subscMethod.Invoke(module, new object[] { subsc });
                result++;
            }

            var response = new JObject
            {
                ["result"] = result
            };

            // The plan is stored only after all module calls. An exception from an invocation
            // leaves Run before this point.
            this._initializer.GetAccountManagerInstance().SubscriptionPlan = subsc;

            Log.logger.Info($"Change subscription. Plan : {subsc}");

            return C2dResponse(JsonConvert.SerializeObject(response));
        }
    }
}
