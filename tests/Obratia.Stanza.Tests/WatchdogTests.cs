/*
 * Runs the AIWatchdog executable against pairs of disposable sleep processes and checks its exit
 * codes. It is given a host and a guest process id. If the host dies, the watchdog exits with 255
 * and the guest ends. If the guest dies, the watchdog exits with 0 and leaves the host running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

namespace Obratia.Stanza.Tests;

public class WatchdogTests
{
    // LlamaServerProcessManager starts AIWatchdog from the folder of the Obratia.Llm assembly
    private static Process StartWatchdog(string arguments)
    {
        var exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";
        var path = Path.Join(Path.GetDirectoryName(typeof(LlamaServerProcessManager).Assembly.Location), "AIWatchdog" + exe);
        return Process.Start(new ProcessStartInfo(path, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
    }

    /// <summary>
    /// Needs a sleep command on the path; 60 seconds outlasts every wait below.
    /// </summary>
    private static Process Sleep() => Process.Start("sleep", "60");

    private static int ExitCode(Process watchdog)
    {
        // Caps each wait at 10 seconds so a stuck watchdog fails the test instead of hanging it.
        Assert.True(watchdog.WaitForExit(10000), "watchdog did not exit");
        return watchdog.ExitCode;
    }

    [Fact]
    public void HostExitEndsTheGuest()
    {
        using var host = Sleep();
        using var guest = Sleep();
        using var watchdog = StartWatchdog($"{host.Id} {guest.Id}");
        // After 1.5 seconds with both processes alive, the watchdog must still be running.
        Thread.Sleep(1500);
        Assert.False(watchdog.HasExited);

        host.Kill();
        Assert.Equal(255, ExitCode(watchdog));
        Assert.True(guest.WaitForExit(5000));
    }

    [Fact]
    public void GuestExitStopsTheWatchdog()
    {
        using var host = Sleep();
        using var guest = Sleep();
        using var watchdog = StartWatchdog($"{host.Id} {guest.Id}");
        Thread.Sleep(1500);
        guest.Kill();
        Assert.Equal(0, ExitCode(watchdog));
        Assert.False(host.HasExited);
        host.Kill();
    }

    [Theory]
    [InlineData("", 1)]
    [InlineData("1", 2)]
    [InlineData("1 2147483647", 3)]
    public void BadArgumentsExitWithTheirCode(string arguments, int code)
    {
        using var watchdog = StartWatchdog(arguments);
        Assert.Equal(code, ExitCode(watchdog));
    }

    [Fact]
    public void MissingHostEndsTheGuest()
    {
        using var guest = Sleep();
        // Here the missing process is the host, so the exit code is 4 and the guest is still
        // ended.
        using var watchdog = StartWatchdog($"2147483647 {guest.Id}");
        Assert.Equal(4, ExitCode(watchdog));
        Assert.True(guest.WaitForExit(5000));
    }
}
