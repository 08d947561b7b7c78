/*
 * Price-list service. Price is nullable, so a service can exist without a set price, and IsActive
 * starts true.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Услуга прейскуранта.</summary>
public class Service
{
    public Guid Id { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public decimal? Price { get; set; }
    public int DurationMinutes { get; set; }
    public string? Category { get; set; }
    public bool IsActive { get; set; } = true;
}
