/*
 * Paying client (patient) record holding name, contacts, identity documents, addresses, legal
 * capacity status, optional guardian data and the client's contracts. FullName is computed on
 * read: it joins the non-blank name parts with single spaces, so LastName "Ivanova", FirstName
 * "Anna" and a null MiddleName give "Ivanova Anna". Only the whole result is trimmed, not each
 * part.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Клиент (пациент) платных услуг.</summary>
public class Client
{
    public Guid Id { get; set; }
    public string LastName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string? MiddleName { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }

    /// <summary>
    /// Passport details, all optional, so a client can be stored with a birth certificate instead
    /// or with no document at all.
    /// </summary>
    public string? PassportSeries { get; set; }
    public string? PassportNumber { get; set; }
    public string? PassportIssuedBy { get; set; }
    public DateTime? PassportIssueDate { get; set; }
    public string? PassportSubdivisionCode { get; set; }

    /// <summary>
    /// Birth certificate details, kept separately from the passport fields and likewise optional.
    /// </summary>
    public string? BirthCertificateSeries { get; set; }
    public string? BirthCertificateNumber { get; set; }
    public string? BirthCertificateIssuedBy { get; set; }
    public DateTime? BirthCertificateIssueDate { get; set; }

    public string? Snils { get; set; }
    public string? Address { get; set; }
    public string? ActualAddress { get; set; }
    public string? OmsPolicy { get; set; }
    public LegalCapacityStatus LegalCapacityStatus { get; set; }

    /// <summary>
    /// Guardian's own identity, contact and address data, plus the document number and decision
    /// basis of the guardianship; every field is nullable.
    /// </summary>
    public string? GuardianFullName { get; set; }
    public string? GuardianRelation { get; set; }
    public DateTime? GuardianDateOfBirth { get; set; }
    public string? GuardianPhone { get; set; }
    public string? GuardianPassportSeries { get; set; }
    public string? GuardianPassportNumber { get; set; }
    public string? GuardianPassportIssuedBy { get; set; }
    public DateTime? GuardianPassportIssueDate { get; set; }
    public string? GuardianPassportSubdivisionCode { get; set; }
    public string? GuardianAddress { get; set; }
    public string? GuardianDocumentNumber { get; set; }
    public string? GuardianDecisionBasis { get; set; }

    /// <summary>
    /// Soft-delete flag: the row stays in the table and only this value changes.
    /// </summary>
    public bool IsDeleted { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    /// <summary>ФИО (вычисляется, в БД не хранится).</summary>
    public string FullName => string.Join(" ", new[] { LastName, FirstName, MiddleName }
        .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();

    /// <summary>
    /// Starts as an empty list, so code can add contracts to a new client without a null check.
    /// </summary>
    public List<Contract> Contracts { get; set; } = new List<Contract>();
}
