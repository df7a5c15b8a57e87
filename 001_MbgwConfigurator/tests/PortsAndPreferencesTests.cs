/*
 * Tests port discovery against dev and sys trees built in a temporary folder, which Dispose
 * deletes afterwards. The second test mounts a tmpfs under /sys so discovery can follow relative
 * sysfs links where it reads them, which needs the right to run mount and umount. The last test
 * saves, loads and matches the remembered adapter through AdapterPreferences.
 */
using System.Diagnostics;
using Xunit;

namespace MbgwConfigurator.Tests;

public class PortsAndPreferencesTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("mbgw-ports-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Creates an empty file and any missing parent folders and returns the path, so the call can
    /// serve inline as a symlink target.
    /// </summary>
    private string Touch(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void DiscoverMergesByIdSysfsAndNamesInOrder()
    {
        string dev = Path.Combine(root, "dev"), sys = Path.Combine(root, "sys");
        Touch(Path.Combine(dev, "ttyACM0"));
        Touch(Path.Combine(dev, "ttyUSB1"));
        Touch(Path.Combine(dev, "ttyS0"));
        Touch(Path.Combine(dev, "ttyS1"));
        Touch(Path.Combine(dev, "ttyAMA0"));
        Directory.CreateDirectory(Path.Combine(sys, "ttyS0", "device"));
        Directory.CreateDirectory(Path.Combine(sys, "ttyAMA0", "device"));
        Directory.CreateDirectory(Path.Combine(dev, "serial", "by-id"));
        File.CreateSymbolicLink(Path.Combine(dev, "serial", "by-id", "usb-FTDI_RS485_A1-if00"), Path.Combine(dev, "ttyACM0"));
        // A by-id link that leaves the device folder is ignored.
        File.CreateSymbolicLink(Path.Combine(dev, "serial", "by-id", "usb-Outside"), Touch(Path.Combine(root, "outside", "ttyUSB9")));

        var ports = LinuxPorts.Discover(dev, sys);

        // The by-id adapter comes first, then ttyAMA0, ttyUSB1 and ttyS0. ttyS1, which has no
        // sysfs device folder, is left out, and so is the by-id link to a file outside dev.
        Assert.Equal(new[] { "ttyACM0", "ttyAMA0", "ttyUSB1", "ttyS0" }, ports.Select(p => Path.GetFileName(p.PortName)));
        Assert.Equal("usb:usb-FTDI_RS485_A1-if00", ports[0].DeviceId);
        // The description is the by-id name with underscores turned into spaces, and the device id
        // is that name prefixed with "usb:".
        Assert.Equal("usb-FTDI RS485 A1-if00", ports[0].Description);
        Assert.Equal("Последовательный порт", ports[1].Description);
        Assert.Equal("USB — последовательный адаптер", ports[2].Description);
        // ToString joins the port path and the description with " — ".
        Assert.Equal(Path.Combine(dev, "ttyUSB1") + " — USB — последовательный адаптер", ports[2].ToString());
        // A dev folder that does not exist gives an empty list rather than an exception.
        Assert.Empty(LinuxPorts.Discover(Path.Combine(root, "missing"), sys));
    }

    [Fact]
    public void DiscoverReadsAnAdapterWithoutByIdThroughRelativeSysfsLinks()
    {
        // The walk reads only under /sys/, so the kernel's layout is laid out on a tmpfs there: the
        // class entry and its device entry are both relative links.
        const string mount = "/sys/fs/bpf";
        // The finally block unmounts the tmpfs even when an assertion fails.
        Process.Start("mount", ["-t", "tmpfs", "mbgw-test", mount])!.WaitForExit();
        try
        {
            string usb = Path.Combine(mount, "devices", "usb1", "1-1"), tty = Path.Combine(usb, "1-1:1.0", "ttyUSB0", "tty", "ttyUSB0");
            Directory.CreateDirectory(tty);
            Directory.CreateSymbolicLink(Path.Combine(tty, "device"), "../../../ttyUSB0");
            File.WriteAllText(Path.Combine(usb, "idVendor"), "0403\n");
            File.WriteAllText(Path.Combine(usb, "idProduct"), "6001\n");
            File.WriteAllText(Path.Combine(usb, "serial"), "A10K\n");
            File.WriteAllText(Path.Combine(usb, "product"), "FT232R USB UART\n");
            string sys = Directory.CreateDirectory(Path.Combine(mount, "class", "tty")).FullName, dev = Path.Combine(root, "dev");
            // Both the class entry and the tty's device entry are relative links. They must
            // resolve inside the tmpfs to the USB folder, whose idVendor, idProduct, serial and
            // product files give the id and the description.
            Directory.CreateSymbolicLink(Path.Combine(sys, "ttyUSB0"), "../../devices/usb1/1-1/1-1:1.0/ttyUSB0/tty/ttyUSB0");
            Touch(Path.Combine(dev, "ttyUSB0"));

            var port = Assert.Single(LinuxPorts.Discover(dev, sys));
            // Trailing newlines are trimmed, and the id reads usb:vendor:product:serial.
            Assert.Equal("usb:0403:6001:A10K", port.DeviceId);
            Assert.Equal("FT232R USB UART", port.Description);
        }
        finally { Process.Start("umount", [mount])!.WaitForExit(); }
    }

    [Fact]
    public void RememberedAdapterIsSavedLoadedAndFound()
    {
        var preferences = new AdapterPreferences(Path.Combine(root, "a", "preferences.json"));
        // Load gives null while no file exists yet.
        Assert.Null(preferences.Load());
        Assert.True(preferences.Save(new ComPortInfo("/dev/ttyUSB0", "CH341", "usb:1a86:7523:1")));
        // A second save replaces the first, and Load returns the one saved last.
        Assert.True(preferences.Save(new ComPortInfo("/dev/ttyUSB1", "FT232", "")));
        var loaded = preferences.Load();
        Assert.Equal("/dev/ttyUSB1", loaded.PortName);
        Assert.Equal("FT232", loaded.Description);

        var ports = new List<ComPortInfo> { new("/dev/ttyUSB1", "CH341", "usb:1a86:7523:1"), new("/dev/ttyUSB1", "ft232", "") };
        // Without a device id the name and the description must both match, ignoring case.
        Assert.Equal(1, loaded.Find(ports));
        // A device id decides on its own, even under another port name.
        Assert.Equal(0, new AdapterSelection { PortName = "/dev/ttyUSB7", DeviceId = "USB:1A86:7523:1" }.Find(ports));
        // A remembered device id that matches no port gives -1, with no fallback to the matching
        // port name.
        Assert.Equal(-1, new AdapterSelection { PortName = "/dev/ttyUSB1", DeviceId = "usb:other" }.Find(ports));

        // A file that is not valid JSON makes Load return null rather than throw.
        File.WriteAllText(Path.Combine(root, "a", "preferences.json"), "{broken");
        Assert.Null(preferences.Load());
    }
}
