/*
 * A schedule specialist of a department. It has a name, position, contact, group, hex color, a
 * status defaulting to "active", an optional daily load and a sort order.
 */
namespace Ixdezo.Api.Models;

/// <summary>Специалист расписания подразделения.</summary>
public class SlotSpecialist
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public string FullName { get; set; } = "";
    public string? ShortName { get; set; }
    public string? Position { get; set; }
    public string? Specialization { get; set; }
    public string? Phone { get; set; }
    public string? GroupName { get; set; }
    public string Color { get; set; } = "#0d9488";
    public string Status { get; set; } = "active";
    public int? MaxDailyLoad { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
