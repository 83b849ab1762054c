/*
 * Handles a direct method that sends one operation to a printer and reports the outcome. Run
 * parses the body, turns its operation string into a JObject, looks up the machine's request
 * function and sends the operation as the argument of a UI_COMMAND. It then polls once a second
 * until the printer's callback sets isReturn or about 61 seconds pass. Each reply is a single
 * result code.
 */
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Utility;
using System;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    /// <summary>
    /// 操作指示メソッドの動作制御クラスです
    /// </summary>
    public class PostOperation : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public PostOperation(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        /// <summary>
        /// Values sent as result. A refusal with a reason sends the printer's own number instead.
        /// </summary>
        public enum POST_OPERATION_ERROR_RESULT
        {
            NO_PRINTER = -4,
            NOT_SUPPORT_OPERATION = -3,
            TIMEOUT = -2,
            NOT_SUPPORT_VERSION = -1,
            NO_ERROR = 0
        }

        /// <summary>
        /// リクエストの実行
        /// </summary>
        /// <param name="methodRequest"></param>
        /// <param name="userContext"></param>
        /// <returns>MethodResponse</returns>
        public async Task<MethodResponse> Run(MethodRequest methodRequest, object userContext)
        {
            var request = JsonParser.FromObject<PostOperationRequest>(methodRequest.DataAsJson);

            // リクエスト情報のチェック
            if (request == null || request.Machineid == null)
            {
                // A missing body or machine id, an unparsable operation and an unknown printer all
                // answer NO_PRINTER.
                return C2dResponse(JsonConvert.SerializeObject(new PostOperationResponse { Result = (int)POST_OPERATION_ERROR_RESULT.NO_PRINTER }));
            }

            // プリンタ操作指示 送信
            var operation = JsonParser.FromObject<JObject>(request.Operation);
            // The operation arrives as a string and must parse to a JSON object; a null parse ends
            // the call.
            if (operation == null)
            {
                return C2dResponse(JsonConvert.SerializeObject(new PostOperationResponse { Result = (int)POST_OPERATION_ERROR_RESULT.NO_PRINTER }));
            }

            // プリンタ検索
            var comm = this._initializer.GetPrinterModelRequestFunction(request.Machineid);
            if (comm == null)
            {
                return C2dResponse(JsonConvert.SerializeObject(new PostOperationResponse { Result = (int)POST_OPERATION_ERROR_RESULT.NO_PRINTER }));
            }

            // result, isReturn and success are captured by the callback, which writes them when
            // the printer answers.
            int result = (int)POST_OPERATION_ERROR_RESULT.NO_PRINTER;
            bool isReturn = false;
            bool success = false;

            var req = new RequestJsonModel
            {
                Key = RequestJsonModel.REQUEST_KEYS.PUT_UI_COMMAND,
                Value = new JObject
                {
                    ["type"] = "UI_COMMAND",
                    ["argument"] = operation,
                }
            };

            // A false return from comm is answered at once as NOT_SUPPORT_OPERATION, without
            // waiting for the callback.
            if (!comm(JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(req)) ?? new JObject(),
                (actionResult, details) =>
                {
                    success = actionResult;
                    if (!actionResult)
                    {
                        if (details.ContainsKey("reason"))
                        {
                            result = JsonParser.ToObject<int>(details["reason"]);
                        }
                        else
                        {
                            // A failure without a reason field is reported as NO_PRINTER.
                            result = (int)POST_OPERATION_ERROR_RESULT.NO_PRINTER;
                        }
                    }
                    else
                    {
                        result = (int)POST_OPERATION_ERROR_RESULT.NO_ERROR;
                    }
                    // Set last, so the wait below sees the result written.
                    isReturn = true;
                }))
            {
                return C2dResponse(JsonConvert.SerializeObject(new PostOperationResponse { Result = (int)POST_OPERATION_ERROR_RESULT.NOT_SUPPORT_OPERATION }));
            }

            int cnt = 0;
            do
            {
                await Task.Delay(1000);
                // The check runs before the increment, so TIMEOUT comes on the 61st one-second
                // wait.
                if (60 <= cnt++)
                {
                    return C2dResponse(JsonConvert.SerializeObject(new PostOperationResponse { Result = (int)POST_OPERATION_ERROR_RESULT.TIMEOUT }));
                }
            } while (!isReturn);

            // The callback already set result to NO_ERROR on success, so either branch sends the
            // callback's outcome.
            return C2dResponse(JsonConvert.SerializeObject(new PostOperationResponse { Result = success ? (int)POST_OPERATION_ERROR_RESULT.NO_ERROR : result}));
        }

        // リクエストのクラス
        private class PostOperationRequest
        {
            // Machine ID
            [JsonProperty(PropertyName = "machineid")]
            public string? Machineid { get; set; }

            // Operation
            [JsonProperty(PropertyName = "operation")]
            public string? Operation { get; set; }
        }

        // レスポンスのクラス
        private class PostOperationResponse
        {
            // Result
            [JsonProperty(PropertyName = "result")]
            public int Result { get; set; } = (int)POST_OPERATION_ERROR_RESULT.NO_PRINTER;
        }
    }
}
