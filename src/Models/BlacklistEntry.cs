/*
 * A blacklist record scoped to a department. It copies the person's name, birth date string, phone
 * and disability group. Because ClientId is nullable, an entry can exist without a linked client
 * card.
 */
namespace Ixdezo.Api.Models;

public class BlacklistEntry
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public int? ClientId { get; set; }
    public string FullName { get; set; } = "";
    /// <summary>"yyyy-MM-dd".</summary>
    public string? BirthDate { get; set; }
    public string? Phone { get; set; }
    public string? DisabilityGroup { get; set; }
    /// <summary>Nullable: перенос из комиссии берёт её (необязательный) комментарий.</summary>
    public string? Reason { get; set; }
    public string? Comment { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
