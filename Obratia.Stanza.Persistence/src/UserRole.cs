/*
 * Named role holding a permission flags integer; the public constructor gives each new role a
 * fresh Guid.
 */
#pragma warning disable CS8618

namespace Obratia.Stanza.Persistence;

public class UserRole
{
    private UserRole() { }

    public UserRole(string name, int permissionFlags)
    {
        Id = Guid.NewGuid();
        Name = name;
        PermissionFlags = permissionFlags;
    }

    public Guid Id { get; set; }
    public string Name { get; set; }
    public int PermissionFlags { get; set; }
}
