/*
 * Act of completed work for a client, optionally tied to a contract. It holds the act number,
 * date, optional closing date, status (Draft by default), total, items and corrections. CostSmrInt
 * is not mapped, so it is null after a query until code sets it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Ixdezo.Api.Selletor.Models;

/// <summary>Акт выполненных работ.</summary>
public class WorkCompletionAct
{
    public Guid Id { get; set; }

    public Guid ClientId { get; set; }
    public Client? Client { get; set; }

    public Guid? ContractId { get; set; }
    public Contract? Contract { get; set; }

    public string ActNumber { get; set; } = "";
    public DateTime ActDate { get; set; } = DateTime.UtcNow;
    public DateTime? ClosingDate { get; set; }
    public ActStatus Status { get; set; } = ActStatus.Draft;
    public decimal TotalAmount { get; set; }
    public string? Notes { get; set; }
    public bool IsGenerated { get; set; }

    public int? CreatedByUserId { get; set; }

    /// <summary>
    /// On a collection, ForeignKey names the property on the dependent type, so Items binds through
    /// ActItem.ActId.
    /// </summary>
    [ForeignKey(nameof(ActItem.ActId))]
    public List<ActItem> Items { get; set; } = new List<ActItem>();

    /// <summary>
    /// Same pattern: corrections are bound through ActCorrection.ActId.
    /// </summary>
    [ForeignKey(nameof(ActCorrection.ActId))]
    public List<ActCorrection> Corrections { get; set; } = new List<ActCorrection>();

    // Поле, читаемое только дашбордом reports/dashboard (в БД не хранится).
    [NotMapped]
    public int? CostSmrInt { get; set; }
}
