/*
 * Handles a direct method that writes settings to one printer and then reads back the parameters
 * the caller asked for. Run parses the body and finds the printer's request function. It sends
 * each setting in turn as a UI_COMMAND and waits after each one for the printer's callback; the
 * first refusal, rejected send or timeout ends the loop. It then reads the requested parameters
 * and passes the result code and values to GetResponse. GetResponse trims the values until the
 * serialized reply fits in 120000 UTF-8 bytes.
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
    /// PatchSettingsメソッドの動作制御クラスです
    /// </summary>
    public class PatchSettings : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public PatchSettings(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        /// <summary>
        /// Codes sent as the response's result. A printer refusal that carries a reason sends that
        /// number instead, so the result can fall outside these values.
        /// </summary>
        public enum PATCH_SETTINGS_ERROR_RESULT
        {
            UNKNOWN = -4,
            NO_PRINTER = -3,
            NOT_SUPPORT_SETTING = -2,
            TIMEOUT = -1,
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
            // A body that fails to parse yields null and is answered as NO_PRINTER, the same as a
            // missing machine id.
            var request = JsonParser.FromObject<PatchSettingsRequest>(methodRequest.DataAsJson);

            // リプライResultチェック
            if (request == null || request.Machineid == null)
            {
                // Early errors pass null values, which GetResponse serializes without a size
                // check, giving a null values field.
                return GetResponse((int)PATCH_SETTINGS_ERROR_RESULT.NO_PRINTER, null);
            }

            // プリンタ設定情報チェック
            if (request.Settings == null)
            {
                // A body without settings is answered before the printer is looked up.
                return GetResponse((int)PATCH_SETTINGS_ERROR_RESULT.NOT_SUPPORT_SETTING, null);
            }

            // プリンタ検索
            var comm = _initializer.GetPrinterModelRequestFunction(request.Machineid);
            // comm takes a request object and a callback and returns a bool; null means no printer
            // is found for this machine id.
            if (comm == null)
            {
                return GetResponse((int)PATCH_SETTINGS_ERROR_RESULT.NO_PRINTER, null);
            }

            // プリンタ設定送信
            int resultCode = (int)PATCH_SETTINGS_ERROR_RESULT.NO_PRINTER;
            Dictionary<string, object>? values = null;

            // resultCode starts as NO_PRINTER and changes only through the callback, a rejected
            // send, a timeout or an exception. An empty settings dictionary skips the loop, so it
            // is answered with NO_PRINTER (-3).
            try
            {
                // success is written both by the callback and by comm's return value; the return
                // value is assigned after comm returns, and the check below reads that value.
                var success = true;

                // プリンタ設定送信
                foreach (var setting in request.Settings)
                {
                    bool isReturn = false;
                    // Each setting becomes its own request, with key and value under argument. The
                    // value is round-tripped through JSON so any CLR object becomes a JToken.
                    var req = new RequestJsonModel
                    {
                        Key = RequestJsonModel.REQUEST_KEYS.PUT_UI_COMMAND,

                        Value = new JObject
                        {
                            ["type"] = "UI_COMMAND",
                            ["argument"] = new JObject { ["key"] = setting.Key, ["value"] = JsonConvert.DeserializeObject<JToken>(JsonConvert.SerializeObject(setting.Value)) }
                        }
                    };

                    // The request model is serialized and reparsed into the JObject that comm
                    // takes.
                    success = comm(JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(req)) ?? new JObject(), (actionResult, details) =>
                    {
                        success = actionResult;
                        if (!actionResult)
                        {
                            // A failed action with a reason field reports that value, converted to
                            // int, as the result code; without one the code is UNKNOWN.
                            if (details.ContainsKey("reason"))
                            {
                                resultCode = JsonParser.ToObject<int>(details["reason"]);
                            }
                            else
                            {
                                resultCode = (int)PATCH_SETTINGS_ERROR_RESULT.UNKNOWN;
                            }
                        }
                        else
                        {
                            resultCode = (int)PATCH_SETTINGS_ERROR_RESULT.NO_ERROR;
                        }
                        // Set last, so the wait below sees the result written.
                        isReturn = true;
                    });

                    // A rejected send overrides whatever the callback wrote and stops the loop
                    // before any waiting.
                    if (!success)
                    {
                        resultCode = (int)PATCH_SETTINGS_ERROR_RESULT.NOT_SUPPORT_SETTING;
                        break;
                    }

                    // Polls once a second. The check runs before cnt is incremented, so the
                    // timeout fires on the 61st pass, about 61 seconds after the send. Even an
                    // immediate reply costs one second per setting.
                    int cnt = 0;
                    int timeout = 60;
                    do
                    {
                        await Task.Delay(1000);
                        if (timeout <= cnt++)
                        {
                            success = false;
                            resultCode = (int)PATCH_SETTINGS_ERROR_RESULT.TIMEOUT;
                            break;
                        }
                    } while (!isReturn);

                    // A setting the printer refused or did not answer in time stops the loop as a
                    // rejected send does, so a later setting cannot overwrite its result.
                    if (resultCode != (int)PATCH_SETTINGS_ERROR_RESULT.NO_ERROR)
                    {
                        break;
                    }
                }
            }
            catch
            {
                // Any exception while building or sending stops the remaining settings and reports
                // NOT_SUPPORT_SETTING, but the parameter read-back below still runs.
                resultCode = (int)PATCH_SETTINGS_ERROR_RESULT.NOT_SUPPORT_SETTING;
            }

            // 設定値取得
            var parm =_initializer.GetPrinterParameter(request.Machineid);
            // Without a request list or a parameter source, the reply carries an empty values
            // object rather than null.
            if(request.Request == null || parm == null)
            {
                return GetResponse(resultCode, new Dictionary<string, object>());
            }

            values = new Dictionary<string, object>();
            // Distinct drops repeated names, which would otherwise make Dictionary.Add throw on a
            // duplicate key.
            foreach (var requestParameter in request.Request.Distinct())
            {
                values.Add(requestParameter, parm.GetParameter(requestParameter));
            }

            return GetResponse(resultCode, values);
        }

        /// <summary>
        /// リクエストに対するレスポンス作成
        /// </summary>
        /// <param name="result"></param>
        /// <returns>レスポンス</returns>
        private MethodResponse GetResponse(int result, Dictionary<string, object>? values)
        {
            // With null values the reply holds only the result and a null field, so it is sent
            // unchecked.
            if (values == null)
            {
                return C2dResponse(JsonConvert.SerializeObject(new PatchSettingsResponse
                {
                    Result = result,
                    Values = values
                }));
            }

            // The limit applies in UTF-8 bytes to the whole serialized response, property names
            // and result included.
            var limit = 120000;
            PatchSettingsResponse response;
            while (true)
            {
                response = new PatchSettingsResponse
                {
                    Result = result,
                    Values = values
                };

                var byteCount = Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(response));
                if (limit >= byteCount)
                {
                    break;
                }

                // Picks the entry whose string form is longest in UTF-8 bytes; a null value counts
                // as zero bytes.
                var deleteKey = values.OrderByDescending(item => Encoding.UTF8.GetByteCount(item.Value?.ToString() ?? string.Empty)).First().Key;

                var byteCountValue = Encoding.UTF8.GetByteCount(values[deleteKey]?.ToString() ?? string.Empty);
                // If dropping the whole value still leaves the response too large, the entry is
                // removed; otherwise the value is cut just enough. Example: 120500 bytes in total
                // with a 2000-byte value gives 118500 after removal, so the value loses its last
                // 500 bytes instead.
                if (limit < (byteCount - byteCountValue))
                {
                    values.Remove(deleteKey);
                }
                else
                {
                    // The overflow is cut off the end in bytes; the cut value serializes as a
                    // string.
                    values[deleteKey] = CutEnd(values[deleteKey]?.ToString() ?? string.Empty, byteCount - limit);
                }
            }
            // response is the last one built, and the loop breaks only once it fits.
            return C2dResponse(JsonConvert.SerializeObject(response));
        }

        // リクエストのクラス
        private class PatchSettingsRequest
        {
            // Machine ID
            [JsonProperty(PropertyName = "machineid")]
            public string? Machineid { get; set; }

            // Settings
            [JsonProperty(PropertyName = "settings")]
            public Dictionary<string, object>? Settings { get; set; }

            // Request
            [JsonProperty(PropertyName = "request")]
            public List<string>? Request { get; set; }
        }

        // レスポンスのクラス
        private class PatchSettingsResponse
        {
            // Result
            [JsonProperty(PropertyName = "result")]
            public int Result { get; set; } = (int)PATCH_SETTINGS_ERROR_RESULT.UNKNOWN;

            // Values
            [JsonProperty(PropertyName = "values")]
            public Dictionary<string, object>? Values { get; set; }
        }
    }
}
