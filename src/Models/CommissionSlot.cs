namespace Ixdezo.Api.Models;

/// <summary>Комиссия (ОК/ВК) отделения с сеткой времени приёма.</summary>
public class CommissionSlot
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>"selection" (ОК) | "medical" (ВК).</summary>
    public string Type { get; set; } = "selection";
    public string? GroupName { get; set; }
    /// <summary>"HH:mm".</summary>
    public string WorkStart { get; set; } = "09:00";
    /// <summary>"HH:mm".</summary>
    public string WorkEnd { get; set; } = "17:00";
    /// <summary>
    /// With the defaults, 09:00–17:00 is 480 minutes, i.e. 16 intervals of 30 minutes.
    /// </summary>
    public int IntervalMinutes { get; set; } = 30;
    /// <summary>Явный список времён ("HH:mm" через запятую), если задан.</summary>
    public string? Times { get; set; }
    /// <summary>
    /// Defaults to true, so a new commission is active at once.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
