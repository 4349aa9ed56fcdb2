/*
 * Copy of only a user's id and name, without password data or role.
 */
#pragma warning disable CS8618

namespace Obratia.Stanza.Persistence;

public class UserSnapshot
{
    public Guid UserId { get; set; }
    public string Name { get; set; }

    public static UserSnapshot FromUser(User user) =>
        new()
        {
            UserId = user.Id,
            Name = user.Name
        };
}
