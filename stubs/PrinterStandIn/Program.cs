// Stand-in for the printers the hub drives (devices that can't be had here): two network printers
// and one USB printer with real state, speaking the protocols of the hub's senders.
//
// Run: dotnet run --project stubs/PrinterStandIn -- <dataFolder>
// Prints "PrinterStandIn ready" once every listener is up, then one line per request/notification.
// Exits non-zero when a listener cannot be bound.
//
// Protocol summary (the coordinator's contract, condensed):
// Printers (<data>/printers.json, seeded when missing; all state persists there):
//   SIM-0001 network 127.0.0.2 "SV-100" SN0001 fw 1.0.0; SIM-0002 network 127.0.0.3 "SV-200" SN0002
//   fw 1.1.0; SIM-0003 USB "SV-300" SN0003 fw 1.0.0 driver "StandIn SV-300 Driver". All: dllname
//   "StandInPrinter.dll", version "1.0.0". Parameters: machineid, model, serial, firmware,
//   state idle|printing|paused, error, ink {C,M,Y,K}, sleep {enable,minutes}, language,
//   ipconfig {dhcp,address}. Settable: sleep, language, ipconfig (also as a path "sleep/minutes").
// Each network printer listens on its own address:
//   TCP 9500 frames: 03, len(2 BE) = argument+4, ack(0 = ACK, else NAK), cmd(2 BE), type, argument,
//     checksum = ~(byte sum), so a frame sums to 0xFF. In a reply, type 0x02 would mean busy.
//     type 0x00 with an argument = SET (store it in the register of cmd, ACK empty);
//     type 0x00 without = REQ (ACK with the register's bytes, empty if never set).
//     type 0x01 = GET: 0x0002 endian check -> 00 00 12 34 (big endian); 0x0001 -> 8 status bytes;
//     0x0003 -> the data of the last type-0x00 command; others -> the register's bytes (zeros of
//     the asked size if never set). Status after a type-0x00 command: bytes 4-7 one big-endian
//     word, size in its high byte (4), flags in its low byte (7); the first poll says busy (0x40),
//     then the size when it fits a byte (read with 0x0003), else the flag 0x20 (stream).
//     Stream: each request frame 03 00 01 01 FA gets a block 03 len(2) 00 payload(len-1) sum;
//     a block of length 1 ends the stream. Any other type, a bad frame or checksum: NAK.
//   TCP 9510 JSON UI commands, both ways a 4-byte BE length + UTF-8 JSON:
//     identify -> {result,machineid,version,dllname,model,serial,firmware}; get -> {result,parameters};
//     set {key,value} -> {result,parameters} | {result:false,reason:-2};
//     operation {argument:{operation:pause|resume|cancel|print}} -> {result,parameters} | reason -3;
//     svmode_protect {term,enable} -> {result,term,enable}; service_request {argument} -> {result}
//     (kept in the state); unknown type -> reason -1.
//   TCP 9520 bulk: raw bytes until the hub closes -> <data>/bulk/<machineid>/<UTC stamp>.bin, then
//     the notification {"type":"bulk","received":N}.
//   TCP 9530 panel APK: {"type":"panel","size":N} (9510 framing), then N raw bytes; answers
//     {"status":1,"progress":p} as data arrives, {"status":2} at the end, {"status":-5} when fewer
//     bytes arrive, {"status":-1} for a bad header. Stored as <data>/panel/<machineid>.apk.
//   UDP 161 SNMP v1/v2c, Get and Set: community "public" read-only, "private" read-write, any other
//     gets no answer. sysDescr 1.3.6.1.2.1.1.1.0 "<model> <firmware>", sysContact .1.4.0 (rw),
//     sysName .1.5.0 = machineid, sysLocation .1.6.0 (rw), hrPrinterStatus 1.3.6.1.2.1.25.3.5.1.1.1
//     (3 idle, 4 printing, 1 other), serial 1.3.6.1.2.1.43.5.1.1.17.1. Unknown OID: v2c noSuchObject,
//     v1 noSuchName(2). Set of a read-only OID: v2c notWritable(17), v1 readOnly(4).
//   UDP notifications from the printer's address to <CONNECTHUB_HUB_ADDRESS, default 127.0.0.1>:9500:
//     {"type":"status","parameters":{changed}} after a set or operation, {"type":"bulk",...} above.
// USB printer: a raw pseudo-terminal; <data>/usb/SIM-0003/ holds lp (symlink to the pty slave, the
//   printer's symbol), ieee1284_id, driver and info.json. Over the pty it speaks the 9510 framing.

using System.Net;
using System.Net.Sockets;
using PrinterStandIn;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: PrinterStandIn <dataFolder>");
    return 2;
}
string? hubText = Environment.GetEnvironmentVariable("CONNECTHUB_HUB_ADDRESS");
if (!IPAddress.TryParse(string.IsNullOrEmpty(hubText) ? "127.0.0.1" : hubText, out IPAddress? hub))
{
    Console.Error.WriteLine($"PrinterStandIn: CONNECTHUB_HUB_ADDRESS is not an IP address: {hubText}");
    return 2;
}
Notifier.Hub = new IPEndPoint(hub, 9500);

Store store;
try
{
    store = new Store(args[0]);
    foreach (Printer p in store.Printers)
    {
        if (p.IsUsb)
        {
            UsbPrinter.Start(store, p);
            continue;
        }
        Listen(p, 9500, stream => new FrameSession(store, p).Run(stream));
        Listen(p, 9510, stream => TcpServices.Ui(store, p, stream));
        Listen(p, 9520, stream => TcpServices.Bulk(store, p, stream));
        Listen(p, 9530, stream => TcpServices.Panel(store, p, stream));
        Snmp.Start(store, p);
    }
}
catch (Exception ex)
{
    Console.Error.WriteLine($"PrinterStandIn: cannot start: {ex.Message}");
    return 1;
}

Console.WriteLine("PrinterStandIn ready");
await Task.Delay(Timeout.Infinite);
return 0;

// Binds now (so that a failure stops the start), then accepts connections, each on its own task.
static void Listen(Printer p, int port, Action<NetworkStream> handler)
{
    TcpListener listener = new TcpListener(p.Address, port);
    try
    {
        listener.Start();
    }
    catch (SocketException ex)
    {
        throw new Exception($"{p.MachineId}: TCP {p.Address}:{port}: {ex.Message}", ex);
    }
    _ = Task.Run(async () =>
    {
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(p, port, client, handler));
        }
    });
}

static void Serve(Printer p, int port, TcpClient client, Action<NetworkStream> handler)
{
    using (client)
    {
        try
        {
            handler(client.GetStream());
        }
        catch (Exception ex)
        {
            Log.Write(p.MachineId, $"tcp {port}: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
