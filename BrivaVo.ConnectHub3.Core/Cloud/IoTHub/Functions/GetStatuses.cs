/*
 * Answers a direct method that asks for a machine's status values, with the same flow as
 * GetSettings. Run parses a machine id and a comma-separated list of slash-separated status paths,
 * finds the printer through the shared initializer, and resolves each path into a dictionary keyed
 * by the requested text. GetResponse serializes the result code with that dictionary, then trims
 * the longest values or removes whole entries until the UTF-8 JSON is within the byte limit, and
 * wraps it with C2dResponse.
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
    /// IoTHubDevices registers this instance as the handler of the direct method named after this
    /// class.
    /// </summary>
    public class GetStatuses : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        ////////////////////////////////////////////////////////////////
        //機器取得要求
        ////////////////////////////////////////////////////////////////
        private class GetStatusesRequest
        {
            [JsonProperty("machineid")]
            public string Machineid { get; set; }
            /// <summary>
            /// Comma-separated status paths, each split on / to reach nested JSON values.
            /// </summary>
            [JsonProperty("status")]
            public string Status { get; set; }
        }
        ////////////////////////////////////////////////////////////////
        //機器取得応答
        ////////////////////////////////////////////////////////////////
        /// <summary>
        /// 取得エラー
        /// </summary>
        public enum GET_STATUS_RESULT
        {
            /// <summary>
            /// Only the starting value of GetStatusesResponse.Result; Run never selects it.
            /// </summary>
            UNKNOWN = -3,
            NO_PRINTER = -2,            //マシン検出無し
            NOT_SUPPORT_STATUS = -1,    //対象statusに未対応
            SUCCEED = 0     //正常動作
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public GetStatuses(IIoTHubDevicesInitializer initializer) : base(initializer) { }

        /// <summary>
        /// プリンタステータス情報取得
        /// </summary>
        /// <param name="methodRequest"></param>
        /// <param name="userContext"></param>
        /// <returns></returns>
        public Task<MethodResponse> Run(MethodRequest methodRequest, object userContext)
        {
            var request = JsonParser.FromObject<GetStatusesRequest>(methodRequest.DataAsJson);

            // A null request or a missing machine id gives NO_PRINTER with null values, without
            // looking up any printer.
            if(request == null || request.Machineid == null)
            {
                return Task.FromResult(GetResponse(GET_STATUS_RESULT.NO_PRINTER, null));
            }

            //status情報の応答payload初期化
            GET_STATUS_RESULT result = GET_STATUS_RESULT.NO_PRINTER;
            // Stays null on both NO_PRINTER paths, which makes GetResponse send it without the
            // size loop.
            Dictionary<string, dynamic> values = null;

            //requestされたProperty
            List<string> statuses = request.Status?.Split(',').Select(item => item.Trim()).ToList() ?? new List<string>();

            PrinterParameter printer = _initializer.GetPrinterParameter(request.Machineid);
            if(printer == null) 
            {
                result = GET_STATUS_RESULT.NO_PRINTER;
                return Task.FromResult(GetResponse(result, values));
            }

            //該当するstatus情報
            values = new Dictionary<string, dynamic>();

            // Starts as NOT_SUPPORT_STATUS. An empty list, or a list in which no path resolves,
            // keeps that value; one non-null value makes it SUCCEED.
            result = GET_STATUS_RESULT.NOT_SUPPORT_STATUS;
            foreach (var status in statuses)
            {
                // A status listed twice, such as "x, x" after trimming, is resolved once, and Add
                // below never sees a duplicate key.
                if(values.ContainsKey(status))
                {
                    continue;
                }

                string[] statusPath = status.Split("/");

                dynamic value = null;
                // For x/y, step 0 reads parameter x from the printer, and step 1 takes key y only
                // if x is a JObject containing it. Any miss sets null, and null then stays for all
                // later steps.
                for (int index = 0; index < statusPath.Length; index++)
                {
                    if(index == 0)
                    {
                        value = printer.GetParameter(statusPath[0]);
                    }
                    else if(value is JObject jObj && jObj.ContainsKey(statusPath[index]))
                    {
                        value = jObj[statusPath[index]];
                    }
                    else
                    {
                        value = null;
                    }
                }

                // Paths that did not resolve are kept in values with a null value.
                values.Add(status, value);
                if (value != null)
                {
                    result = GET_STATUS_RESULT.SUCCEED;
                }
            }

            return Task.FromResult(GetResponse(result,values));
        }

        /// <summary>
        /// Iot Hub方式で返信を返す
        /// </summary>
        /// <param name="result"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        private MethodResponse GetResponse(GET_STATUS_RESULT result, Dictionary<string, dynamic> values)
        {
            //プリンタオフラインのときnullが渡される(そのときオフライン状態にしかユーザは興味を持たないはずなので、他の値が必要になることはないと判断する)
            if (values == null)
            {
                string response = JsonConvert.SerializeObject(new GetStatusesResponse { Result = (int)result, Values = values });
                return C2dResponse(response);
            }

            //iot-hub-cloud.mdのGetStatusesのmessageサイズ上限は120kBなのに、
            //Microsoft.Azure.Devices.Clientの上限が128kBなので、その差を数キロバイト余裕があるように調整しておく
            const int MessageLengthLimit = 120000;

            GetStatusesResponse response2SendingData;
            // The whole reply is serialized and measured on every pass. Example: 130,000 bytes
            // with a longest value of 12,000 leaves 118,000 without it, so that value is cut by
            // 10,000 bytes. With a longest value of 8,000, 122,000 is still over the limit, so
            // that entry is removed and the loop runs again.
            while (true)
            {
                response2SendingData = new GetStatusesResponse { Result = (int)result, Values = values };
                int responseLength = Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(response2SendingData));
                if (MessageLengthLimit >= responseLength)
                {
                    break;
                }

                //規定本数を超過している場合は、一番長い文字列の末尾をプチプチ削る
                string theLongestKey = values.OrderByDescending(item => Encoding.UTF8.GetByteCount(item.Value?.ToString() ?? string.Empty)).First().Key;
                // Measured on the ToString form rather than the escaped JSON, so a single cut can
                // fall short and another pass follows; cut values become plain strings.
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

            // Sends the last serialization, which passed the size check.
            return C2dResponse(JsonConvert.SerializeObject(response2SendingData));
        }

        /// <summary>
        /// 返信応答オブジェクト
        /// </summary>
        private class GetStatusesResponse
        {
            /// <summary>
            /// 結果
            /// </summary>
            [JsonProperty("result")]
            public int Result { get; set; } = (int)GET_STATUS_RESULT.UNKNOWN;
            /// <summary>
            /// 値
            /// </summary>
            [JsonProperty("values")]
            public Dictionary<string, dynamic> Values { get; set; }
        }
    }
}
