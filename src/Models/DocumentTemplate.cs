/*
 * A template with an HTML body and an optional DOCX file. DepartmentId may be null, leaving it
 * without a department. Kind defaults to "contract".
 */
namespace Ixdezo.Api.Models;

public class DocumentTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int? DepartmentId { get; set; }
    public Department? Department { get; set; }
    public string HtmlContent { get; set; } = "";
    public string? DocxFilePath { get; set; }
    public string Kind { get; set; } = "contract";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
