/*
 * Keeps each program's undo and redo history as database rows whose Patch holds either
 * diff-match-patch text (which starts with "@@") or a full text snapshot, whichever is shorter.
 * Update, UpdateFromOldTtml and PushCurrentState store a step that leads back from the new text to the old
 * one. Storing a step clears every redo row and trims the undo history. Undo and Redo take the
 * newest row from their own side, apply it to the current text and store the reverse step on the
 * other side. Every public action ends in NotifyClients, which sends the newest undo and redo
 * kinds to the program's SignalR group.
 */
namespace Obratia.Stanza.UndoRedo;

using DiffMatchPatch;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SignalR;
using System;
using System.Linq;
using System.Threading.Tasks;
using Obratia.Stanza.Persistence;

public class UndoRedoProvider : IUndoRedoProvider
{
    private readonly IHubContext<ProjectHub, IUpdatesClient> _hubContext;
    private readonly StanzaDbContext _dbContext;
    private readonly ILogger<UndoRedoProvider> _logger;

    /// <summary>
    /// One static instance serves every provider and is used only with its default settings.
    /// </summary>
    private static readonly diff_match_patch Dmp = new diff_match_patch();

    public UndoRedoProvider(
        IHubContext<ProjectHub, IUpdatesClient> hubContext,
        ILogger<UndoRedoProvider> logger,
        StanzaDbContext dbContext)
    {
        _hubContext = hubContext;
        _logger = logger;
        _dbContext = dbContext;
    }

    /// <summary>
    /// The new row is only tracked here, while the redo delete and the cleanup run against the
    /// database at once. The new row is therefore not counted by the cleanup, so up to 101 undo
    /// rows can remain after the save.
    /// </summary>
    private async Task PushUndo(Guid id, string patch, string kind)
    {
        var undoRedo = new UndoRedo
        {
            ProgramId = id,
            Patch = patch,
            Kind = kind.ToString(),
            Redo = false
        };
            
        _dbContext.Add(undoRedo);
            
        // Delete any redo operations when a new operation is performed
        await _dbContext.UndoRedo
            .Where(u => u.ProgramId == id && u.Redo)
            .ExecuteDeleteAsync();
            
        // Cleanup old undo operations to prevent database bloat (keep last 100 operations)
        await CleanupOldUndoHistory(id);
            
        // Use retry-enabled SaveChanges for better concurrency handling
        await _dbContext.SaveChangesRetryAsync(_logger, "PushUndo");
    }

    /// <summary>
    /// Orders rows newest first by Id and skips the newest maxOperations, so whatever is left is
    /// the older rows. For example, with 130 undo rows the 30 with the lowest Ids are deleted. This
    /// relies on Ids growing with insertion order.
    /// </summary>
    private async Task CleanupOldUndoHistory(Guid programId, int maxOperations = 100)
    {
        // Get all non-redo operations for this program, ordered by creation (latest first)
        var undoOperations = await _dbContext.UndoRedo
            .Where(u => u.ProgramId == programId && !u.Redo)
            .OrderByDescending(u => u.Id)
            .Skip(maxOperations)
            .Select(u => u.Id)
            .ToListAsync();

        if (undoOperations.Any())
        {
            // Delete old undo operations
            await _dbContext.UndoRedo
                .Where(u => undoOperations.Contains(u.Id))
                .ExecuteDeleteAsync();
        }
    }

    /// <summary>
    /// Updates the existing text with the new text, creating a patch for undo/redo purposes.
    /// </summary>
    /// <param name="newText">The complete updated text.</param>
    /// <returns>A patch that can transform the old text to the new text, or the new text itself</returns>
    private async Task<string> Update(Guid id, UndoRedoOperationKind kind, string newText, string oldText)
    {
        // The patch goes from newText back to oldText, so applying it later to the current text
        // gives the earlier version.
        var backwardPatch = Dmp.patch_make(newText, oldText);
        // When both texts are equal no history row is written, and the caller gets the full new
        // text instead of a patch.
        if (backwardPatch.Count == 0)
        {
            // Nothing changed
            return newText;
        }

        var result = Dmp.patch_toText(backwardPatch);
        // The full old text replaces the patch when the patch text is not shorter. For example, a
        // 3-character text is always stored whole, because any patch header is longer than that.
        if (result.Length >= oldText.Length)
        {
            result = oldText;
        }

        await PushUndo(id, result, kind.ToString());

        // The forward patch returned to the caller is built separately from the stored backward
        // one.
        return MakeForwardPatch(oldText, newText);
    }

