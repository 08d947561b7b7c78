using System.ComponentModel.DataAnnotations.Schema;

namespace Ixdezo.Api.Selletor.Models;

/// <summary>Позиция акта выполненных работ.</summary>
public class ActItem
{
    /// <summary>
    /// Rows are created per act. InitializeAsync adds OriginalUnitPrice and DiscountPercentage as
    /// nullable numeric columns with no default.
    /// </summary>
    public Guid Id { get; set; }
    public Guid ActId { get; set; }
    public Guid? ServiceId { get; set; }
    public string ServiceName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Null on rows that existed before the column was added; a value is present only where it was
    /// written.
    /// </summary>
    public decimal? OriginalUnitPrice { get; set; }
    public decimal? DiscountPercentage { get; set; }

    // Сумма позиции для дашборда reports/dashboard (в БД не хранится).
    [NotMapped]
    public int TotalInt => (int)(Quantity * UnitPrice);
}
