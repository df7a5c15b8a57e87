/*
 * Lists the serial ports that are present through SetupAPI and pairs each port name with a
 * readable description and a device instance ID. Devices walks the device list entry by entry,
 * reads each entry's port name from its registry key, and builds a ComPortInfo for each entry that
 * has one. DeviceNames cuts that result down to port-to-description pairs. The device list handle
 * is freed on every exit path, and access or I/O failures end the walk early but keep the ports
 * found so far.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MbgwConfigurator
{
    internal sealed class ComPortInfo
    {
        public readonly string PortName, Description, DeviceId;
        public ComPortInfo(string portName, string description, string deviceId = "") {
            PortName = portName; Description = CleanDescription(portName, description);
            DeviceId = deviceId ?? ""; }
        public override string ToString() {
            // Shows the port alone when there is no description, otherwise as "COM3 — USB Serial
            // Port".
            return string.IsNullOrEmpty(Description) ? PortName : PortName + " — " + Description; }
        /// <summary>
        /// Drops a trailing port name in parentheses, ignoring case: with port "COM3", "USB Serial
        /// Port (COM3)" becomes "USB Serial Port". Any other text is only trimmed.
        /// </summary>
        static string CleanDescription(string portName, string description) {
            string text = (description ?? "").Trim(), suffix = "(" + portName + ")";
            return text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? text.Substring(0, text.Length - suffix.Length).TrimEnd() : text;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct DeviceInfo { public uint Size; public Guid ClassGuid; public uint DevInst; public UIntPtr Reserved; }
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevs(ref Guid guid, string enumerator,
            IntPtr parent, uint flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr devices, uint index, ref DeviceInfo data);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiOpenDevRegKey(IntPtr devices, ref DeviceInfo data,
            uint scope, uint profile, uint kind, uint access);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryProperty(IntPtr devices, ref DeviceInfo data,
            uint property, out uint kind, byte[] buffer, uint size, out uint required);
        [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(IntPtr devices);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiGetDeviceInstanceId(IntPtr devices, ref DeviceInfo data,
            StringBuilder identity, uint size, out uint required);
        internal static Dictionary<string, string> DeviceNames() {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys compare without case, so "com3" and "COM3" are one entry.
            foreach (var pair in Devices()) names[pair.Key] = pair.Value.Description;
            return names;
        }
        internal static Dictionary<string, ComPortInfo> Devices() {
            var devices = new Dictionary<string, ComPortInfo>(StringComparer.OrdinalIgnoreCase);
            Guid classGuid = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");
            IntPtr all = SetupDiGetClassDevs(ref classGuid, null, IntPtr.Zero,
                0x00000002 /*DIGCF_PRESENT*/);
            // An invalid handle gives an empty dictionary instead of an error.
            if (all == new IntPtr(-1)) return devices;
            try {
              try {
                uint index = 0;
                while (true) {
                    // Each call needs a fresh struct with Size set to the structure's size, as the
                    // API requires.
                    var d = new DeviceInfo { Size = (uint)Marshal.SizeOf(typeof(DeviceInfo)) };
                    // The walk stops at the first index where enumeration fails, which is normally
                    // just past the last device.
                    if (!SetupDiEnumDeviceInfo(all, index, ref d)) break;
                    IntPtr key = SetupDiOpenDevRegKey(all, ref d, 1, 0, 1, 131097);
                    if (key != new IntPtr(-1)) {
                        string port;
                        // The SafeRegistryHandle owns the key, so disposing it closes the handle
                        // opened above.
                        using (var handle = new Microsoft.Win32.SafeHandles.SafeRegistryHandle(key, true))
                        using (var registry = Microsoft.Win32.RegistryKey.FromHandle(handle))
                            port = registry.GetValue("PortName") as string;
                        if (!string.IsNullOrEmpty(port)) {
                            string name = Property(all, ref d, 12);
                            // Falls back to property 0 when property 12 is missing or blank. If
                            // both fail, the description ends up empty.
                            if (string.IsNullOrWhiteSpace(name)) name = Property(all, ref d, 0);
                            var identity = new StringBuilder(1024); uint id;
                            if (!SetupDiGetDeviceInstanceId(all, ref d, identity,
                                    (uint)identity.Capacity, out id)) identity.Clear();
                            // A later device with the same port name replaces the earlier entry.
                            devices[port] = new ComPortInfo(port, name, identity.ToString());
                        }
                    }
                    index++;
                }
              } catch (System.Security.SecurityException) {
              } catch (UnauthorizedAccessException) {
              } catch (System.IO.IOException) {
              }
            } finally { SetupDiDestroyDeviceInfoList(all); }
            return devices;
        }
        /// <summary>
        /// Reads a string property into a fixed 4096-byte buffer and decodes it as UTF-16. The
        /// length is clipped to the reported size and to the buffer, then trailing NULs are
        /// trimmed. A failed call returns null.
        /// </summary>
        static string Property(IntPtr devices, ref DeviceInfo data, uint property) {
            byte[] bytes = new byte[4096]; uint kind, needed;
            if (!SetupDiGetDeviceRegistryProperty(devices, ref data, property, out kind, bytes,
                    (uint)bytes.Length, out needed)) return null;
            return Encoding.Unicode.GetString(bytes, 0,
                (int)Math.Min(needed, (uint)bytes.Length)).TrimEnd('\0');
        }
    }
}
