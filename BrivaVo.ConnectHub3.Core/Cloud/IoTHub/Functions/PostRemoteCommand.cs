/*
 * Handles a direct method that runs a named remote command on a printer and returns the printer's
 * output. Run validates the body and sends the command name and argument as a REMOTE_COMMAND. It
 * then waits once a second for the callback, which hands back the printer's success flag and
 * output object. GetResponse copies that output, adds command_result and command_name, and trims
 * the largest output values until the serialized reply fits in 120000 UTF-8 bytes. The result code
 * tells whether the exchange completed; whether the command succeeded travels in command_result.
 */
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    /// <summary>
    /// 操作指示メソッドの動作制御クラスです
    /// </summary>
    public class PostRemoteCommand : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public PostRemoteCommand(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        /// <summary>
        /// Sent as result. NO_ERROR means the printer answered, not that the command succeeded.
        /// </summary>
        public enum REMOTE_COMMAND_ERROR_RESULT
        {
            UNKNOWN = -5,
            NOT_SUPPORT_OPERATION = -4,
            TIMEOUT = -3,
            NOT_SUPPORT_VERSION = -2,
            REQUESTBODY_INVALID = -1,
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
            //Json形式のリクエストボディ取得
            var request = JsonParser.FromObject<PostRemoteCommandRequest>(methodRequest.DataAsJson);

            // リクエスト情報のチェック
            if (request == null)
            {
                // An unparsable body gets only a result field, with no values object.
                return C2dResponse(JsonConvert.SerializeObject(new JObject { ["result"] = (int)REMOTE_COMMAND_ERROR_RESULT.UNKNOWN }));
            }

            if (string.IsNullOrEmpty(request.CommandName) || string.IsNullOrEmpty(request.Machineid))
            {
                // With a missing command name or machine id, command_name is sent as an empty
                // string.
                return GetResponse(REMOTE_COMMAND_ERROR_RESULT.REQUESTBODY_INVALID, false ,string.Empty ,new JObject());
            }

            // プリンタ検索
            var comm = this._initializer.GetPrinterModelRequestFunction(request.Machineid);
            if (comm == null)
            {
                // An unknown machine reports UNKNOWN rather than a dedicated code.
                return GetResponse(REMOTE_COMMAND_ERROR_RESULT.UNKNOWN, false ,request.CommandName ,new JObject());
            }

            bool isReturn = false;
            bool success = false;
            // The callback replaces outArgument with the printer's reply. Until then it is empty,
            // so early error replies carry only command_result and command_name.
            JObject outArgument = new JObject();
            REMOTE_COMMAND_ERROR_RESULT result = REMOTE_COMMAND_ERROR_RESULT.UNKNOWN;

            try
            {
                // A missing argument is sent as an empty string value.
                var req = new RequestJsonModel
                {
                    Key = RequestJsonModel.REQUEST_KEYS.PUT_UI_COMMAND,

                    Value = new JObject
                    {
                        ["type"] = "REMOTE_COMMAND",
                        ["argument"] = new JObject { ["key"] = request.CommandName, ["value"] = request.Argument ?? string.Empty }
                    }
                };

                // The callback sets NO_ERROR whatever actionResult says; actionResult is kept
                // separately in success.
                if (!comm(JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(req)) ?? new JObject(), (actionResult, args) =>
                {
                    success = actionResult;
                    outArgument = args;
                    result = REMOTE_COMMAND_ERROR_RESULT.NO_ERROR;
                    // Set last, so the wait below sees the result written.
                    isReturn = true;
                }))
                {
                    return GetResponse(REMOTE_COMMAND_ERROR_RESULT.NOT_SUPPORT_OPERATION, success  ,request.CommandName, outArgument);
                }

                int cnt = 0;
                do
                {
                    await Task.Delay(1000);
                    // TIMEOUT fires on the 61st pass, since cnt is compared before it is
                    // incremented.
                    if (60 <= cnt++)
                    {
                        return GetResponse( REMOTE_COMMAND_ERROR_RESULT.TIMEOUT, false ,request.CommandName, outArgument);
                    }
                } while (!isReturn);

                return GetResponse(result, success ,request.CommandName, outArgument);
            }
            catch (Exception)
            {
                // Exceptions here, including ones thrown from GetResponse, are answered with
                // NOT_SUPPORT_OPERATION and whatever outArgument holds at that point.
                return GetResponse(REMOTE_COMMAND_ERROR_RESULT.NOT_SUPPORT_OPERATION, success ,request.CommandName, outArgument);
            }
        }

        /// <summary>
        /// Builds the reply as result plus a values object. Trimming edits outArgument itself, so
        /// the caller's object also loses the removed or cut values.
        /// </summary>
        private MethodResponse GetResponse(REMOTE_COMMAND_ERROR_RESULT result, bool success, string operationName, JObject outArgument)
        {

            var limit = 120000;
            PostRemoteCommandResponse response;
            while (true)
            {
                // A fresh deep copy on each pass keeps the two added fields out of outArgument, so
                // only printer output is ever trimmed. Add throws if the output already holds
                // either name.
                var responseJObj = outArgument.DeepClone().ToObject<JObject>();
                if (responseJObj == null)
                {
                    throw new Exception();
                }
                responseJObj.Add(new JProperty("command_result",success));
                responseJObj.Add(new JProperty("command_name",operationName));
                response = new PostRemoteCommandResponse
                {
                    Result = (int)result,
                    Values = responseJObj
                };

                var byteCount = Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(response));
                if (limit >= byteCount)
                {
                    break;
                }

                // Picks the output value whose string form is longest in UTF-8 bytes; its Path
                // names it for the removal or replacement below.
                var deleteKey = outArgument.Values().OrderByDescending(value => Encoding.UTF8.GetByteCount(value.ToString())).First();

                var byteCountValue = Encoding.UTF8.GetByteCount(deleteKey.Value<object>()?.ToString() ?? string.Empty);
                // Removes the value if removal alone still exceeds the 120000-byte limit;
                // otherwise cuts the byteCount - limit bytes over it off the end of its string
                // form.
                if (limit < (byteCount - byteCountValue))
                {
                    outArgument.Remove(deleteKey.Path);
                }
                else
                {
                    // The replacement is a string, whatever type the value had before.
                    outArgument[deleteKey.Path] = CutEnd(deleteKey.Value<JToken>()?.ToString() ?? string.Empty, byteCount - limit);
                }
            }
            return C2dResponse(JsonConvert.SerializeObject(response));
        }

        // リクエストのクラス
        private class PostRemoteCommandRequest
        {
            // Machine ID
            [JsonProperty(PropertyName = "machineid")]
            public string? Machineid { get; set; }

            // CommandName
            [JsonProperty(PropertyName = "command_name")]
            public string? CommandName { get; set; }

            // Operation
            [JsonProperty(PropertyName = "argument")]
            public JToken? Argument { get; set; }
        }

        // レスポンスのクラス
        private class PostRemoteCommandResponse
        {
            // Result
            [JsonProperty(PropertyName = "result")]
            public int Result { get; set; } = (int)REMOTE_COMMAND_ERROR_RESULT.UNKNOWN;

            // Values
            [JsonProperty(PropertyName = "values")]
            public JObject? Values { get; set; }
        }
    }
}
