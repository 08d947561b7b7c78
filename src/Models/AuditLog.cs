/*
 * One audit record: the actor, with null ActorUserId allowed, an Action on an Entity and EntityId,
 * an optional diff, client details, and the creation time.
 */
namespace Ixdezo.Api.Models;

public class AuditLog
{
    public int Id { get; set; }
    public int? ActorUserId { get; set; }
    public string Action { get; set; } = "";
    public string Entity { get; set; } = "";
    public int EntityId { get; set; }
    public string? DiffJson { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
