/*
 * Writes one audit-log row per user action through the module's database context, truncating text
 * fields to fixed limits and saving at once. A failure to save is logged as a warning and
 * swallowed, so the caller's own action goes on.
 */
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;

namespace Ixdezo.Api.Selletor.Services;

/// <summary>Журнал аудита модуля «Платные услуги» (таблица AuditLogs).</summary>
public class AuditService
{
    private readonly SelletorDbContext _db;
    private readonly ILogger<AuditService> _logger;

    public AuditService(SelletorDbContext db, ILogger<AuditService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>Записывает действие пользователя. Ошибка записи не прерывает само действие.</summary>
    public async Task LogAsync(int userId, string userName, string action, string entityType,
        string? entityId, string? entityName, string? details = null, string? ipAddress = null)
    {
        try
        {
            _db.AuditLogs.Add(new AuditLog
            {
                UserId = userId == 0 ? null : userId,
                UserName = Cut(userName, 200) ?? "",
                Action = Cut(action, 50) ?? "",
                EntityType = Cut(entityType, 50) ?? "",
                EntityId = Cut(entityId, 100),
                EntityName = Cut(entityName, 500),
                Details = details,
                IpAddress = Cut(ipAddress, 50),
                CreatedAt = DateTime.UtcNow
            });
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось записать аудит {Action} {EntityType} {EntityId}", action, entityType, entityId);
        }
    }

    /// <summary>
    /// Null and strings within max come back unchanged; longer ones keep only their first max
    /// characters, e.g. a 250-character user name keeps 200.
    /// </summary>
    private static string? Cut(string? value, int max) => value != null && value.Length > max ? value[..max] : value;
}
