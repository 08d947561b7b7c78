/*
 * One line of an act correction. Links to the act line and the catalogue service are both
 * optional. The line records paid, actual and returned quantities, the unit price, and original,
 * corrected and refund amounts.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Строка корректировки акта.</summary>
public class ActCorrectionItem
{
    public Guid Id { get; set; }
    public Guid ActCorrectionId { get; set; }
    public Guid? ActItemId { get; set; }
    public Guid? ServiceId { get; set; }
    public string ServiceName { get; set; } = "";
    public int PaidQuantity { get; set; }
    public int ActualQuantity { get; set; }
    public int ReturnQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal OriginalAmount { get; set; }
    public decimal CorrectedAmount { get; set; }
    public decimal RefundAmount { get; set; }
}
