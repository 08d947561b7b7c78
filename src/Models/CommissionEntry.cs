/*
 * A booking for a department commission at a Date and Time, with an optional SlotId. The
 * applicant's details are copied as free text, with an optional ClientId link. Several external
 * status strings sit alongside the booking's own Status lifecycle.
 */
namespace Ixdezo.Api.Models;

/// <summary>Запись на ОК/ВК. Date — "yyyy-MM-dd", Time — "HH:mm".</summary>
public class CommissionEntry
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public int? SlotId { get; set; }
    /// <summary>"selection" (ОК) | "medical" (ВК).</summary>
    public string Stage { get; set; } = "selection";
    public int? ClientId { get; set; }
    /// <summary>
    /// Fixed-width "yyyy-MM-dd" and "HH:mm" strings sort correctly as text, so "09:30" orders
    /// before "10:00".
    /// </summary>
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? BirthDate { get; set; }
    public string? DisabilityGroup { get; set; }
    public string? Phone { get; set; }
    public string? RegistrationAddress { get; set; }
    public string? PrimaryOrRepeat { get; set; }
    public string? Diagnosis { get; set; }
    public string? EmployeeFullName { get; set; }
    public string? CrmBitrixStatus { get; set; }
    public string? GbuApprovalStatus { get; set; }
    public string? IpraStatus { get; set; }
    public string? CommissionStatus { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// Confirmed is stored apart from Status; this class does not derive one from the other.
    /// </summary>
    public bool Confirmed { get; set; }
    /// <summary>"pending" | "confirmed" | "refused".</summary>
    public string Status { get; set; } = "pending";
    public string? StatusComment { get; set; }
    public DateTime? StatusChangedAt { get; set; }
    /// <summary>
    /// Plain nullable ids of other entries, with no navigation properties, so they are not loaded
    /// automatically.
    /// </summary>
    public int? PromotedFromId { get; set; }
    public int? PromotedToId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
