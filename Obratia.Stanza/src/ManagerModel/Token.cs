/*
 * Holds an access key for a user whose expiration Refresh can later move; key and user stay fixed.
 */
namespace Obratia.Stanza.ManagerModel;

public class Token(string key, string user, DateTime expiration) {
    public string Key { get; } = key;
    public string User { get; } = user;
    public DateTime Expiration { get; private set; } = expiration;

    public void Refresh(DateTime expiration) {
        Expiration = expiration;
    }
}
