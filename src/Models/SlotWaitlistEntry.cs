/*
 * A waiting-list item: a patient, an optional procedure, a priority defaulting to 1, notes, and
 * the creation time.
 */
namespace Ixdezo.Api.Models;

/// <summary>Лист ожидания расписания.</summary>
public class SlotWaitlistEntry
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public int PatientId { get; set; }
    public int? ProcedureId { get; set; }
    public int Priority { get; set; } = 1;
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
