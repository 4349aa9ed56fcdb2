/*
 * Supervises a guest process on behalf of a host process, both given as positive integer IDs in
 * args[0] and args[1]. The guest is looked up first, then the host, and if the host lookup fails
 * the guest is killed. Main then polls both processes once a second for at most one day. It exits
 * 0 when the guest ends, and kills the guest then exits 255 when the host ends. Exit codes 1 to 4
 * mark a bad argument or a failed lookup.
 */
using System;
using System.Diagnostics;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        TimeSpan maxTimeSpan = TimeSpan.FromDays(1.0);

        // A missing, non-numeric, zero or negative host ID ends with exit code 1.
        if (args.Length < 1 || !int.TryParse(args[0], out int hostId) || hostId <= 0)
        {
            Console.Error.WriteLine("watchdog failed to get host id");
            Environment.Exit(1);
            return;
        }

        if (args.Length < 2 || !int.TryParse(args[1], out int guestId) || guestId <= 0)
        {
            Console.Error.WriteLine("watchdog failed to get guest id");
            Environment.Exit(2);
            return;
        }

        Process? hostProcess = null, guestProcess = null;

        try
        {
            // The guest is resolved before the host so that the host-failure path below already
            // has a guest to kill.
            guestProcess = Process.GetProcessById(guestId); // can throw exception
            if (guestProcess == null)
            {
                throw new Exception("guestProcess == null");
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"watchdog exception getting guest process {guestId}: {e.Message}");
            Environment.Exit(3);
        }

        try
        {
            hostProcess = Process.GetProcessById(hostId); // can throw exception
            if (hostProcess == null)
            {
                throw new Exception("hostProcess == null");
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"watchdog exception getting host process {hostId}: {e.Message}");
            KillGuestProcess();
            Environment.Exit(4);
        }

        long startTimestamp = Stopwatch.GetTimestamp();
        // If a full day passes with both processes alive, the loop ends and Main returns normally.
        while (Stopwatch.GetElapsedTime(startTimestamp) < maxTimeSpan)
        {
            // The guest is checked first, so if both exited in the same tick the watchdog exits 0
            // without killing anything.
            if (guestProcess!.HasExited)
            {
                // if the guest process has exited, stop this watchdog process
                GuestHasExited();
            }

            if (hostProcess!.HasExited)
            {
                // if the host process has exited, the guest process must die too
                HostHasExited();
            }

            // Up to about one second can pass between an exit and the watchdog reacting to it.
            Thread.Sleep(1000);
        }

        void KillGuestProcess()
        {
            try
            {
                Console.WriteLine($"watchdog killing guest process {guestId}");
                guestProcess?.Kill();
            }
            catch(Exception ex)
            {
                // The error is only logged, so HostHasExited still goes on to exit 255.
                Console.Error.WriteLine("watchdog exception killing guest process: " + ex.Message);
            }
        }

        void GuestHasExited()
        {
            Console.WriteLine($"guest process {guestId} has exited; stopping watchdog");
            Environment.Exit(0);
        }

        void HostHasExited()
        {
            Console.WriteLine($"watchdog: host process {hostId} exited unexpectedly");
            KillGuestProcess();
            Console.WriteLine("stopping watchdog");
            Environment.Exit(255);
        }
    }
}
