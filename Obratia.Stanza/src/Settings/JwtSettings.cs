/*
 * Issuer and key for JSON Web Tokens, compared by value as a record.
 */
namespace Obratia.Stanza.Settings;

public record JwtSettings
{
    public string Issuer { get; set; }
    public string Key { get; set; }
}
