/*
 * Applies location alias changes through the settings writer and, after each successful change,
 * broadcasts the writer's current alias timestamp and list. Add and full edit validate a whole
 * Alias, while partial edit validates a DTO. Any validation error returns a Failure with the
 * messages joined by newlines, before the writer is touched. The aliases the writer returns decide
 * success: an empty result after add or edit means Failure and no broadcast. The two test methods authenticate an
 * alias and then block on a file browser connection test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Locations.Aliases;
using Obratia.Stanza.Appsettings.Dto;
using Obratia.Stanza.AppSettings;
using Obratia.Stanza.ManagerModel;
using Obratia.Glimpse.SignalR;

namespace Obratia.Stanza.Settings.Managers;

public class AliasSettingsManager : IAliasSettingsManager
{
    private readonly ILocationAliasesBroadcaster _locationAliasesBroadcaster;
    private readonly IStanzaSettingsWriter _stanzaSettingsWriter;

    public AliasSettingsManager(ILocationAliasesBroadcaster locationAliasesBroadcaster, IStanzaSettingsWriter stanzaSettingsWriter)
    {
        _stanzaSettingsWriter = stanzaSettingsWriter;
        _locationAliasesBroadcaster = locationAliasesBroadcaster;
    }

    public IEnumerable<AliasDto> GetAliases()
    {
        // Select is deferred, so the DTOs are built only when the caller enumerates the result.
        return _stanzaSettingsWriter.GetAliases().Select(a => AliasDto.FromAlias(a));
    }

    public Result AddAlias(Alias alias)
    {
        string[] validationErrors = AliasValidator.ValidateAlias(alias).ToArray();
        if (validationErrors.Any())
        {
            return new Failure(string.Join('\n', validationErrors));
        }

        // Success depends only on whether the writer returned any aliases; Any() stops at the
        // first one, so at most one DTO is actually built.
        var aliasDtos = _stanzaSettingsWriter.AddAlias(alias).Select(a => AliasDto.FromAlias(a));
        Result result = aliasDtos.Any() ? new Success() : new Failure("Could not add given location alias");

        if (result is Success)
        {
            // The timestamp and list are read after the change, so listeners receive the updated
            // state.
            _locationAliasesBroadcaster.BroadcastUpdatedLocationAliases(_stanzaSettingsWriter.GetLocationAliasesTimestamp(), _stanzaSettingsWriter.GetAliasesWrapped());
        }

        return result;
    }

    public Result EditAliasPartially(AliasDto alias)
    {
        string[] validationErrors = AliasValidator.ValidateDto(alias).ToArray();
        if (validationErrors.Any())
        {
            return new Failure(string.Join('\n', validationErrors));
        }

        var aliasDtos = _stanzaSettingsWriter.EditAliasPartially(alias).Select(a => AliasDto.FromAlias(a));
        Result result = aliasDtos.Any() ? new Success() : new Failure("Could not edit given location alias");

        if (result is Success)
        {
            _locationAliasesBroadcaster.BroadcastUpdatedLocationAliases(_stanzaSettingsWriter.GetLocationAliasesTimestamp(), _stanzaSettingsWriter.GetAliasesWrapped());
        }

        return result;
    }

    public Result EditAliasFully(Alias alias)
    {
        string[] validationErrors = AliasValidator.ValidateAlias(alias).ToArray();
        if (validationErrors.Any())
        {
            return new Failure(string.Join('\n', validationErrors));
        }

        var aliasDtos = _stanzaSettingsWriter.EditAliasFully(alias).Select(a => AliasDto.FromAlias(a));
        Result result = aliasDtos.Any() ? new Success() : new Failure("Could not edit given location alias");

        if (result is Success)
        {
            _locationAliasesBroadcaster.BroadcastUpdatedLocationAliases(_stanzaSettingsWriter.GetLocationAliasesTimestamp(), _stanzaSettingsWriter.GetAliasesWrapped());
        }

        return result;
    }

    public Result RemoveLocationAlias(Guid aliasId)
    {
        // Here the writer's models are checked directly, with no DTO mapping; removing the last
        // alias leaves an empty list, which is still a success.
        var aliasModels = _stanzaSettingsWriter.RemoveAlias(aliasId);
        Result result = aliasModels.All(a => a.Id != aliasId) ? new Success() : new Failure("Could not remove given location alias");

        if (result is Success)
        {
            _locationAliasesBroadcaster.BroadcastUpdatedLocationAliases(_stanzaSettingsWriter.GetLocationAliasesTimestamp(), _stanzaSettingsWriter.GetAliasesWrapped());
        }

        return result;
    }

    public Result TestAliasDtoConnection(AliasDto aliasDto, int timeoutSeconds)
    {
        Alias[] aliases = _stanzaSettingsWriter.GetAliases();
        Alias alias = aliases.FirstOrDefault(a => a.Id == aliasDto.Id);
        if (alias == null)
        {
            return new Failure("Alias not found");
        }

        // Copies the DTO's values onto the stored alias found above, so the test uses the edited
        // values together with that alias's other fields.
        AliasDto.UpdateAliasFromAliasDto(alias, aliasDto);
        alias.Authenticate();

        Task<CommandResult> commandResult = FileBrowserHub.TestAliasConnection(alias, timeoutSeconds);

        // Reading Result blocks the calling thread until the test finishes; any result kind other
        // than Success gives the same generic Failure.
        if (commandResult.Result.ResultKind != Glimpse.Core.ResultKind.Success)
        {
            return new Failure("Could not test alias connection");
        }

        return new Success();
    }

    public Result TestAliasConnection(Alias alias, int timeoutSeconds)
    {
        // Any exception from Authenticate or from the test reaches the caller rather than becoming
        // a Failure.
        alias.Authenticate();

        Task<CommandResult> commandResult = FileBrowserHub.TestAliasConnection(alias, timeoutSeconds);

        if (commandResult.Result.ResultKind != Glimpse.Core.ResultKind.Success)
        {
            return new Failure("Could not test alias connection");
        }

        return new Success();
    }
}
