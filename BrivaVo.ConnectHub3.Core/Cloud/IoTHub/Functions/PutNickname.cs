/*
 * Handles a direct method that renames a printer. Run parses the body, finds the printer model for
 * the machine id, sets its Nickname and answers with a result code. All the work is synchronous,
 * so each reply is wrapped with Task.FromResult.
 */
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    /// <summary>
    /// プリンタニックネーム変更メソッドの動作制御クラスです
    /// </summary>
    internal class PutNickname : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public PutNickname(IIoTHubDevicesInitializer initializer) : base(initializer)
        {

        }

        /// <summary>
        /// Sent as result in the reply.
        /// </summary>
        public enum PUT_NICKNAME_RESULT
        {
            UNKNOWN = -2,
            INVALID_NICKNAME = -1,
            SUCCEED = 0
        }
        /// <summary>
        /// リクエストの実行
        /// </summary>
        /// <param name="methodRequest"></param>
        /// <param name="userContext"></param>
        /// <returns>MethodResponse</returns>
        public Task<MethodResponse> Run(MethodRequest methodRequest, object? userContext)
        {

            //Json形式のリクエストボディ取得
            PutNicknameRequest? request = JsonParser.FromObject<PutNicknameRequest>(methodRequest.DataAsJson);
            // リクエスト情報のチェック
            if (request == null)
            {
                // An unparsable body is answered with an empty JSON object, without a result
                // field.
                return Task.FromResult(C2dResponse(JsonConvert.SerializeObject(new JObject())));
            }
            //IDとニックネームの値存在チェック
            if (string.IsNullOrEmpty(request.Machineid) || request.Nickname == null)
            {
                // A missing or empty machine id is also reported as INVALID_NICKNAME. An empty
                // nickname passes, since only null is rejected.
                return Task.FromResult(C2dResponse(JsonConvert.SerializeObject(new PutNicknameResponse() { Result = (int)PUT_NICKNAME_RESULT.INVALID_NICKNAME })));
            }

            PrinterModel? model = this._initializer.GetPrinterModel(request.Machineid);

            if (model == null)
            {
                // A machine id with no known printer model reports UNKNOWN.
                return Task.FromResult(C2dResponse(JsonConvert.SerializeObject(new PutNicknameResponse() { Result = (int)PUT_NICKNAME_RESULT.UNKNOWN })));
            }
            //ニックネーム変更の結果セット
            model.Nickname = request.Nickname;
            // SUCCEED follows the assignment with no further check.
            return Task.FromResult(C2dResponse(JsonConvert.SerializeObject(new PutNicknameResponse() { Result = (int)PUT_NICKNAME_RESULT.SUCCEED })));
        }

        // リクエストのクラス
        private class PutNicknameRequest
        {
            // Machine ID
            [JsonProperty(PropertyName = "machineid")]
            public string? Machineid { get; set; }

            // ニックネーム
            [JsonProperty(PropertyName = "nickname")]
            public string? Nickname { get; set; }
        }

        // レスポンスのクラス
        private class PutNicknameResponse
        {
            // エラーの結果
            [JsonProperty(PropertyName = "result")]
            public int Result { get; set; } = (int)PUT_NICKNAME_RESULT.UNKNOWN;
        }
    }
}
