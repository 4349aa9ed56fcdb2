using Obratia.Glimpse.Locations.Aliases;
using Obratia.Stanza.Appsettings.Dto;

namespace Obratia.Stanza.Settings.Managers;

public interface IAliasSettingsManager
{
    IEnumerable<AliasDto> GetAliases();

    Result AddAlias(Alias alias);

    Result RemoveLocationAlias(Guid aliasId);

    Result EditAliasPartially(AliasDto alias);

    Result EditAliasFully(Alias alias);

    /// <summary>
    /// Tests if location alias can be connected to.
    /// </summary>
    /// <param name="aliasDto">UI dto with data to be tested.</param>
    /// <param name="timeoutSeconds">Puts a timeout on whole operation.</param>
    /// <returns>Success or Failure with detailed error message.</returns>
    Result TestAliasDtoConnection(AliasDto aliasDto, int timeoutSeconds);

    /// <summary>
    /// Tests if location alias can be connected to.
    /// </summary>
    /// <param name="alias">Model that is used to access data to be tested.</param>
    /// <param name="timeoutSeconds">Puts a timeout on whole operation.</param>
    /// <returns>Success or Failure with detailed error message.</returns>
    Result TestAliasConnection(Alias alias, int timeoutSeconds);
}
