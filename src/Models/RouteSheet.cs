/*
 * A route sheet for one contract and department. It holds a start date, a status starting at
 * "draft", a person-day count, an optional close time, specialist names as JSON keyed by procedure
 * id, and day comments.
 */
namespace Ixdezo.Api.Models;

public class RouteSheet
{
    public int Id { get; set; }
    public int ContractId { get; set; }
    public Contract Contract { get; set; } = null!;
    public int DepartmentId { get; set; }
    public Department Department { get; set; } = null!;
    public DateTime StartDate { get; set; }
    public string Status { get; set; } = "draft";
    public int PersonDays { get; set; }
    public DateTime? ClosedAt { get; set; }
    /// <summary>JSON {procedureId: specialistName}.</summary>
    public string? SpecialistNames { get; set; }
    public string? DayComments { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
