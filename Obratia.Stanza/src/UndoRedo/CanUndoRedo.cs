/*
 * Reports whether undo and redo are possible, and the kind of operation each applies to, which may
 * be null.
 */
namespace Obratia.Stanza.UndoRedo;

public record CanUndoRedo(
    bool CanUndo,
    UndoRedoOperationKind? UndoOperationKind,
    bool CanRedo,
    UndoRedoOperationKind? RedoOperationKind
);
