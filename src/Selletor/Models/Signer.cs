/*
 * Person who signs contracts for the provider within one department. Position, authority number
 * and authority date are optional, and IsActive starts true.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Подписант договоров со стороны исполнителя.</summary>
public class Signer
{
    public Guid Id { get; set; }
    public Guid DepartmentId { get; set; }
    public Department? Department { get; set; }
    public string FullName { get; set; } = "";
    public string? Position { get; set; }
    public string? AuthorityNumber { get; set; }
    public DateTime? AuthorityDate { get; set; }
    public bool IsActive { get; set; } = true;
}
