/*
 * Authority, client id and secret for OpenID Connect, compared by value.
 */
namespace Obratia.Stanza.Settings;

public record OpenIdConnectSettings
{
    public string Authority { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
}
