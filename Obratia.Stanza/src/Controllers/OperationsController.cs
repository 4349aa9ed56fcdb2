/*
 * Lets clients list long-running operations, read one by id, cancel one and download an
 * operation's result file. Listing and lookup go straight to the gateway. Cancelling and
 * downloading first check the current user's rights through an IUserAuthenticator resolved in a
 * fresh service scope. Cancellation is checked unless the authentication type is None, and
 * download is checked unless the load-balance role is Worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Settings;
using Obratia.Stanza.Settings.Managers;

namespace Obratia.Stanza.Controllers;

[Route("api/operations")]
public class OperationsController : Controller
{
    private readonly ILongRunningOperationsGateway _longRunningOperationsGateway;
    private readonly ILoadBalanceSettingsManager _settingsManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly AuthenticationSettings _authenticationSettings;

    public OperationsController(ILongRunningOperationsGateway longRunningOperationsGateway, ILoadBalanceSettingsManager settingsManager, IServiceProvider serviceProvider, AuthenticationSettings authenticationSettings)
    {
        _longRunningOperationsGateway = longRunningOperationsGateway;
        _settingsManager = settingsManager;
        _serviceProvider = serviceProvider;
        _authenticationSettings = authenticationSettings;
    }

    [HttpGet("")]
    public IEnumerable<OperationDto> GetAllOperations()
    {
        return _longRunningOperationsGateway.GetAllOperations();
    }

    /// <summary>
    /// Searches the full list from the gateway; an unknown id gives null.
    /// </summary>
    [HttpGet("{operationId}")]
    public OperationDto GetOperation(Guid operationId)
    {
        return _longRunningOperationsGateway.GetAllOperations()
            .FirstOrDefault(operation => operation.Id == operationId);
    }

    [HttpPost("cancel/{operationId}")]
    public async Task<Result> CancelOperation(Guid operationId)
    {
        // With authentication type None no rights check runs and any caller may cancel.
        if (_authenticationSettings.Type != AuthenticationType.None)
        {
            // The authenticator comes from a scope created here and disposed when this block ends,
            // so it is used only inside the block.
            using var scope = _serviceProvider.CreateScope();
            var authenticator = scope.ServiceProvider.GetRequiredService<IUserAuthenticator>();
            // Cancelling is gated by the DeleteExportResults right.
            var userActionAllowed = authenticator.CanPerformAction(ActionType.DeleteExportResults);
            if (!userActionAllowed)
                // Return 200 and let the caller deal with the NotAuthorized with proper formatting for the error message.
                return new NotAuthorized();
        }

        var cancelResult = await _longRunningOperationsGateway.CancelOperation(operationId);
        return cancelResult;
    }
    
    [HttpGet("{operationId}/result")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public IActionResult GetFileResultFromOperation(Guid operationId)
    {
        // Only a worker has access to results
        // But a user can also be on a worker at this point - so we need to check user rights to download results.
        if (_settingsManager.GetLoadBalanceRole() != LoadBalanceSettings.RoleType.Worker)
        {
            // A worker skips this check; any other role needs the DownloadExportResults right or
            // gets 403.
            using var scope = _serviceProvider.CreateScope();
            var authenticator = scope.ServiceProvider.GetRequiredService<IUserAuthenticator>();
            var userActionAllowed = authenticator.CanPerformAction(ActionType.DownloadExportResults);
            if (!userActionAllowed)
            {
                return StatusCode(403);
            }
        }

        // A null return from the gateway becomes 404; otherwise the stream is sent with the
        // gateway's content type and download name.
        var fileStream = _longRunningOperationsGateway.GetResultStreamForOperation(operationId);

        if (fileStream != null)
        {
            return File(fileStream.FileStream, fileStream.ContentType,
                fileStream.FileDownloadName);
        }
        else
        {
            return NotFound();
        }
    }
}
