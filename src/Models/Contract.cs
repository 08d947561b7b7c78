/*
 * A contract that binds a client, department, signer and template through required ids and
 * navigations. It carries the number, the HTML content, an optional DOCX path, and a Status that
 * starts at "draft".
 */
namespace Ixdezo.Api.Models;

public class Contract
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public Client Client { get; set; } = null!;
    public int DepartmentId { get; set; }
    public Department Department { get; set; } = null!;
    public int SignerId { get; set; }
    public Signer Signer { get; set; } = null!;
    public int TemplateId { get; set; }
    public DocumentTemplate Template { get; set; } = null!;
    public string ContractNumber { get; set; } = "";
    public string HtmlContent { get; set; } = "";
    public string? DocxFilePath { get; set; }
    public string Status { get; set; } = "draft";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