    /// <summary>
    /// Applies the same shorter-wins rule as the stored history, but in the forward direction,
    /// returning newText itself when the patch text is at least as long.
    /// </summary>
    public string MakeForwardPatch(string oldText, string newText)
    {
        var patch = Dmp.patch_make(oldText, newText);
        var result = Dmp.patch_toText(patch);

        if (result.Length >= newText.Length)
        {
            return newText;
        }

        return result;
    }

    /// <summary>
    /// Applies the latest undo operation to program and stores opposite patch as redo operation.
    /// </summary>
    /// <param name="input">The current text, which will be replaced by the old one.</param>
    private async Task<string> Undo(Guid id, string input)
    {
        var query = _dbContext.UndoRedo.Where(op => op.ProgramId == id);

        // The undo step to use is the newest non-redo row by Id.
        var lastOperation = await query
            .Where(op => op.Redo == false)
            .OrderByDescending(op => op.Id)
            .FirstOrDefaultAsync();

        if (lastOperation == null)
        {
            // With no undo history the text comes back unchanged and nothing is saved.
            return input;
        }

        // The removal and the new redo row are saved together by the one SaveChanges below, so the
        // step moves from the undo side to the redo side in one save.
        _dbContext.Remove(lastOperation);
        
        string output;
        // A row without the "@@" prefix is a full snapshot and replaces the text outright.
        if (lastOperation.Patch.StartsWith("@@"))
        {
            var patch = Dmp.patch_fromText(lastOperation.Patch);
            var result = Dmp.patch_apply(patch, input);
            // patch_apply returns an array whose first element is the patched text.
            output = result[0] as string;
        }
        else
        {
            output = lastOperation.Patch;
        }

        // The reverse step leads from the restored text back to the text just replaced, so Redo
        // can bring it back.
        var backwardPatch = Dmp.patch_make(
            output,
            input);

        var patchText = Dmp.patch_toText(backwardPatch);
        if (patchText.Length >= input.Length)
        {
            patchText = input;
        }

        // Copying Kind lets clients show the same operation kind on the redo side.
        var redoOperation = new UndoRedo
        {
            ProgramId = id,
            Patch = patchText,
            Kind = lastOperation.Kind,
            Redo = true
        };
        
        _dbContext.Add(redoOperation);

        // Use retry-enabled SaveChanges for better concurrency handling
        await _dbContext.SaveChangesRetryAsync(_logger, "Undo");

        return output;
    }

    private async Task<string> Redo(Guid id, string input)
    {
        var query = _dbContext.UndoRedo.Where(op => op.ProgramId == id);

        var lastOperation = await query
            .Where(op => op.Redo == true)
            .OrderByDescending(op => op.Id)
            .FirstOrDefaultAsync();

        if (lastOperation == null)
        {
            return input;
        }

        _dbContext.Remove(lastOperation);

        string output;
        if (lastOperation.Patch.StartsWith("@@"))
        {
            var patch = Dmp.patch_fromText(lastOperation.Patch);
            var result = Dmp.patch_apply(patch, input);
            output = result[0] as string;
        }
        else
        {
            output = lastOperation.Patch;
        }

        var redoPatch = Dmp.patch_make(
            output,
            input);

        var patchText = Dmp.patch_toText(redoPatch);
        if (patchText.Length >= input.Length)
        {
            patchText = input;
        }

        // Written back as an undo row. Unlike PushUndo, this neither clears redo rows nor trims
        // history, so the remaining redo steps stay available.
        var redoOperation = new UndoRedo
        {
            ProgramId = id,
            Patch = patchText,
            Kind = lastOperation.Kind,
            Redo = false
        };
        
        _dbContext.Add(redoOperation);

        // Use retry-enabled SaveChanges for better concurrency handling
        await _dbContext.SaveChangesRetryAsync(_logger, "Redo");

        return output;
    }

