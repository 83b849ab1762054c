using System.Net.Http.Headers;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud
{
    /// <summary>
    /// Sends device-to-cloud (D2C) requests and notifications through the named HTTP clients "D2C"
    /// and "Notification", signed with the account's access token.
    /// </summary>
    public class CloudUploader
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly Func<IAccountManager> _accountManager;

        public CloudUploader(IAccountManager accountManager, IHttpClientFactory httpClientFactory)
        {
            _accountManager = () => accountManager;
            _httpClientFactory = httpClientFactory;
        }

        public CloudUploader(IModelCloudUploaderInitializer initializer, IHttpClientFactory httpClientFactory)
        {
            _accountManager = initializer.GetAccountManagerInstance;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// message is {endpoint, method (Get/Put/Post/Patch/Delete), param}. A Get sends param as
        /// the query string, the others as a JSON body. The answer is {result, statuscode (the
        /// HttpStatusCode name), content (the body)}; a failure gives result false, never a throw.
        /// </summary>
        public async Task<JObject> D2CInvoke(JObject message)
        {
            try
            {
                string endpoint = JsonParser.ToObject<string>(message["endpoint"]) ?? string.Empty;
                var method = new HttpMethod((JsonParser.ToObject<string>(message["method"]) ?? "Get").ToUpperInvariant());
                JObject param = message["param"] as JObject ?? new JObject();

                var request = new HttpRequestMessage(method, endpoint);
                if (method == HttpMethod.Get)
                {
                    var query = HttpUtility.ParseQueryString(string.Empty);
                    foreach (var item in param)
                    {
                        query[item.Key] = item.Value?.Type == JTokenType.String ? item.Value.ToString() : item.Value?.ToString(Newtonsoft.Json.Formatting.None);
                    }
                    if (query.Count > 0)
                    {
                        request.RequestUri = new Uri($"{endpoint}?{query}", UriKind.Relative);
                    }
                }
                else
                {
                    request.Content = new StringContent(param.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                }
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _accountManager().AccessToken());

                using var response = await _httpClientFactory.CreateClient("D2C").SendAsync(request);
                return new JObject
                {
                    ["result"] = response.IsSuccessStatusCode,
                    ["statuscode"] = response.StatusCode.ToString(),
                    ["content"] = await response.Content.ReadAsStringAsync(),
                };
            }
            catch (Exception ex)
            {
                Log.logger.Info($"D2C invoke failed: {ex.Message}");
                return new JObject
                {
                    ["result"] = false,
                    ["statuscode"] = string.Empty,
                    ["content"] = string.Empty,
                };
            }
        }

        /// <summary>
        /// Posts the notification's param (or the whole message when it has none) to its endpoint
        /// on the "Notification" client; true on success.
        /// </summary>
        public async Task<bool> NotificationInvoke(JObject message)
        {
            try
            {
                string endpoint = JsonParser.ToObject<string>(message["endpoint"]) ?? string.Empty;
                JToken body = message["param"] ?? message;
                var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json"),
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _accountManager().AccessToken());
                using var response = await _httpClientFactory.CreateClient("Notification").SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Log.logger.Info($"Notification invoke failed: {ex.Message}");
                return false;
            }
        }
    }
}
