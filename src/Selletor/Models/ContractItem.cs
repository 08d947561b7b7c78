/*
 * Service line of a contract with quantity and unit price. ServiceName is kept as text and
 * ServiceId is optional.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Позиция (услуга) договора.</summary>
public class ContractItem
{
    public Guid Id { get; set; }
    public Guid ContractId { get; set; }
    public Guid? ServiceId { get; set; }
    public string ServiceName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}
