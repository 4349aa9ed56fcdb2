/*
 * Merges imported TTML into a stored program, records an undo step, saves, and then pushes the
 * update and validation results to SignalR clients. The id-based Import loads the project and
 * program and delegates the merge to the object-based Import. The object-based Import does not
 * save, so the id-based Import saves afterwards. The undo step is built from the program's TTML
 * read before the merge and its TTML read after it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.TtmlWrapperProvisioning;
using Obratia.Stanza.UndoRedo;
using Obratia.Stanza.Validation;

namespace Obratia.Stanza;

/// <summary>
/// Merges imported TTML into a program's document.
/// </summary>
public class TtmlImporter
{
    private readonly StanzaDbContext _dbContext;
    private readonly IHubContext<ProjectHub, IUpdatesClient> _hubContext;
    private readonly IUndoRedoProvider _undoRedoProvider;
    private readonly ITtmlWrapperProvider _ttmlWrapperProvider;

    public TtmlImporter(StanzaDbContext dbContext, IHubContext<ProjectHub, IUpdatesClient> hubContext,
    IUndoRedoProvider undoRedoProvider, ITtmlWrapperProvider ttmlWrapperProvider)
    {
        _dbContext = dbContext;
        _hubContext = hubContext;
        _undoRedoProvider = undoRedoProvider;
        _ttmlWrapperProvider = ttmlWrapperProvider;
    }

    public async Task<Project> Import(Guid projectId, Guid programId, TtmlWrapper ttmlToImport)
    {
        Project? project = await _dbContext.Projects.FindAsync(projectId);
        if (project == null)
        {
            throw new ArgumentNullException(nameof(project), $"Cannot find project with specified id: {projectId}");
        }

        Program program = await _dbContext.Programs.FindAsync(programId);
        if (program == null)
        {
            throw new ArgumentNullException(nameof(program), $"Cannot find program with specified id: {programId}");
        }

        await this.Import(project, program, ttmlToImport);

        // The notification starts before the save but is awaited only after the save, so the two
        // run alongside each other.
        Task notifyTask = _hubContext.Clients.Groups($"file-updates-{program.ProjectId}")
            .NotifyProgramUpdated(ProgramDto.FromProgram(program));

        // Save merged TTML and undo info.
        await _dbContext.SaveChangesRetryAsync();
        await notifyTask;

        // Validate all.
        TtmlWrapper ttmlWrapper = new TtmlWrapper(program.Document);
        var allValidationErrors = TtmlValidation.ValidateAll(ttmlWrapper, project.Configuration);
        // Errors go out 500 per message. For example, 1,201 errors make three messages of 500, 500
        // and 201.
        foreach (var validationErrors in allValidationErrors.Chunk(500))
        { 
            await _hubContext.Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}")
                .NotifyCaptionBatchValidated(validationErrors);
        }
        return project;
    }

    public async Task Import(Project project, Program program, TtmlWrapper ttmlToImport)
    {
        // Read before UpdateElements so that the stored undo step leads back to the pre-import
        // text.
        string originalTtml = program.Ttml;
        TtmlWrapper mergedWrapper = new TtmlWrapper(program.Document, originalTtml);
        // Captured before the merge, so project.Updated records when the import began.
        DateTime start = DateTime.UtcNow;
        mergedWrapper.UpdateElements(ttmlToImport);
        await this._undoRedoProvider.UpdateFromOldTtml(UndoRedoOperationKind.ImportTtml, program,
            originalTtml, program.Ttml);
        // Changed in memory only; the id-based Import saves it.
        project.Updated = start;
    }
}
