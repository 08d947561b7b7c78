/*
 * One history event for a commission entry, linked by EntryId. It stores old and new pairs of
 * stage, date, time and slot id, with free-text description and comment, and the actor's name as
 * text rather than as a user id.
 */
namespace Ixdezo.Api.Models;

/// <summary>Событие истории записи на комиссию.</summary>
public class CommissionEntryHistory
{
    public int Id { get; set; }
    public int EntryId { get; set; }
    public string Action { get; set; } = "";
    public string? OldStage { get; set; }
    public string? NewStage { get; set; }
    public string? OldDate { get; set; }
    public string? NewDate { get; set; }
    public string? OldTime { get; set; }
    public string? NewTime { get; set; }
    public int? OldSlotId { get; set; }
    public int? NewSlotId { get; set; }
    public string? Description { get; set; }
    public string? Comment { get; set; }
    public string? ActorName { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
