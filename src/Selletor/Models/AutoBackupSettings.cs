/*
 * Settings row for scheduled backups, disabled by default. The defaults are hour 2, minute 0,
 * folder /app/backups and KeepLastN of 10. LastRunAt and LastError stay null until a run records
 * them.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Настройки автоматического резервного копирования (таблица AutoBackupSettings).</summary>
public class AutoBackupSettings
{
    public Guid Id { get; set; }
    public bool Enabled { get; set; }
    public int ScheduleHour { get; set; } = 2;
    public int ScheduleMinute { get; set; }
    public string BackupFolder { get; set; } = "/app/backups";
    public int KeepLastN { get; set; } = 10;
    public DateTime? LastRunAt { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
