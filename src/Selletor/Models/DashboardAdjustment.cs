/*
 * Manual correction of dashboard figures for one department and date, holding revenue, contract,
 * act and procedure deltas that are added to report values. The extra counters at the end are not
 * mapped, so they are never saved and always read back as defaults.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Ixdezo.Api.Selletor.Models;

/// <summary>Ручная корректировка показателей дашборда по подразделению и дате.</summary>
public class DashboardAdjustment
{
    public Guid Id { get; set; }
    public Guid DepartmentId { get; set; }
    public Department? Department { get; set; }
    /// <summary>
    /// Used only when RevenueDelta is 0. In that case AdjustmentService.EffectiveRevenueDelta adds
    /// Amount for "add" in any letter case and subtracts it otherwise, so type "sub" with Amount
    /// 500 gives -500.
    /// </summary>
    public string AdjustmentType { get; set; } = "add";
    public decimal Amount { get; set; }
    public decimal RevenueDelta { get; set; }
    public int ContractsDelta { get; set; }
    public int ActsDelta { get; set; }
    public int ProceduresDelta { get; set; }
    public string Reason { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.UtcNow;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int? CreatedByUserId { get; set; }

    // Поля, читаемые только дашбордом reports/dashboard; в таблице DashboardAdjustments их нет.
    [NotMapped]
    public Guid? SignerId { get; set; }
    [NotMapped]
    public int ReportsAdj { get; set; }
    [NotMapped]
    public int CompletedProtocolsAdj { get; set; }
    [NotMapped]
    public int BudgetAdj { get; set; }
    [NotMapped]
    public int ActsAdj { get; set; }
}
