/*
 * User account with a password hash, salt, iteration count and role. The public constructor
 * assigns a new Guid and sets the UserRole navigation but not UserRoleId.
 */
#pragma warning disable CS8618

namespace Obratia.Stanza.Persistence;

public class User
{
    private User() { }

    public User(string name, string passwordHash, string salt, int iterationCount, UserRole role)
    {
        Id = Guid.NewGuid();
        Name = name;
        PasswordHash = passwordHash;
        Salt = salt;
        IterationCount = iterationCount;
        UserRole = role;
    }

    public Guid Id { get; set; }
    public string Name { get; set; }
    public string PasswordHash { get; set; }
    public string Salt { get; set; }
    public int IterationCount { get; set; }
    public Guid UserRoleId { get; set; }
    public UserRole UserRole { get; set; }
}
