/*
 * Splits results into export and non-export; Export is 0.
 */
namespace Obratia.Stanza.LongRunningOperations.Operations;

public enum OperationResultType
{
    Export,

    NonExport
}
