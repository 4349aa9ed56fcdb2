/*
 * Rebuilds an Operation object from its SpecificOperationDto form.
 */
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.LongRunningOperations;

public interface ILongRunningOperationsReCreator
{
    Operation RecreateOperationFromDto(Obratia.Stanza.SignalR.Dto.SpecificOperationDto operationDto);
}
