/*
 * Configuration shapes for Interplay servers. AvidSettings holds a possibly null list of
 * AvidCredentials, and each entry carries a server's address, port, login, workgroup, MobId,
 * update interval and locator color.
 */
using Obratia.Soa.Resource.Bridge.Interplay;

namespace Obratia.Stanza.Avid;

public class AvidSettings
{
    public IEnumerable<AvidCredentials>? Servers { get; set; }
}

public class AvidCredentials
{
    public string? ServerId { get; set; }

    public string? InterplayAddress { get; set; }

    public int InterplayPort { get; set; }

    public string? UserName { get; set; }

    public string? Password { get; set; }

    public string? Workgroup { get; set; }

    public string? MobId { get; set; }

    public int UpdateInterval { get; set; }

    public LocatorColor Color { get; set; }
}
