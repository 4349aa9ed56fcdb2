using DiffMatchPatch;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.SignalR;

namespace Obratia.Stanza.UndoRedo;

public class UndoRedoProvider : IUndoRedoProvider
{
    private readonly IHubContext<ProjectHub, IUpdatesClient> _hubContext;
    private readonly StanzaDbContext _dbContext;
    private readonly ILogger<UndoRedoProvider> _logger;

    public UndoRedoProvider(
        IHubContext<ProjectHub, IUpdatesClient> hubContext,
        ILogger<UndoRedoProvider> logger,
        StanzaDbContext dbContext
    )
    {
        _hubContext = hubContext;
        _logger = logger;
        _dbContext = dbContext;
    }

    private async Task PushUndo(Guid id, string patch, string kind)
    {
        var operation = new Persistence.UndoRedo
        {
            ProgramId = id,
            Patch = patch,
            Kind = kind.ToString(),
            Redo = false
        };
        _dbContext.Add(operation);
        await _dbContext.UndoRedo.Where(u => u.ProgramId == id && u.Redo).ExecuteDeleteAsync();

        await _dbContext.SaveChangesRetryAsync("PushUndo");
    }

    private async Task<string> Update(Guid id, UndoRedoOperationKind kind, string newText, string oldText)
    {
        //build undo patch + forward patch
        var patches = Dmp.patch_make(
            newText, // a = text1: The baseline text
            oldText  // b = text2: The updated text
        );
        if (patches.Count is 0) return newText; // no changes, no undo/redo to push

        //create undo patch from oldText to newText
        var kindString = kind.ToString();
        var undoPatchStr = Dmp.patch_toText(patches);

        //if the undo patch is longer than the full QC script then use the full QC script instead
        if (undoPatchStr.Length >= oldText.Length)
        {
            undoPatchStr = oldText;
        }

        await PushUndo(id, undoPatchStr, kindString);

        return MakeForwardPatch(oldText, newText);
    }

    public string MakeForwardPatch(string oldText, string newText)
    {
        //return forward patch from oldText to newText
        var forwardPatches = Dmp.patch_make(oldText, newText);
        var forwardPatchStr = Dmp.patch_toText(forwardPatches);

        if (forwardPatchStr.Length >= newText.Length)
        {
            return newText;
        }

        return forwardPatchStr;
    }

    private async Task<string> Undo(Guid id, string input)
    {
        // NOTE: this is only called in a scope that also has a 
        //       lock for this program so sql concurrency checks are unnecessary.

        var ops = _dbContext.UndoRedo
            .Where(op => op.ProgramId == id);

        //get the last undo operation
        var undoOp = await ops
            .Where(op => op.Redo is false)
            .OrderByDescending(op => op.Id)
            .FirstOrDefaultAsync();

        if (undoOp is null)
        {
            return input;
        }

        _dbContext.Remove(undoOp); // remove the undo operation from the db

        var undoPatch = undoOp.Patch;

        string output;
        //check if the undo operation is a patch with full text or just text
        if (undoPatch.StartsWith("@@"))
        {
            var patches = Dmp.patch_fromText(undoPatch);
            var results = Dmp.patch_apply(patches, input);
            output = results[0] as string; // NOTE: this cast should never fail unless there is a severe bug in the diff_match_patch impl 
        }
        else
        {
            output = undoPatch; // if the patch is full text, use it as is
        }

        //calculate forward patch
        //build patches
        var forwardPatches = Dmp.patch_make(output, input);
        var forwardPatchStr = Dmp.patch_toText(forwardPatches);

        //if the forward patch is longer than the full QC script then use the full QC script instead
        if (forwardPatchStr.Length >= input.Length)
        {
            forwardPatchStr = input; // use the full text instead of the patch
        }

        //push redo operation
        var op = new Persistence.UndoRedo
        {
            ProgramId = id,
            Patch = forwardPatchStr,
            Kind = undoOp.Kind,
            Redo = true
        };
        _dbContext.Add(op);

        //save undo redo op changes
        await _dbContext.SaveChangesRetryAsync("Undo");

        return output; // return the undone text
    }
    
    private async Task<string> Redo(Guid id, string input)
    {
        // NOTE: this is only called in a scope that also has a 
        //       lock for this program so sql concurrency checks are unnecessary.
        
        var ops = _dbContext.UndoRedo
            .Where(op => op.ProgramId == id);
        
        //get the last redo operation
        var redoOp = await ops
            .Where(op => op.Redo)
            .OrderByDescending(op => op.Id)
            .FirstOrDefaultAsync();

        if (redoOp is null)
        {
            return input;
        }

        _dbContext.Remove(redoOp); // remove the redo operation from the db

        var undoPatch = redoOp.Patch;

        string output;
        //check if the redo operation is a patch with full text or just text
        if (undoPatch.StartsWith("@@"))
        {
            var patches = Dmp.patch_fromText(undoPatch);
            var results = Dmp.patch_apply(patches, input);
            output = results[0] as string; // NOTE: this cast should never fail unless there is a severe bug in the diff_match_patch impl 
        }
        else
        {
            output = undoPatch; // if the patch is full text, use it as is
        }

        //calculate forward patch
        //build patches
        var forwardPatches = Dmp.patch_make(output, input);
        var forwardPatchStr = Dmp.patch_toText(forwardPatches);

        //if the forward patch is longer than the full QC script then use the full QC script instead
        if (forwardPatchStr.Length >= input.Length)
        {
            forwardPatchStr = input; // use the full text instead of the patch
        }

        //push undo operation
        var op = new Persistence.UndoRedo
        {
            ProgramId = id,
            Patch = forwardPatchStr,
            Kind = redoOp.Kind,
            Redo = false
        };
        _dbContext.Add(op);

        //save undo redo op changes
        await _dbContext.SaveChangesRetryAsync("Redo");

        return output; // return the redone text
    }

