/*
 * Backup schedule: an enabled flag, an interval defaulting to 1440 minutes, a retention of 30
 * days, and the last run time.
 */
namespace Ixdezo.Api.Models;

public class BackupSettings
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    public int IntervalMinutes { get; set; } = 1440;
    public int RetentionDays { get; set; } = 30;
    public DateTime? LastRunAt { get; set; }
}
