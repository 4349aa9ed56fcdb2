/*
 * Exposes the Origin in effect for the current context.
 */
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Domain;

public interface IOriginContext
{
    Origin CurrentOrigin { get; }
}
