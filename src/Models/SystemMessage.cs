/*
 * Announcement record for the client app. Publication and pinning are plain flags, and the author
 * link is optional. CreatedAt and UpdatedAt default to the UTC time at which the object is
 * constructed.
 */
namespace Ixdezo.Api.Models;

/// <summary>Системное объявление для клиентского приложения.</summary>
public class SystemMessage
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public bool IsPublished { get; set; }
    public bool IsPinned { get; set; }
    public int? AuthorUserId { get; set; }
    public User? Author { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? PublishedAt { get; set; }
}
