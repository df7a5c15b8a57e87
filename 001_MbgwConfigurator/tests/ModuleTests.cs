/*
 * Runs the jobs that need a module against a ModuleStandIn process on a pseudo-terminal. They
 * cover the greeting and type check, settings read and saved through LocalServer, reboot and link
 * probing, firmware upload, the BCMBUS config endpoints and a link that falls silent. Each test
 * starts its own process, transport and server and disposes them in reverse order through using
 * declarations. Tests that go through the server call Desktop first, so later requests carry the
 * connection revision.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Xunit;

namespace MbgwConfigurator.Tests;

/// <summary>
/// The jobs that need the module, through ComChannel and SerialTransport on the stand-in's
/// pseudo-terminal and LocalServer over HTTP where a page would call it.
/// </summary>
public class ModuleTests
{
    /// <summary>
    /// Polls every 500 ms until done accepts the value or the limit passes. It returns the last
    /// value either way, so a timeout shows up as a failed assertion on that value.
    /// </summary>
    private static async Task<JsonElement> Until(Func<Task<JsonElement>> read, Func<JsonElement, bool> done, int seconds = 60)
    {
        for (var wait = Stopwatch.StartNew(); ; await Task.Delay(500))
        {
            var value = await read();
            if (done(value) || wait.Elapsed.TotalSeconds > seconds) return value;
        }
    }

    [Fact]
    public void ConnectGreetsTheModuleAndRefusesTheOtherType()
    {
        using var module = new ModuleStandIn(1715);
        using (var transport = module.Connect(1715))
        {
            Assert.Equal(1715, transport.DeviceType);
            Assert.False(transport.IsBcmbus);
        }
        // The process still runs as type 1715, so expecting 1702 makes the greeting throw an
        // IOException with that message prefix.
        var error = Assert.Throws<IOException>(() => module.Connect(1702));
        Assert.StartsWith("Подключено другое устройство", error.Message);
    }

    [Fact]
    public async Task SettingsAreReadAndSavedThroughTheServer()
    {
        using var module = new ModuleStandIn(1715);
        using var transport = module.Connect(1715);
        using var server = new LocalServer(transport, _ => { }, false, module.Link);
        using var http = new Http(server);
        await http.Desktop();
        var snapshot = (await http.Get("/api/desktop/config-snapshot")).Json.GetProperty("snapshot");
        var serial = snapshot.GetProperty("sections").GetProperty("/api/serial/0").Clone();
        // The section must exceed 192 characters, which is more than Protocol.Pack accepts as data
        // in one frame: 193 bytes throws in RulesTests.
        Assert.True(serial.GetRawText().Length > 192);
        // The whole section is sent back with only baudrate changed.
        var changed = JsonSerializer.Deserialize<Dictionary<string, object>>(serial.GetRawText())!;
        changed["baudrate"] = 9600;
        var save = await http.Post("/api/desktop/config", new { revision = snapshot.GetProperty("revision").GetInt32(), requests = new[] { new { path = "/api/serial/0", data = changed } } });
        Assert.Equal(HttpStatusCode.OK, save.Code);
        var next = (await http.Get("/api/desktop/config-snapshot")).Json.GetProperty("snapshot");
        Assert.Equal(9600, next.GetProperty("sections").GetProperty("/api/serial/0").GetProperty("baudrate").GetInt32());
        var status = (await http.Get("/api/status")).Json;
        // The firmware version is built from four status fields joined with dots.
        Assert.Equal("1.0.26.1", string.Join(".", new[] { "sw_major", "sw_minor", "sw_year", "sw_month" }.Select(k => status.GetProperty(k).GetInt32())));
    }

    [Fact]
    public async Task RebootFromAPageOpensTheRestartWindow()
    {
        using var module = new ModuleStandIn(1715);
        using var transport = module.Connect(1715);
        using var server = new LocalServer(transport, _ => { }, false, module.Link);
        using var http = new Http(server);
        await http.Desktop();
        await http.Get("/api/status");
        var reboot = await http.Post("/api/system/reboot", new { });
        Assert.Equal(HttpStatusCode.OK, reboot.Code);
        Assert.True(reboot.Json.GetProperty("service_reboot").GetBoolean());
        // Straight after the reboot answer, the first probe reports Restarting rather than Lost.
        Assert.Equal(LinkProbe.Restarting, transport.ProbeConnection());
        var probe = LinkProbe.Restarting;
        // Probes every 300 ms for at most 15 s until the link is Alive again.
        for (var wait = Stopwatch.StartNew(); probe != LinkProbe.Alive && wait.ElapsedMilliseconds < 15000; Thread.Sleep(300))
            probe = transport.ProbeConnection();
        Assert.Equal(LinkProbe.Alive, probe);
        // An uptime under 10 shows the module actually started again.
        Assert.True((await http.Get("/api/status")).Json.GetProperty("uptime").GetInt64() < 10);
    }

    /// <summary>An image that this copy's ValidateFirmware accepts for type 1715.</summary>
    private static byte[] Image(byte[] version)
    {
        var image = new byte[4096];
        BitConverter.GetBytes((uint)image.Length).CopyTo(image, 0);
        Protocol.Put16(image, 6, 1715);
        version.CopyTo(image, 8);
        BitConverter.GetBytes(0x20010000u).CopyTo(image, 1024);
        BitConverter.GetBytes(0x080F0401u).CopyTo(image, 1028);
        for (var i = 1032; i < image.Length; i++) image[i] = (byte)i;
        // CRC-16/MODBUS (start 0xFFFF, reflected polynomial 0xA001) over the whole image. Bytes 4
        // and 5 count as zero, so the checksum field does not feed into its own value.
        ushort crc = 0xFFFF;
        for (var i = 0; i < image.Length; i++)
        {
            crc ^= i is 4 or 5 ? (byte)0 : image[i];
            for (var bit = 0; bit < 8; bit++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        Protocol.Put16(image, 4, crc);
        return image;
    }

    [Fact]
    public async Task FirmwareUpdateRunsToTheNewVersion()
    {
        using var module = new ModuleStandIn(1715);
        using var transport = module.Connect(1715);
        using var server = new LocalServer(transport, _ => { }, false, module.Link);
        using var http = new Http(server);
        await http.Desktop();
        Assert.True((await http.Get("/api/desktop/firmware")).Json.GetProperty("supported").GetBoolean());

        var bad = Image([2, 1, 26, 12]);
        // Flipping one bit after the CRC was written breaks the checksum, and the server refuses
        // the upload with 400.
        bad[2000] ^= 1;
        var refused = await http.Send(HttpMethod.Post, "/api/desktop/firmware", bytes: bad);
        Assert.Equal(HttpStatusCode.BadRequest, refused.Code);
        Assert.Contains("контрольная сумма", refused.Json.GetProperty("message").GetString());

        // A valid image is accepted with 202 and the update runs on its own. The state is then
        // polled until the phase is complete or error.
        var started = await http.Send(HttpMethod.Post, "/api/desktop/firmware", bytes: Image([2, 1, 26, 12]));
        Assert.Equal(HttpStatusCode.Accepted, started.Code);
        var phases = new HashSet<string>();
        var last = await Until(async () => (await http.Get("/api/desktop/firmware")).Json,
            state =>
            {
                var phase = state.GetProperty("phase").GetString()!;
                phases.Add(phase);
                return phase is "complete" or "error";
            });
        Assert.Equal("complete", last.GetProperty("phase").GetString());
        Assert.Contains("2.1.26.12", last.GetProperty("message").GetString());
        // Every phase seen is collected, and the update must have passed through restarting.
        Assert.Contains("restarting", phases);
    }

    [Fact]
    public async Task SecondModuleTypeReadsWritesRefusesLockedLineAndResets()
    {
        // locked adds --locked to the process arguments. Later in this test, a write that changes
        // rtu.baudRate is expected to get 409.
        using var module = new ModuleStandIn(1702, locked: true);
        using var transport = module.Connect(1702);
        Assert.True(transport.IsBcmbus);
        using var server = new LocalServer(transport, _ => { }, false, module.Link);
        // For a BCMBUS transport the start URL points to the bcmbus page instead of settings.html.
        Assert.Contains("/bcmbus/index.html#mbgw=", server.StartUrl);
        using var http = new Http(server);
        Assert.Equal("BCMBUS", (await http.Desktop()).GetProperty("model").GetString());

        async Task<Dictionary<string, Dictionary<string, object>>> Read() =>
            JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, object>>>((await http.Get("/api/bcmbus/read_config")).Text)!;
        var config = await Read();
        Assert.Equal("bcmbus", config["network"]["hostname"].ToString());
        config["network"]["hostname"] = "line-2";
        Assert.Equal(HttpStatusCode.OK, (await http.Post("/api/bcmbus/write_config", config)).Code);

        config = await Read();
        Assert.Equal("line-2", config["network"]["hostname"].ToString());
        config["rtu"]["baudRate"] = 9600;
        var locked = await http.Post("/api/bcmbus/write_config", config);
        Assert.Equal(HttpStatusCode.Conflict, locked.Code);
        Assert.Contains("CFG", locked.Json.GetProperty("message").GetString());

        await Read();
        Assert.Equal("OK", (await http.Post("/api/bcmbus/factory_reset", new { })).Json.GetProperty("result").GetString());
        Assert.Equal("bcmbus", (await Read())["network"]["hostname"].ToString());
        // On this module type /api/status answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.Get("/api/status")).Code);
    }

    [Fact]
    public void MonitorSeesTheLinkAliveThenLost()
    {
        using var module = new ModuleStandIn(1715);
        using var transport = module.Connect(1715);
        Assert.Equal(LinkProbe.Alive, transport.ProbeConnection());
        // Stop suspends the process with SIGSTOP, so the port stays open but nothing answers.
        // After a second the probe reports Lost.
        module.Stop();
        Thread.Sleep(1000);
        Assert.Equal(LinkProbe.Lost, transport.ProbeConnection());
    }
}
