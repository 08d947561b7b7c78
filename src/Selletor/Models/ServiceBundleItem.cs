/*
 * One component of a bundle: a service with its quantity, which is 1 unless set, and a SortOrder
 * for arranging components within the bundle.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Компонент услуги-комплекса.</summary>
public class ServiceBundleItem
{
    public Guid Id { get; set; }
    public Guid ServiceBundleId { get; set; }
    public ServiceBundle? ServiceBundle { get; set; }
    public Guid ServiceId { get; set; }
    public Service? Service { get; set; }
    public int Quantity { get; set; } = 1;
    public int SortOrder { get; set; }
}
