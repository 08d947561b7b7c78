/*
 * Waiting-list record for a department. ClientId may be null, so an entry can exist without a
 * linked client, and BirthDate, Phone and the medical fields are optional text.
 */
namespace Ixdezo.Api.Models;

public class WaitingListEntry
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public int? ClientId { get; set; }
    public string FullName { get; set; } = "";
    /// <summary>"yyyy-MM-dd".</summary>
    public string? BirthDate { get; set; }
    public string? Phone { get; set; }
    public string? DisabilityGroup { get; set; }
    public string? Diagnosis { get; set; }
    public string? Comment { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
