namespace Ixdezo.Api.Models;

/// <summary>Закрытое время комиссии. Date — "yyyy-MM-dd", Time — "HH:mm".</summary>
public class CommissionBlockedSlot
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    /// <summary>
    /// Date and Time are compared as text; "yyyy-MM-dd" and "HH:mm" sort in time order only while
    /// zero-padded.
    /// </summary>
    public int SlotId { get; set; }
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    /// <summary>"lunch" | "sick_leave" | "vacation" | "other".</summary>
    public string Reason { get; set; } = "other";
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
