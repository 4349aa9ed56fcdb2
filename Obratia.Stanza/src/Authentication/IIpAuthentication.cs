/*
 * Tells from a ConnectionInfo whether a connection is from the local host.
 */
using Microsoft.AspNetCore.Http;

namespace Obratia.Stanza.Authentication;

public interface IIpAuthentication
{
    bool IsConnectionLocalHost(ConnectionInfo connection);
}
