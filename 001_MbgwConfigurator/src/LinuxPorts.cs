/*
 * Builds the list of serial ports on Linux by merging three sources into one set of candidate
 * paths: by-id symlinks under the device directory, sysfs tty entries that have a device
 * subdirectory, and device files whose names match IsSerialName. Because the set is shared, a port
 * found by several sources appears once. Each surviving path is then described either from its
 * by-id link name or by walking up its sysfs device tree for USB attributes. The resulting
 * ComPortInfo objects are sorted, and their ToString gives the text a list shows.
 */
using System.Text.RegularExpressions;

namespace MbgwConfigurator;

/// <summary>
/// Serial port entry with a display description and an optional stable device id.
/// </summary>
public sealed class ComPortInfo(string portName, string description, string deviceId = "")
{
    public readonly string PortName = portName;
    public readonly string Description = description;
    public readonly string DeviceId = deviceId;

    /// <summary>
    /// Shows only the port name when the description is blank; otherwise the name and description
    /// are joined with a dash.
    /// </summary>
    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(Description) ? PortName : PortName + " — " + Description;
    }
}

/// <summary>
/// Enumerates Linux serial devices through stable by-id links, then kernel sysfs.
/// By-id link targets must stay inside the device directory.
/// </summary>
internal static class LinuxPorts
{
    /// <summary>
    /// Matches names such as ttyUSB0, ttyACM3 or rfcomm1: a tty name that contains USB or ACM and
    /// ends in a digit, or rfcomm followed by digits. Plain ttyS names never match.
    /// </summary>
    internal static bool IsSerialName(string name)
    {
        return Regex.IsMatch(
            name,
            "^(tty[A-Za-z0-9_.-]*(USB|ACM)[A-Za-z0-9_.-]*[0-9]|rfcomm\\d+)$",
            RegexOptions.CultureInvariant);
    }

    internal static List<ComPortInfo> Discover(string dev = "/dev", string sys = "/sys/class/tty")
    {
        var ports = new Dictionary<string, ComPortInfo>(StringComparer.Ordinal);
        var stableById = new Dictionary<string, string>(StringComparer.Ordinal);
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        string byId = Path.Combine(dev, "serial", "by-id");
        try
        {
            if (Directory.Exists(byId))
                foreach (string link in Directory.EnumerateFiles(byId))
                {
                    // Each link is followed to its final target and skipped unless that target
                    // lies strictly below the full device directory path. When several links reach
                    // one device, the last one enumerated supplies its name.
                    FileSystemInfo? target = File.ResolveLinkTarget(link, returnFinalTarget: true);
                    if (target is null || !target.FullName.StartsWith(Path.GetFullPath(dev) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        continue;
                    stableById[target.FullName] = Path.GetFileName(link);
                    candidates.Add(target.FullName);
                }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // A missing device directory yields an empty list, and any by-id results are dropped with
        // it.
        if (!Directory.Exists(dev)) return [];
        try
        {
            if (Directory.Exists(sys))
                foreach (string name in Directory.EnumerateDirectories(sys))
                {
                    string simple = Path.GetFileName(name);
                    // A sysfs entry counts only when it has a device subdirectory and a node of
                    // the same name exists in the device directory.
                    if (simple.IndexOfAny(['/', '\\']) >= 0 || simple is "." or ".." ||
                        !Directory.Exists(Path.Combine(name, "device")) || !File.Exists(Path.Combine(dev, simple)))
                        continue;
                    candidates.Add(Path.Combine(dev, simple));
                }

            // The tty* and rfcomm* globs only narrow the scan; IsSerialName makes the real
            // decision.
            foreach (string file in Directory.EnumerateFiles(dev, "tty*").Concat(Directory.EnumerateFiles(dev, "rfcomm*")))
                if (IsSerialName(Path.GetFileName(file))) candidates.Add(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        foreach (string path in candidates)
        {
            if (!File.Exists(path)) continue;
            string simple = Path.GetFileName(path);
            string sysDevice = Path.Combine(sys, simple, "device");
            // A ttyS node is kept only when sysfs shows a device behind it.
            if (simple.StartsWith("ttyS", StringComparison.Ordinal) && !Directory.Exists(sysDevice)) continue;
            string description = IsSerialName(simple) && !simple.StartsWith("rfcomm", StringComparison.Ordinal) ? "USB — последовательный адаптер" : "Последовательный порт";
            string usbId = "";
            // The by-id name wins over sysfs data: it becomes the id after a "usb:" prefix, and
            // with underscores turned into spaces it becomes the description.
            if (stableById.TryGetValue(path, out string? stable)) { usbId = "usb:" + stable; description = stable.Replace('_', ' '); }
            else try
                {
                    // The class entry is resolved first: the device link's relative target
                    // counts from the real device folder, not from the linked class path.
                    string entry = new DirectoryInfo(Path.Combine(sys, simple)).ResolveLinkTarget(true)?.FullName ?? Path.Combine(sys, simple);
                    FileSystemInfo? current = new DirectoryInfo(Path.Combine(entry, "device")).ResolveLinkTarget(true);
                    // Walks upward while still under /sys/. Each level with a product file
                    // overwrites the description. The first level that has both idVendor and
                    // idProduct ends the walk, so the id looks like usb:1234:5678:XYZ.
                    while (current is not null && current.FullName.StartsWith("/sys/", StringComparison.Ordinal))
                    {
                        string product = ReadText(Path.Combine(current.FullName, "product"));
                        string serial = ReadText(Path.Combine(current.FullName, "serial"));
                        string vendor = ReadText(Path.Combine(current.FullName, "idVendor"));
                        string model = ReadText(Path.Combine(current.FullName, "idProduct"));
                        if (product != "") description = product;
                        if (vendor != "" && model != "")
                        {
                            // Without a serial number, the sysfs path stands in. The id then
                            // depends on where the adapter is plugged in.
                            usbId = "usb:" + vendor + ":" + model + ":" + (serial != "" ? serial : current.FullName);
                            break;
                        }
                        // GetParent returns null at the root, which ends the loop.
                        current = Directory.GetParent(current.FullName);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            ports[path] = new ComPortInfo(path, description, usbId);
        }
        // USB-like ports come first and ttyS ports last, with each group ordered by path using
        // ordinal comparison.
        return ports.Values.OrderBy(p => p.PortName.StartsWith(Path.Combine(dev, "ttyS"), StringComparison.Ordinal) ? 1 : 0)
            .ThenBy(p => p.PortName, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns the trimmed file text, or an empty string when the file is missing or cannot be
    /// read.
    /// </summary>
    private static string ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }
}
