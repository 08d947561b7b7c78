/*
 * A schedule patient of a department with no link to Client. It holds a name, a birth date string,
 * a phone, a status defaulting to "active", and notes.
 */
namespace Ixdezo.Api.Models;

/// <summary>Пациент расписания подразделения.</summary>
public class SlotPatient
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public string FullName { get; set; } = "";
    /// <summary>"yyyy-MM-dd".</summary>
    public string? BirthDate { get; set; }
    public string? Phone { get; set; }
    public string Status { get; set; } = "active";
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
