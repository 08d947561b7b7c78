/*
 * Client file record naming its client and, optionally, its contract. It stores the category,
 * stored file name and path, optional original name, size in kilobytes as a decimal and MIME type.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Файл клиента: сгенерированный документ, скан, подписанный PDF.</summary>
public class Document
{
    public Guid Id { get; set; }
    public Guid ClientId { get; set; }
    public Guid? ContractId { get; set; }
    public string Category { get; set; } = "";
    public string FileName { get; set; } = "";
    public string? OriginalFileName { get; set; }
    public string FilePath { get; set; } = "";
    public decimal FileSizeKB { get; set; }
    public string? MimeType { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
