using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace MbgwConfigurator.Tests
{
    /// <summary>
    /// Starts the module stand-in as the README does, on a pseudo-terminal linked under /dev where
    /// SerialPort.GetPortNames() finds it, and stops it at the end.
    /// </summary>
    sealed class ModuleStandIn : IDisposable
    {
        readonly Process process;
        public readonly string Link = "/dev/ttyUSB" + new Random().Next(100, 999);
        public ModuleStandIn(int type)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // When several build outputs hold ModuleStub.dll, the most recently written one is
            // used. First throws if none is found.
            var program = Directory.GetFiles(Path.Combine(root, "stubs", "ModuleStub", "bin"), "ModuleStub.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            process = Process.Start(new ProcessStartInfo("dotnet", program + " " + Link + " " + type) { UseShellExecute = false, RedirectStandardOutput = true });
            for (var wait = Stopwatch.StartNew(); !File.Exists(Link); Thread.Sleep(50))
                if (wait.ElapsedMilliseconds > 20000 || process.HasExited) throw new IOException("Заглушка модуля не запустилась");
        }
        /// <summary>
        /// Deleting the link after the kill means no stale /dev entry is left for a later port
        /// listing.
        /// </summary>
        public void Dispose() { process.Kill(); process.WaitForExit(); if (File.Exists(Link)) File.Delete(Link); }
    }

    public class WindowsEditionTests
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>Calls LocalServer as the pages do: session token and connection revision.</summary>
        sealed class Http : IDisposable
        {
            readonly HttpClient client; readonly string token; string connection, config;
            public Http(LocalServer server)
            {
                client = new HttpClient { BaseAddress = new Uri(server.Origin), Timeout = TimeSpan.FromSeconds(120) };
                // The session token is whatever follows "#mbgw=" in StartUrl.
                token = server.StartUrl.Split(new[] { "#mbgw=" }, StringSplitOptions.None)[1];
                // connection is still null during this first call, so no connection header goes
                // out. The revision it returns is then sent with every later request.
                connection = Send(HttpMethod.Get, "/api/desktop", null).Item2["revision"].ToString();
            }
            public Tuple<HttpStatusCode, Dictionary<string, object>> Send(HttpMethod method, string path, HttpContent content)
            {
                var request = new HttpRequestMessage(method, path) { Content = content };
                request.Headers.Add("X-MBGW-Session", token);
                if (connection != null) request.Headers.Add("X-MBGW-Connection", connection);
                // The config value comes from the X-MBGW-Config response header. Each response
                // that carries the header replaces it, and it is echoed only on POSTs.
                if (config != null && method == HttpMethod.Post) request.Headers.Add("X-MBGW-Config", config);
                var response = client.SendAsync(request).Result;
                IEnumerable<string> values;
                if (response.Headers.TryGetValues("X-MBGW-Config", out values)) config = values.First();
                // Every response body is parsed as a JSON object, including error responses, so
                // callers can check the status and read the fields.
                return Tuple.Create(response.StatusCode, Json.Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result));
            }
            public Dictionary<string, object> Get(string path) { return Send(HttpMethod.Get, path, null).Item2; }
            public void Dispose() { client.Dispose(); }
        }

        [Fact]
        public void PortListHoldsTheModuleLink()
        {
            using (var module = new ModuleStandIn(1715))
            {
                // Exactly one listed port must match the link. Its ToString is the bare link, and
                // DeviceId is empty.
                var port = MainForm.ListPorts().Single(item => item.PortName == module.Link);
                Assert.Equal(module.Link, port.ToString());
                Assert.Equal("", port.DeviceId);
            }
        }

        [Fact]
        public void ConnectGreetsTheModuleAndRefusesTheOtherType()
        {
            using (var module = new ModuleStandIn(1702))
            {
                // The first Hello records type 1702, so IsBcmbus becomes true. The second open,
                // with false, makes Hello fail with the other-device message.
                using (var transport = MainForm.Open(module.Link, true)) { transport.Hello(); Assert.True(transport.IsBcmbus); }
                using (var transport = MainForm.Open(module.Link, false))
                    Assert.StartsWith("Подключено другое устройство", Assert.Throws<IOException>(() => transport.Hello()).Message);
            }
        }

        [Fact]
        public void SettingsAreReadAndSavedThroughTheServer()
        {
            using (var module = new ModuleStandIn(1715))
            using (var transport = MainForm.Open(module.Link, false))
            {
                transport.Hello();
                using (var server = new LocalServer(transport, delegate { }, false, module.Link))
                using (var http = new Http(server))
                {
                    var snapshot = (Dictionary<string, object>)http.Get("/api/desktop/config-snapshot")["snapshot"];
                    var sections = (Dictionary<string, object>)snapshot["sections"];
                    // JavaScriptSerializer turns JSON arrays into ArrayList and objects into
                    // dictionaries, hence these casts and type checks.
                    Assert.Equal(17, sections.Count);
                    var security = (Dictionary<string, object>)sections["/api/security"];
                    Assert.IsType<ArrayList>(security["ip_whitelist"]);
                    var serial = (Dictionary<string, object>)sections["/api/serial/0"];
                    Assert.Equal(115200, serial["baudrate"]);
                    serial["baudrate"] = 9600;
                    // The save sends the snapshot's revision with one request that reuses the
                    // edited section dictionary. A fresh snapshot must then show 9600.
                    var body = Json.Serialize(new { revision = snapshot["revision"], requests = new[] { new { path = "/api/serial/0", data = serial } } });
                    var save = http.Send(HttpMethod.Post, "/api/desktop/config", new StringContent(body, Encoding.UTF8, "application/json"));
                    Assert.Equal(HttpStatusCode.OK, save.Item1);
                    var next = (Dictionary<string, object>)((Dictionary<string, object>)http.Get("/api/desktop/config-snapshot")["snapshot"])["sections"];
                    Assert.Equal(9600, ((Dictionary<string, object>)next["/api/serial/0"])["baudrate"]);
                }
            }
        }

        /// <summary>An image that this copy's ValidateFirmware accepts for type 1715.</summary>
        static byte[] Image(byte[] version)
        {
            // 4096 bytes is more than the 1032-byte minimum for type 1715 and within the
            // 786432-byte limit. The declared size at 0 and the model at 6 match the file.
            var image = new byte[4096];
            BitConverter.GetBytes((uint)image.Length).CopyTo(image, 0);
            Protocol.Put16(image, 6, 1715);
            version.CopyTo(image, 8);
            // The vector 0x20010000 lies in the allowed range. The entry 0x08040401 is odd, at
            // least 0x08040000 + 1024 = 0x08040400, and below 0x08040000 + 4096 = 0x08041000.
            BitConverter.GetBytes(0x20010000u).CopyTo(image, 1024);
            BitConverter.GetBytes(0x08040401u).CopyTo(image, 1028);
            // The CRC is computed the same way as in ValidateFirmware, with bytes 4–5 read as
            // zero, and it is written last.
            ushort crc = 0xFFFF;
            for (var i = 0; i < image.Length; i++)
            {
                crc ^= i == 4 || i == 5 ? (byte)0 : image[i];
                for (var bit = 0; bit < 8; bit++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            Protocol.Put16(image, 4, crc);
            return image;
        }

        [Fact]
        public void FirmwareUpdateRunsToTheNewVersion()
        {
            using (var module = new ModuleStandIn(1715))
            using (var transport = MainForm.Open(module.Link, false))
            {
                transport.Hello();
                using (var server = new LocalServer(transport, delegate { }, false, module.Link))
                using (var http = new Http(server))
                {
                    var linuxImage = Image(new byte[] { 2, 1, 26, 12 });
                    // Patching the entry after Image has stored the CRC makes the checksum wrong
                    // and puts the entry beyond 0x08041000. The upload must be refused with 400.
                    BitConverter.GetBytes(0x080F0401u).CopyTo(linuxImage, 1028);
                    Assert.Equal(HttpStatusCode.BadRequest, http.Send(HttpMethod.Post, "/api/desktop/firmware", new ByteArrayContent(linuxImage)).Item1);
                    // An accepted upload runs in the background. Its state is polled every 500 ms
                    // for up to 60 s, until the phase becomes complete or error.
                    Assert.Equal(HttpStatusCode.Accepted, http.Send(HttpMethod.Post, "/api/desktop/firmware", new ByteArrayContent(Image(new byte[] { 2, 1, 26, 12 }))).Item1);
                    var state = http.Get("/api/desktop/firmware");
                    for (var wait = Stopwatch.StartNew(); !((string)state["phase"] == "complete" || (string)state["phase"] == "error") && wait.Elapsed.TotalSeconds < 60; Thread.Sleep(500))
                        state = http.Get("/api/desktop/firmware");
                    Assert.Equal("complete", state["phase"]);
                    // The version bytes 2, 1, 26, 12 written at offset 8 are expected to appear in
                    // dotted form.
                    Assert.Contains("2.1.26.12", (string)state["message"]);
                }
            }
        }
    }
}
