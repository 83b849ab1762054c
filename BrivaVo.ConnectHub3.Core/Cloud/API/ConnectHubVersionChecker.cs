/*
 * Asks the cloud for the latest ConnectHub version for the current platform and compares it with
 * the running version. Each successful check stores the version string and installer URL in static
 * properties, which other code can read afterwards. Until a check succeeds, the properties keep
 * platform-dependent defaults set in the field initializers.
 */
using BrivaVo.Common.Utility;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
    using Newtonsoft.Json.Linq;
    using System.Net.Http.Headers;

    /// <summary>
    /// ConnectHubのバージョンチェックを行う
    /// </summary>
    public static class ConnectHubVersionChecker
    {
        public static string ConnectHubLatestVersion
        {
            get => _version;
            set
            {
                if (_version == value)
                {
                    return;
                }
                _version = value;
            }
        }

        public static JObject CreateConnectHubVersionParam()
        {
            // The platform value is "windows" on Windows and "maccatalyst" on every other OS. The
            // server's reply, including the installer URL, therefore depends on where this runs.
            return new JObject()
            {
                ["endpoint"] = "connecthubs/versions/latest",
                ["method"] = "Get",
                ["param"] = new JObject()
                {
                    ["platform"] = OperatingSystem.IsWindows() ? "windows" : "maccatalyst",
                },
            };
        }

        /// <summary>
        /// アップデートがあるかを確認する
        /// </summary>
        /// <param name="d2CInvoke"></param>
        /// <param name="currentVersion"></param>
        /// <returns></returns>
        public static async Task<bool> CheckHubUpdate(
            Func<JObject, Task<JObject>> d2CInvoke,
            Version currentVersion)
        {
            // The invoker must not be null; no fallback is applied here.
            JObject? response = await d2CInvoke(CreateConnectHubVersionParam());

            // 最新バージョンの取得に失敗 終了
            if (response == null || !response.HasValues)
            {
                return false;
            }

            // Only an explicit false aborts. A missing or null "result" still goes on to read
            // "content".
            bool? result = JsonParser.ToObject<bool?>(response["result"]);
            if (result != null)
            {
                if (!result.Value)
                {
                    return false;
                }
            }

            // Any exception in parsing, such as a malformed version string in Version's
            // constructor, is swallowed and reported as "no update".
            try
            {
                // "content" is itself a JSON string, so it is parsed a second time into an object.
                // A null result becomes an empty object, so the lookups below find nothing and
                // fall back to defaults.
                JObject content = JsonParser.FromObject<JObject>(JsonParser.ToObject<string>(response["content"])) ?? new JObject();
                // The string is stored before the Version parse below. A value that fails to parse
                // stays stored even though the method returns false.
                ConnectHubLatestVersion = JsonParser.ToObject<string>(content["version"]) ?? "0.0.0.0";
                Version latestVersion = new(ConnectHubLatestVersion); // 最新のバージョン
                // This runs only after the version parsed successfully. When "url" is absent, the
                // platform's default installer address is used, matching the field initializer.
                ConnectHubInstallerUrl = new Uri(JsonParser.ToObject<string>(content["url"])
                    ?? (OperatingSystem.IsWindows()
                        ? Utility.CloudAddress.Resolve(@"https://downloads.example/contents/software_parts/BrivaVo_Connect_Setup.zip")
                        : Utility.CloudAddress.Resolve(@"https://downloads.example/contents/software_parts/BrivaVoConnectHub-installer.dmg")));

                return currentVersion < latestVersion;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// ConnectHubの最新バージョン.
        /// </summary>
        private static string _version = "0.0.0.0";

        /// <summary>
        /// 最新のConnectHubインストーラのURL
        /// </summary>
        private static Uri _connectHubInstallerUrl = new(OperatingSystem.IsWindows()
            ? Utility.CloudAddress.Resolve(@"https://downloads.example/contents/software_parts/BrivaVo_Connect_Setup.zip")
            : Utility.CloudAddress.Resolve(@"https://downloads.example/contents/software_parts/BrivaVoConnectHub-installer.dmg"));

        /// <summary>
        /// 最新のConnectHubインストーラのURL
        /// </summary>
        public static Uri ConnectHubInstallerUrl
        {
            // Returns the default address until CheckHubUpdate stores a server-supplied one.
            get => _connectHubInstallerUrl;
            set
            {
                if (_connectHubInstallerUrl == value)
                {
                    return;
                }
                _connectHubInstallerUrl = value;
            }
        }
    }
}
