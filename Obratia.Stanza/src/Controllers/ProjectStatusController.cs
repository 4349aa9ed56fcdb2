/*
 * Exposes project statuses over HTTP. Reads query the EF Core context directly. Every write first
 * checks the ManageProjectStatuses permission, then sends a command object through the mediator.
 * Each write maps the handler's result type to a status code: InvalidCommand and Failure give 400,
 * NotAuthorized gives 403, and success gives 201 or 200. Any other result type throws. The
 * mediator, context and authenticator are injected and only read from their fields.
 */
using System.Linq;
using System.Threading.Tasks;
using Mediator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Domain.Commands.ProjectStatuses;
using Obratia.Stanza.Persistence;


namespace Obratia.Stanza.Controllers
{

    /// <summary>
    /// Writes check permission themselves through the authenticator, so that check must stay ahead
    /// of the mediator call in every write action.
    /// </summary>
    [Route("api/project-statuses")]

    public class ProjectStatusController : Controller
    {
        private readonly IMediator _mediator;
        private readonly StanzaDbContext _dbContext;
        private readonly IUserAuthenticator _userAuthenticator;

        public ProjectStatusController(IMediator mediator, StanzaDbContext dbContext, IUserAuthenticator userAuthenticator)
        {
            _mediator = mediator;
            _dbContext = dbContext;
            _userAuthenticator = userAuthenticator;
        }

        
        [HttpGet("")]
        public IAsyncEnumerable<ProjectStatus> GetProjectStatuses()
        {
            // Sorting by StepNumber returns statuses in workflow order: steps stored as 3, 1, 2
            // come back as 1, 2, 3.
            return _dbContext.ProjectStatuses.OrderBy(ps => ps.StepNumber).ToAsyncEnumerable();
        }

        [HttpGet("{statusId}")]
        public async Task<ActionResult<ProjectStatus>> GetProjectStatus(Guid statusId)
        {
            // FindAsync looks up by primary key and can return an entity the context already
            // tracks without querying again. An unknown id yields null, which becomes 404.
            var status = await _dbContext.ProjectStatuses.FindAsync(statusId);

            if (status is null)
            {
                return NotFound();
            }

            return Ok(status);
        }

        [HttpPost("")]
        public async Task<IActionResult> AddProjectStatus([FromBody] AddProjectStatus command)
        {
            // Rejecting here means an unauthorised caller never reaches the handler. The 403 body
            // uses the same NotAuthorized type the handler can also return, so clients see one
            // shape either way.
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectStatuses))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new NotAuthorized());
            }

            if (command is null)
            {
                return BadRequest(ModelState);
            }

            var result = await _mediator.Send(command);

            // The discard arm throws, so a handler result type not listed here surfaces as an
            // unhandled exception instead of an empty response.
            return result switch
            {
                InvalidCommand invalidCommand => BadRequest(invalidCommand),
                Failure failure => BadRequest(failure),
                NotAuthorized notAuthorized => StatusCode(StatusCodes.Status403Forbidden, notAuthorized),
                SuccessWithPayload<ProjectStatus> successWithPayload => StatusCode(StatusCodes.Status201Created, successWithPayload),
                _ => throw new ArgumentOutOfRangeException(nameof(result))
            };
        }


        [HttpPost("reorder")]
        public async Task<IActionResult> ReorderProjectStatuses([FromBody] ReorderProjectStatuses command)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectStatuses))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new NotAuthorized());
            }

            if (command is null)
            {
                return BadRequest(ModelState);
            }

            // Reorder takes the whole command from the body; the response carries no payload, only
            // the Success result with 200.
            var result = await _mediator.Send(command);

            return result switch
            {
                InvalidCommand invalidCommand => BadRequest(invalidCommand),
                Failure failure => BadRequest(failure),
                NotAuthorized notAuthorized => StatusCode(StatusCodes.Status403Forbidden, notAuthorized),
                Success success => StatusCode(StatusCodes.Status200OK, success),
                _ => throw new ArgumentOutOfRangeException(nameof(result))
            };
        }

        /// <summary>
        /// Editing uses POST on the same path that GET by id reads, so the HTTP verb alone tells
        /// the two apart.
        /// </summary>
        [HttpPost("{statusId}")]
        public async Task<IActionResult> EditProjectStatus([FromRoute] Guid statusId, [FromBody] EditProjectStatus command)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectStatuses))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new NotAuthorized());
            }

            if (command is null)
            {
                return BadRequest(ModelState);
            }

            // The route id overwrites any StatusId sent in the body, so the URL decides which
            // status changes: a body naming A under a URL naming B edits B.
            command.StatusId = statusId;

            var result = await _mediator.Send(command);

            return result switch
            {
                InvalidCommand invalidCommand => BadRequest(invalidCommand),
                Failure failure => BadRequest(failure),
                NotAuthorized notAuthorized => StatusCode(StatusCodes.Status403Forbidden, notAuthorized),
                Success success => StatusCode(StatusCodes.Status200OK, success),
                _ => throw new ArgumentOutOfRangeException(nameof(result))
            };
        }

        [HttpDelete("{statusId}")]
        public async Task<IActionResult> RemoveProjectStatus([FromRoute] Guid statusId)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectStatuses))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new NotAuthorized());
            }

            // Removal needs only the route id, so no request body is read.
            var command = new RemoveProjectStatus
            {
                StatusId = statusId
            };

            var result = await _mediator.Send(command);

            return result switch
            {
                InvalidCommand invalidCommand => BadRequest(invalidCommand),
                Failure failure => BadRequest(failure),
                NotAuthorized notAuthorized => StatusCode(StatusCodes.Status403Forbidden, notAuthorized),
                Success success => StatusCode(StatusCodes.Status200OK, success),
                _ => throw new ArgumentOutOfRangeException(nameof(result))
            };
        }
    }

}
