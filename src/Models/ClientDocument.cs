/*
 * Metadata for a file in a client card. It holds a category and subject, the original and stored
 * file names, the content type, the size in bytes, the uploader's name and the upload time.
 */
namespace Ixdezo.Api.Models;

/// <summary>Документ в карточке клиента.</summary>
public class ClientDocument
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public string Category { get; set; } = "";
    public string Subject { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string StoredPath { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long FileSize { get; set; }
    public string UploadedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
