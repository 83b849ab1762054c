// Stand-in for the cloud (not reachable here): the IoT Hub, speaking the REST protocol written at
// the top of stubs/Microsoft.Azure.Devices/HubProtocol.cs (device registry, reported properties,
// direct methods by long poll), plus the service side: GET /twins/{id} and
// POST /twins/{id}/methods, which relays a direct method to the device and returns its answer.
// Devices, their keys and reported properties are kept in iothub.json; calls in flight in memory.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using Newtonsoft.Json.Linq;

namespace CloudStandIn;

public sealed class IoTHub(Store store)
{
    private static readonly TimeSpan LongPoll = TimeSpan.FromSeconds(30);

    private sealed record Call(string RequestId, string MethodName, JToken? Payload)
    {
        public TaskCompletionSource<JObject> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly ConcurrentDictionary<string, Channel<Call>> _queues = new();
    private readonly ConcurrentDictionary<string, Call> _inFlight = new();

    private Channel<Call> Queue(string deviceId) => _queues.GetOrAdd(deviceId, _ => Channel.CreateUnbounded<Call>());

    public void Map(WebApplication app)
    {
        app.MapPut("/devices/{id}", (string id, HttpRequest request) => !RegistryAllowed(request) ? Unauthorized() : store.Update("iothub.json", hub =>
        {
            var devices = Devices(hub);
            if (devices[id] != null) return Reply.Json(new JObject { ["Message"] = $"ErrorCode:DeviceAlreadyExists;A device with ID '{id}' is already registered." }, 409);
            // The request body is ignored and only a primary key is made, whereas IoT Hub takes
            // the authentication from the body or generates both a primary and a secondary key.
            devices[id] = new JObject
            {
                ["primaryKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                ["created"] = Reply.Now(),
                ["reported"] = new JObject(),
            };
            return Reply.Json(DeviceJson(id, devices[id]!));
        }));
        app.MapGet("/devices/{id}", (string id, HttpRequest request) => !RegistryAllowed(request) ? Unauthorized()
            : store.Read("iothub.json", hub => Devices(hub)[id] is JToken device ? Reply.Json(DeviceJson(id, device)) : DeviceNotFound(id)));
        app.MapDelete("/devices/{id}", (string id, HttpRequest request) => !RegistryAllowed(request) ? Unauthorized()
            : store.Update("iothub.json", hub => Devices(hub).Remove(id) ? Results.NoContent() : DeviceNotFound(id)));

        app.MapPatch("/twins/{id}/properties/reported", async (string id, HttpRequest request) =>
        {
            if (!DeviceAllowed(id, request)) return Unauthorized();
            JObject patch = await Reply.Body(request);
            return store.Update("iothub.json", hub =>
            {
                var reported = Devices(hub)[id]!["reported"] as JObject ?? new JObject();
                reported.Merge(patch, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
                foreach (var removed in reported.Descendants().OfType<JProperty>().Where(p => p.Value.Type == JTokenType.Null).ToList()) removed.Remove();
                Devices(hub)[id]!["reported"] = reported;
                return Results.NoContent();
            });
        });

        app.MapGet("/devices/{id}/methods/pending", async (string id, HttpContext context) =>
        {
            if (!DeviceAllowed(id, context.Request)) return Unauthorized();
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            wait.CancelAfter(LongPoll);
            try
            {
                while (true)
                {
                    Call call = await Queue(id).Reader.ReadAsync(wait.Token);
                    if (call.Answer.Task.IsCompleted) continue;   // its caller gave up while it was queued
                    var json = new JObject { ["requestId"] = call.RequestId, ["methodName"] = call.MethodName };
                    if (call.Payload != null) json["payload"] = call.Payload;
                    return Reply.Json(json);
                }
            }
            catch (OperationCanceledException)
            {
                return Results.NoContent();
            }
        });

        app.MapPost("/devices/{id}/methods/{requestId}/response", async (string id, string requestId, HttpRequest request) =>
        {
            if (!DeviceAllowed(id, request)) return Unauthorized();
            JObject body = await Reply.Body(request);
            if (!_inFlight.TryGetValue(requestId, out Call? call) || !call.Answer.TrySetResult(body)) return Reply.Error(404, "No such method call is waiting.");
            return Results.Ok();
        });

        // No Authorization header is checked on this route or the method-invoke route, unlike IoT
        // Hub, which answers a service call without a valid SAS token with 401.
        app.MapGet("/twins/{id}", (string id) => store.Read("iothub.json", hub => Devices(hub)[id] is JToken device
            ? Reply.Json(new JObject { ["deviceId"] = id, ["properties"] = new JObject { ["reported"] = device["reported"] ?? new JObject() } })
            : DeviceNotFound(id)));

        app.MapPost("/twins/{id}/methods", async (string id, HttpRequest request) =>
        {
            JObject body = await Reply.Body(request);
            string? methodName = (string?)body["methodName"];
            if (string.IsNullOrEmpty(methodName)) return Reply.Error(400, "methodName is required.");
            if (!store.Read("iothub.json", hub => Devices(hub)[id] != null)) return DeviceNotFound(id);
            int timeout = (int?)body["responseTimeoutInSeconds"] ?? 30;
            var call = new Call(Guid.NewGuid().ToString("N"), methodName, body["payload"]);
            _inFlight[call.RequestId] = call;
            try
            {
                // A device that never polls is not treated as offline, so the call waits out its
                // timeout and ends in 504, whereas IoT Hub fails a method for a disconnected
                // device at once with 404.
                await Queue(id).Writer.WriteAsync(call);
                JObject answer = await call.Answer.Task.WaitAsync(TimeSpan.FromSeconds(Math.Clamp(timeout, 1, 300)));
                return Reply.Json(new JObject { ["status"] = answer["status"], ["payload"] = answer["payload"] });
            }
            catch (TimeoutException)
            {
                call.Answer.TrySetCanceled();
                return Reply.Error(504, $"The device '{id}' did not answer '{methodName}' within {timeout} s.");
            }
            finally
            {
                _inFlight.TryRemove(call.RequestId, out _);
            }
        });
    }

    private static JObject Devices(JToken hub) => (JObject)(hub["devices"] ??= new JObject());

    private static JObject DeviceJson(string id, JToken device) => new() { ["deviceId"] = id, ["primaryKey"] = device["primaryKey"] };

    /// <summary>Registry calls carry "SharedAccessSignature sr=&lt;host&gt;&amp;skn=&lt;keyName&gt;&amp;sig=&lt;key&gt;" with the registry key as-is.</summary>
    private bool RegistryAllowed(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("SharedAccessSignature ", StringComparison.Ordinal)) return false;
        var fields = header["SharedAccessSignature ".Length..].Split('&')
            .Select(part => part.Split('=', 2)).Where(kv => kv.Length == 2).ToDictionary(kv => kv[0].Trim(), kv => kv[1]);
        // se is not read and sig must equal the stored key itself, whereas IoT Hub expects an
        // HMAC-SHA256 signature over the resource URI and expiry and rejects expired tokens.
        return store.Read("iothub.json", hub => fields.GetValueOrDefault("skn") == (string?)hub["registry"]?["keyName"]
            && fields.GetValueOrDefault("sig") == (string?)hub["registry"]?["key"]);
    }

    /// <summary>Device calls carry "SharedAccessSignature &lt;device primary key&gt;".</summary>
    private bool DeviceAllowed(string id, HttpRequest request) => store.Read("iothub.json", hub =>
        Devices(hub)[id]?["primaryKey"] is JToken key && request.Headers.Authorization.ToString() == "SharedAccessSignature " + (string?)key);

    private static IResult Unauthorized() => Reply.Json(new JObject { ["Message"] = "ErrorCode:IotHubUnauthorizedAccess;Unauthorized" }, 401);

    private static IResult DeviceNotFound(string id) => Reply.Json(new JObject { ["Message"] = $"ErrorCode:DeviceNotFound;Device '{id}' is not registered." }, 404);
}
