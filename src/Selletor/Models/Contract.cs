/*
 * Paid-services contract that links a client to an optional contract type, department and signer.
 * It carries line items, acts and at most one workflow record. New instances start in Draft, with
 * ContractDate and CreatedAt set at construction. Cancellation time and reason and IsDeleted are
 * plain fields on the row.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Ixdezo.Api.Selletor.Models;

/// <summary>Договор на оказание платных услуг.</summary>
public class Contract
{
    public Guid Id { get; set; }

    public Guid ClientId { get; set; }
    public Client? Client { get; set; }

    /// <summary>
    /// Nullable, so a contract can exist before a number is assigned.
    /// </summary>
    public string? ContractNumber { get; set; }
    public DateTime ContractDate { get; set; } = DateTime.UtcNow;

    public int? ContractTypeId { get; set; }
    public ContractType? ContractTypeNav { get; set; }

    public Guid? DepartmentId { get; set; }
    public Department? Department { get; set; }

    public Guid? SignerId { get; set; }
    public Signer? Signer { get; set; }

    /// <summary>
    /// Defaults to Draft, so a contract built without an explicit status is stored as a draft.
    /// </summary>
    public ContractStatus Status { get; set; } = ContractStatus.Draft;
    public decimal TotalAmount { get; set; }
    public string? Notes { get; set; }

    public DateTime? ServiceStartDate { get; set; }
    public DateTime? ServiceEndDate { get; set; }

    public DateTime? CancelledAt { get; set; }
    public string? CancellationReason { get; set; }

    /// <summary>
    /// Soft-delete flag; the row and its items remain in the table.
    /// </summary>
    public bool IsDeleted { get; set; }

    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Optional navigation to the print, sign and scan tracking row, null when none is loaded or
    /// exists.
    /// </summary>
    public ContractWorkflow? Workflow { get; set; }
    public List<ContractItem> Items { get; set; } = new List<ContractItem>();
    public List<WorkCompletionAct> Acts { get; set; } = new List<WorkCompletionAct>();

    // Поля, читаемые только дашбордом reports/dashboard (в БД не хранятся).
    [NotMapped]
    public bool IsToBudget { get; set; }
    /// <summary>
    /// Not mapped, so EF Core neither stores nor loads this value. After a query it is 0, and
    /// IsToBudget is false, until code sets them.
    /// </summary>
    [NotMapped]
    public int NmcInt { get; set; }
}
