namespace Ixdezo.Api.Selletor.Models;

/// <summary>Право роли на действие в модуле «Платные услуги».</summary>
public class RolePermission
{
    public Guid Id { get; set; }
    public UserRole Role { get; set; }
    /// <summary>
    /// Startup deletes every row with key 'manage_users' right after the default permissions are
    /// seeded.
    /// </summary>
    public string PermissionKey { get; set; } = "";
    /// <summary>Сид прав не задаёт значение явно — по умолчанию право разрешено.</summary>
    public bool IsAllowed { get; set; } = true;
}
