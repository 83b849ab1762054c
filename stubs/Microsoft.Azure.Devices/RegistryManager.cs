// Part of the stand-in for the Azure IoT Hub SDKs; the protocol is described in HubProtocol.cs.

using System.Net;
using Microsoft.Azure.Devices.Common.Exceptions;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices
{
    /// <summary>Registers, reads and removes device identities on the hub.</summary>
    public class RegistryManager : IDisposable
    {
        private readonly Uri _baseAddress;
        private readonly string _authorization;

        private RegistryManager(string hostName, string keyName, string key)
        {
            _baseAddress = HubEndpoint.BaseAddress(hostName);
            _authorization = $"SharedAccessSignature sr={hostName}&skn={keyName}&sig={key}";
        }

        /// <summary>Parses "HostName=...;SharedAccessKeyName=...;SharedAccessKey=...".</summary>
        public static RegistryManager CreateFromConnectionString(string connectionString)
        {
            ArgumentNullException.ThrowIfNull(connectionString);
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int equals = part.IndexOf('=');   // keys are base64 and may end in '='
                if (equals <= 0)
                {
                    throw new ArgumentException($"Malformed connection string part '{part}'.", nameof(connectionString));
                }
                parts[part[..equals].Trim()] = part[(equals + 1)..].Trim();
            }
            return new RegistryManager(Required(parts, "HostName"), Required(parts, "SharedAccessKeyName"), Required(parts, "SharedAccessKey"));
        }

        private static string Required(Dictionary<string, string> parts, string name) =>
            parts.TryGetValue(name, out string? value) && value.Length > 0
                ? value
                : throw new ArgumentException($"The connection string has no {name}.", "connectionString");

        /// <summary>Creates the device; throws <see cref="DeviceAlreadyExistsException"/> when it exists.</summary>
        public async Task<Device> AddDeviceAsync(Device device)
        {
            ArgumentNullException.ThrowIfNull(device);
            // Only the id is sent, so a key set on the device's Authentication is left out,
            // whereas the SDK sends the whole device and the hub then uses a key the caller chose.
            string body = new JObject { ["deviceId"] = device.Id }.ToString(Newtonsoft.Json.Formatting.None);
            using var request = HubEndpoint.Request(HttpMethod.Put, _baseAddress, "devices/" + HubEndpoint.Escape(device.Id), _authorization, body);
            using var response = await HubEndpoint.Http.SendAsync(request).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                throw new DeviceAlreadyExistsException(device.Id);
            }
            return await ReadDeviceAsync(response).ConfigureAwait(false);
        }

        /// <summary>Reads the device; a missing device (404) surfaces as HttpRequestException.</summary>
        public async Task<Device> GetDeviceAsync(string deviceId)
        {
            ArgumentNullException.ThrowIfNull(deviceId);
            using var request = HubEndpoint.Request(HttpMethod.Get, _baseAddress, "devices/" + HubEndpoint.Escape(deviceId), _authorization);
            using var response = await HubEndpoint.Http.SendAsync(request).ConfigureAwait(false);
            return await ReadDeviceAsync(response).ConfigureAwait(false);
        }

        public async Task RemoveDeviceAsync(string deviceId)
        {
            ArgumentNullException.ThrowIfNull(deviceId);
            using var request = HubEndpoint.Request(HttpMethod.Delete, _baseAddress, "devices/" + HubEndpoint.Escape(deviceId), _authorization);
            using var response = await HubEndpoint.Http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>Nothing of its own to release: requests go through the shared HttpClient.</summary>
        public void Dispose()
        {
        }

        private static async Task<Device> ReadDeviceAsync(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            JObject json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var device = new Device((string?)json["deviceId"] ?? throw new HttpRequestException("The hub answered a device without deviceId."));
            device.Authentication.SymmetricKey.PrimaryKey = (string?)json["primaryKey"];
            return device;
        }
    }

    /// <summary>A device identity in the hub's registry.</summary>
    public class Device
    {
        public Device(string id)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        public string Id { get; }

        public AuthenticationMechanism Authentication { get; } = new();
    }

    public class AuthenticationMechanism
    {
        public SymmetricKey SymmetricKey { get; } = new();
    }

    public class SymmetricKey
    {
        public string? PrimaryKey { get; set; }
    }
}

namespace Microsoft.Azure.Devices.Common.Exceptions
{
    /// <summary>The hub already has a device with this id (it answered 409).</summary>
    public class DeviceAlreadyExistsException : Exception
    {
        public DeviceAlreadyExistsException(string deviceId)
            : base($"A device with id '{deviceId}' already exists.")
        {
        }
    }
}