    /// <summary>
    /// A case-insensitive parse. A null kind, for example when there is no row, or an unrecognised
    /// string both give null.
    /// </summary>
    private UndoRedoOperationKind? ToKind(string kind)
    {
        if (kind is null)
        {
            return null;
        }

        try
        {
            return (UndoRedoOperationKind)Enum.Parse(typeof(UndoRedoOperationKind), kind, ignoreCase: true);
        }
        catch (Exception)
        {
            return default(UndoRedoOperationKind?);
        }
    }

    /// <summary>
    /// Whether a newest row exists on each side sets the can-undo and can-redo flags, and its Kind
    /// string gives the kind shown.
    /// </summary>
    public async Task<CanUndoRedo> AvailableUndoRedoOperations(Guid id)
    {
        var ops = await _dbContext.UndoRedo
            .Where(op => op.ProgramId == id)
            .OrderByDescending(op => op.Id)
            .Select(op => new { op.Redo, op.Kind, op.Id })
            .ToListAsync();

        var undo = ops.FirstOrDefault(op => op.Redo is false);
        var redo = ops.FirstOrDefault(op => op.Redo);

        return new CanUndoRedo(
            undo != null,
            ToKind(undo?.Kind),
            redo != null,
            ToKind(redo?.Kind));
    }

    public async Task<string> Update(UndoRedoOperationKind operationKind, Program program, string ttml)
    {
        // Diffs against the program's current text before replacing it in memory.
        var result = await Update(program.Id, operationKind, ttml, program.Ttml);
        program.Ttml = ttml;
        await NotifyClients(program);
        return result;
    }

    /// <summary>
    /// Both texts come from the caller, and program.Ttml is left as it is.
    /// </summary>
    public async Task<string> UpdateFromOldTtml(UndoRedoOperationKind operationKind, Program program, string oldTtml, string newTtml)
    {
        var patch = await Update(program.Id, operationKind, newTtml, oldTtml);
        await NotifyClients(program);
        return patch;
    }

    /// <summary>
    /// Stores a full snapshot rather than a patch, so it also clears redo and trims history through
    /// PushUndo. A null ttml falls back to the program's current text.
    /// </summary>
    public async Task PushCurrentState(UndoRedoOperationKind operationKind, Program program, string ttml)
    {
        if (ttml == null)
        {
            ttml = program.Ttml;
        }
        await PushUndo(program.Id, ttml, operationKind.ToString());
        await NotifyClients(program);
    }

    public async Task<string> UpdateLastState(UndoRedoOperationKind kind, Program program, string newTtml)
    {
        // Looks for the newest undo row of this kind only.
        var op = await _dbContext.UndoRedo.Where(op => op.ProgramId == program.Id && op.Kind == kind.ToString() && op.Redo == false)
            .OrderByDescending(op => op.Id)
            .FirstOrDefaultAsync();

        if (op is null) return newTtml; // no undo op of this kind, nothing to update

        var lastPatch = op.Patch;

        // Only full snapshots are rewritten; when the row holds a patch the new text is returned
        // unchanged.
        if (lastPatch.StartsWith("@@"))
        {
            return newTtml;
        }

        var currentPatch = Dmp.patch_make(newTtml, lastPatch);
        if (currentPatch.Count == 0)
        {
            return newTtml; // No changes needed
        }

        var currentKindPatch = Dmp.patch_toText(currentPatch);
        // op is tracked but not saved here, so its new patch reaches the database only with a
        // later SaveChanges on this context.
        if (currentKindPatch.Length < lastPatch.Length)
        {
            op.Patch = currentKindPatch;
        }

        // The forward patch is built from the stored snapshot, not from program.Ttml.
        return MakeForwardPatch(lastPatch, newTtml);
    }

    public async Task NotifyClients(Program program)
    {
        // The group name combines project and program Ids, so only editors of this program are
        // told.
        var client = _hubContext.Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}");
        var undoRedo = await AvailableUndoRedoOperations(program.Id);
        await client.NotifyUndoRedo(undoRedo);
    }

    public async Task Undo(Program program)
    {
        // The restored text replaces program.Ttml in memory only.
        program.Ttml = await Undo(program.Id, program.Ttml);
        await NotifyClients(program);
    }

    public async Task Redo(Program program)
    {
        program.Ttml = await Redo(program.Id, program.Ttml);
        await NotifyClients(program);
    }
}
