/*
 * Tracks a contract's print, sign and scan steps. Each step is a nullable timestamp plus the
 * acting user id, so null means that step is not recorded.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Этапы обработки договора: печать, подписание, сканирование.</summary>
public class ContractWorkflow
{
    public Guid Id { get; set; }
    public Guid ContractId { get; set; }
    public Contract? Contract { get; set; }

    public DateTime? PrintedAt { get; set; }
    public int? PrintedByUserId { get; set; }
    public DateTime? SignedAt { get; set; }
    public int? SignedByUserId { get; set; }
    public DateTime? ScannedAt { get; set; }
    public int? ScannedByUserId { get; set; }
}
