namespace Ixdezo.Api.Selletor;

/// <summary>Строка прежней таблицы пользователей ПУ "Users" (uuid), читается при слиянии в единую таблицу ГЗ. Не входит в модель.</summary>
public class OldSelletorUser
{
    /// <summary>
    /// Guid key, unlike the int key of the unified users table.
    /// </summary>
    public Guid Id { get; set; }
    public string Login { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string FullName { get; set; } = "";
    /// <summary>
    /// Kept as the raw integer read from the old table rather than as UserRole.
    /// </summary>
    public int Role { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}
