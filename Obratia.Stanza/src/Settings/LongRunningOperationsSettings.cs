/*
 * Holds one DeleteAfter age, three days by default; Default() returns a new instance on every
 * call.
 */
using System;

namespace Obratia.Stanza.Settings;

public class LongRunningOperationsSettings
{
    /// <summary>
    /// Create a default instance. The default isn't global to avoid the state being shared.
    /// </summary>
    public static LongRunningOperationsSettings Default() => new LongRunningOperationsSettings();
    public TimeSpan DeleteAfter { get; set; } = TimeSpan.FromDays(3);
}
