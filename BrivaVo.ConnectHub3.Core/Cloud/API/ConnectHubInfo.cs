/*
 * Sends sign-in and connection-status records, and requests product subscription data, all through
 * a caller-supplied D2C invoker delegate. Each method builds a JObject request with "endpoint",
 * "method" and "param" keys and awaits the invoker's reply. The two Put senders turn the reply
 * into a bool: true only when the reply has content and its "result" field parses to true. The
 * subscription getter returns the raw reply without checking it.
 */
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
    #region public static class ConnectHubInfo

    /// <summary>
    /// ConnectHub情報.
    /// </summary>
    public static class ConnectHubInfo
    {
        #region サインイン情報.

        /// <summary>
        /// サインイン情報を送信する.
        /// </summary>
        /// <param name="d2cInvoker">D2CメソッドInvoker.</param>
        /// <param name="version">バージョン.</param>
        public static async Task<bool> PutConnectHubSigninInfo(Version version,
            Func<JObject, Task<JObject>>? d2cInvoker)
        {
            // The request body carries the version string and the local sign-in time with its UTC
            // offset (the "zzz" part, e.g. "+09:00").
            JObject param = new JObject()
            {
                ["endpoint"] = "connecthub/registration_logs",
                ["method"] = "Put",
                ["param"] = new JObject()
                {
                    ["version"] = version.ToString(),
                    ["lastsignindatetime"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                },
            };

            // With a null invoker, Task.Run yields an empty JObject. It has no values, so the
            // method returns false without contacting anything.
            var response = await (d2cInvoker?.Invoke(param) ?? Task.Run(() => new JObject()));
            if (response == null || !response.HasValues)
            {
                return false;
            }

            // A missing, null or non-boolean "result" gives no value here and falls through to
            // false, the same as an explicit false.
            bool? result = JsonParser.ToObject<bool?>(response["result"]);
            if (result.HasValue)
            {
                if (!result.Value)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        #endregion サインイン情報.

        #region 登録情報.

        /// <summary>
        /// 接続可否状態を送信する.
        /// </summary>
        /// <param name="d2cInvoke">D2CメソッドInvoker.</param>
        /// <param name="tcpConnection">true:接続可能/false:接続不可.</param>
        /// <param name="udpConnection">true:UDPに接続可能/false:UDPに接続不可.</param>
        public static async Task<bool> UploadRegisterInfo(
            bool tcpConnection, bool udpConnection, Func<JObject, Task<JObject>>? d2cInvoke)
        {
            // Uses the same endpoint path as the sign-in sender but with a trailing slash, and
            // sends the two connection flags instead of version and time.
            JObject param = new JObject()
            {
                ["endpoint"] = "connecthub/registration_logs/",
                ["method"] = "Put",
                ["param"] = new JObject()
                {
                    ["tcpconnection"] = tcpConnection,
                    ["udpconnection"] = udpConnection,
                },
            };

            JObject response = await (d2cInvoke?.Invoke(param) ?? Task.Run(() => new JObject()));
            if (response == null || !response.HasValues)
            {
                return false;
            }

            // The key is checked before parsing. Both a missing key and a "result" that parses to
            // null end at the final false.
            if (response.ContainsKey("result"))
            {
                bool? result = JsonParser.ToObject<bool?>(response["result"]);
                if (result != null)
                {
                    if (!result.Value)
                    {
                        return false;
                    }

                    return true;
                }
            }

            return false;
        }

        #endregion 登録情報.

        #region プロダクト購読情報

        /// <summary>
        /// プロダクト購読情報を取得する.
        /// </summary>
        /// <param name="d2cInvoke">D2CメソッドInvoker.</param>
        public static async Task<JObject> GetSubscription(Func<JObject, Task<JObject>>? d2cInvoke)
        {
            // Unlike the Put senders there is no fallback for a null invoker, so the caller must
            // pass one. The reply is handed back unchecked, so callers must inspect "result"
            // themselves.
            return await d2cInvoke!(GetSubscriptionPlan());
        }

        /// <summary>
        /// プロダクト購読パラメータ
        /// </summary>
        /// <returns></returns>
        private static JObject GetSubscriptionPlan()
        {
            // A GET with an empty param object. The endpoint alone selects the data.
            return new JObject()
            {
                ["endpoint"] = "me/subscription/product",
                ["method"] = "Get",
                ["param"] = new JObject(),
            };
        }

        #endregion プロダクト購読情報
    }

    #endregion public static class ConnectHubInfo
}
