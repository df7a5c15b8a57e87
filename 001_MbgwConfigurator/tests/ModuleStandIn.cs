using System.Diagnostics;

namespace MbgwConfigurator.Tests;

/// <summary>
/// Starts the module stand-in as the README does, on a pseudo-terminal link of its own, and stops
/// it at the end.
/// </summary>
internal sealed class ModuleStandIn : IDisposable
{
    private readonly Process process;
    private readonly string folder = Directory.CreateTempSubdirectory("mbgw-module-").FullName;
    public readonly string Link;

    public ModuleStandIn(int type, bool locked = false)
    {
        Link = Path.Combine(folder, "ttyUSB0");
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var program = Directory.GetFiles(Path.Combine(root, "stubs", "ModuleStub", "bin"), "ModuleStub.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var argument in new[] { program, Link, type.ToString() }.Concat(locked ? ["--locked"] : Array.Empty<string>()))
            info.ArgumentList.Add(argument);
        process = Process.Start(info)!;
        for (var wait = Stopwatch.StartNew(); !File.Exists(Link); Thread.Sleep(50))
            if (wait.ElapsedMilliseconds > 20000 || process.HasExited) throw new IOException("Заглушка модуля не запустилась");
    }

    /// <summary>The channel and transport that LinuxWindow.Toggle joins.</summary>
    public SerialTransport Connect(int expected)
    {
        var transport = new SerialTransport(new ComChannel(Link)) { ExpectedDeviceType = expected };
        try { transport.Hello(); return transport; }
        catch { transport.Dispose(); throw; }
    }

    /// <summary>
    /// Stops the stand-in's process where it stands, as a module that loses power falls silent
    /// while the adapter and its port stay.
    /// </summary>
    public void Stop() => Process.Start("kill", ["-STOP", process.Id.ToString()])!.WaitForExit();

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
        Directory.Delete(folder, true);
    }
}
