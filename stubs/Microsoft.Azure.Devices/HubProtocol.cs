// Stand-in for the Azure IoT Hub SDKs (Microsoft.Azure.Devices and Microsoft.Azure.Devices.Client),
// which no package registry here serves. It is written from what this project calls, not from the
// real SDK, and it talks plain HTTP(S) to a hub stand-in instead of AMQP/MQTT to Azure.
//
// Address
//   The hub's base address is "https://<HostName>/", HostName as given in the connection string or
//   to DeviceClient.Create. When the environment variable CONNECTHUB_CLOUD_URL is set
//   (e.g. "https://127.0.0.1:5443"), it replaces scheme, host and port; a path in it is kept as a
//   prefix. Certificates are checked as usual: a self-signed stand-in must be trusted through the
//   system store (e.g. SSL_CERT_FILE), never by switching validation off.
//
// REST protocol the hub stand-in implements (bodies are JSON, "application/json"; {id} and
// {requestId} are URL-escaped):
//
//   Registry calls (RegistryManager), header
//     Authorization: SharedAccessSignature sr=<host>&skn=<keyName>&sig=<key>
//   (the key is sent as-is: nothing is signed).
//     PUT    /devices/{id}          body {"deviceId":"<id>"}
//            200 {"deviceId":"<id>","primaryKey":"<key>"}   created
//            409                                            exists -> DeviceAlreadyExistsException
//     GET    /devices/{id}          200 same shape as PUT; 404 when missing
//     DELETE /devices/{id}          2xx
//
//   Device calls (DeviceClient), header
//     Authorization: SharedAccessSignature <device primary key>
//     PATCH  /twins/{id}/properties/reported        body: the reported properties (TwinCollection)
//            2xx
//     GET    /devices/{id}/methods/pending           long poll, the hub holds it up to ~30 s
//            200 {"requestId":"<rid>","methodName":"<name>","payload":<any JSON, may be absent>}
//            204 when no method call arrived in time
//     POST   /devices/{id}/methods/{requestId}/response
//            body {"status":<int>,"payload":<any JSON or null>}
//            2xx
//
//   SetMethodHandlerAsync registers a handler by method name and starts, once per client, a
//   background loop on /methods/pending. Each request is dispatched to the handler registered for
//   its name (status 501 with payload null when none is; status 500 when the handler throws) and
//   the handler's MethodResponse is posted back: its Result bytes as the payload when they are
//   JSON, otherwise as a JSON string. Poll failures are retried after a few seconds.
//   DisposeAsync stops the loop.
//
// Any other answer than those listed surfaces as an HttpRequestException from the awaited call
// (GET of a missing device included); a hub that can't be reached surfaces as HttpClient's own
// exceptions. The TransportType passed to DeviceClient.Create is ignored.

using System.Net.Http.Headers;

namespace Microsoft.Azure.Devices;

/// <summary>Maps a hub host name to the address of the hub (or its stand-in) and sends requests.</summary>
internal static class HubEndpoint
{
    public const string CloudUrlVariable = "CONNECTHUB_CLOUD_URL";

    /// <summary>One client for the whole process; the long poll stays well under its timeout.</summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(100) };

    /// <summary>"https://&lt;hostName&gt;/", or the CONNECTHUB_CLOUD_URL base address when set.</summary>
    public static Uri BaseAddress(string hostName)
    {
        string? overrideUrl = Environment.GetEnvironmentVariable(CloudUrlVariable);
        string baseUrl = string.IsNullOrWhiteSpace(overrideUrl) ? "https://" + hostName : overrideUrl.Trim();
        return new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute);
    }

    public static HttpRequestMessage Request(HttpMethod method, Uri baseAddress, string relativePath,
        string authorization, string? jsonBody = null)
    {
        var request = new HttpRequestMessage(method, new Uri(baseAddress, relativePath));
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        if (jsonBody != null)
        {
            request.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }
        return request;
    }

    public static string Escape(string segment) => Uri.EscapeDataString(segment);
}
