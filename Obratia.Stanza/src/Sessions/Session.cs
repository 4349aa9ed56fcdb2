/*
 * Holds one connection's session data and derives its key from the connection id, address and
 * project id, treating the IPv6 loopback and IPv4-mapped localhost as the same address.
 */
using System.Net;

namespace Obratia.Stanza.Sessions;

public class Session
{
    public string Ip { get; set; }
    public string ConnectionId { get; set; }
    public string? SessionKey { get; set; }
    public string? ProjectId { get; set; }
    public string? ProjectName { get; set; }

    public Session()
    {
    }

    public Session(string ip, string connectionId, string projectId, string projectName)
    {
        Ip = NormalizeLocalhost(ip);
        ConnectionId = connectionId;
        SessionKey = CalculateSessionKey(ip, connectionId, projectId);
        ProjectId = projectId;
        ProjectName = projectName;
    }

    public Session(IPAddress ip, string connectionId, string projectId, string projectName)
        : this(ip.MapToIPv6().ToString(), connectionId, projectId, projectName)
    {
    }

    public static string CalculateSessionKey(string ip, string connectionId, string projectId)
        => string.Join(';', connectionId, NormalizeLocalhost(ip), projectId);

    public static string NormalizeLocalhost(string ip) =>
        ip == "::1" ? "::ffff:127.0.0.1" : ip;
}
