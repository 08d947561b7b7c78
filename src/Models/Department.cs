/*
 * A department with an optional code. Its Signers collection starts as an empty list rather than
 * null.
 */
namespace Ixdezo.Api.Models;

public class Department
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<Signer> Signers { get; set; } = new List<Signer>();
}
