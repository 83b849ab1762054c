// Stand-in for the printers (devices that can't be had here): the network printer's TCP services
// on port 9510 (JSON UI commands), 9520 (bulk data) and 9530 (panel APK update).

using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PrinterStandIn;

public static class TcpServices
{
    // TCP 9510: answers each framed JSON command until the hub closes.
    public static void Ui(Store store, Printer p, NetworkStream stream)
    {
        stream.ReadTimeout = 30000;
        while (Wire.ReadMessage(stream) is byte[] body) stream.Write(Wire.Frame(UiCommands.Handle(store, p, body, "ui")));
    }

    // TCP 9520: stores every byte until the hub closes, then notifies the hub.
    public static void Bulk(Store store, Printer p, NetworkStream stream)
    {
        stream.ReadTimeout = 30000;
        string folder = Path.Combine(store.Folder, "bulk", p.MachineId);
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'") + ".bin");
        long received;
        using (FileStream output = File.Create(file))
        {
            stream.CopyTo(output);
            received = output.Length;
        }
        Log.Write(p.MachineId, $"bulk received {received} bytes -> {Path.GetRelativePath(store.Folder, file)}");
        Notifier.Send(p, new JObject { ["type"] = "bulk", ["received"] = received });
    }

    // TCP 9530: {"type":"panel","size":N} then N raw bytes; progress replies as they arrive, then
    // status 2 (UPDATE_SUCCESS), -5 (ERROR_COM_RECV_DATA: fewer bytes) or -1 (ERROR_DATA: bad header).
    public static void Panel(Store store, Printer p, NetworkStream stream)
    {
        stream.ReadTimeout = 10000;
        void Reply(JObject message) => stream.Write(Wire.Frame(message));
        if (Wire.ReadMessage(stream) is not byte[] body) return;
        long size = -1;
        try
        {
            JObject header = JObject.Parse(Encoding.UTF8.GetString(body));
            if ((string?)header["type"] == "panel") size = header["size"]?.ToObject<long>() ?? -1;
        }
        catch (Exception)
        {
            // Not JSON, or a size that is not a number: a bad header.
        }
        if (size < 0)
        {
            Log.Write(p.MachineId, "panel bad header -> status -1");
            Reply(new JObject { ["status"] = -1 });
            return;
        }
        string file = Path.Combine(store.Folder, "panel", p.MachineId + ".apk");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        long received = 0;
        int progress = -1;
        using (FileStream output = File.Create(file + ".part"))
        {
            byte[] buffer = new byte[64 * 1024];
            for (int read; received < size; received += read)
            {
                try
                {
                    read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, size - received));
                }
                catch (IOException)
                {
                    read = 0;   // the hub stopped sending (read timeout)
                }
                if (read == 0) break;
                output.Write(buffer, 0, read);
                if ((received + read) * 100 / size != progress)
                {
                    progress = (int)((received + read) * 100 / size);
                    Reply(new JObject { ["status"] = 1, ["progress"] = progress });
                }
            }
        }
        if (received < size)
        {
            File.Delete(file + ".part");
            Log.Write(p.MachineId, $"panel received {received} of {size} bytes -> status -5");
            Reply(new JObject { ["status"] = -5 });
            return;
        }
        File.Move(file + ".part", file, true);
        Log.Write(p.MachineId, $"panel received {size} bytes -> {Path.GetRelativePath(store.Folder, file)}, status 2");
        Reply(new JObject { ["status"] = 2 });
    }
}
