/*
 * Names the kind of edit recorded with each undo/redo state, from whole-program imports and
 * updates to single-caption and timing operations.
 */
namespace Obratia.Stanza.UndoRedo
{
    public enum UndoRedoOperationKind
    {
        /// <summary>
        /// Members take implicit values from zero in order, so inserting or reordering one changes
        /// the numbers of all later members.
        /// </summary>
        ImportTtml,
        ExtractEmbeddedCaptions,
        // updating one program
        UpdateProgram,
        ImportPlainText,

        // program one row ops
        AddCaption,
        EditCaption,
        RemoveCaption,
        BatchUpdate,
        BatchRemove,
        SplitCaption,
        MergeCaption,
        AddTranscribedCaption,
        AutoTimeStamp,

        Align,
        AddTime,
        StretchTime,
        Compress,
        Expand,
        SquareUp,
        PullFirstWord,
        PushLastWord,
        ReformatRows,

        CutCaption,
        PasteCaption,
        Sort,
        ChangeCase,
        MoveUpLine,
        MoveDownLine

    }
}
