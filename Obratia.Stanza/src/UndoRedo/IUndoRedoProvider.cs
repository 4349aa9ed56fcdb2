/*
 * Contract for the undo/redo history of a program's TTML: recording states tagged with an
 * operation kind, stepping back and forward, reporting which steps are available and notifying
 * clients. Forward patches are built from old and new text.
 */
using System.Threading.Tasks;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.UndoRedo;

public interface IUndoRedoProvider
{
    Task<string> Update(UndoRedoOperationKind operationKind, Program program, string ttml);
    Task<string> UpdateFromOldTtml(UndoRedoOperationKind operationKind, Program program, string oldTtml, string newTtml);
    Task Undo(Program program);
    Task Redo(Program program);
    Task<CanUndoRedo> AvailableUndoRedoOperations(System.Guid programId);
    Task NotifyClients(Program program);
    Task PushCurrentState(UndoRedoOperationKind operationKind, Program program, string ttml);
    Task<string> UpdateLastState(UndoRedoOperationKind kind, Program program, string ttml);
    string MakeForwardPatch(string oldText, string newText);
}
