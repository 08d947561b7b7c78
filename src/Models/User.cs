/*
 * User account row that holds a password hash and a free-text Role string. IsActive starts true,
 * DepartmentId may be null, and CreatedAt is stamped in UTC when a new instance is constructed.
 */
namespace Ixdezo.Api.Models;

public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Role { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Position { get; set; } = "";
    public int? DepartmentId { get; set; }
    public Department? Department { get; set; }
    public string? Phone { get; set; }
    public int? SelletorRole { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
