// Stand-in plug-in: outside code the cloud distributes (the network printer search DLL), written
// here so the hub can be run against the printer stand-in (stubs/PrinterStandIn).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BrivaVo.EVLEBEXPrinterSearch
{
    /// <summary>
    /// A printer found on the network. DLLManager and EventScheduler read these properties by
    /// reflection; the strings are never null.
    /// </summary>
    public class PrinterInfo
    {
        public string Machineid { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string DllName { get; set; } = string.Empty;
        public IPAddress Address { get; set; } = IPAddress.Any;
    }

    /// <summary>
    /// Finds printers by asking them {"type":"identify"} on their JSON UI command port (TCP 9510:
    /// both ways a 4-byte big-endian length, then UTF-8 JSON). The reply
    /// {"result":true,"machineid","version","dllname",...} describes the printer.
    /// SearchPrinter stands in for mDNS discovery: it asks every address of the IPv4 range in the
    /// setting CONNECTHUB_PRINTER_SEARCH ("first-last", default "127.0.0.2-127.0.0.20") at once.
    /// </summary>
    public static class PrinterSearcher
    {
        public const int PORT = 9510;
        public const string RANGE_SETTING = "CONNECTHUB_PRINTER_SEARCH";
        public const string DEFAULT_RANGE = "127.0.0.2-127.0.0.20";
        // A range is cut to this many addresses, so a mistyped setting can't open thousands of sockets.
        private const int MAX_ADDRESSES = 1024;
        private const int SEARCH_TIMEOUT_MS = 500;
        private const int INFO_TIMEOUT_MS = 1000;

        /// <summary>
        /// The printers that answered, in address order (PrinterInfo objects).
        /// </summary>
        public static async Task<List<object>> SearchPrinter()
        {
            List<IPAddress> addresses = GetSearchRange();
            PrinterInfo?[] found = await Task.WhenAll(addresses.Select(address => Identify(address, SEARCH_TIMEOUT_MS)));
            return found.Where(info => info != null).Cast<object>().ToList();
        }

        /// <summary>
        /// Asks one address (1 s timeout). False when nothing answered there; info then holds
        /// only the address.
        /// </summary>
        public static bool SearchPrinterInfo(IPAddress address, out PrinterInfo info)
        {
            // Run on the pool so that a caller on the UI thread can't deadlock on the await.
            PrinterInfo? found = address == null ? null : Task.Run(() => Identify(address, INFO_TIMEOUT_MS)).GetAwaiter().GetResult();
            info = found ?? new PrinterInfo { Address = address ?? IPAddress.Any };
            return found != null;
        }

        /// <summary>
        /// The addresses of the setting's range; the default range when it is unset or unreadable.
        /// </summary>
        private static List<IPAddress> GetSearchRange()
        {
            string setting = Environment.GetEnvironmentVariable(RANGE_SETTING) ?? string.Empty;
            return ParseRange(setting) ?? ParseRange(DEFAULT_RANGE)!;
        }

        private static List<IPAddress>? ParseRange(string range)
        {
            string[] parts = range.Split('-', StringSplitOptions.TrimEntries);
            if (parts.Length is < 1 or > 2
                || !IPAddress.TryParse(parts[0], out IPAddress? first) || first.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }
            IPAddress? last = first;
            if (parts.Length == 2 && (!IPAddress.TryParse(parts[1], out last) || last.AddressFamily != AddressFamily.InterNetwork))
            {
                return null;
            }
            uint start = BinaryPrimitives.ReadUInt32BigEndian(first.GetAddressBytes());
            uint end = BinaryPrimitives.ReadUInt32BigEndian(last!.GetAddressBytes());
            if (end < start)
            {
                return null;
            }
            List<IPAddress> addresses = new List<IPAddress>();
            for (ulong value = start; value <= end && addresses.Count < MAX_ADDRESSES; value++)
            {
                byte[] bytes = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)value);
                addresses.Add(new IPAddress(bytes));
            }
            return addresses;
        }

        /// <summary>
        /// The identify exchange with one address within timeoutMs; null when there is no printer
        /// (no connection, no or bad reply, result not true or no machine id).
        /// </summary>
        private static async Task<PrinterInfo?> Identify(IPAddress address, int timeoutMs)
        {
            try
            {
                using CancellationTokenSource cts = new CancellationTokenSource(timeoutMs);
                using TcpClient tcp = new TcpClient(address.AddressFamily);
                await tcp.ConnectAsync(address, PORT, cts.Token);
                NetworkStream stream = tcp.GetStream();

                byte[] body = Encoding.UTF8.GetBytes("{\"type\":\"identify\"}");
                byte[] header = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
                await stream.WriteAsync(header, cts.Token);
                await stream.WriteAsync(body, cts.Token);

                await stream.ReadExactlyAsync(header, cts.Token);
                int length = BinaryPrimitives.ReadInt32BigEndian(header);
                if (length <= 0 || length > 1024 * 1024)
                {
                    return null;
                }
                byte[] reply = new byte[length];
                await stream.ReadExactlyAsync(reply, cts.Token);

                if (JsonNode.Parse(reply) is not JsonObject json || json["result"]?.GetValue<bool>() != true)
                {
                    return null;
                }
                string machineid = json["machineid"]?.ToString() ?? string.Empty;
                if (machineid.Length == 0)
                {
                    return null;
                }
                return new PrinterInfo
                {
                    Machineid = machineid,
                    Version = json["version"]?.ToString() ?? string.Empty,
                    DllName = json["dllname"]?.ToString() ?? string.Empty,
                    Address = address,
                };
            }
            catch (Exception)
            {
                // Refused, unreachable, timed out, closed, or not JSON: no printer there.
                return null;
            }
        }
    }
}
