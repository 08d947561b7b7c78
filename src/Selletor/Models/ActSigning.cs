/*
 * Electronic signing session for a work completion act, either a simple signature confirmed by an
 * SMS code or an employee's qualified signature. Status is a free string that starts at "pending".
 * PatientPhone, OtpCodeHash, FailedAttempts, LockedUntil and ExpiresAt hold the code-confirmation
 * state. The certificate fields, DocumentHash, SignatureFilePath, SignerName and SignedAt describe
 * the finished signature.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Сеанс электронного подписания акта выполненных работ (ПЭП по SMS-коду или КЭП сотрудника).</summary>
public class ActSigning
{
    public Guid Id { get; set; }
    public Guid ActId { get; set; }
    /// <summary>"PEP" или "KEP".</summary>
    public string SignatureType { get; set; } = "PEP";
    /// <summary>pending / signed / employee_signed / expired / cancelled.</summary>
    public string Status { get; set; } = "pending";
    public string? PatientPhone { get; set; }
    public string? OtpCodeHash { get; set; }
    public int FailedAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? CertificateSubject { get; set; }
    public string? CertificateThumbprint { get; set; }
    public string? CertificateIssuer { get; set; }
    public string? SignatureFilePath { get; set; }
    public string? DocumentHash { get; set; }
    public string? SignerName { get; set; }
    public DateTime? SignedAt { get; set; }
    public string? IpAddress { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
