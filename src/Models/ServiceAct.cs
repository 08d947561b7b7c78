/*
 * An act of services for a contract. It has an optional template, a number, a required DOCX path,
 * a status starting at "draft", separate employee and patient signing times, and the patient
 * phone.
 */
namespace Ixdezo.Api.Models;

public class ServiceAct
{
    public int Id { get; set; }
    public int ContractId { get; set; }
    public Contract Contract { get; set; } = null!;
    public int? TemplateId { get; set; }
    public DocumentTemplate? Template { get; set; }
    public string ActNumber { get; set; } = "";
    public string DocxFilePath { get; set; } = "";
    public string Status { get; set; } = "draft";
    public DateTime? EmployeeSignedAt { get; set; }
    public DateTime? PatientSignedAt { get; set; }
    public string? PatientPhone { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
