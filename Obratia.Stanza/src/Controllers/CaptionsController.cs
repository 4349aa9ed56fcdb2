/*
 * Exposes HTTP endpoints that apply batch edits (retiming, reformatting, character substitution,
 * case, alignment, row, style and display mode) to caption paragraphs of one program. Each edit
 * follows the same path: check EditCaptions permission, load project and program through
 * BeginEdit, resolve paragraph ids, mutate through TtmlWrapper, then call CompleteEdit and push
 * validation results to clients. BeginEdit must run before the wrapper is touched so the pre-edit
 * TTML string is captured, and CompleteEdit must run after so the undo/redo patch is built from
 * the before and after text. Two SignalR groups are used: file-updates-{projectId} for program
 * content and program-updates-{projectId}-{programId} for validation errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.Validation.Rules;
using Obratia.Stanza.Validation;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Obratia.Stanza.UndoRedo;
using System.ComponentModel.DataAnnotations;
using System.Transactions;
using Newtonsoft.Json;
using IsolationLevel = System.Data.IsolationLevel;
using Microsoft.AspNetCore.Http.HttpResults;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.TtmlWrapperProvisioning;
using Obratia.Stanza.PlainTextImport;

namespace Obratia.Stanza.Controllers
{
    /// <summary>
    /// An empty paragraphIds query means every paragraph of the program, for all edit actions here.
    /// </summary>
    [Route("api/captions")]
    public class CaptionsController : Controller
    {
        /// <summary>
        /// Tracked context; Update saves every tracked change on it, including program edits made
        /// through the wrapper.
        /// </summary>
        private readonly StanzaDbContext _dbContext;
        private readonly IUserAuthenticator _userAuthenticator;
        private readonly ITtmlWrapperProvider _ttmlWrapperProvider;
        /// <summary>
        /// Turns the old and new TTML of an edit into an undo/redo patch string, which NotifyClient
        /// also sends to clients.
        /// </summary>
        private readonly IUndoRedoProvider _undoRedoProvider;
        /// <summary>
        /// Hub used both for whole-program updates and for batched validation results.
        /// </summary>
        private readonly IHubContext<ProjectHub, IUpdatesClient> _hubContext;

        public CaptionsController(IHubContext<ProjectHub, IUpdatesClient> hubContext,
            StanzaDbContext dbContext, IUserAuthenticator userAuthenticator, 
            ITtmlWrapperProvider ttmlWrapperProvider, IUndoRedoProvider undoRedoProvider)
        {
            _hubContext = hubContext;
            _dbContext = dbContext;
            _userAuthenticator = userAuthenticator;
            _ttmlWrapperProvider = ttmlWrapperProvider;
            _undoRedoProvider = undoRedoProvider;
        }

        /// <summary>
        /// Stretches begin and end times around the pivot "time": (t - time) * rate + time. With
        /// time 10 and rate 2, a paragraph from 15 to 20 becomes 20 to 30, and one starting at 10
        /// stays at 10.
        /// </summary>
        [HttpPost("{projectId}/{programId}/stretchTime")]
        public async Task<Result> StretchTime(Guid projectId, Guid programId,
            [FromQuery] IEnumerable<string> paragraphIds, float time, float rate)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();

            // The lambda's timeToAdd argument receives the same time value, so the pivot is also
            // the re-added offset and points at the pivot stay fixed.
            return await PerformTimeCodeOperation(projectId, programId,
                paragraphIds.Select(x => (ParagraphId) x), time, rate,
                UndoRedoOperationKind.StretchTime,
                (beginTime, timeToAdd, multiplyByRate) =>
                    (beginTime - time) * multiplyByRate + timeToAdd,
                (endTime, timeToAdd, multiplyByRate) => (endTime - time) * multiplyByRate + timeToAdd);
        }

        /// <summary>
        /// Shifts begin and end by time seconds; a negative value moves captions earlier. Rate 1 is
        /// passed but unused by these lambdas.
        /// </summary>
        [HttpPost("{projectId}/{programId}/addTime")]
        public async Task<Result> AddTime(Guid projectId, Guid programId,
            [FromQuery] IEnumerable<string> paragraphIds, float time)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();
            return await PerformTimeCodeOperation(projectId, programId, 
                paragraphIds.Select(x => (ParagraphId) x), time, 1, UndoRedoOperationKind.AddTime,
                (beginTime, timeToAdd, rate) => beginTime + timeToAdd, 
                (endTime, timeToAdd, rate) => endTime + timeToAdd);
        }

        /// <summary>
        /// Moves the selection so its reference begin lands on time, by shifting every selected
        /// paragraph by the same offset.
        /// </summary>
        [HttpPost("{projectId}/{programId}/moveStartTime")]
        public async Task<Result> MoveStartTime(Guid projectId, Guid programId,
            [FromQuery] IEnumerable<string> paragraphIds, float time, float referenceTimeBegin)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();
            // Converts an absolute target into a shift: time 12 with referenceTimeBegin 10 gives
            // +2 for all paragraphs. The undo kind recorded is AddTime.
            time -= referenceTimeBegin;
            return await PerformTimeCodeOperation(projectId, programId,
                paragraphIds.Select(x => (ParagraphId) x), time, 1, UndoRedoOperationKind.AddTime,
                (beginTime, timeToAdd, rate) => beginTime + timeToAdd, 
                (endTime, timeToAdd, rate) => endTime + timeToAdd);
        }

        /// <summary>
        /// Re-wraps paragraph text using a plain-text import configuration read from the form body.
        /// </summary>
        [HttpPost("{projectId}/{programId}/reformatRows")]
        public async Task<Result> ReformatRows(Guid projectId, Guid programId, [FromQuery] IEnumerable<string> paragraphIds, [FromForm] PlainTextImportConfig config)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();

            (Project project, Program program, TtmlWrapper ttml, string oldTtml) = await BeginEdit(projectId, programId);

            // A missing form binds to null; fall back to default import settings.
            if (config == null)
            {
                config = new PlainTextImportConfig();
            }

            // Ids are strings in the query and converted to ParagraphId by explicit cast.
            var ids = paragraphIds.Select(x => (ParagraphId)x).ToList();
            if (!ids.Any())
            {
                ids = ttml.ParagraphWrappers.Select(x => x.Id).ToList();
            }
            // Still empty after the fallback means the document has no paragraphs; returning here
            // skips CompleteEdit, so nothing is saved or broadcast.
            if (!ids.Any())
            {
                return new Failure("program is empty");
            }
            // Returns the ids of the paragraphs it changed, which drive validation below.
            var updates = await ttml.ReformatParagraphs(ids, config);

            // Save and broadcast the content change before sending validation results for it.
            await CompleteEdit(UndoRedoOperationKind.ReformatRows, project, program, oldTtml);

            var errors = TtmlValidation.Validate(updates, ttml, project.Configuration);
            // Errors are sent in messages of at most 500, so 1,200 errors go out as 500, 500 and
            // 200.
            foreach (var errorBatch in errors.Chunk(500))
            {
                await _hubContext.Clients.Group($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(errorBatch);
            }

            return new Success();
        }

        /// <summary>
        /// Applies CEA-608 character substitution (only in that mode) and line compression so
        /// paragraphs fit the configured limits.
        /// </summary>
        [HttpPost("{projectId}/{programId}/legalize")]
        public async Task<Result> Legalize(Guid projectId, Guid programId,
            [FromQuery] IEnumerable<string> paragraphIds)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();
            (Project project, Program program, TtmlWrapper ttml, string oldTtml) = await BeginEdit(projectId, programId);
            var ids = paragraphIds.Select(x => (ParagraphId) x).ToList();
            if (!ids.Any())
            {
                ids = ttml.ParagraphWrappers.Select(x => x.Id).ToList();
            }
            if (!ids.Any())
            {
                return new Failure("program is empty");
            }
            IEnumerable<ParagraphId> updates = Enumerable.Empty<ParagraphId>();
            // Character substitution runs only for CEA-608 projects; other modes get compression
            // alone.
            if (project.Configuration.Mode == CaptioningMode.CEA_608)
            {
                updates = ttml.SubstituteCharacters(ids, CharacterSet.Default608SubstituteRules,
                    project.Configuration);
            }

            // Compression is bounded by the project's maximum line length and line count.
            var compressUpdates = ttml.CompressIfNeeded(ids, project.Configuration.MaxLineLength,
                project.Configuration.MaxLineCount);
            // Union removes duplicates, so a paragraph changed by both steps is validated once.
            updates = updates.Union(compressUpdates);

            await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);
            var errors = TtmlValidation.Validate(updates, ttml, project.Configuration);
            foreach (var errorBatch in errors.Chunk(500))
            {
                await _hubContext.Clients.Group($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(errorBatch);
            }
            return new Success();
        }
        
        /// <summary>
        /// Changes letter case of the selected paragraphs according to the wrapper's
        /// ChangeCaseMode.
        /// </summary>
        [HttpPost("{projectId}/{programId}/changeCase")]
        public async Task<Result> ChangeCase(Guid projectId, Guid programId,
            [FromQuery] IEnumerable<string> paragraphIds, TtmlWrapper.ChangeCaseMode mode)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();
            (Project project, Program program, TtmlWrapper ttml, string oldTtml) = await BeginEdit(projectId, programId);
            var ids = paragraphIds.Select(x => (ParagraphId) x).ToList();
            if (!ids.Any())
            {
                ids = ttml.ParagraphWrappers.Select(x => x.Id).ToList();
            }
            if (!ids.Any())
            {
                return new Failure("program is empty");
            }

            var updates = ttml.ChangeCase(ids, mode);

            await CompleteEdit(UndoRedoOperationKind.ChangeCase, project, program, oldTtml);
            var errors = TtmlValidation.Validate(updates, ttml, project.Configuration);
            foreach (var errorBatch in errors.Chunk(500))
            {
                await _hubContext.Clients.Group($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(errorBatch);
            }
            return new Success();
        }

        /// <summary>
        /// Replaces characters using the CEA-608 substitution rules regardless of captioning mode;
        /// replacement defaults to a single space.
        /// </summary>
        [HttpPost("{projectId}/{programId}/convertIllegalCharacters")]
        public async Task<Result> ConvertIllegalCharacters(Guid projectId, Guid programId,
            [FromQuery] IEnumerable<string> paragraphIds, [FromQuery]string replacement = " ")
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();
            (Project project, Program program, TtmlWrapper ttml, string oldTtml) = await BeginEdit(projectId, programId);
            var ids = paragraphIds.Select(x => (ParagraphId) x).ToList();
            if (!ids.Any())
            {
                ids = ttml.ParagraphWrappers.Select(x => x.Id).ToList();
            }
            if (!ids.Any())
            {
                return new Failure("program is empty");
            }


            // The replacement string is passed on to the wrapper alongside the 608 rule set.
            var updates = ttml.SubstituteCharacters(ids, CharacterSet.Default608SubstituteRules,
                project.Configuration, replacement);

            await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);
            var errors = TtmlValidation.Validate(updates, ttml, project.Configuration);
            foreach (var errorBatch in errors.Chunk(500))
            {
                await _hubContext.Clients.Group($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(errorBatch);
            }
            return new Success();
        }


        /// <summary>
        /// Member names are passed to the wrapper as text through ToString, so the spelling here
        /// ("left", "center", "right") is exactly what it receives.
        /// </summary>
        public enum HorizontalAlignment
        {
            left,
            center,
            right
        }

        /// <summary>
        /// Same as above: "Top", "Center" or "Bottom" reach the wrapper as written.
        /// </summary>
        public enum VerticalAlignment
        {
            Top,
            Center,
            Bottom
        }

        /// <summary>
        /// Both alignments are optional, but at least one must be given; a side left null is passed
        /// to the wrapper as null.
        /// </summary>
        [HttpPost("{projectId}/{programId}/setAlignment")]
        public async Task<Result> SetAlignment(Guid projectId, Guid programId,
            [FromQuery] IEnumerable<string> paragraphIds, VerticalAlignment? vertical, HorizontalAlignment? horizontal)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();
            
            // Checked before BeginEdit, so an empty request never loads the program.
            if(vertical == null && horizontal == null)
                return new InvalidCommand("must specify at least one alignment setting");
            
            (Project project, Program program, TtmlWrapper ttml, string oldTtml) = await BeginEdit(projectId, programId);
            var ids = paragraphIds.Select(x => (ParagraphId) x).ToList();
            if (!ids.Any())
            {
                ids = ttml.ParagraphWrappers.Select(x => x.Id).ToList();
            }
            if (!ids.Any())
            {
                return new Failure("program is empty");
            }

            var updates = ttml.SetAlignment(ids, vertical?.ToString(), horizontal?.ToString());

            await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);
            var errors = TtmlValidation.Validate(updates, ttml, project.Configuration);
            foreach (var errorBatch in errors.Chunk(500))
            {
                await _hubContext.Clients.Group($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(errorBatch);
            }
            return new Success();
        }

        /// <summary>
        /// Accepts "Top" or "Bottom" in any letter case, or a whole number from 1 to 15. "top" and
        /// "7" pass; "Center", "0" and "16" fail.
        /// </summary>
        private bool IsValidVerticalRow(string row)
        {
            if(row.Equals("Top", StringComparison.InvariantCultureIgnoreCase) ||
                row.Equals("Bottom", StringComparison.InvariantCultureIgnoreCase))
                return true;
            // Numeric rows outside 1–15 fall through to false even when they parse.
            if(int.TryParse(row, out int rowInt) && rowInt >= 1 && rowInt <= 15)
                return true;
            return false;
        }

        /// <summary>
        /// Row defaults to "Bottom" when the query omits it; the string is passed to the wrapper
        /// unchanged once validated.
        /// </summary>
        [HttpPost("{projectId}/{programId}/setVerticalRow")]
        public async Task<Result> SetVerticalRow(Guid projectId, Guid programId,
            [FromQuery] IEnumerable<string> paragraphIds, [FromQuery]string row ="Bottom")
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();
            // Validated before loading anything from the database.
            if (!IsValidVerticalRow(row))
                return new InvalidCommand("invalid vertical row " + row);

            (Project project, Program program, TtmlWrapper ttml, string oldTtml) = await BeginEdit(projectId, programId);
            var ids = paragraphIds.Select(x => (ParagraphId) x).ToList();
            if (!ids.Any())
            {
                ids = ttml.ParagraphWrappers.Select(x => x.Id).ToList();
            }
            if (!ids.Any())
            {
                return new Failure("program is empty or no rows matching selected ids");
            }

            var updates = ttml.SetVerticalRow(ids, row);

            await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);
            var errors = TtmlValidation.Validate(updates, ttml, project.Configuration);
            foreach (var errorBatch in errors.Chunk(500))
            {
                await _hubContext.Clients.Group($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(errorBatch);
            }
            return new Success();
        }

        /// <summary>
        /// Removes text styling from the selected paragraphs.
        /// </summary>
        [HttpPost("{projectId}/{programId}/clearFormatting")]
        public async Task<Result> ClearFormatting(Guid projectId, Guid programId,
            [FromQuery] IEnumerable<string> paragraphIds)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();
            (Project project, Program program, TtmlWrapper ttml, string oldTtml) = await BeginEdit(projectId, programId);
            var ids = paragraphIds.Select(x => (ParagraphId) x).ToList();
            if (!ids.Any())
            {
                ids = ttml.ParagraphWrappers.Select(x => x.Id).ToList();
            }
            if (!ids.Any())
            {
                return new Failure("program is empty");
            }

            var updates = ttml.ClearTextStyle(ids);


            await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);
            var errors = TtmlValidation.Validate(updates, ttml, project.Configuration);
            foreach (var errorBatch in errors.Chunk(500))
            {
                await _hubContext.Clients.Group($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(errorBatch);
            }
            return new Success();
        }

        /// <summary>
        /// Sets the wrapper's display mode on the selected paragraphs; mode is marked Required for
        /// model validation.
        /// </summary>
        [HttpPost("{projectId}/{programId}/setDisplayMode")]
        public async Task<Result> SetDisplayMode(Guid projectId, Guid programId,
            [FromQuery] IEnumerable<string> paragraphIds, [Required] TtmlWrapper.DisplayMode mode)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();
            (Project project, Program program, TtmlWrapper ttml, string oldTtml) = await BeginEdit(projectId, programId);
            var ids = paragraphIds.Select(x => (ParagraphId) x).ToList();
            if (!ids.Any())
            {
                ids = ttml.ParagraphWrappers.Select(x => x.Id).ToList();
            }
            if (!ids.Any())
            {
                return new Failure("program is empty");
            }

            var updates = ttml.SetDisplayMode(ids, mode);


            await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);
            var errors = TtmlValidation.Validate(updates, ttml, project.Configuration);
            foreach (var errorBatch in errors.Chunk(500))
            {
                await _hubContext.Clients.Group($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(errorBatch);
            }
            return new Success();
        }


        /// <summary>
        /// Shared retiming routine. Each selected paragraph's begin and end are passed through the
        /// supplied functions with the same time and rate. Unlike the other actions, an empty
        /// program is not rejected, and validation uses ValidateSimilar over the requested ids
        /// rather than a list of changed ids.
        /// </summary>
        private async Task<Result> PerformTimeCodeOperation(Guid projectId,
            Guid programId,
            IEnumerable<ParagraphId> paragraphIds,
            float time, float rate,
            UndoRedoOperationKind kind,
            Func<float?, float, float, float?> calculateBeginTimeFunc,
            Func<float?, float, float, float?> calculateEndTimeFunc)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
                return new NotAuthorized();

            (Project project, Program program, TtmlWrapper ttml, string oldTtml) = await BeginEdit(projectId, programId);

            // Reuses the sequence if it is already an array, avoiding a second enumeration of the
            // Select.
            var ids = paragraphIds as ParagraphId[] ?? paragraphIds.ToArray();
            if (!ids.Any())
            {
                ids = ttml.ParagraphWrappers.Select(x => x.Id).ToArray();
            }
            // One callback per selected paragraph; begin and end are computed independently, so
            // rate stretching keeps each duration scaled by rate.
            ttml.BatchUpdate(ids, pw =>
            {
                // Null times are left null rather than computed from.
                if (pw.Begin != null)
                    pw.Begin = calculateBeginTimeFunc(pw.Begin, time, rate);
                if (pw.End != null)
                    pw.End = calculateEndTimeFunc(pw.End, time, rate);
            });

            await CompleteEdit(kind, project, program, oldTtml);
            var errors = TtmlValidation.ValidateSimilar(ids, ttml, project.Configuration);
            foreach (var errorBatch in errors.Chunk(500))
            {
                await _hubContext.Clients.Group($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(errorBatch);
            }

            return new Success();
        }

        /// <summary>
        /// Loads the project and its program, including the document's paragraphs that TtmlWrapper
        /// needs. FirstAsync throws when either row is missing.
        /// </summary>
        private async Task<(Project, Program)> GetPersistence(Guid projectId, Guid programId)
        {
            var project = await _dbContext.Projects.AsQueryable().FirstAsync(p => p.Id == projectId);
            // The program must belong to the given project as well as match its id.
            var program = await _dbContext.Programs
                .Include(p => p.Document.Paragraphs)
                .AsQueryable()
                .FirstAsync(p => p.Id == programId && p.ProjectId == projectId);
            return (project, program);
        }

        /// <summary>
        /// Returns the TTML text before any change so CompleteEdit can diff against it.
        /// </summary>
        private async Task<(Project, Program, TtmlWrapper, string)> BeginEdit(Guid projectId, Guid programId)
        {
            (Project project, Program program) = await GetPersistence(projectId, programId);
            // Captured before the wrapper is built; the wrapper receives the same document and
            // text.
            var initialTtml = program.Ttml;
            var ttml = new TtmlWrapper(program.Document, initialTtml);
            return (project, program, ttml, initialTtml);
        }

        /// <summary>
        /// Reads program.Ttml after the edit and hands the before/after pair to the undo/redo
        /// provider, then saves and notifies with the resulting patch.
        /// </summary>
        private async Task CompleteEdit(UndoRedoOperationKind kind, Project project, Program program, string oldTtml)
        {
            var newTtml = program.Ttml;
            var patch = await _undoRedoProvider.UpdateFromOldTtml(kind, program, oldTtml, newTtml);
            await Update(project, program, patch, newTtml);
        }



        /// <summary>
        /// Bumps the project's timestamp, saves all tracked changes, and only then notifies clients
        /// so they never see unsaved state.
        /// </summary>
        private async Task Update(Project project, Program program, string patch = null, string newTtml = null)
        {
            // Stored in UTC.
            project.Updated = DateTime.UtcNow;
            await _dbContext.SaveChangesRetryAsync();

            await NotifyClient(program, patch, newTtml);
        }

        /// <summary>
        /// Picks the lightest message: a patch when one exists, otherwise the full program built
        /// from the new TTML or from the program itself.
        /// </summary>
        private async Task NotifyClient(Program program, string patch, string newTtml)
        {
            // A patch is recognised by its leading "@@" hunk header; the full TTML is sent with
            // it, falling back to program.Ttml when newTtml is null.
            if (patch != null && patch.StartsWith("@@"))
            {
                await _hubContext.Clients
                    .Group($"file-updates-{program.ProjectId}")
                    .NotifyProgramPatched(new ProgramPatchDto(program.Id, newTtml ?? program.Ttml, patch));
            }
            else if (newTtml != null)
            {
                // No usable patch but new text known: send the whole program with that TTML.
                await _hubContext.Clients
                    .Group($"file-updates-{program.ProjectId}")
                    .NotifyProgramUpdated(ProgramDto.FromProgramAndTtml(program, newTtml));
            }
            else
            {
                // Neither patch nor new text: the program is serialised from its current state.
                await _hubContext.Clients
                    .Group($"file-updates-{program.ProjectId}")
                    .NotifyProgramUpdated(ProgramDto.FromProgram(program));
            }
        }
    }
}
