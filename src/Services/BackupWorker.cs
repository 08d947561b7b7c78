/*
 * Runs a background loop that checks every 30 seconds whether a scheduled backup is due and runs
 * it. Each pass opens a fresh dependency scope, loads the settings row, and calls RunBackupAsync
 * when backups are enabled and the interval since LastRunAt has passed. Errors in a pass are
 * logged and the loop continues.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Ixdezo.Api.Services;

public class BackupWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<BackupWorker> _logger;

    public BackupWorker(IServiceScopeFactory scopeFactory, ILogger<BackupWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger       = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("BackupWorker started");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope per pass gives a fresh context, so tracked entities from one cycle
                // do not carry into the next.
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<BackupService>();
                var db  = scope.ServiceProvider.GetRequiredService<Data.AppDbContext>();

                var settings = await svc.EnsureSettingsAsync(stoppingToken);

                if (settings.Enabled)
                {
                    var now = DateTime.UtcNow;
                    // With no previous run, MinValue makes the first enabled pass back up at once.
                    var last = settings.LastRunAt ?? DateTime.MinValue;
                    // Floors the interval at 5 minutes; with 1440 and a last run at 10:00, the
                    // next backup starts within 30 seconds after 10:00 the following day.
                    var interval = TimeSpan.FromMinutes(Math.Max(5, settings.IntervalMinutes));

                    if (now >= last.Add(interval))
                    {
                        _logger.LogInformation("Running scheduled backup...");
                        await svc.RunBackupAsync(stoppingToken);
                        await db.SaveChangesAsync(stoppingToken);
                        _logger.LogInformation("Scheduled backup completed");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "BackupWorker error during backup cycle");
            }

            // Проверяем расписание раз в 30 секунд.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }

        _logger.LogInformation("BackupWorker stopped");
    }
}
