/*
 * Restarts a timer by stopping then starting it, resetting its countdown.
 */
using System.Timers;

public static class Extensions
{
    public static void Reset(this System.Timers.Timer t) {
        t.Stop();
        t.Start();
    }
}
