/*
 * One audit journal row recording who acted, what action was taken, and on which entity type and
 * id. UserId may be null, while UserName is non-null and empty by default. Details and IP are
 * optional, and the timestamp is UTC.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Запись журнала аудита (таблица AuditLogs).</summary>
public class AuditLog
{
    public Guid Id { get; set; }
    public int? UserId { get; set; }
    public string UserName { get; set; } = "";
    public string Action { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string? EntityId { get; set; }
    public string? EntityName { get; set; }
    public string? Details { get; set; }
    public string? IpAddress { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
