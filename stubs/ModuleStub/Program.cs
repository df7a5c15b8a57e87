/*
 * STAND-IN for the RS-485 module (MBGW15, device type 1715, or BCMBUS, type 1702), which these
 * machines lack. It opens a pseudo-terminal, links its other end at the path it is given (a name
 * such as /dev/ttyUSB0 is found by the configurators' port scans) and answers the module's side of
 * the serial service protocol there: hello, the chunked settings requests, reboot with its silent
 * restart window and the firmware update commands. The 1715 settings live in the project's own
 * DemoTransport; the 1702 settings are kept here. Nothing of the real module's firmware is in it.
 *
 * Start: ModuleStub LINK [1715|1702] [--locked]   (--locked: the BCMBUS CFG switch is set)
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MbgwConfigurator;

/// <summary>
/// Main links the path to the slave end of a raw pseudo-terminal and removes that link on exit,
/// SIGTERM or SIGINT, but only while it still points there. It then polls the master end, feeds
/// each byte to Protocol.Parser, passes each complete frame to Module.Handle and writes back any
/// reply. Module keeps state across frames: commands 2 and 3 fill a request buffer tied to one
/// transaction, 4 computes the JSON answer once and 5 reads it in chunks. Commands 8, 9 and 10
/// build and CRC-check an image, and command 6 applies that image's version bytes. Failures reply
/// with the command ORed with 192 and an error code.
/// </summary>
internal static class Program
{
    [DllImport("libc", SetLastError = true)] private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr size);
    [DllImport("libc")] private static extern IntPtr ttyname(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);

    private static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: ModuleStub LINK [1715|1702] [--locked]"); return 2; }
        var link = args[0];
        var type = args.Length > 1 && args[1] == "1702" ? 1702 : 1715;
        if (openpty(out var master, out var slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
        { Console.Error.WriteLine("openpty failed: " + Marshal.GetLastWin32Error()); return 1; }
        var termios = new byte[256];
        tcgetattr(slave, termios); cfmakeraw(termios); tcsetattr(slave, 0, termios);
        var pts = Marshal.PtrToStringAnsi(ttyname(slave))!;
        if (File.Exists(link) || new FileInfo(link).LinkTarget != null) File.Delete(link);
        File.CreateSymbolicLink(link, pts);
        void Remove() { try { if (new FileInfo(link).LinkTarget == pts) File.Delete(link); } catch (IOException) { } }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Remove();
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => { Remove(); Environment.Exit(0); });
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => { Remove(); Environment.Exit(0); });
        var module = new Module(type, args.Contains("--locked"));
        Console.WriteLine($"Модуль {type} ждёт на {link} -> {pts}");
        var parser = new Protocol.Parser();
        var buffer = new byte[512];
        while (true)
        {
            var n = (int)read(master, buffer, buffer.Length);
            if (n <= 0) { Thread.Sleep(20); continue; }
            for (var i = 0; i < n; i++)
            {
                var frame = parser.Feed(buffer[i]);
                var reply = frame == null ? null : module.Handle(frame);
                if (reply != null) write(master, reply, reply.Length);
            }
        }
    }
}

/// <summary>The module's state and its answers to each service command.</summary>
internal sealed class Module(int type, bool locked)
{
    private readonly DemoTransport settings = new();
    private JsonObject bcmbus = BcmbusDefaults(locked);
    private readonly Stopwatch uptime = Stopwatch.StartNew();
    private DateTime silentUntil = DateTime.MinValue;
    private byte[] version = [1, 0, 26, 1];
    private byte[]? verified;
    private uint requestTx;
    private byte[] request = [];
    private byte[]? response;
    private byte[]? image;
    private int Capacity => type == 1715 ? 768 * 1024 : 256 * 1024;

    public byte[]? Handle(Frame frame)
    {
        if (DateTime.UtcNow < silentUntil) return null;
        try { return Reply(frame, frame.Command | 128, Answer(frame)); }
        catch (ModuleError error) { return Reply(frame, frame.Command | 192, [error.Code]); }
    }

    private static byte[] Reply(Frame frame, int command, byte[] data) => Protocol.Pack((byte)command, frame.Transaction, frame.Offset, data);

    private byte[] Answer(Frame frame)
    {
        var data = frame.Data;
        switch (frame.Command)
        {
            case 1:
                var hello = new byte[8];
                Protocol.Put16(hello, 0, type); Protocol.Put16(hello, 2, 16384); Protocol.Put16(hello, 4, 16384);
                hello[6] = 192; hello[7] = 1;
                return hello;
            case 2:
                if (data.Length != 2 || Protocol.U16(data, 0) > 16384) throw new ModuleError(3);
                requestTx = frame.Transaction; request = new byte[Protocol.U16(data, 0)]; response = null;
                return [];
            case 3:
                if (frame.Transaction != requestTx || frame.Offset + data.Length > request.Length) throw new ModuleError(3);
                Array.Copy(data, 0, request, frame.Offset, data.Length);
                return [];
            case 4:
                if (frame.Transaction != requestTx) throw new ModuleError(3);
                response ??= Encoding.UTF8.GetBytes(Api(Encoding.UTF8.GetString(request)));
                var length = new byte[2]; Protocol.Put16(length, 0, response.Length);
                return length;
            case 5:
                if (frame.Transaction != requestTx || response == null || frame.Offset >= response.Length) throw new ModuleError(3);
                return response.AsSpan(frame.Offset, Math.Min(Protocol.Chunk, response.Length - frame.Offset)).ToArray();
            case 6:
                // Answers, then stays silent while it restarts; a verified image becomes the version.
                silentUntil = DateTime.UtcNow.AddSeconds(2);
                uptime.Restart();
                if (verified != null) { version = verified; verified = null; }
                return [];
            case 7:
                var info = new byte[8];
                info[0] = 1; info[1] = (byte)(image != null ? 1 : 0);
                Protocol.Put16(info, 2, 160); BitConverter.GetBytes((uint)Capacity).CopyTo(info, 4);
                return info;
            case 12: case 11:
                image = null;
                return [];
            case 8:
                if (data.Length != 32) throw new ModuleError(5);
                var declared = BitConverter.ToUInt32(data, 0);
                if (declared < 32 || declared > Capacity) throw new ModuleError(5);
                image = new byte[declared]; data.CopyTo(image, 0); verified = null;
                return [];
            case 9:
                if (image == null || data.Length < 4) throw new ModuleError(5);
                var offset = BitConverter.ToUInt32(data, 0);
                if (offset + data.Length - 4 > image.Length) throw new ModuleError(5);
                Array.Copy(data, 4, image, offset, data.Length - 4);
                return [];
            case 10:
                if (image == null) throw new ModuleError(5);
                ushort crc = 0xFFFF;
                for (var i = 0; i < image.Length; i++)
                {
                    crc ^= i is 4 or 5 ? (byte)0 : image[i];
                    for (var bit = 0; bit < 8; bit++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
                var valid = image.Length >= 12 && crc == Protocol.U16(image, 4) && Protocol.U16(image, 6) == type;
                var copy = image; image = null;
                if (!valid) throw new ModuleError(6);
                verified = copy.AsSpan(8, 4).ToArray();
                return [];
            default:
                throw new ModuleError(1);
        }
    }

    private static string Error(string message) => new JsonObject { ["status"] = "error", ["message"] = message }.ToJsonString();

    private string Api(string text)
    {
        var parts = text.Split('\n', 3);
        if (parts.Length < 2) return Error("Некорректный запрос");
        string method = parts[0], path = parts[1], body = parts.Length > 2 ? parts[2] : "";
        return type == 1702 ? Bcmbus(method, path, body) : Mbgw(method, path, body);
    }

    private JsonObject Version(JsonObject target)
    {
        target["sw_major"] = version[0]; target["sw_minor"] = version[1]; target["sw_year"] = version[2]; target["sw_month"] = version[3];
        target["uptime"] = (long)uptime.Elapsed.TotalSeconds;
        return target;
    }

    private string Mbgw(string method, string path, string body)
    {
        var section = Regex.IsMatch(path, "^/api/(network|security|mbtcp/[0-4]|serial/[0-4](/poll-table)?)$");
        if (method == "GET" && path == "/api/status")
        {
            var status = JsonNode.Parse(settings.Request("GET", path, null))!.AsObject();
            status["device_name"] = "MBGW15"; status["reset_reason_str"] = "power-on";
            return Version(status).ToJsonString();
        }
        if (method == "GET" && section) return settings.Request("GET", path, null);
        if (method == "POST" && (section || path == "/api/save_config"))
        {
            var reply = JsonNode.Parse(settings.Request("POST", path, body == "" ? "{}" : body))!;
            return (string?)reply["status"] == "ok" ? "{\"status\":\"ok\"}" : reply.ToJsonString();
        }
        if (method == "POST" && path == "/api/system/reboot") return "{\"status\":\"ok\",\"service_reboot\":true}";
        return Error("Неизвестный запрос " + method + " " + path);
    }

    private static JsonObject BcmbusDefaults(bool locked) => new()
    {
        ["network"] = new JsonObject { ["hostname"] = "bcmbus", ["ip_method"] = "0", ["ip"] = new JsonArray(192, 168, 1, 110), ["subnet"] = new JsonArray(255, 255, 255, 0), ["gateway"] = new JsonArray(192, 168, 1, 1) },
        ["io"] = new JsonObject { ["io_timeout_enabled"] = 0, ["source_type"] = 1, ["timeout_ms"] = 1000 },
        ["security"] = new JsonObject { ["admin_user"] = "admin", ["auth_enabled"] = 0, ["wl_enabled"] = 0, ["wl"] = new JsonArray() },
        ["rtu"] = new JsonObject { ["baudRate"] = 19200, ["parity"] = 0, ["stopBits"] = 1, ["locked"] = locked ? 1 : 0 },
        ["modbus"] = new JsonObject { ["port"] = 502, ["timeout"] = 5000, ["max_connections"] = 4, ["num_connections"] = 0, ["clients"] = new JsonArray() }
    };

    private string Bcmbus(string method, string path, string body)
    {
        var endpoint = path.StartsWith("/api/bcmbus/") ? path["/api/bcmbus/".Length..] : "";
        var ok = "{\"result\":\"OK\"}";
        if (method == "GET")
        {
            if (endpoint == "read_config") return bcmbus.ToJsonString();
            if (endpoint == "devices_json")
                return new JsonObject { ["0"] = Version(new JsonObject { ["model"] = "BCMBUS", ["hw_type"] = 1702 }) }.ToJsonString();
            if (endpoint == "auth_status")
                return new JsonObject { ["auth_enabled"] = bcmbus["security"]!["auth_enabled"]!.DeepClone(), ["authenticated"] = true }.ToJsonString();
            var io = Regex.Match(endpoint, "^io_json/([0-9]{1,2})$");
            if (io.Success)
                return new JsonObject { ["module"] = int.Parse(io.Groups[1].Value), ["inputs"] = new JsonArray(0, 0, 0, 0), ["outputs"] = new JsonArray(0, 0, 0, 0) }.ToJsonString();
            var table = Regex.Match(endpoint, "^(config_)?table/([A-Za-z0-9_]{1,31})$");
            if (table.Success) return new JsonObject { ["name"] = table.Groups[2].Value, ["rows"] = new JsonArray() }.ToJsonString();
        }
        else if (method == "POST")
        {
            if (endpoint == "write_config")
            {
                var changes = JsonNode.Parse(body) as JsonObject;
                if (changes == null) return "{\"error\":\"bad config\"}";
                foreach (var (name, part) in changes)
                    if (bcmbus[name] is JsonObject target && part is JsonObject values)
                        foreach (var (key, value) in values)
                            if (key != "admin_pass") target[key] = value?.DeepClone();
                return "{\"status\":\"OK\"}";
            }
            if (endpoint is "modules_ref_save" or "device_reset") return ok;
            if (endpoint == "factory_reset") { bcmbus = BcmbusDefaults((int)bcmbus["rtu"]!["locked"]! == 1); return ok; }
        }
        return Error("Неизвестный запрос " + method + " " + path);
    }
}

internal sealed class ModuleError(byte code) : Exception
{
    public readonly byte Code = code;
}
