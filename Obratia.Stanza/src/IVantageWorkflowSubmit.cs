/*
 * Submits an Operation's result in one asynchronous call.
 */
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza;

public interface IVantageWorkflowSubmit
{
    Task SubmitOperationResult(Operation operation);
}
