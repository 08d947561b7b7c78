/*
 * Runs a background loop that checks the schedule every 30 seconds. Each pass reads the
 * earliest-created backup settings row, creating a default one if none exists. Once per day, after
 * the configured local time, it exports every module table plus the users holding a module role
 * into one indented JSON file, then prunes older files. The outcome goes on the same settings row:
 * LastError holds the truncated message or null, and LastRunAt is set in UTC whether the run
 * succeeded or failed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Selletor.Controllers;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;

namespace Ixdezo.Api.Selletor.Services;

/// <summary>
/// Автоматическое резервное копирование данных модуля по расписанию из AutoBackupSettings:
/// раз в сутки в ScheduleHour:ScheduleMinute (время сервера) пишет DatabaseBackup в JSON
/// в BackupFolder и оставляет последние KeepLastN копий.
/// </summary>
public class AutoBackupService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AutoBackupService> _logger;
    /// <summary>
    /// Web defaults give camelCase names; IgnoreCycles writes null for a reference that would
    /// repeat an object already on the current path instead of throwing.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        WriteIndented = true
    };

    public AutoBackupService(IServiceScopeFactory scopeFactory, ILogger<AutoBackupService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope per pass gives a fresh database context each time, since the hosted
                // service outlives any single scope.
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<SelletorDbContext>();

                var settings = await db.AutoBackupSettings.OrderBy(s => s.CreatedAt).FirstOrDefaultAsync(stoppingToken);
                if (settings == null)
                {
                    settings = new AutoBackupSettings { Id = Guid.NewGuid() };
                    db.AutoBackupSettings.Add(settings);
                    await db.SaveChangesAsync(stoppingToken);
                }

                // Slot is today's local run time, e.g. hour 3 and minute 30 give 03:30. A run
                // starts when now is past the slot and the last run, converted from UTC to local,
                // came before it. A server started at 10:00 whose last run was yesterday runs at
                // once, then not again until tomorrow's slot.
                var slot = DateTime.Today.AddHours(settings.ScheduleHour).AddMinutes(settings.ScheduleMinute);
                if (settings.Enabled && DateTime.Now >= slot && (settings.LastRunAt == null || settings.LastRunAt.Value.ToLocalTime() < slot))
                {
                    _logger.LogInformation("Автобэкап ПУ: запуск...");
                    try
                    {
                        var path = await WriteBackupAsync(db, scope.ServiceProvider.GetRequiredService<AppDbContext>(), settings, stoppingToken);
                        settings.LastError = null;
                        _logger.LogInformation("Автобэкап ПУ: {Path}", path);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Error text is capped at 1000 characters.
                        settings.LastError = ex.Message.Length > 1000 ? ex.Message[..1000] : ex.Message;
                        _logger.LogError(ex, "Автобэкап ПУ: ошибка");
                    }
                    // Set even after a failure, so a failed run is not retried until the next
                    // day's slot.
                    settings.LastRunAt = DateTime.UtcNow;
                    settings.UpdatedAt = DateTime.UtcNow;
                    await db.SaveChangesAsync(stoppingToken);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "AutoBackupService: ошибка цикла");
            }

            // Проверяем расписание раз в 30 секунд.
            try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>Все данные модуля (пользователи — из ГЗ, с ролью ПУ); также для выгрузки api/selletor/data/export.</summary>
    internal static async Task<DatabaseBackup> ExportAsync(SelletorDbContext db, AppDbContext gz, CancellationToken ct) => new DatabaseBackup
        {
            ExportDate = DateTime.UtcNow,
            Version = "1.0",
            Clients = await db.Clients.AsNoTracking().ToListAsync(ct),
            Contracts = await db.Contracts.AsNoTracking().ToListAsync(ct),
            ContractWorkflows = await db.ContractWorkflows.AsNoTracking().ToListAsync(ct),
            ContractItems = await db.ContractItems.AsNoTracking().ToListAsync(ct),
            Acts = await db.WorkCompletionActs.AsNoTracking().ToListAsync(ct),
            ActItems = await db.ActItems.AsNoTracking().ToListAsync(ct),
            Consents = await db.Consents.AsNoTracking().ToListAsync(ct),
            Documents = await db.Documents.AsNoTracking().ToListAsync(ct),
            Services = await db.Services.AsNoTracking().ToListAsync(ct),
            ContractTypes = await db.ContractTypes.AsNoTracking().ToListAsync(ct),
            Departments = await db.Departments.AsNoTracking().ToListAsync(ct),
            Signers = await db.Signers.AsNoTracking().ToListAsync(ct),
            Users = await gz.Users.AsNoTracking().Where(u => u.SelletorRole != null)
                .Select(u => new User { Id = u.Id, Login = u.Username, FullName = u.FullName, Role = (UserRole)u.SelletorRole!.Value, IsActive = u.IsActive, CreatedAt = u.CreatedAt })
                .ToListAsync(ct),
            RolePermissions = await db.RolePermissions.AsNoTracking().ToListAsync(ct),
            AuditLogs = await db.AuditLogs.AsNoTracking().ToListAsync(ct),
            AutoBackupSettings = await db.AutoBackupSettings.AsNoTracking().ToListAsync(ct),
            AccountingReports = await db.AccountingReports.AsNoTracking().ToListAsync(ct),
            DocumentTemplates = await db.DocumentTemplates.AsNoTracking().ToListAsync(ct),
        };

    /// <summary>
    /// Writes the export to a timestamped file, then keeps only the newest KeepLastN backup files
    /// in the folder.
    /// </summary>
    private static async Task<string> WriteBackupAsync(SelletorDbContext db, AppDbContext gz, AutoBackupSettings settings, CancellationToken ct)
    {
        var backup = await ExportAsync(db, gz, ct);
        Directory.CreateDirectory(settings.BackupFolder);
        // The yyyyMMdd_HHmmss stamp makes name order match time order, which the pruning below
        // relies on.
        var path = Path.Combine(settings.BackupFolder, $"selletor_backup_{DateTime.Now:yyyyMMdd_HHmmss}.json");
        await using (var fs = File.Create(path))
            await JsonSerializer.SerializeAsync(fs, backup, JsonOptions, ct);

        // Sorting names descending puts the newest first, and at least one file is kept even when
        // KeepLastN is zero or negative. With KeepLastN 5 and 7 files, the two oldest are deleted.
        foreach (var old in Directory.GetFiles(settings.BackupFolder, "selletor_backup_*.json")
                     .OrderByDescending(f => f).Skip(Math.Max(1, settings.KeepLastN)))
        {
            // A file that cannot be deleted is skipped without failing the backup.
            try { File.Delete(old); } catch { }
        }
        return path;
    }
}
