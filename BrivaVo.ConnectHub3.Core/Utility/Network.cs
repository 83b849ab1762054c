/*
 * Tests connectivity through the caller's HttpClient, and treats only a 204 No Content reply as
 * connected.
 */
using System.Net;

namespace BrivaVo.ConnectHub3.Core.Utility {
    public class Network {
        public static async Task<bool> IsConnectedNetwork(HttpClient client) {
            // No URI is set here, so the client's BaseAddress supplies the target; a missing
            // address or a failed send ends in the catch and returns false.
            var req = new HttpRequestMessage();
            try {
                var res = await client.SendAsync(req);

                // NoContentの場合にインターネット接続可能
                if (res.StatusCode == HttpStatusCode.NoContent) {
                    return true;
                }
                else {
                    return false;
                }
            }
            catch {
                return false;
            }
        }
    }
}
