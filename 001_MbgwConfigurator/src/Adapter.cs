/*
 * Keeps the user's chosen serial adapter in a small JSON file and provides a fake device so the
 * screens can be tried offline. Save writes an AdapterSelection, Load reads it back, and Find
 * locates that choice in a fresh port list. DemoTransport holds one JSON-like object per request
 * path. It answers GET with that object and merges POST bodies into it, keeping the linked serial
 * and TCP entries in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MbgwConfigurator
{
    public sealed class AdapterSelection
    {
        public string PortName { get; set; }
        public string DeviceId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Returns the index of the first matching port, or -1 when nothing matches or the list is
        /// empty. A non-empty DeviceId is then the only key used. Otherwise the port name and the
        /// description must both match, ignoring case, so a port with the same name but a different
        /// description is not taken.
        /// </summary>
        internal int Find(IList<ComPortInfo> ports)
        {
            for (var i = 0; i < ports.Count; i++)
            {
                if (!string.IsNullOrEmpty(DeviceId))
                {
                    if (string.Equals(DeviceId, ports[i].DeviceId, StringComparison.OrdinalIgnoreCase)) return i;
                }
                else if (string.Equals(PortName, ports[i].PortName, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(Description, ports[i].Description, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }

    internal sealed class AdapterPreferences
    {
        private readonly string path;
        internal static string DefaultPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Briteza", "MBGW15.Configurator", "preferences.json"); } }
        internal AdapterPreferences(string path) { this.path = path; }
        internal AdapterSelection Load()
        {
            try
            {
                // A missing file, or one over 16 * 1024 = 16384 bytes, counts as no saved choice,
                // and nothing is read.
                if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
                // Malformed JSON comes out of the serializer as ArgumentException, which is caught
                // below, so every failure ends as null.
                var selection = new JavaScriptSerializer().Deserialize<AdapterSelection>(File.ReadAllText(path, Encoding.UTF8));
                // A record without a port name is dropped, even if it carries a device id.
                return selection != null && !string.IsNullOrEmpty(selection.PortName) ? selection : null;
            }
            catch (IOException){ return null; }
            catch (UnauthorizedAccessException){ return null; }
            catch (ArgumentException){ return null; }
            catch (InvalidOperationException){ return null; }
        }
        /// <summary>
        /// Returns false instead of throwing on file-system errors, so a failed save only loses the
        /// remembered choice.
        /// </summary>
        internal bool Save(ComPortInfo port)
        {
            // The text is written in full under a unique temporary name next to the target and
            // then swapped in, so the target never holds a half-written file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var selection = new AdapterSelection { PortName = port.PortName, DeviceId = port.DeviceId, Description = port.Description };
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(selection), new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save uses Move instead.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            }
            catch (IOException){ return false; }
            catch (UnauthorizedAccessException){ return false; }
            finally
            {
                // After a successful swap the temporary file no longer exists, so this only
                // removes one left by a failed write. Errors here are ignored and never change the
                // result.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException){}
                catch (UnauthorizedAccessException){}
            }
        }
    }

    /// <summary>
    /// Answers every request from the in-memory values table, so nothing leaves the process; Reboot
    /// and Dispose do nothing.
    /// </summary>
    public sealed class DemoTransport : IDeviceTransport
    {
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Keyed by request path. Entries start as anonymous objects and are replaced by Dictionary
        /// copies on the first POST to that path.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        /// <summary>
        /// Request holds this lock for the whole call, so concurrent merges into linked entries
        /// cannot interleave.
        /// </summary>
        private readonly object sync = new object();

        public DemoTransport()
        {
            values["/api/status"] = new { model = "IO20MBGW15", hw_type = 1715, serial_ports = 5,
                device_name = "MBGW15 (демонстрация)", run_state = 0, serial_number = 0, hw_revision = 0,
                sw_major = 0, sw_minor = 0,
                sw_year = 26, sw_month = 0, uptime = 0, cpu_load = 0,
                mcu_temp = 0, free_heap = 0, reset_reason = 0, reset_reason_str = "demo" };
            values["/api/network"] = new { ip = "192.168.1.100", subnet = "255.255.255.0",
                gateway = "192.168.1.1", dhcp = 0, hostname = "ixmevia-mbgw15", mac = "" };
            values["/api/security"] = new { http_auth_enabled = 0, web_access_mode = 0,
                admin_user = "admin", user_user = "user", viewer_user = "viewer", ip_whitelist_enabled = 0,
                ip_whitelist = new string[0] };
            // Five ports, matching serial_ports in the status entry. Port i gets Modbus TCP port
            // 502+i, raw port 4001+i and VCOM port 4011+i, so port 2 uses 504, 4003 and 4013.
            for (int i = 0; i < 5; i++)
            {
                var d = new Dictionary<string, object>
                {
                    {"enabled",1},{"mode",i==0?6:0},{"baudrate",115200},{"databits",8},{"parity",0},
                    {"stopbits",1},{"fifo",1},{"slave_address",1},{"response_timeout_ms",1000},
                    {"inter_frame_delay_us",0},{"turnaround_delay_ms",0},{"tcp_port",502+i},
                    {"poll_table_count",0},{"ip_filter_enabled",0},{"ip_filter",new string[0]},
                    {"tcp_keepalive",1},{"tcp_nodelay",1},
                    {"raw_tcp_port",4001+i},{"raw_idle_gap_ms",10},{"raw_max_clients",2},
                    {"raw_response_mode",0},{"raw_watchdog_idle_sec",0},
                    {"vcom_tcp_port",4011+i},{"raw_settle_delay_ms",0},
                    {"raw_response_timeout_ms",1000},{"vcom_idle_timeout_sec",0},{"vcom_break_real",0}
                };
                foreach(var role in new[]{"ok","err","status","curtx"}){d["master_"+role+"_enabled"]=0;d["master_"+role+"_area"]=0;d["master_"+role+"_offset"]=0;}
                values["/api/serial/" + i] = d;
                values["/api/serial/" + i + "/poll-table"] = new { port = i, entries = new object[0] };
                values["/api/mbtcp/" + i] = new { tcp_port = 502 + i, timeout = 1000, max_connections = 4 };
            }
        }

        /// <summary>
        /// Round-trips a stored value through JSON to get a fresh mutable dictionary, which also
        /// makes anonymous objects editable. An unknown path throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, object> ReadObject(string path) { return json.Deserialize<Dictionary<string, object>>(json.Serialize(values[path])); }
        public string Request(string method, string path, string body)
        {
            lock (sync)
            {
                // Auth calls always report a logged-in admin with no login required, whatever the
                // method or body.
                if (path == "/api/auth/status" || path == "/api/auth/login" || path == "/api/auth/logout") return json.Serialize(new { status = "ok", authenticated = true, role = "admin", auth_required = false });
                object value;
                if (method == "GET")
                {
                    if (values.TryGetValue(path, out value)) return json.Serialize(value);
                    if (path.StartsWith("/api/diag/")) return "{}";
                    if (path == "/api/frame_trace/status") return "{\"enabled\":false}";
                    if (path.StartsWith("/api/frame_trace")) return "{\"entries\":[]}";
                    return "{\"status\":\"error\",\"message\":\"This screen is not available in demo\"}";
                }
                // Any method other than GET or POST raises an exception rather than returning a
                // JSON error.
                if (method != "POST") throw new ArgumentException("Unsupported demo method");
                if (path == "/api/save_config" || path == "/api/system/reboot") return "{\"status\":\"ok\",\"demo\":true}";
                if (values.ContainsKey(path))
                {
                    var current = ReadObject(path);
        var changes=json.Deserialize<Dictionary<string,object>>(body??"{}");
        // Keys ending in _pass are never stored, so a password sent in a body cannot be read back
        // by GET. Every other key overwrites or adds to the entry.
        foreach(var pair in changes) if(!pair.Key.EndsWith("_pass",StringComparison.Ordinal)) current[pair.Key]=pair.Value;
        values[path]=current;
        if (path.StartsWith("/api/mbtcp/", StringComparison.Ordinal))
        {
            var port = int.Parse(path.Substring("/api/mbtcp/".Length));
            // timeout and max_connections go to all five mbtcp entries, not just the posted one,
            // while tcp_port stays per port.
            for (var index = 0; index < 5; index++)
            {
                var mbtcp = ReadObject("/api/mbtcp/" + index);
                foreach (var key in new[] { "timeout", "max_connections" })
                    if (changes.ContainsKey(key)) mbtcp[key] = changes[key];
                values["/api/mbtcp/" + index] = mbtcp;
            }
            // A port's TCP number lives in both its serial and its mbtcp entry, and each side
            // mirrors it to the other so that GETs agree.
            if (changes.ContainsKey("tcp_port"))
            {
                var serial = ReadObject("/api/serial/" + port);
                serial["tcp_port"] = changes["tcp_port"];
                values["/api/serial/" + port] = serial;
            }
        }
        else if (path.StartsWith("/api/serial/", StringComparison.Ordinal))
        {
            // Splitting /api/serial/2/poll-table on '/' gives an empty first piece, so index 3
            // holds the port number 2.
            var port = int.Parse(path.Split('/')[3]);
            if (path.EndsWith("/poll-table", StringComparison.Ordinal) && changes.ContainsKey("entries"))
            {
                // Parsed arrays arrive as ArrayList, so a body with three entries sets
                // poll_table_count to 3; a value that is not an array counts as 0.
                var items = changes["entries"] as ICollection;
                var serial = ReadObject("/api/serial/" + port);
                serial["poll_table_count"] = items == null ? 0 : items.Count;
                values["/api/serial/" + port] = serial;
            }
            else if (changes.ContainsKey("tcp_port"))
            {
                var mbtcp = ReadObject("/api/mbtcp/" + port);
                mbtcp["tcp_port"] = changes["tcp_port"];
                values["/api/mbtcp/" + port] = mbtcp;
            }
        }
        return "{\"status\":\"ok\",\"demo\":true}";
    }
                // A POST to any path outside the table is refused with an error message, and no
                // entry is created.
                return "{\"status\":\"error\",\"message\":\"Операция недоступна в демонстрации\"}";
            }
        }
        public void Reboot() { }
        public void Dispose() { }
    }
}
