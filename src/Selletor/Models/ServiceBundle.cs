/*
 * Names a bundle and points to the Service row that represents the bundle as a whole.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Связка услуги-комплекса с её компонентами.</summary>
public class ServiceBundle
{
    public Guid Id { get; set; }
    public Guid BundleServiceId { get; set; }
    public Service? BundleService { get; set; }
    public string BundleName { get; set; } = "";
}
