/*
 * Contract for renting and updating TTML wrappers per program; every member is marked obsolete as
 * an error, so any call to them fails to compile.
 */
using System;
using System.Threading.Tasks;

namespace Obratia.Stanza.TtmlWrapperProvisioning;

public interface ITtmlWrapperProvider
{
    [Obsolete("removing TTML wrapper rental", error: true)]
    TtmlWrapperAccessor RentTtmlWrapper(Guid programId, string ttml);
    [Obsolete("removing TTML wrapper rental", error: true)]
    Task<TtmlWrapperAccessor> RentTtmlWrapperAsync(Guid programId, string ttml);

    [Obsolete("removing TTML wrapper rental", error: true)]
    void UpdateTtmlWrapper(Guid programId, string ttml);
}
