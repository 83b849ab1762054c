/*
 * Handles a direct method that sets a printer's SV mode protection. Run checks the body, sends
 * term and enable as a private SVMODE_PROTECT command, and waits once a second for the printer's
 * callback. The printer's reply, with a success flag added, is returned as is. The method's own
 * failures answer success false with reason -255, or -254 on timeout.
 */
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using System;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    /// <summary>
    /// SVモードの動作制御クラスです
    /// </summary>
    public class SVModeProtect : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public SVModeProtect(IIoTHubDevicesInitializer initializer) : base(initializer)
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
            var request = JsonParser.FromObject<SVModeProtectRequest>(methodRequest.DataAsJson);

            // リクエスト情報のチェック
            if (request == null || request.Machineid == null || !request.Term.HasValue || !request.Enable.HasValue)
            {
                // All four checks must pass. Term and Enable are nullable, so a missing field can
                // be told apart from 0 or false.
                return C2dResponse(JsonConvert.SerializeObject(new SVModeProtectResponse { Success = false, Reason = -255 }));
            }

            var comm = this._initializer.GetPrinterModelRequestFunction(request.Machineid);
            if (comm == null)
            {
                return C2dResponse(JsonConvert.SerializeObject(new SVModeProtectResponse { Success = false, Reason = -255 }));
            }

            // Uses PUT_UI_PRIVATE_COMMAND, where the other functions here send PUT_UI_COMMAND.
            var req = new RequestJsonModel
            {
                Key = RequestJsonModel.REQUEST_KEYS.PUT_UI_PRIVATE_COMMAND,
                Value = new JObject
                {
                    ["type"] = "SVMODE_PROTECT",
                    ["argument"] = new JObject { ["term"] = request.Term, ["enable"] = request.Enable }
                }
            };

            try
            {
                JObject? modelRequestResponse = new JObject();
                bool isReturn = false;

                // The callback's args object itself becomes the reply, with actionResult added as
                // success. Add throws if args already has a success field.
                if (!comm(JsonParser.FromObject<JObject>(req) ?? new JObject(), (actionResult, args) =>
                {
                    modelRequestResponse = args;
                    modelRequestResponse.Add("success", actionResult);
                    // Set last, so the wait below sees the whole reply.
                    isReturn = true;
                }))
                {
                    // A false return from comm answers -255 at once, without waiting.
                    return C2dResponse(JsonConvert.SerializeObject(new SVModeProtectResponse { Success = false, Reason = -255 }));
                }

                int cnt = 0;
                do
                {
                    await Task.Delay(1000);
                    // -254 comes on the 61st one-second pass, since cnt is compared before it is
                    // incremented.
                    if (60 <= cnt++)
                    {
                        return C2dResponse(JsonConvert.SerializeObject(new SVModeProtectResponse { Success = false, Reason = -254 }));
                    }
                } while (!isReturn);

                // Whatever fields the printer returned are passed through unchanged alongside
                // success.
                return C2dResponse(JsonConvert.SerializeObject(modelRequestResponse));
            }
            catch
            {
                // Any exception answers -255, the same code as a bad request.
                return C2dResponse(JsonConvert.SerializeObject(new SVModeProtectResponse { Success = false, Reason = -255 }));
            }
        }

        // リクエストのクラス
        private class SVModeProtectRequest
        {
            // Machine ID
            [JsonProperty(PropertyName = "machineid")]
            public string? Machineid { get; set; }

            // Argument Term
            [JsonProperty(PropertyName = "term")]
            public int? Term { get; set; }

            // Argument enable
            [JsonProperty(PropertyName = "enable")]
            public bool? Enable { get; set; }
        }

        // レスポンスのクラス
        private class SVModeProtectResponse
        {
            // Success
            [JsonProperty(PropertyName = "success")]
            public bool? Success { get; set; }

            // Reason
            [JsonProperty(PropertyName = "reason")]
            public int? Reason { get; set; }
        }
    }
}
