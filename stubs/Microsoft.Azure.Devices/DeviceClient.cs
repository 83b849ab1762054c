// Part of the stand-in for the Azure IoT Hub SDKs; the protocol is described in HubProtocol.cs.

using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Client
{
    /// <summary>The transport the hub asks for; the stand-in always uses HTTPS and ignores it.</summary>
    public enum TransportType
    {
        /// <summary>
        /// Only Mqtt is defined here; the SDK's TransportType also has Amqp, Http1 and the
        /// WebSocket-only and TCP-only variants of Amqp and Mqtt.
        /// </summary>
        Mqtt,
    }

    /// <summary>How a device client proves its identity to the hub.</summary>
    public interface IAuthenticationMethod
    {
    }

    /// <summary>Authenticates with a device id and the device's symmetric key from the registry.</summary>
    public class DeviceAuthenticationWithRegistrySymmetricKey : IAuthenticationMethod
    {
        public DeviceAuthenticationWithRegistrySymmetricKey(string deviceId, string key)
        {
            DeviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string DeviceId { get; }

        public string Key { get; }
    }

    /// <summary>A direct method call sent by the hub to this device.</summary>
    public class MethodRequest
    {
        /// <summary>Takes the method's name as the SDK's constructor does; nothing reads it back.</summary>
        public MethodRequest(string name, byte[]? data = null)
        {
            Data = data ?? Array.Empty<byte>();
        }

        public byte[] Data { get; }

        public string DataAsJson => Encoding.UTF8.GetString(Data);
    }

    /// <summary>The device's answer to a direct method call.</summary>
    public class MethodResponse
    {
        public MethodResponse(byte[] result, int status)
        {
            Result = result;
            Status = status;
        }

        public byte[] Result { get; }

        public int Status { get; }

        public string? ResultAsJson => Result == null ? null : Encoding.UTF8.GetString(Result);
    }

    public delegate Task<MethodResponse> MethodCallback(MethodRequest methodRequest, object? userContext);

    /// <summary>A device's connection to the hub: reported properties and direct methods.</summary>
    public sealed class DeviceClient : IAsyncDisposable
    {
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

        private readonly Uri _baseAddress;
        private readonly string _deviceId;
        private readonly string _authorization;
        private readonly ConcurrentDictionary<string, (MethodCallback Handler, object? Context)> _handlers = new();
        private readonly CancellationTokenSource _stop = new();
        private readonly object _gate = new();
        private Task? _pollLoop;
        private bool _disposed;

        private DeviceClient(string hostName, DeviceAuthenticationWithRegistrySymmetricKey auth)
        {
            _baseAddress = HubEndpoint.BaseAddress(hostName);
            _deviceId = auth.DeviceId;
            _authorization = "SharedAccessSignature " + auth.Key;
        }

        public static DeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod, TransportType transportType)
        {
            ArgumentException.ThrowIfNullOrEmpty(hostname);
            // The SDK also takes other authentication methods, such as token-based and X.509 ones;
            // this stub takes only the registry symmetric key and throws ArgumentException for any
            // other.
            if (authenticationMethod is not DeviceAuthenticationWithRegistrySymmetricKey auth)
            {
                throw new ArgumentException("Only DeviceAuthenticationWithRegistrySymmetricKey is supported.", nameof(authenticationMethod));
            }
            return new DeviceClient(hostname, auth);
        }

        public async Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties)
        {
            ArgumentNullException.ThrowIfNull(reportedProperties);
            ObjectDisposedException.ThrowIf(_disposed, this);
            using var request = HubEndpoint.Request(HttpMethod.Patch, _baseAddress,
                $"twins/{HubEndpoint.Escape(_deviceId)}/properties/reported", _authorization, reportedProperties.ToJson());
            using var response = await HubEndpoint.Http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>Registers the handler for a method name.</summary>
        public Task SetMethodHandlerAsync(string methodName, MethodCallback methodHandler, object? userContext)
        {
            ArgumentNullException.ThrowIfNull(methodName);
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // A null handler is stored like any other, whereas in the SDK a null handler
                // removes the registration; here a call for that name then throws inside
                // DispatchAsync and is answered with status 500.
                _handlers[methodName] = (methodHandler, userContext);
                _pollLoop ??= Task.Run(() => PollAsync(_stop.Token));
            }
            return Task.CompletedTask;
        }

        private async Task PollAsync(CancellationToken stop)
        {
            string pendingPath = $"devices/{HubEndpoint.Escape(_deviceId)}/methods/pending";
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    using var request = HubEndpoint.Request(HttpMethod.Get, _baseAddress, pendingPath, _authorization);
                    using var response = await HubEndpoint.Http.SendAsync(request, stop).ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        continue;
                    }
                    response.EnsureSuccessStatusCode();
                    JObject call = JObject.Parse(await response.Content.ReadAsStringAsync(stop).ConfigureAwait(false));
                    // Handlers may take long; keep polling while this one runs.
                    _ = Task.Run(() => DispatchAsync(call, stop), CancellationToken.None);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception)
                {
                    // Hub unreachable or answered badly: try again a little later (or stop).
                    await Task.WhenAny(Task.Delay(RetryDelay, stop)).ConfigureAwait(false);
                }
            }
        }

        private async Task DispatchAsync(JObject call, CancellationToken stop)
        {
            string requestId = (string?)call["requestId"] ?? string.Empty;
            string methodName = (string?)call["methodName"] ?? string.Empty;
            JToken payload = call["payload"] ?? JValue.CreateNull();
            var methodRequest = new MethodRequest(methodName, Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));

            int status;
            JToken resultPayload;
            if (!_handlers.TryGetValue(methodName, out var registration))
            {
                (status, resultPayload) = (501, JValue.CreateNull());
            }
            else
            {
                try
                {
                    MethodResponse methodResponse = await registration.Handler(methodRequest, registration.Context).ConfigureAwait(false);
                    (status, resultPayload) = (methodResponse.Status, ToPayload(methodResponse.ResultAsJson));
                }
                catch (Exception ex)
                {
                    (status, resultPayload) = (500, new JValue(ex.Message));
                }
            }

            try
            {
                string body = new JObject { ["status"] = status, ["payload"] = resultPayload }.ToString(Formatting.None);
                using var request = HubEndpoint.Request(HttpMethod.Post, _baseAddress,
                    $"devices/{HubEndpoint.Escape(_deviceId)}/methods/{HubEndpoint.Escape(requestId)}/response", _authorization, body);
                using var response = await HubEndpoint.Http.SendAsync(request, stop).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The hub's caller times out on its own; nothing more to do here.
            }
        }

        private static JToken ToPayload(string? resultJson)
        {
            if (string.IsNullOrWhiteSpace(resultJson))
            {
                return JValue.CreateNull();
            }
            try
            {
                return JToken.Parse(resultJson);
            }
            catch (JsonReaderException)
            {
                return new JValue(resultJson);
            }
        }

        public async ValueTask DisposeAsync()
        {
            Task? loop;
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                loop = _pollLoop;
            }
            _stop.Cancel();
            if (loop != null)
            {
                await loop.ConfigureAwait(false);
            }
            _stop.Dispose();
        }
    }
}
