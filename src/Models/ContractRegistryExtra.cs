/*
 * Extra registry columns for one contract, keyed by ContractId with no navigation. Every value is
 * optional.
 */
namespace Ixdezo.Api.Models;

public class ContractRegistryExtra
{
    public int Id { get; set; }
    public int ContractId { get; set; }
    public string? ReferredBy { get; set; }
    public string? IsRepeatCourse { get; set; }
    public string? District { get; set; }
    public string? Region { get; set; }
    public string? DisabilityGroup { get; set; }
    public string? IcdCode { get; set; }
    public string? DiagnosisMain { get; set; }
    public string? DiagnosisConcomitant { get; set; }
    public string? Shrm { get; set; }
    /// <summary>
    /// Stored as a string, not a DateTime, so its format is not checked.
    /// </summary>
    public string? DisabilityExpiry { get; set; }
    public DateTime? ServiceActDate { get; set; }
    public string? ClosingMonth { get; set; }
    /// <summary>
    /// A nullable count, separate from RouteSheet.PersonDays.
    /// </summary>
    public int? PersonDays { get; set; }
    public DateTime? CloseDate { get; set; }
    public string? ManualSnils { get; set; }
}
