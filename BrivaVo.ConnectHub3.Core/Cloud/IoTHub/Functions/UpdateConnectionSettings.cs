/*
 * Handles a direct method that changes how a printer is connected. Run finds the printer model for
 * the machine id and maps the requested connectionsettings string onto its ConnectionSettings
 * enum. The printer is looked up before the string is checked, so an unknown machine reports
 * UNREGISTER even when the setting is also invalid.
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
    /// プリンタ接続設定変更メソッドの動作制御クラスです
    /// </summary>
    public class UpdateConnectionSettings : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public UpdateConnectionSettings(IIoTHubDevicesInitializer initializer) : base(initializer)
        {

        }

        /// <summary>
        /// Sent as result in the reply.
        /// </summary>
        public enum UPDATE_CONNECTION_SETTINGS_RESULT
        {
            UNREGISTER = -2,
            INVALID_SETTINGS = -1,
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
            UpdateConnectionSettingsRequest? request = JsonParser.FromObject<UpdateConnectionSettingsRequest>(methodRequest.DataAsJson);

            if (request == null || request.Machineid == null)
            {
                // A missing body or machine id reports UNREGISTER, the same as an unknown machine.
                return Task.FromResult(C2dResponse(JsonConvert.SerializeObject(new UpdateConnectionSettingsResponse() { Result = (int)UPDATE_CONNECTION_SETTINGS_RESULT.UNREGISTER })));
            }

            PrinterModel? model = this._initializer.GetPrinterModel(request.Machineid);

            if (model == null)
            {
                return Task.FromResult(C2dResponse(JsonConvert.SerializeObject(new UpdateConnectionSettingsResponse() { Result = (int)UPDATE_CONNECTION_SETTINGS_RESULT.UNREGISTER })));
            }

            // Every branch of the switch below overwrites this value.
            var result = (int)UPDATE_CONNECTION_SETTINGS_RESULT.UNREGISTER;

            //接続設定を変更してResultをSUCCEEDに変更する
            switch (request.ConnectionSettings)
            {
                // REGISTERED maps to INCHARGE.
                case "REGISTERED":
                    // The property is written only when it differs, so a repeated request leaves
                    // the model as is and still reports SUCCEED.
                    if (model.ConnectionSettings != PrinterConnectSettingsEnum.INCHARGE)
                    {
                        model.ConnectionSettings = PrinterConnectSettingsEnum.INCHARGE;
                    }
                    result = (int)UPDATE_CONNECTION_SETTINGS_RESULT.SUCCEED;
                    break;
                // VIEWONLY maps to OTHER, with the same write-only-if-different rule.
                case "VIEWONLY":
                    if (model.ConnectionSettings != PrinterConnectSettingsEnum.OTHER)
                    {
                        model.ConnectionSettings = PrinterConnectSettingsEnum.OTHER;
                    }
                    result = (int)UPDATE_CONNECTION_SETTINGS_RESULT.SUCCEED;
                    break;
                // Any other string, null included, reports INVALID_SETTINGS and leaves the model
                // unchanged.
                default:
                    result = (int)UPDATE_CONNECTION_SETTINGS_RESULT.INVALID_SETTINGS;
                    break;
            }

            return Task.FromResult(C2dResponse(JsonConvert.SerializeObject(new UpdateConnectionSettingsResponse() { Result = result })));

        }

        // リクエストのクラス
        private class UpdateConnectionSettingsRequest
        {
            // Machine ID
            [JsonProperty(PropertyName = "machineid")]
            public string? Machineid { get; set; }

            // 接続設定
            [JsonProperty(PropertyName = "connectionsettings")]
            public string? ConnectionSettings { get; set; }
        }

        // レスポンスのクラス
        private class UpdateConnectionSettingsResponse
        {
            // 接続設定の結果
            [JsonProperty(PropertyName = "result")]
            public int Result { get; set; } = (int)UPDATE_CONNECTION_SETTINGS_RESULT.UNREGISTER;
        }
    }
}
