namespace Ixdezo.Api.Models;

/// <summary>Неприём специалиста (30-минутный блок). Date — "yyyy-MM-dd", StartTime — "HH:mm".</summary>
public class SlotBlockedSlot
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public int SpecialistId { get; set; }
    public string Date { get; set; } = "";
    /// <summary>
    /// Only the start is stored; with 30-minute blocks, "12:00" covers 12:00–12:30.
    /// </summary>
    public string StartTime { get; set; } = "";
    /// <summary>"lunch" | "sick_leave" | "vacation" | ...</summary>
    public string Reason { get; set; } = "lunch";
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
