/*
 * Event origins: the shared Empty instance for none, or a user snapshot.
 */
namespace Obratia.Stanza.Persistence;

public abstract class Origin
{
    public static readonly EmptyOrigin Empty = new();
}

public class EmptyOrigin : Origin
{
}

public class UserOrigin : Origin
{
    public UserSnapshot? User { get; set; }
}
