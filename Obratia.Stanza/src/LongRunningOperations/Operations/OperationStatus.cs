/*
 * Lifecycle states; Running is 0, so an unset status reads Running.
 */
namespace Obratia.Stanza.LongRunningOperations.Operations
{
    public enum OperationStatus
    {
        Running,

        Finished,

        Failed,

        Waiting,

        Cancelled
    }
}
