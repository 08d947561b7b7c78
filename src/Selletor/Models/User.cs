namespace Ixdezo.Api.Selletor.Models;

/// <summary>Пользователь модуля в резервной копии (DatabaseBackup.Users): пользователь ГЗ с ролью ПУ. Не сущность — учётные записи хранятся в таблице ГЗ "Users".</summary>
public class User
{
    /// <summary>
    /// Integer key like the unified user table. The older module table used Guid keys, as
    /// OldSelletorUser shows.
    /// </summary>
    public int Id { get; set; }
    public string Login { get; set; } = "";
    public string FullName { get; set; } = "";
    public UserRole Role { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}