    #region Public Stuff 

    private static readonly diff_match_patch Dmp = new();

    private UndoRedoOperationKind? ToKind(string? kind)
    {
        if (kind is null)
        {
            return null;
        }

        try
        {
            return (UndoRedoOperationKind)Enum.Parse(typeof(UndoRedoOperationKind), kind, true);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<CanUndoRedo> AvailableUndoRedoOperations(Guid id)
    {
        var ops = await _dbContext.UndoRedo
            .Where(op => op.ProgramId == id)
            .OrderByDescending(op => op.Id)
            .Select(op => new { op.Redo, op.Kind, op.Id })
            .ToListAsync();

        var lastUndo = ops.FirstOrDefault(op => op.Redo is false);
        var lastRedo = ops.FirstOrDefault(op => op.Redo);

        var undoRedo = new CanUndoRedo(
            lastUndo != null,
            ToKind(lastUndo?.Kind),
            lastRedo != null,
            ToKind(lastRedo?.Kind)
        );

        return undoRedo;
    }

    // this is called when the client requests the saved qc script (i.e. in the save button) 
    public async Task<string> Update(UndoRedoOperationKind operationKind,
        Program program, string ttml)
    {
        var result = await Update(program.Id, operationKind, ttml, program.Ttml);

        //update the program.ttml since the client requested it to save
        program.Ttml = ttml;

        await NotifyClients(program);
        return result;
    }

    // this is called when the client does not request the saved qc script (i.e. in the verify qc/edit dialog when closed) 
    public async Task<string> UpdateFromOldTtml(UndoRedoOperationKind operationKind,
        Program program, string oldTtml, string newTtml)
    {
        var result = await Update(program.Id, operationKind, newTtml, oldTtml);

        await NotifyClients(program);
        return result;
    }

    public async Task PushCurrentState(UndoRedoOperationKind operationKind,
        Program program, string? ttml = null)
    {
        ttml ??= program.Ttml;
        await PushUndo(program.Id, ttml, operationKind.ToString());

        await NotifyClients(program);
    }

    // this really only works well if there are two undo operations that have the same kind back to back i.e. none in between 
    // or no other calls made to update/updat2/pushCurrentState with the same kind i.e. all of the back to back calls are to update*
    public async Task<string> UpdateLastState(UndoRedoOperationKind kind,
        Program program, string newTtml)
    {
        var lastUndoOp = await _dbContext.UndoRedo
            .Where(op => op.ProgramId == program.Id && op.Kind == kind.ToString() && op.Redo is false)
            .OrderByDescending(op => op.Id)
            .FirstOrDefaultAsync();

        if (lastUndoOp is null) return newTtml; // no undo op of this kind, nothing to update

        var oldTtml = lastUndoOp.Patch; // get the patch or full text of the undo op

        // NOTE: this logic should really only be enabled when the user enters edit/pvqc/commit-args-editor dialog
        // that saves the previous undo state without creating a new undo operation
        // each time a linter message is navigated to 

        if (oldTtml.StartsWith("@@")) // if this undo op holds a patch instead of full text then do nothing
        {
            return newTtml;
        }

        //create patches from the newly updated file
        var newPatches = Dmp.patch_make(
            newTtml, // a = text1: The baseline text
            oldTtml  // b = text2: The updated text
        );

        if (newPatches.Count is 0) return newTtml; // no changes, no undo/redo to push

        // update the last undo op to the new state
        var undoPatchStr = Dmp.patch_toText(newPatches);

        //if the undo patch is longer than the full QC script then use the full QC script instead
        if (undoPatchStr.Length < oldTtml.Length)
        {
            lastUndoOp.Patch = undoPatchStr;
        }

        return MakeForwardPatch(oldTtml, newTtml);
    }

    #endregion

    public async Task NotifyClients(Program program)
    {
        // notify clients about the change
        var hubProxy = _hubContext.Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}");
        var undoRedo = await AvailableUndoRedoOperations(program.Id);
        await hubProxy.NotifyUndoRedo(undoRedo);
    }

    public async Task Undo(Program program)
    {
        program.Ttml = await Undo(program.Id, program.Ttml);
        await NotifyClients(program);
    }

    public async Task Redo(Program program)
    {
        program.Ttml = await Redo(program.Id, program.Ttml);
        await NotifyClients(program);
    }
}
