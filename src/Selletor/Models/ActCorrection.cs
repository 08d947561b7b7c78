/*
 * Correction header for a work completion act, linked by ActId. It carries original, corrected and
 * refund totals plus its line items. Items starts as an empty list, so a new correction can
 * receive lines without a null check. ClosingDate and Notes stay null until set.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Корректировка акта (фактический объём и возврат).</summary>
public class ActCorrection
{
    public Guid Id { get; set; }
    public Guid ActId { get; set; }
    public string CorrectionNumber { get; set; } = "";
    public DateTime CorrectionDate { get; set; } = DateTime.UtcNow;
    public DateTime? ClosingDate { get; set; }
    public string Reason { get; set; } = "";
    public string? Notes { get; set; }
    public decimal OriginalTotalAmount { get; set; }
    public decimal CorrectedTotalAmount { get; set; }
    public decimal RefundAmount { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int? CreatedByUserId { get; set; }

    public List<ActCorrectionItem> Items { get; set; } = new List<ActCorrectionItem>();
}
