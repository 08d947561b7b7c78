/*
 * Metadata for an uploaded scan. It carries file details, the uploader and a required
 * DepartmentId. Its link is either a contract or a route sheet.
 */
namespace Ixdezo.Api.Models;

/// <summary>Скан подписанного договора или маршрутного листа.</summary>
public class ScanDocument
{
    public int Id { get; set; }
    /// <summary>"contract" | "routesheet".</summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// Both links are nullable; readers follow Kind to know which id to use.
    /// </summary>
    public int? ContractId { get; set; }
    public Contract? Contract { get; set; }
    public int? RouteSheetId { get; set; }
    public RouteSheet? RouteSheet { get; set; }
    public int DepartmentId { get; set; }
    public Department Department { get; set; } = null!;
    public string OriginalFileName { get; set; } = "";
    public string StoredPath { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long FileSize { get; set; }
    public string UploadedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
