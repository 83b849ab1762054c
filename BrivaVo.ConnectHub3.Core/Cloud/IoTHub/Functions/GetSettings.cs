/*
 * Answers a direct method that asks for a machine's setting values. IoTHubDevices registers it
 * under its class name. Run parses the JSON payload into a machine id and a comma-separated list
 * of slash-separated paths. It looks the machine up through the shared initializer and resolves
 * each path into a dictionary keyed by the path exactly as requested. GetResponse then serializes
 * the result code and that dictionary, shortening or dropping the largest values until the UTF-8
 * JSON fits the byte limit, and wraps the text with C2dResponse.
 */
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    /// <summary>
    /// プリンタ設定情報取得
    /// </summary>
    public class GetSettings : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        /////////////////////////////////////////////////////////////////
        //機器取得要求
        /////////////////////////////////////////////////////////////////
        private class GetSettingsRequest
        {
            [JsonProperty("machineid")]
            public string Machineid { get; set; }
            /// <summary>
            /// A comma-separated list whose entries may be paths such as b/c that walk into nested
            /// JSON objects of a printer parameter.
            /// </summary>
            [JsonProperty("setting")]
            public string Setting { get; set; }
        }
        /////////////////////////////////////////////////////////////////
        //機器取得応答
        /////////////////////////////////////////////////////////////////
        /// <summary>
        /// 取得エラー
        /// </summary>
        public enum GET_SETTINGS_RESULT
        {
            /// <summary>
            /// Run never picks this value; it is only the starting value of
            /// GetSettingsResponse.Result.
            /// </summary>
            UNKNOWN = -3,               //想定外
            NO_PRINTER = -2,            //マシン検出無し
            NOT_SUPPORT_SETTING = -1,   //対象settingに未対応
            SUCCEED = 0,                //正常動作
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public GetSettings(IIoTHubDevicesInitializer initializer) : base(initializer) { }

        /// <summary>
        /// プリンタ設定情報取得
        /// </summary>
        /// <param name="methodRequest"></param>
        /// <param name="userContext"></param>
        /// <returns></returns>
        public Task<MethodResponse> Run(MethodRequest methodRequest, object userContext)
        {
            var request = JsonParser.FromObject<GetSettingsRequest>(methodRequest.DataAsJson);

            // A null parse result or a missing machine id is answered as NO_PRINTER with null
            // values, before any printer lookup.
            if (request == null || request.Machineid == null)
            {
                return Task.FromResult(GetResponse(GET_SETTINGS_RESULT.NO_PRINTER, null));
            }

            // Entries are trimmed, so "a, b/c,a" becomes a, b/c and a. A missing setting field
            // gives an empty list, which leaves the result at NOT_SUPPORT_SETTING with an empty
            // dictionary.
            List<string> settings = request.Setting?.Split(',').Select(item => item.Trim()).ToList() ?? new List<string>();
            var printer = _initializer.GetPrinterParameter(request.Machineid);
            if (printer == null)
            {
                return Task.FromResult(GetResponse(GET_SETTINGS_RESULT.NO_PRINTER, null));
            }
            Dictionary<string, dynamic> values = new Dictionary<string, dynamic>();

            // The result turns to SUCCEED as soon as any one path resolves to a non-null value.
            // Paths that do not resolve still appear in values with null.
            GET_SETTINGS_RESULT result = GET_SETTINGS_RESULT.NOT_SUPPORT_SETTING;
            //requestされた項目名
            foreach (var setting in settings)
            {
                // A repeated path is resolved only once: in the example above the second a is
                // skipped. This also keeps the Add below from throwing on a duplicate key.
                if (values.ContainsKey(setting))
                {
                    continue;
                }

                string[] itemPath = setting.Split("/");

                dynamic value = null;
                // For b/c, the first step reads parameter b from the printer, and the second reads
                // key c only if b is a JObject holding it. Once the value is null it stays null
                // for the remaining steps, because null is not a JObject.
                for (int index = 0; index < itemPath.Length; index++)
                {
                    if (index == 0)
                    {
                        value = printer.GetParameter(itemPath[0]);
                    }
                    else if (value is JObject jObject && jObject.ContainsKey(itemPath[index]))
                    {
                        value = jObject[itemPath[index]];
                    }
                    else
                    {
                        value = null;
                    }
                }

                values.Add(setting, value);
                if (value != null)
                {
                    result = GET_SETTINGS_RESULT.SUCCEED;
                }
            }

            return Task.FromResult(GetResponse(result, values));
        }

        /// <summary>
        /// Iot Hub方式で返信を返す
        /// </summary>
        /// <param name="result"></param>
        /// <param name="values"></param>
        /// <returns></returns>

        private MethodResponse GetResponse(GET_SETTINGS_RESULT result, Dictionary<string, dynamic> values)
        {
            // Only the early NO_PRINTER replies pass null, so they skip the size loop.
            if (values == null)
            {
                string response = JsonConvert.SerializeObject(new GetSettingsResponse { Result = (int)result, Values = values });
                return C2dResponse(response);
            }

            //iot-hub-cloud.mdのGetSettingsのmessageサイズ上限は120kBなのに、
            //Microsoft.Azure.Devices.Clientの上限が128kBなので、その差を数キロバイト余裕があるように調整しておく
            const int MessageLengthLimit = 120000;

            GetSettingsResponse response2SendingData;
            // Each pass rebuilds and measures the whole JSON. Example: a 125,000-byte reply whose
            // largest value is 10,000 bytes gives 115,000 without it, which is within the limit,
            // so that value is cut by 5,000 bytes. If the largest were 3,000 bytes, 122,000 would
            // still be over, so the key is dropped and the loop measures again.
            while (true)
            {
                response2SendingData = new GetSettingsResponse { Result = (int)result, Values = values };
                int responseLength = Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(response2SendingData));
                if (MessageLengthLimit >= responseLength)
                {
                    break;
                }

                //規定本数を超過している場合は、一番長い文字列の末尾をプチプチ削る
                string theLongestKey = values.OrderByDescending(item => Encoding.UTF8.GetByteCount(item.Value?.ToString() ?? string.Empty)).First().Key;
                // Sizes come from ToString of the value, not from its escaped JSON form, so one
                // cut may not be enough and the loop then runs again. A cut value is stored back
                // as a plain string, whatever its earlier type.
                int theLongestSize = Encoding.UTF8.GetByteCount(values[theLongestKey]?.ToString() ?? string.Empty);
                if (MessageLengthLimit < responseLength - theLongestSize)
                {
                    values.Remove(theLongestKey);
                }
                else
                {
                    //超過したバイト数だけ末尾から削る
                    values[theLongestKey] = CutEnd((string)(values[theLongestKey]?.ToString() ?? string.Empty), responseLength - MessageLengthLimit);
                }
            }

            // The text sent is the last serialization, the one measured within the limit.
            return C2dResponse(JsonConvert.SerializeObject(response2SendingData));
        }

        /// <summary>
        /// 返信応答用オブジェクト
        /// </summary>
        private class GetSettingsResponse
        {
            /// <summary>
            /// 結果
            /// </summary>
            [JsonProperty("result")]
            public int Result { get; set; } = (int)GET_SETTINGS_RESULT.UNKNOWN;
            /// <summary>
            /// 値
            /// </summary>
            [JsonProperty("values")]
            public Dictionary<string, dynamic> Values { get; set; }
        }
    }
}
