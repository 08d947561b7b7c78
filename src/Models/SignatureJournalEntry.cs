/*
 * One event in the signing journal. It covers SMS codes and certificate signatures, with the
 * signer, the actor and the result.
 */
namespace Ixdezo.Api.Models;

/// <summary>Запись журнала подписания (КЭП и SMS).</summary>
public class SignatureJournalEntry
{
    public int Id { get; set; }
    /// <summary>"KEP" | "PEP".</summary>
    public string SignatureType { get; set; } = "";
    /// <summary>"otp_sent" | "otp_failed" | "pep_signed" | "kep_signed" | "kep_deleted".</summary>
    public string Event { get; set; } = "";
    public string? EntityType { get; set; }
    public int EntityId { get; set; }
    /// <summary>
    /// The document number, file name and hash are copied into the row, so an event can be read
    /// without loading the document.
    /// </summary>
    public string? DocumentNumber { get; set; }
    public string? DocumentFileName { get; set; }
    public string? DocumentHash { get; set; }
    public string? SignerRole { get; set; }
    public string? SignerName { get; set; }
    public string? SignerPosition { get; set; }
    public int? ActorUserId { get; set; }
    public User? Actor { get; set; }
    /// <summary>
    /// Only a masked phone is kept here.
    /// </summary>
    public string? PatientPhoneMasked { get; set; }
    /// <summary>
    /// SigningId and DocumentSignatureId are plain nullable ids with no navigations.
    /// </summary>
    public int? SigningId { get; set; }
    public int FailedAttempts { get; set; }
    public bool IsLocked { get; set; }
    public string? SmsProvider { get; set; }
    public string? CertificateSubject { get; set; }
    public string? CertificateThumbprint { get; set; }
    public string? CertificateIssuer { get; set; }
    public string? CertificateSerialNumber { get; set; }
    public DateTime? CertificateValidFrom { get; set; }
    public DateTime? CertificateValidTo { get; set; }
    public string? Algorithm { get; set; }
    /// <summary>
    /// Three-valued: null is distinct from false.
    /// </summary>
    public bool? CryptoVerified { get; set; }
    public int? DocumentSignatureId { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// EventAt and CreatedAt both default to construction time, but EventAt can be set on its own.
    /// </summary>
    public DateTime EventAt { get; set; } = DateTime.UtcNow;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
