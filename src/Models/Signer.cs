/*
 * A person who signs for a department, with a position and an optional power of attorney. Its date
 * is a DateOnly, so it has no time part.
 */
namespace Ixdezo.Api.Models;

public class Signer
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public Department Department { get; set; } = null!;
    public string FullName { get; set; } = "";
    public string Position { get; set; } = "";
    public string? PowerOfAttorneyNumber { get; set; }
    public DateOnly? PowerOfAttorneyDate { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
