/*
 * Saves the user's chosen serial adapter as a small JSON file and reads it back, then finds that
 * adapter again in a newly discovered port list. Save either writes the whole file or leaves the
 * old one in place. Load turns any unreadable or unusable file into null.
 */
using System;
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
        /// Returns the index of the first matching port, or -1. A stored DeviceId decides on its
        /// own, so the adapter is found even under a new port name. Without one, port name and
        /// description must both match, ignoring case.
        /// </summary>
        internal int Find(IList<ComPortInfo> ports) {
            for (int i = 0; i < ports.Count; i++) {
                if (!string.IsNullOrEmpty(DeviceId)) {
                    if (string.Equals(DeviceId, ports[i].DeviceId,
                            StringComparison.OrdinalIgnoreCase)) return i;
                } else if (string.Equals(PortName, ports[i].PortName,
                        StringComparison.OrdinalIgnoreCase) && string.Equals(Description,
                        ports[i].Description, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
    }

    internal sealed class AdapterPreferences
    {
        internal AdapterPreferences(string path) { this.path = path; }
        /// <summary>
        /// Per-user file under the local application data folder.
        /// </summary>
        internal static string DefaultPath {
            get { return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Briteza",
                "MBGW15.Configurator", "preferences.json"); }
        }

        internal AdapterSelection Load() {
            try {
                // A missing file, or one over 16384 bytes, counts as no saved choice.
                if (!File.Exists(path) || new FileInfo(path).Length > 16384) return null;
                var value = new JavaScriptSerializer().Deserialize<AdapterSelection>(
                    File.ReadAllText(path, Encoding.UTF8));
                // A selection without a port name also counts as none.
                return value != null && !string.IsNullOrEmpty(value.PortName) ? value : null;
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } catch (ArgumentException) {
            } catch (InvalidOperationException) {
            }
            return null;
        }

        internal bool Save(ComPortInfo port) {
            // A unique temporary name keeps concurrent saves from writing to the same file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var value = new AdapterSelection { PortName = port.PortName, DeviceId = port.DeviceId,
                    Description = port.Description };
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(value),
                    new UTF8Encoding(false));
                // The new content is written in full before it is swapped in, so a failed write
                // never leaves a half-written preferences file.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
                return true;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            } finally {
                // Removes the temporary file if the swap did not consume it. Cleanup errors are
                // ignored so they cannot change the result.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        readonly string path;
    }
}
