/*
 * Metadata of an uploaded daily accounting statement for a department. FileName and FilePath
 * locate the stored file, and OriginalFileName keeps the uploaded name. Uploader identity is
 * optional, and UploadedAt defaults to construction time in UTC.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Загруженная бухгалтерская выписка подразделения за день.</summary>
public class AccountingReport
{
    public Guid Id { get; set; }
    public Guid DepartmentId { get; set; }
    public DateTime ReportDate { get; set; }
    public string FileName { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public long FileSize { get; set; }
    public string? ContentType { get; set; }
    public int? UploadedById { get; set; }
    public string? UploadedByName { get; set; }
    public DateTime UploadedAt { get; set; } = DateTime.UtcNow;
    public string? Notes { get; set; }
}
