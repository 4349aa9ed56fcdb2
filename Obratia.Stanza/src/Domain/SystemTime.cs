/*
 * Clock for commands; reassigning DateTimeProvider changes the time every caller sees.
 */
namespace Obratia.Stanza.Domain;

public static class SystemTime
{
    public static Func<DateTime> DateTimeProvider { get; set; } = () => DateTime.UtcNow;

    public static DateTime UtcNow => DateTimeProvider();
}
